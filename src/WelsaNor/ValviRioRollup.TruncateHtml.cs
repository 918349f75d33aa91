using System;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Xml.Serialization;
using Microsoft.SharePoint;

using System.Web.UI.HtmlControls;
using System.Collections;


namespace WelsaNor
{
 public partial class ValviRioRollup : WebPart
  {
   string TruncateHtml(string input, int limit)
    {
     // handles HTML truncation for rollup

     if (trace)
      debugOutput = debugOutput + "<li>truncating to " + limit; // debug

     // clean the input
     input = input.Replace("\t", " ");
     input = input.Replace("\r", " ");
     input = input.Replace("\n", " ");
     // Each whitespace run becomes one space, so it counts as one visible character, as a browser
     // shows it.
     while (input.IndexOf("  ") != -1)
       input = input.Replace("  ", " ");

     // search for tags
     int nextTag = -1;
     int endTag = -1;
     int len = 0;
     int loop = 0;
     ArrayList stack = new ArrayList();
     string ret = String.Empty;
     while (true)
     {
      // don't let it go on too long
      loop++;
      // Each pass handles one tag. After 999 passes the result is the error text, still followed
      // by the marker and the closing tags.
      if (loop > 999)
      {
       ret = "Error: HTML too complex!";
       break;
      }

      // find the NEXT opening tag
      nextTag = input.IndexOf("<", endTag + 1);
      if (nextTag == -1)
       nextTag = input.Length;

      // check the length of this section
      if (len + HtmlLengthBetween(input, endTag + 1, nextTag) >= limit)
      {
       // compute the balance
       int remaining = limit - len;

       // cut it off right here
       ret = input.Substring(0, endTag + 1);
       // Example: limit 10, len 7, text "a &amp; bcd" decodes to 7 chars; 7+7 >= 10, so remaining is 3
       // and "a &" is re-encoded as "a &amp;".
       ret = ret + HtmlSubString(input, endTag + 1, remaining);
       break; // make use of stack below
      }

      // is this it, the last tag?
      if (nextTag == input.Length)
      {
       ret = input;
       break;
      }

      // add the length
      len = len + HtmlLengthBetween(input, endTag + 1, nextTag);

      // go to end of tag
      endTag = input.IndexOf(">", nextTag);

      // did find end?
      if (endTag == -1)
      {
       // A '<' with no '>' is dropped along with everything after it.
       ret = input.Substring(0, nextTag);
       break; // make use of stack below
      }

      // ignore self closing
      if (input[endTag - 1] != '/')
      {
       // grab the whole tag
       int firstSpace = input.IndexOf(" ", nextTag);
       // The tag name runs to the first space or the '>': "<a href=x>" gives "a", "</p>" gives
       // "/p".
       if (firstSpace == -1 || firstSpace > endTag)
        firstSpace = endTag; // no params

       // set the current tag
       string thistag = input.Substring(nextTag + 1, (firstSpace - nextTag) - 1);


       // is it a start tag
       if (thistag.StartsWith("/"))
       {
        // it's an end tag, remove it
        thistag = thistag.Substring(1);

        // get the last item we need
        int last = stack.LastIndexOf(thistag);

        // remove from where it is to the end of the array
        if (last != -1)
         stack.RemoveRange(last, stack.Count-last);
       }
       else if (Array.IndexOf(new string[] { "area", "base", "br", "col", "embed", "hr", "img", "input", "link", "meta", "param", "source", "track", "wbr" }, thistag.ToLower()) == -1)
       {
        // it's the beginning of an element with an end tag, add it
        stack.Add(thistag);
       }
      }
     }

     if (trace)
      debugOutput = debugOutput + "<li>truncated:" + loop;

     // add the more marker
     ret = ret + "[[more]]";

     // insert the stack backwards and return
     stack.Reverse();
     // The stack was reversed, so the innermost open tag is closed first.
     foreach (string tag in stack)
      ret = ret + "</" + tag + ">";

     return ret;
    }


   /// <summary>
   /// Counts decoded characters, so an entity counts as one; whitespace-only text counts zero.
   /// </summary>
   int HtmlLengthBetween(string input, int start, int end)
    {
     string innerSection = input.Substring(start, end - start).Trim();

     // trim it and see if there is anthing in it
     if (String.IsNullOrEmpty(innerSection))
      return 0;

     // ditch the htmlcodes
     string decoded = HttpUtility.HtmlDecode(innerSection);

     return decoded.Length;
    }

   string HtmlSubString(string input, int start, int length)
    {
     string decoded = HttpUtility.HtmlDecode(input.Substring(start).Trim());

     return HttpUtility.HtmlEncode(decoded.Substring(0, length));
    }

  }
}
