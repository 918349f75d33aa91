// Stand-in for SharePoint's cross-site query, SPWeb.GetSiteData (assembly Microsoft.SharePoint, which
// cannot be had here): it selects the webs and lists, evaluates the CAML Where and orders the items of
// the farm content of Farm.cs, and returns them as SharePoint does, one row per item.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Xml;

namespace Microsoft.SharePoint
{
    /// <summary>
    /// Unlike SharePoint's SPSiteDataQuery, this stub has no RowLimit, so Run returns every
    /// matching item.
    /// </summary>
    public class SPSiteDataQuery
    {
        public string Lists { get; set; }
        public string ViewFields { get; set; }
        public string Webs { get; set; }
        public string Query { get; set; }
    }

    internal static class SiteDataQuery
    {
        public static DataTable Run(SPWeb web, SPSiteDataQuery query)
        {
            string scope = Attribute(query.Webs, "Scope");
            string template = Attribute(query.Lists, "ServerTemplate");
            XmlElement caml = Parse("<Query>" + query.Query + "</Query>");
            XmlElement where = caml["Where"];

            DataTable table = new DataTable();
            List<string> fields = new List<string> { "ListId", "WebId", "ID" };
            foreach (XmlElement f in Parse("<ViewFields>" + query.ViewFields + "</ViewFields>").SelectNodes("FieldRef"))
                if (!fields.Contains(f.GetAttribute("Name"))) fields.Add(f.GetAttribute("Name"));
            foreach (string f in fields) table.Columns.Add(f, typeof(string));

            List<ItemData> items = new List<ItemData>();
            List<ListData> lists = new List<ListData>();
            foreach (WebData w in web.Site.Data.Webs)
            {
                bool inScope = scope == "SiteCollection" || w == web.Data || (scope == "Recursive" && Content.Within(w.Url, web.Data.Url));
                if (!inScope) continue;
                foreach (ListData list in w.Lists)
                {
                    if (template != null && list.Template != template) continue;
                    foreach (ItemData item in list.Items)
                        if (where == null || Matches((XmlElement)where.FirstChild, item))
                        {
                            items.Add(item);
                            lists.Add(list);
                        }
                }
            }

            int[] order = new int[items.Count];
            for (int i = 0; i < order.Length; i++) order[i] = i;
            XmlElement orderBy = caml["OrderBy"];
            if (orderBy != null)
            {
                XmlNodeList keys = orderBy.SelectNodes("FieldRef");
                Array.Sort(order, (a, b) =>
                {
                    foreach (XmlElement key in keys)
                    {
                        string name = key.GetAttribute("Name");
                        int c = Compare(items[a].Value(name), items[b].Value(name));
                        if (key.GetAttribute("Ascending").ToUpper() == "FALSE") c = -c;
                        if (c != 0) return c;
                    }
                    return a.CompareTo(b);
                });
            }

            foreach (int i in order)
            {
                DataRow row = table.NewRow();
                row["ListId"] = lists[i].ID.ToString("B").ToUpper();
                row["WebId"] = lists[i].Web.ID.ToString("B").ToUpper();
                for (int f = 2; f < fields.Count; f++) row[f] = items[i].Value(fields[f]);
                table.Rows.Add(row);
            }
            return table;
        }

        static XmlElement Parse(string xml)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);
            return doc.DocumentElement;
        }

        static string Attribute(string xml, string name)
        {
            if (string.IsNullOrEmpty(xml)) return null;
            XmlElement e = Parse(xml);
            return e.HasAttribute(name) ? e.GetAttribute(name) : null;
        }

        static bool Matches(XmlElement condition, ItemData item)
        {
            switch (condition.Name)
            {
                case "And":
                    return Matches((XmlElement)condition.ChildNodes[0], item) && Matches((XmlElement)condition.ChildNodes[1], item);
                case "Or":
                    return Matches((XmlElement)condition.ChildNodes[0], item) || Matches((XmlElement)condition.ChildNodes[1], item);
            }
            string actual = item.Value(condition["FieldRef"].GetAttribute("Name"));
            if (condition.Name == "IsNull") return actual == "";
            if (condition.Name == "IsNotNull") return actual != "";
            if (actual == "") return false;

            XmlElement value = condition["Value"];
            // The OffsetDays attribute of Today is ignored here, unlike SharePoint, which shifts
            // today's date by it.
            string expected = value["Today"] != null ? DateTime.Today.ToString(Content.DateFormat, CultureInfo.InvariantCulture) : value.InnerText;
            string type = value.GetAttribute("Type");
            int c;
            if (type == "DateTime")
                c = DateTime.Parse(actual, CultureInfo.InvariantCulture).CompareTo(DateTime.Parse(expected, CultureInfo.InvariantCulture));
            else
                c = string.Compare(actual, expected, StringComparison.OrdinalIgnoreCase);

            switch (condition.Name)
            {
                case "Eq": return c == 0;
                case "Neq": return c != 0;
                case "Lt": return c < 0;
                case "Leq": return c <= 0;
                case "Gt": return c > 0;
                case "Geq": return c >= 0;
                case "Contains": return actual.IndexOf(expected, StringComparison.OrdinalIgnoreCase) >= 0;
            }
            // Other CAML comparisons, such as BeginsWith and In, throw in this stub, whereas
            // SharePoint evaluates them.
            throw new NotSupportedException("CAML element " + condition.Name);
        }

        /// <summary>Numbers compare as numbers; text, and dates as SharePoint writes them, as text.</summary>
        static int Compare(string a, string b)
        {
            double x, y;
            if (double.TryParse(a, NumberStyles.Float, CultureInfo.InvariantCulture, out x) &&
                double.TryParse(b, NumberStyles.Float, CultureInfo.InvariantCulture, out y))
                return x.CompareTo(y);
            return string.CompareOrdinal(a, b);
        }
    }
}
