/*
 * Builds the HTML of an announcements rollup web part and writes it out, optionally through the
 * ASP.NET cache. Render either serves stored HTML or builds it into a string buffer, wrapping the
 * ajax loader or the full rollup in a div that carries CssClass, and caches that string when
 * htmlCacheDuration is positive. RenderRollup fills one RenderOptions and one RollupQueryData and
 * hands both to a RollupContext per site collection. When there are several collections, it merges
 * their rows by date; it then writes the header, tabs, sort menu, rows, pager state, child
 * controls and footer. BuildQuery supplies the SPSiteDataQuery, and RenderAjaxLoader instead
 * stores the settings under a fresh cache key for the async page.
 */
using System;
using System.Collections;
using System.IO;
using System.Security;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint;

// the author picture where there is none, on SharePoint 2010
[assembly: WebResource("WelsaNor.avatar.gif", "image/gif")]

namespace WelsaNor
{
    public partial class ValviRioRollup : WebPart
    {
        /// <summary>
        /// Both controls are optional. Render and RenderRollup test each for null, and RenderRollup
        /// leaves both out when it renders the other child controls, so each is written only once.
        /// </summary>
        private Button refreshButton;
        private DropDownList sortMenu;

        /// <summary>
        /// Writes the part's own outer element around the rollup (or, in ajax mode, around the loader of
        /// the async page), stores it when the HTML cache is on, and writes the cached HTML back while
        /// it is active. The trace and the refresh button follow and are never cached.
        /// </summary>
        protected override void Render(HtmlTextWriter writer)
        {
            // A disabled part writes nothing at all, including the trace and the refresh button.
            if (isDisabled) return;
            string html;
            // While the HTML cache is active, the stored string is written as it is, so none of
            // the rollup's queries run for this request.
            if (htmlCacheActive) html = (string)HttpContext.Current.Cache[htmlCacheKey];
            else
            {
                // The HTML is built in a separate buffer so the same string can be both cached and
                // written.
                StringWriter buffer = new StringWriter();
                HtmlTextWriter inner = new HtmlTextWriter(buffer);
                inner.Write("<div class=\"" + HttpUtility.HtmlAttributeEncode(CssClass) + "\">");
                if (ajax) RenderAjaxLoader(inner);
                else RenderRollup(inner);
                inner.Write("</div>");
                html = buffer.ToString();
                // The entry has an absolute expiry and no sliding window. With htmlCacheDuration
                // 10, it lapses ten minutes after this insert however often it is read; a value of
                // zero or less stores nothing.
                if (htmlCacheDuration > 0)
                    HttpContext.Current.Cache.Insert(htmlCacheKey, html, null, DateTime.Now.AddMinutes(htmlCacheDuration), TimeSpan.Zero);
            }
            writer.Write(html);
            // The button is written after the possibly cached HTML, so it is rendered fresh on
            // each request.
            if (refreshButton != null) refreshButton.RenderControl(writer);
            // debugOutput is inserted without encoding, as raw markup inside the list.
            if (trace) writer.Write("<ul class=AENRtrace>" + debugOutput + "</ul>");
        }

