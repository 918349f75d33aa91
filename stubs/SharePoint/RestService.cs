// Stand-in for SharePoint's REST service (/_api of a web) as far as the part's like links call it: the
// reputation call Microsoft.Office.Server.ReputationModel.Reputation.SetLike(listID, itemID, like). It
// likes or unlikes the item for the current user of the farm content (Farm.cs), counting one like per
// user in the item's LikedBy and LikesCount fields, and answers the new count.
using System;
using System.Collections.Generic;
using System.Web;

namespace Microsoft.SharePoint
{
    public class RestService : IHttpHandler
    {
        public bool IsReusable { get { return true; } }

        public void ProcessRequest(HttpContext context)
        {
            HttpRequest request = context.Request;
            if (request.HttpMethod != "POST" || !request.Path.Contains("/_api/Microsoft.Office.Server.ReputationModel.Reputation.SetLike("))
            {
                context.Response.StatusCode = 404;
                return;
            }
            ListData list = Content.Farm.List(new Guid(Argument(request, "@a1")));
            int itemId = int.Parse(Argument(request, "@a2"));
            ItemData item = list == null ? null : list.Items.Find(i => i.ID == itemId);
            UserData user = Content.Farm.CurrentUser;
            if (item == null || user == null)
            {
                context.Response.StatusCode = item == null ? 404 : 401;
                return;
            }
            int count;
            lock (Content.Farm)
            {
                // LikedBy holds the users as SharePoint writes a multi-user value: "id;#name;#id;#name"
                List<string> likedBy = new List<string>();
                string[] parts = item.Value("LikedBy").Split(new string[] { ";#" }, StringSplitOptions.None);
                for (int i = 0; i + 1 < parts.Length; i += 2)
                    if (parts[i] != user.ID.ToString()) likedBy.Add(parts[i] + ";#" + parts[i + 1]);
                if (Argument(request, "@a3") == "true") likedBy.Add(user.ID + ";#" + user.Name);
                item.Fields["LikedBy"] = string.Join(";#", likedBy);
                count = likedBy.Count;
                item.Fields["LikesCount"] = count.ToString();
            }
            context.Response.ContentType = "application/json";
            context.Response.Write("{\"d\":{\"SetLike\":" + count + "}}");
        }

        static string Argument(HttpRequest request, string name)
        {
            return (request.QueryString[name] ?? "").Trim('\'');
        }
    }
}
