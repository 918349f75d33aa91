/*
 * Checks the part's ajax mode, its like links and the files it serves under /_layouts, through
 * Site.Current and Site.Sp2010. Like posts the REST call a browser script makes, so a later render
 * can be checked for the raised count.
 */
using System.Text.RegularExpressions;
using Xunit;

namespace WelsaNor.Tests
{
    /// <summary>Ajax mode, likes and the part's own files under /_layouts.</summary>
    public class LikeTests
    {
        /// <summary>Likes an item as AELikes.js does: the REST reputation call of its web.</summary>
        internal static string Like(string webPath, string listId, int itemId)
        {
            // A trailing slash is trimmed, so "/" gives "/_api/..."; list id, item id and true go
            // in as the aliases @a1 to @a3, and the empty form still makes Send post.
            return Site.Current.Post(webPath.TrimEnd('/') + "/_api/Microsoft.Office.Server.ReputationModel.Reputation.SetLike(listID=@a1,itemID=@a2,like=@a3)"
                + "?@a1='" + listId + "'&@a2='" + itemId + "'&@a3=true", "");
        }

        [Fact]
        public void AjaxModeLoadsTheAsyncPageWithTheStoredValues()
        {
            string host = RollupTests.Part("p.PageSize=2&p.Category=News&p.Options=ajax=1");
            Assert.Contains("<script language='javascript' src='https://ajax.aspnetcdn.com/ajax/jQuery/jquery-1.10.2.js'></script>", host);
            Assert.Empty(RollupTests.Titles(host));
            // The backreference \1 requires the same hex key in the div id, the jQuery selector
            // and the aenrkey parameter; the script loads page 0 on document ready.
            string key = Regex.Match(host, "<div id='AENR([0-9a-f]+)' class=AENRajax></div><script>function AENRpaging\\(n\\)\\{jQuery\\('#AENR\\1'\\)"
                + "\\.load\\('/_layouts/WelsaNor/AENRAsync.aspx\\?aenrkey=\\1&AENRpage='\\+n\\+' #AENRasync'\\);\\}jQuery\\(function\\(\\)\\{AENRpaging\\(0\\);\\}\\);</script>").Groups[1].Value;
            Assert.NotEqual("", key);

            // The stored settings, two per page and category News, leave Golf alone on page 1, the
            // second of two, whose previous link reloads page 0.
            string async = Site.Current.Get("_layouts/WelsaNor/AENRAsync.aspx?aenrkey=" + key + "&AENRpage=1");
            Assert.Equal(new[] { "Golf" }, RollupTests.Titles(async));
            Assert.Contains("onclick=\"AENRpaging(0);return false;\"", async);
            Assert.Contains(" 2 / 2 ", async);
            // An unknown key gives the five default titles rather than an error.
            Assert.Equal(new[] { "Alpha", "Bravo", "Echo", "Delta", "Golf" }, RollupTests.Titles(Site.Current.Get("_layouts/WelsaNor/AENRAsync.aspx?aenrkey=unknown")));
        }

        [Fact]
        public void ALikeLinkRaisesTheLikeCount()
        {
            string html = RollupTests.Part("p.Options=showlikes=1&p.ExtraColumn=LikesCount");
            Assert.Contains("<script language='javascript' src='/_layouts/15/images/WelsaNor/AELikes.js'></script>", html);
            Assert.Contains("function AELikePage(n, webUrl, listId, itemId)", Site.Current.Get("_layouts/15/images/WelsaNor/AELikes.js"));
            Match link = Regex.Match(RollupTests.Item(html, "Bravo"), "<span ID='LikeCount2' class='likecount'></span><a href='#' onclick='AELikePage\\(2,\"http://[^/\"]+(/?[^\"]*)\",\"([^\"]+)\",([0-9]+)\\)' ID='LikeButton2' class='LikeButton'></a>");
            Assert.True(link.Success);
            Assert.DoesNotContain("title='Likes'", RollupTests.Item(html, "Bravo"));

            Assert.Equal("{\"d\":{\"SetLike\":1}}", Like(link.Groups[1].Value, link.Groups[2].Value, int.Parse(link.Groups[3].Value)));
            Assert.Contains("title='Likes'> 1</span>", RollupTests.Item(RollupTests.Part("p.ExtraColumn=LikesCount"), "Bravo"));
        }

        [Fact]
        public void ShowsTheBlankPlaceholders()
        {
            string html = Site.Sp2010.Get("part.aspx?p.Layout=indented");
            string avatar = Regex.Match(html, "<td class=AENRpicture[^>]*><img[^>]* src='/(WebResource.axd\\?[^']+)'>").Groups[1].Value;
            // The src is HTML-encoded in the page, so it is decoded before the GET; both images
            // begin with the GIF89a signature.
            Assert.StartsWith("GIF89a", Site.Sp2010.Get(System.Web.HttpUtility.HtmlDecode(avatar)));
            Assert.StartsWith("GIF89a", Site.Current.Get("_layouts/images/WelsaNor/empty.gif"));
        }
    }
}