        private void RenderRollup(HtmlTextWriter writer)
        {
            string sortBy = "Created";
            string dtSortBy = "";
            // Without a sort menu the defaults stand: sort by Created, with an empty dtSortBy.
            if (sortMenu != null)
            {
                sortBy = sortMenu.SelectedValue;
                // The four date columns sort descending on their "2" column; for example, Modified
                // gives "Modified2 DESC". Any other column, such as Title, passes through
                // unchanged with no direction.
                bool isDate = (sortBy == "Created" || sortBy == "Modified" || sortBy == "Expires" || sortBy == "StartDate");
                dtSortBy = isDate ? sortBy + "2 DESC" : sortBy;
            }
            // Split always yields at least one element, so extraColumns[0] below exists even when
            // _ExtraColumn is empty.
            string[] extraColumns = _ExtraColumn.Split(';');
            string[] extraFormat = new string[extraColumns.Length];
            for (int i = 0; i < extraFormat.Length; i++) extraFormat[i] = "";

            RenderOptions renderOptions = new RenderOptions();
            renderOptions.TabNames = new ArrayList();
            renderOptions.nbrNewsItems = _NbrItems;
            renderOptions.nbrItemsPerList = _NbrItemsPerList;
            renderOptions.dateFormat = "d";
            renderOptions.showTimeDelta = _ShowTimeDelta;
            renderOptions.datePrefix = "";
            renderOptions.detailView = "";
            renderOptions.templateID = "104";
            renderOptions.bodyField = "Body";
            renderOptions.linkTarget = "";
            renderOptions.layoutTemplate = "";
            renderOptions.titleStyle = "";
            renderOptions.bodyStyle = "";
            renderOptions.pictureStyle = "";
            renderOptions.footerStyle = "";
            renderOptions.detailPopupTitle = "";
            renderOptions.auditColumn = "";
            renderOptions.clickColumn = "";
            renderOptions.nbrColumns = 3;
            // Likes need SharePoint 15 or later and the substring showlikes=1 anywhere in
            // _Options.
            renderOptions.showLikes = (SPVersion >= 15 && _Options.Contains("showlikes=1"));
            renderOptions.openLinkInDialog = _DetailViewPopup;
            renderOptions.dtSortBy = dtSortBy;
            renderOptions.featuredImageStyle = "";
            renderOptions.hasTabs = _Tabs;
            renderOptions.expires = "Expires";
            renderOptions.detailPopSPFx = (isSPFx && _DetailViewPopup);
            renderOptions.layout = _Layout;
            // the card template takes [rowClass] and [hidden] itself
            renderOptions.customItemContainer = (_Layout == Layouts.Cards);
            renderOptions.Owner = this;
            renderOptions.writer = writer;
            // An empty _SiteName gives the single entry "current". Otherwise each
            // semicolon-separated entry, trimmed below, names one site collection.
            string[] siteCollections = string.IsNullOrEmpty(_SiteName) ? new string[] { "current" } : _SiteName.Split(';');
            RollupQueryData queryData = new RollupQueryData();
            queryData.newFlagDays = 2;
            queryData.webLCID = SPContext.Current.Web.Language.ToString();
            // Any second entry, even an empty one left by a trailing semicolon, switches to the
            // merge path at the end.
            queryData.multipleSiteCollections = (siteCollections.Length > 1);
            queryData.query = BuildQuery(extraColumns);
            queryData.titleField = "Title";
            queryData.authorField = "Author";
            queryData.moreText = _MoreText;
            queryData.catName = "Category";
            queryData.extraColumn = _ExtraColumn;
            queryData.extraColumns = extraColumns;
            queryData.extraFormat = extraFormat;
            queryData.extraColumnOne = extraColumns[0];
            queryData.showPictures = _ShowPictures;
            queryData.showAttachments = _ShowAttachments;
            queryData.sourceUrl = true;
            queryData.dataColumns = new ArrayList();
            queryData.propertyFilter = _PropertyFilter;
            queryData.hasIncludes = !string.IsNullOrEmpty(_IncludeLists);
            queryData.includes = _IncludeLists.Split(';');
            queryData.sortBy = sortBy;
            queryData.showDateField = "Created";
            queryData.itemStyle = _ItemStyle;
            queryData.rowStyle = "";
            queryData.wpTitle = Title;
            queryData.pageUrl = Page.Request.Url.ToString();
            queryData.itemListPaths = new ArrayList();
            queryData.rss = "";
            queryData.thumbnailHeight = _ThumbnailHeight;
            queryData.more = _More;
            queryData.showSiteName = _ShowSiteName;
            queryData.showListName = _ShowListName;
            queryData.showAuthor = _ShowAuthor;
            queryData.cardWidth = 220;
            queryData.cardHeight = 300;
            queryData.newItemURL = "";
            queryData.userAccount = "";
            queryData.rows = new ArrayList();
            // The array has a fixed 999 slots. Slots that no build fills stay null, and the merge
            // below stops at the first null.
            queryData.rowDates = new string[999];
            // This is integer division: 100 / 3 gives 33.
            queryData.columnWidth = 100 / renderOptions.nbrColumns;
            queryData.currentGroup = "";
            queryData.detailViewPopup = _DetailViewPopup;
            queryData.firstCategory = "";
            queryData.currentGroupName = "";
            queryData.showDate = _ShowDate;

            // Each site collection gets its own context but shares the same queryData and
            // renderOptions, so rows, rowDates and TabNames collect across all of them.
            foreach (string siteCollection in siteCollections)
            {
                RollupContext context = new RollupContext();
                context.queryData = queryData;
                context.renderOptions = renderOptions;
                context.siteCollection = siteCollection.Trim();
                // A failure in one site collection adds an encoded error line, with
                // renderOptions.reason, to rollupHtml, and the loop moves on to the next
                // collection.
                try { context.BuildRollup(); }
                catch (Exception ex) { rollupHtml += "<br>Rollup Error (" + renderOptions.reason + "): " + HttpUtility.HtmlEncode(ex.Message); }
            }
            if (queryData.multipleSiteCollections)
            {
                // newest first across the site collections: the dates lead each "date|row" entry, the empty entries sort last
                string[] dates = queryData.rowDates;
                // Sort orders the entries as text, so the leading date part decides the order.
                Array.Sort(dates);
                Array.Reverse(dates);
                // The loop stops at the first null slot or after _NbrItems entries. An entry
                // ending in "|7" appends rows[7].
                for (int i = 0; i < dates.Length && dates[i] != null && i < _NbrItems; i++)
                    rollupHtml += queryData.rows[int.Parse(dates[i].Substring(dates[i].IndexOf('|') + 1))];
            }

            writer.Write(_Header);
            // Tabs need both the setting and at least one tab name collected during the builds.
            if (_Tabs && renderOptions.TabNames.Count > 0)
            {
                // The handler shows each AENRcat element under the link's grandparent whose class
                // list contains the tab's class, and hides the rest. Returning false keeps the "#"
                // link from navigating.
                writer.Write("<script>function AENRtab(a,c){var d=a.parentNode.parentNode.getElementsByClassName('AENRcat');"
                    + "for(var i=0;i<d.length;i++)d[i].style.display=(' '+d[i].className+' ').indexOf(' '+c+' ')<0?'none':'';return false;}</script>");
                writer.Write("<div class=AENRtabs>");
                // Spaces become underscores to match a class name, and quotes are escaped for the
                // script string before the whole handler is attribute-encoded. For example, "Team
                // News" calls AENRtab(this,'Team_News').
                foreach (string tab in renderOptions.TabNames)
                    writer.Write("<a href='#' class=AENRtab onclick=\"" + HttpUtility.HtmlAttributeEncode("return AENRtab(this,'" + tab.Replace(" ", "_").Replace("'", "\\'") + "')")
                        + "\">" + HttpUtility.HtmlEncode(tab) + "</a> ");
                writer.Write("</div>");
            }
            if (sortMenu != null)
            {
                writer.Write("<div class=AENRsort>");
                sortMenu.RenderControl(writer);
                writer.Write("</div>");
            }
            // the rows of these layouts are table rows
            bool rows = (_Layout == Layouts.Grid || _Layout == Layouts.single);
            if (rows) writer.Write("<table class=AENR" + _Layout + " width=100% cellpadding=0 cellspacing=0>");
            writer.Write(rollupHtml);
            if (rows) writer.Write("</table>");
            // Cards end with a clearing div so that later output starts below them.
            if (_Layout == Layouts.Cards) writer.Write("<div style='clear:both'></div>");
            if (paging)
            {
                // This is ceiling division with at least one page: count 23 and pageSize 10 give 3
                // pages, and count 0 gives 1.
                int pages = Math.Max(1, (queryData.count + pageSize - 1) / pageSize);
                // pageNbr is zero-based, so the first of three pages reads " 1 / 3 ".
                pager.Text = " " + (pageNbr + 1) + " / " + pages + " ";
                prev.Visible = (pageNbr > 0);
                next.Visible = (pageNbr + 1 < pages);
            }
            // The remaining child controls are rendered here. The sort menu and refresh button are
            // left out because they are written in their own places.
            foreach (Control child in Controls)
                if (child != sortMenu && child != refreshButton) child.RenderControl(writer);
            writer.Write(_Footer);
        }

