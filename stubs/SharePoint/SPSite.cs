// Stand-in for SharePoint's site collections, webs, the request context and elevation (assembly
// Microsoft.SharePoint, which cannot be had here), over the farm content of Farm.cs.
using System;
using System.Web;

namespace Microsoft.SharePoint
{
    public class SPSite : IDisposable
    {
        internal SiteData Data;
        readonly string path;

        /// <summary>
        /// The site collection whose URL is the longest prefix of the URL's path; a server-relative URL
        /// takes the protocol and host of the current request.
        /// </summary>
        public SPSite(string requestUrl)
        {
            Uri uri = new Uri(HttpContext.Current.Request.Url, requestUrl);
            Protocol = uri.Scheme + ":";
            HostName = uri.Authority;
            path = uri.AbsolutePath;
            foreach (SiteData site in Content.Farm.Sites)
                if (Content.Within(path, site.Url) && (Data == null || site.Url.Length > Data.Url.Length)) Data = site;
            if (Data == null) throw new System.IO.FileNotFoundException("The site " + requestUrl + " could not be found.");
        }

        public string Protocol { get; private set; }
        public string HostName { get; private set; }

        /// <summary>The deepest web of the site collection that the URL of this site names.</summary>
        public SPWeb OpenWeb()
        {
            WebData found = null;
            foreach (WebData web in Data.Webs)
                if (Content.Within(path, web.Url) && (found == null || web.Url.Length > found.Url.Length)) found = web;
            return new SPWeb(this, found);
        }

        public SPWeb OpenWeb(Guid id)
        {
            WebData web = Data.Webs.Find(w => w.ID == id);
            if (web == null) throw new System.IO.FileNotFoundException("The web " + id + " could not be found.");
            return new SPWeb(this, web);
        }

        public void Dispose() { }
    }

    public class SPWeb : IDisposable
    {
        internal WebData Data;

        internal SPWeb(SPSite site, WebData data)
        {
            Site = site;
            Data = data;
        }

        public SPSite Site { get; private set; }
        public string Title { get { return Data.Title; } }
        public string SiteLogoUrl { get { return Data.Logo; } }
        public uint Language { get { return Data.Language; } }
        public string Url { get { return Site.Protocol + "//" + Site.HostName + (Data.Url == "/" ? "" : Data.Url); } }
        public SPListCollection Lists { get { return new SPListCollection(this); } }
        public SPRegionalSettings RegionalSettings { get { return new SPRegionalSettings(); } }
        public SPUserCollection SiteUsers { get { return new SPUserCollection(); } }
        public SPList SiteUserInfoList { get { return new SPList(this, null); } }

        public SPUser CurrentUser
        {
            get
            {
                UserData user = Content.Farm.CurrentUser;
                return user == null ? null : new SPUser(user);
            }
        }

        public System.Data.DataTable GetSiteData(SPSiteDataQuery query)
        {
            return SiteDataQuery.Run(this, query);
        }

        public void Dispose() { }
    }

    /// <summary>The site and web of the current request: the deepest web whose URL starts the request's path.</summary>
    public class SPContext
    {
        public static SPContext Current
        {
            get
            {
                HttpContext http = HttpContext.Current;
                if (http == null) return null;
                SPContext context = http.Items[typeof(SPContext)] as SPContext;
                if (context == null)
                {
                    context = new SPContext();
                    context.Site = new SPSite(http.Request.RawUrl.Split('?')[0]);
                    context.Web = context.Site.OpenWeb();
                    http.Items[typeof(SPContext)] = context;
                }
                return context;
            }
        }

        public SPSite Site { get; private set; }
        public SPWeb Web { get; private set; }
    }

    public static class SPSecurity
    {
        public delegate void CodeToRunElevated();

        /// <summary>There is only one identity here: the delegate runs as it is.</summary>
        public static void RunWithElevatedPrivileges(CodeToRunElevated code)
        {
            code();
        }
    }
}
