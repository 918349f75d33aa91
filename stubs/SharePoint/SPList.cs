// Stand-in for SharePoint's lists, items, forms, attachments and users (assembly Microsoft.SharePoint,
// which cannot be had here), over the farm content of Farm.cs.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Microsoft.SharePoint
{
    public enum PAGETYPE { PAGE_DISPLAYFORM = 4, PAGE_NEWFORM = 8 }

    [Flags]
    public enum SPBasePermissions : long { AddListItems = 2 }

    public class SPListCollection
    {
        readonly SPWeb web;

        internal SPListCollection(SPWeb web) { this.web = web; }

        public SPList this[Guid id]
        {
            get
            {
                ListData list = web.Data.Lists.Find(l => l.ID == id);
                if (list == null) throw new ArgumentException("List does not exist: " + id);
                return new SPList(web, list);
            }
        }
    }

    /// <summary>A list of a web; with no list data, the site's user information list.</summary>
    public class SPList
    {
        readonly ListData data;

        internal SPList(SPWeb web, ListData data)
        {
            ParentWeb = web;
            this.data = data;
        }

        public SPWeb ParentWeb { get; private set; }
        public Guid ID { get { return data.ID; } }
        public string Title { get { return data.Title; } }
        public string ParentWebUrl { get { return ParentWeb.Data.Url; } }
        public SPFolder RootFolder { get { return new SPFolder(data.Url.Substring(data.Url.LastIndexOf('/') + 1)); } }
        public SPFormCollection Forms { get { return new SPFormCollection(data.Url); } }
        public string DefaultViewUrl { get { return WebPrefix + "/" + data.Url + "/AllItems.aspx"; } }

        string WebPrefix { get { return ParentWebUrl == "/" ? "" : ParentWebUrl; } }

        public bool DoesUserHavePermissions(SPBasePermissions permissions)
        {
            // This stub grants every permission, whatever is asked; SharePoint checks the current
            // user's rights on the list.
            return true;
        }

        public SPListItem GetItemById(int id)
        {
            if (data == null)
            {
                UserData user = Content.Farm.User(id);
                Dictionary<string, string> fields = new Dictionary<string, string>();
                fields["Title"] = user.Name;
                fields["Name"] = user.Login;
                fields["EMail"] = user.Email;
                fields["Picture"] = user.Picture;
                return new SPListItem(fields, null);
            }
            ItemData item = data.Items.Find(i => i.ID == id);
            if (item == null) throw new ArgumentException("Item does not exist: " + id);
            return new SPListItem(item.Fields, new SPAttachmentCollection(ParentWeb.Url + "/" + data.Url + "/Attachments/" + id + "/", item.Attachments));
        }
    }

    public class SPListItem
    {
        readonly Dictionary<string, string> fields;

        internal SPListItem(Dictionary<string, string> fields, SPAttachmentCollection attachments)
        {
            this.fields = fields;
            Attachments = attachments;
        }

        /// <summary>The field's value, null where the item has none.</summary>
        public object this[string field]
        {
            get
            {
                string value;
                // This gives the stored text, and a stored empty value as null; SharePoint's
                // indexer gives typed values, such as DateTime for date fields.
                return fields.TryGetValue(field, out value) && value != "" ? value : null;
            }
        }

        public SPAttachmentCollection Attachments { get; private set; }
    }

    public class SPAttachmentCollection : IEnumerable
    {
        readonly List<string> names;

        internal SPAttachmentCollection(string urlPrefix, List<string> names)
        {
            UrlPrefix = urlPrefix;
            this.names = names;
        }

        public string UrlPrefix { get; private set; }

        public IEnumerator GetEnumerator() { return names.GetEnumerator(); }
    }

    public class SPFolder
    {
        internal SPFolder(string name) { Name = name; }

        public string Name { get; private set; }
    }

    public class SPFormCollection
    {
        readonly string listUrl;

        internal SPFormCollection(string listUrl) { this.listUrl = listUrl; }

        public SPForm this[PAGETYPE type]
        {
            get
            {
                return new SPForm(listUrl + (type == PAGETYPE.PAGE_NEWFORM ? "/NewForm.aspx" : "/DispForm.aspx"));
            }
        }
    }

    public class SPForm
    {
        internal SPForm(string url) { Url = url; }

        /// <summary>The form's URL, relative to its web.</summary>
        public string Url { get; private set; }
    }

    public class SPUser
    {
        internal SPUser(UserData data)
        {
            Name = data.Name;
            LoginName = data.Login;
            Email = data.Email;
        }

        public string Name { get; private set; }
        public string LoginName { get; private set; }
        public string Email { get; private set; }
    }

    public class SPUserCollection
    {
        public SPUser GetByID(int id)
        {
            return new SPUser(Content.Farm.User(id));
        }
    }
}