        /// <summary>
        /// The announcements (template 104) of the webs in scope, with every column the rollup reads,
        /// filtered by Category and SuppressExpired, newest first.
        /// </summary>
        private SPSiteDataQuery BuildQuery(string[] extraColumns)
        {
            // These are the columns the rollup always reads; the extra columns, sort columns and
            // property filter names are added after them.
            ArrayList fields = new ArrayList(new string[] { "Title", "Body", "Author", "Created", "Modified", "Expires", "Category", "Attachments" });
            ArrayList more = new ArrayList(extraColumns);
            more.AddRange(_SortBy.Split(';'));
            // Each [@Name] token in the property filter adds Name; for example, "[@Dept]" adds
            // Dept.
            foreach (Match m in Regex.Matches(_PropertyFilter, @"\[@([^\]]+)\]")) more.Add(m.Groups[1].Value);
            foreach (string field in more)
                if (field.Trim() != "" && !fields.Contains(field.Trim())) fields.Add(field.Trim());
            string viewFields = "";
            // Nullable='TRUE' keeps lists that lack one of these fields in the results instead of
            // dropping them from the site data query.
            foreach (string field in fields) viewFields += "<FieldRef Name='" + SecurityElement.Escape(field) + "' Nullable='TRUE' />";

            string where = "";
            if (!string.IsNullOrEmpty(_Category))
            {
                // CAML's Or takes exactly two operands, so the categories nest: A;B;C becomes
                // Or(Or(A,B),C).
                foreach (string cat in _Category.Split(';'))
                {
                    string eq = "<Eq><FieldRef Name='Category' /><Value Type='Text'>" + SecurityElement.Escape(cat.Trim()) + "</Value></Eq>";
                    where = (where == "") ? eq : "<Or>" + where + eq + "</Or>";
                }
            }
            if (_SuppressExpired)
            {
                // An announcement counts as current when it has no Expires value or expires today
                // or later.
                string current = "<Or><IsNull><FieldRef Name='Expires' /></IsNull><Geq><FieldRef Name='Expires' /><Value Type='DateTime'><Today /></Value></Geq></Or>";
                where = (where == "") ? current : "<And>" + where + current + "</And>";
            }

            SPSiteDataQuery query = new SPSiteDataQuery();
            query.Lists = "<Lists ServerTemplate='104' />";
            // Recursive covers the current web and its subwebs; otherwise every web of the site
            // collection is searched.
            query.Webs = _SubsitesOnly ? "<Webs Scope='Recursive' />" : "<Webs Scope='SiteCollection' />";
            query.ViewFields = viewFields;
            // The query always orders by Created descending, whatever the sort menu says. The
            // Where element is left out when there is no condition.
            query.Query = (where == "" ? "" : "<Where>" + where + "</Where>") + "<OrderBy><FieldRef Name='Created' Ascending='FALSE' /></OrderBy>";
            return query;
        }

