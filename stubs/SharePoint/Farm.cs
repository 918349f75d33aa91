// Stand-in for SharePoint's farm and its content database (assembly Microsoft.SharePoint, which cannot
// be had here). The content of the farm is read once per application from the XML file that the
// site's web.config names under appSettings "SPContent": the build version, the users, the current
// user's login, the site collections with their webs, lists and items.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Web.Hosting;
using System.Xml;

namespace Microsoft.SharePoint.Administration
{
    public class SPFarm
    {
        public static SPFarm Local { get { return new SPFarm(); } }

        /// <summary>
        /// This gives the version attribute of the content file, whereas SharePoint reports the
        /// build installed on the farm.
        /// </summary>
        public Version BuildVersion { get { return Content.Farm.Version; } }
    }
}

namespace Microsoft.SharePoint
{
    internal class Content
    {
        public const string DateFormat = "yyyy-MM-dd HH:mm:ss";
        static Content farm;
        static readonly object loadLock = new object();

        public Version Version;
        public string CurrentLogin;
        public List<UserData> Users = new List<UserData>();
        public List<SiteData> Sites = new List<SiteData>();

        public static Content Farm
        {
            get
            {
                lock (loadLock)
                {
                    if (farm == null) farm = Load(ConfigurationManager.AppSettings["SPContent"]);
                    return farm;
                }
            }
        }

        static Content Load(string path)
        {
            if (path.StartsWith("~")) path = HostingEnvironment.MapPath(path);
            XmlDocument doc = new XmlDocument();
            doc.Load(path);
            XmlElement root = doc.DocumentElement;
            Content c = new Content();
            c.Version = new Version(root.GetAttribute("version"));
            c.CurrentLogin = root.GetAttribute("currentUser");
            foreach (XmlElement u in root.SelectNodes("user"))
                c.Users.Add(new UserData
                {
                    ID = int.Parse(u.GetAttribute("id")),
                    Name = u.GetAttribute("name"),
                    Login = u.GetAttribute("login"),
                    Email = u.GetAttribute("email"),
                    Picture = u.GetAttribute("picture")
                });
            foreach (XmlElement s in root.SelectNodes("site"))
            {
                SiteData site = new SiteData { Url = s.GetAttribute("url") };
                c.Sites.Add(site);
                foreach (XmlElement w in s.SelectNodes("web"))
                {
                    WebData web = new WebData
                    {
                        ID = new Guid(w.GetAttribute("id")),
                        Url = w.GetAttribute("url"),
                        Title = w.GetAttribute("title"),
                        Logo = w.GetAttribute("logo"),
                        Language = uint.Parse(w.GetAttribute("language")),
                        Site = site
                    };
                    site.Webs.Add(web);
                    foreach (XmlElement l in w.SelectNodes("list"))
                    {
                        ListData list = new ListData
                        {
                            ID = new Guid(l.GetAttribute("id")),
                            Title = l.GetAttribute("title"),
                            Url = l.GetAttribute("url"),
                            Template = l.GetAttribute("template"),
                            Web = web
                        };
                        web.Lists.Add(list);
                        foreach (XmlElement i in l.SelectNodes("item"))
                        {
                            ItemData item = new ItemData { ID = int.Parse(i.GetAttribute("id")) };
                            if (i.GetAttribute("attachments") != "")
                                item.Attachments.AddRange(i.GetAttribute("attachments").Split(';'));
                            foreach (XmlElement f in i.SelectNodes("f"))
                                item.Fields[f.GetAttribute("n")] = ResolveDate(f.InnerText);
                            list.Items.Add(item);
                        }
                    }
                }
            }
            return c;
        }

        /// <summary>
        /// A date may be given relative to the day the content is loaded, as "today-3 09:30", so that
        /// the content stays new; it is stored as SharePoint writes dates.
        /// </summary>
        static string ResolveDate(string value)
        {
            Match m = Regex.Match(value, @"^today([+-][0-9]+)?( [0-9]{1,2}:[0-9]{2})?$");
            if (!m.Success) return value;
            DateTime date = DateTime.Today;
            if (m.Groups[1].Success) date = date.AddDays(int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture));
            if (m.Groups[2].Success) date = date.Add(TimeSpan.Parse(m.Groups[2].Value.Trim(), CultureInfo.InvariantCulture));
            return date.ToString(DateFormat, CultureInfo.InvariantCulture);
        }

        /// <summary>True when the server-relative path is the URL or lies below it.</summary>
        public static bool Within(string path, string url)
        {
            return url == "/" || path == url || path.StartsWith(url + "/");
        }

        /// <summary>The user whose login is the current user's, if any.</summary>
        public UserData CurrentUser
        {
            get { return Users.Find(u => u.Login == CurrentLogin); }
        }

        public UserData User(int id)
        {
            UserData user = Users.Find(u => u.ID == id);
            if (user == null) throw new ArgumentException("User cannot be found: " + id);
            return user;
        }

        public ListData List(Guid id)
        {
            foreach (SiteData s in Sites)
                foreach (WebData w in s.Webs)
                {
                    ListData list = w.Lists.Find(l => l.ID == id);
                    if (list != null) return list;
                }
            return null;
        }
    }

    internal class UserData { public int ID; public string Name, Login, Email, Picture; }

    internal class SiteData
    {
        public string Url;
        public List<WebData> Webs = new List<WebData>();
    }

    internal class WebData
    {
        public Guid ID;
        public string Url, Title, Logo;
        public uint Language;
        public SiteData Site;
        public List<ListData> Lists = new List<ListData>();
    }

    internal class ListData
    {
        public Guid ID;
        public string Title, Url, Template;
        public WebData Web;
        public List<ItemData> Items = new List<ItemData>();
    }

    internal class ItemData
    {
        public int ID;
        public Dictionary<string, string> Fields = new Dictionary<string, string>();
        public List<string> Attachments = new List<string>();

        /// <summary>The item's value of a field as SharePoint writes it; "" where the item lacks it.</summary>
        public string Value(string field)
        {
            if (field == "ID") return ID.ToString();
            if (field == "Attachments") return Attachments.Count > 0 ? "1" : "0";
            string value;
            return Fields.TryGetValue(field, out value) ? value : "";
        }
    }
}