        /// <summary>
        /// Stores the part's values, in the order CreateChildControls reads them back, under a new key,
        /// and writes the container that the async page is loaded into, with AENRpaging for its pager.
        /// </summary>
        private void RenderAjaxLoader(HtmlTextWriter writer)
        {
            // A new key is made on every render, so each page view stores its own settings entry.
            string key = Guid.NewGuid().ToString("N");
            // The values are joined with ¦ in this exact order. Adding or moving one means
            // changing the reader in CreateChildControls to match.
            string[] args = {
                _NbrItems.ToString(), _NbrItemsPerList.ToString(), _ItemStyle, _More.ToString(), _MoreText,
                _SuppressHtml.ToString(), _ShowPictures.ToString(), _ThumbnailHeight.ToString(), _DefaultThumbnail,
                _PageSize.ToString(), _ShowAttachments.ToString(), _ShowAuthor.ToString(), _ShowListName.ToString(),
                _ShowSiteName.ToString(), _ShowDate.ToString(), _ShowTimeDelta.ToString(), _NewFlag.ToString(),
                _DetailViewPopup.ToString(), _ExtraColumn, _Layout.ToString(), _Header, _Footer, _IncludeLists,
                _Category, _PropertyFilter, _SiteName, _SubsitesOnly.ToString(), _SuppressExpired.ToString(),
                _SortBy, _CacheDuration.ToString(), _Options, _LicenseKey, _InstallDate.ToString()
            };
            // The expiry is sliding: the entry lives as long as it is read at least once an hour.
            HttpContext.Current.Cache.Insert("AENRArgs_" + key, string.Join("¦", args), null,
                System.Web.Caching.Cache.NoAbsoluteExpiration, TimeSpan.FromHours(1));
            string url = layouts + "/WelsaNor/AENRAsync.aspx?aenrkey=" + key;
            // AENRpaging(n) replaces the container's content with the #AENRasync fragment of page
            // n of the async page. It uses jQuery's load, so jQuery must be on the page. Page 0
            // loads once the document is ready.
            writer.Write("<div id='AENR" + key + "' class=AENRajax></div><script>function AENRpaging(n){jQuery('#AENR" + key
                + "').load('" + url + "&AENRpage='+n+' #AENRasync');}jQuery(function(){AENRpaging(0);});</script>");
        }
    }
}
