/*
 * Builds the HTML for a rollup of list items gathered across a SharePoint site collection, which
 * is either the current one or one opened from a configured URL. BuildRollup runs the site data
 * query, or copies a table held in the ASP.NET cache, adds DateTime shadow columns whose names end
 * in "2", then sorts and filters a DataView with a property filter whose tokens are replaced by
 * dates, user details and query string values. It then walks the view row by row, opening each
 * item's web and list and applying per-list limits, grouping, include and exclude masks and
 * paging, before assembling link, title, body, picture and footer markup for the configured
 * layout. Rendered items are appended to Owner.rollupHtml, or stored in queryData.rows with
 * sortable date keys when several site collections are merged, while RSS fragments accumulate in
 * queryData.rss. The counters and lists in queryData carry state from one row to the next, and
 * renderOptions.reason is moved forward as each stage starts.
 */
using System;
using System.Diagnostics;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.UI.HtmlControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using System.Data;
using System.Globalization;

namespace WelsaNor
{
    public partial class ValviRioRollup : System.Web.UI.WebControls.WebParts.WebPart
    {
        private sealed partial class RollupContext
        {
            /// <summary>
            /// Reads siteCollection, queryData and renderOptions as they are when called and writes
            /// results into queryData and renderOptions.Owner. renderOptions.writer is only written
            /// to when the site data query itself fails, and that is also the only point where the
            /// method returns early.
            /// </summary>
            public void BuildRollup()
            {
                // Stays empty for the current site collection. It is used later to prefix a
                // relative embedded image src, so relative image paths are only made absolute for
                // an external site collection.
                string siteUrl = "";
                // The literal "current" selects the context site; any other value is passed to the
                // SPSite constructor as a URL.
                if (siteCollection != "current")
                {
                    queryData.mySite = new SPSite(siteCollection);
                    // Keeps only the protocol and host of the external site collection, with no
                    // path, so a server-relative image src can be appended to it.
                    siteUrl = queryData.mySite.Protocol + "//" + queryData.mySite.HostName;
                    if (renderOptions.Owner.trace) renderOptions.Owner.debugOutput += "<br>Sitecollection URL=" + siteUrl;
                }
                else queryData.mySite = SPContext.Current.Site;
                DataTable listData;
                DataView dataView = null;
                // The conditional makes the using statement dispose the SPSite only when this
                // method created it; using on null is allowed in C# and disposes nothing, so
                // SPContext's own site is left open.
                using (siteCollection != "current" ? queryData.mySite : null)
                using (SPWeb rootWeb = queryData.mySite.OpenWeb())
                {
                    // renderOptions.reason is raised step by step through the method, so its last
                    // value shows how far processing got.
                    renderOptions.reason = 10;
                    // count is reset for this call. It counts both rendered items and items passed
                    // over by paging, and it limits the total against nbrNewsItems.
                    queryData.count = 0;
                    if (renderOptions.Owner.trace) renderOptions.Owner.debugOutput += "..opened";
                    // The key joins a fixed prefix, the web part ID and the siteCollection text,
                    // so each web part instance on each site collection has its own cached table.
                    string cacheKey = "ValviRio" + renderOptions.Owner.ID + siteCollection;
                    // loc records the step reached inside the try so the catch can report it. The
                    // value 2 means the query itself failed, which is the one case the catch
                    // treats as fatal.
                    int loc = 1;
                    try
                    {
                        // The query is re-run when nothing is cached or when _CacheDuration is 0,
                        // which turns caching off.
                        if (System.Web.HttpContext.Current.Cache[cacheKey] == null || renderOptions.Owner._CacheDuration == 0)
                        {        // If the cache object is empty, then create a DataView of the data in the web                  
                            // With caching off, an entry left from an earlier setting is removed
                            // so a later request with caching back on cannot read it.
                            if (System.Web.HttpContext.Current.Cache[cacheKey] != null) System.Web.HttpContext.Current.Cache.Remove(cacheKey);
                            loc = 2;
                            if (renderOptions.Owner.trace) renderOptions.Owner.debugOutput += "<br>starting SiteDataQuery..";
                            // GetSiteData runs the SPSiteDataQuery in queryData.query across the
                            // lists under rootWeb and returns one DataTable row per matching item.
                            listData = rootWeb.GetSiteData(queryData.query);
                            if (renderOptions.Owner.trace) renderOptions.Owner.debugOutput += "OK";
                            // Only a positive duration stores anything. A negative value skips the
                            // insert, and because the check above only tests for 0, it then
                            // behaves like a cache miss on every request.
                            if (renderOptions.Owner._CacheDuration > 0)
                            {
                                // A copy is cached so the shadow columns added below to listData
                                // never reach the cached table. The expiry is absolute: with a
                                // duration of 15, the entry expires 15 minutes after insertion
                                // however often it is read, since a zero TimeSpan means no sliding
                                // expiration.
                                System.Web.HttpContext.Current.Cache.Insert(cacheKey, listData.Copy(), null, DateTime.Now.AddMinutes(renderOptions.Owner._CacheDuration), System.TimeSpan.Zero);
                                if (renderOptions.Owner.trace) renderOptions.Owner.debugOutput += "<li>Data added to cache..";
                            }
                        }
                        else
                        {
                            if (renderOptions.Owner.trace) renderOptions.Owner.debugOutput += "<li>fetching Data from cache  using " + cacheKey;
                            // if there is already cached data for this query instance, then retrieve a copy of it from the cache (each request adds its own columns)
                            listData = ((System.Data.DataTable)System.Web.HttpContext.Current.Cache[cacheKey]).Copy();
                        }
                        if (renderOptions.Owner.trace) renderOptions.Owner.debugOutput += "<br>Nbr. of rows=" + listData.Rows.Count;
                        // Reached only once listData holds the query or cache result.
                        renderOptions.reason = 11;
                        loc = 31;
                        try
                        {
                            // The four DateTime columns hold parsed copies of string date fields,
                            // so sort and filter expressions that name them compare real dates
                            // instead of text.
                            DataColumn myColumn = new DataColumn();
                            myColumn.DataType = System.Type.GetType("System.DateTime");
                            myColumn.ColumnName = "Created2";
                            listData.Columns.Add(myColumn);

                            myColumn = new DataColumn();
                            myColumn.DataType = System.Type.GetType("System.DateTime");
                            myColumn.ColumnName = "Modified2";
                            listData.Columns.Add(myColumn);

                            myColumn = new DataColumn();
                            myColumn.DataType = System.Type.GetType("System.DateTime");
                            // The shadow column for the configured expiry field takes its name
                            // with "2" appended. If expires matched one of the fixed names, this
                            // Add would throw and the catch would skip the StartDate2 column too.
                            myColumn.ColumnName = renderOptions.expires + "2";
                            listData.Columns.Add(myColumn);

                            myColumn = new DataColumn();
                            myColumn.DataType = System.Type.GetType("System.DateTime");
                            myColumn.ColumnName = "StartDate2";
                            listData.Columns.Add(myColumn);
                        }
                        catch (Exception e)
                        {
                            // A failure is logged and processing goes on; any shadow column that
                            // was not added makes the later writes to it fail inside the per-cell
                            // catch.
                            renderOptions.Owner.debugOutput += "<li>DataColumn Add Error: " + e.Message;
                        }
                        loc = 32;
                        // Create a DataView of the retrieved data.
                        dataView = new System.Data.DataView(listData);
                        // rowsProcessed only limits the trace of column names and date values to
                        // the first row.
                        int rowsProcessed = 0;
                        if (renderOptions.Owner.trace) renderOptions.Owner.debugOutput += "<li>Data Columns=";

                        // Dates are parsed with the invariant culture, so the result does not
                        // depend on the culture of the request thread.
                        System.Globalization.CultureInfo invariant = System.Globalization.CultureInfo.InvariantCulture;

                        // Sort and RowFilter are assigned only after this loop, so the view lists
                        // rows in table order while their shadow cells are written here.
                        foreach (System.Data.DataRowView row in dataView)
                        {
                            // Iterates every column, including the new shadow columns. Their
                            // captions end in "2" and do not match the date names, so they are not
                            // treated as sources.
                            foreach (System.Data.DataColumn column in row.Row.Table.Columns)
                            {
                                string name = column.Caption;
                                if (renderOptions.Owner.trace && rowsProcessed == 0) renderOptions.Owner.debugOutput += "<br>-" + name;
                                // A column counts as a date source if its caption is Created,
                                // Modified, StartDate or the configured expiry field, or if it
                                // equals any entry of queryData.dataColumns, as checked just
                                // below.
                                bool isDateColumn = (name == "Created" || name == "Modified" || name == renderOptions.expires || name == "StartDate");
                                for (int i = 0; i < queryData.dataColumns.Count; i++)
                                {
                                    if (name == queryData.dataColumns[i].ToString()) isDateColumn = true;
                                }

                                if (isDateColumn)
                                { // if date column
                                    if (rowsProcessed == 0 && renderOptions.Owner.trace) renderOptions.Owner.debugOutput += "|Date";
                                    try
                                    {
                                        // Empty cells are skipped and leave the shadow cell as
                                        // DBNull, which sorts as a null value and makes filter
                                        // comparisons on it false.
                                        if (!string.IsNullOrEmpty(row[name].ToString()))
                                        {
                                            if (rowsProcessed == 0 && renderOptions.Owner.trace) renderOptions.Owner.debugOutput += "=" + row[name].ToString();
                                            DateTime myDate = DateTime.Parse(row[name].ToString(), invariant);
                                            if (rowsProcessed == 0 && renderOptions.Owner.trace) renderOptions.Owner.debugOutput += "|" + myDate;
                                            // Stores the parsed value in the matching shadow
                                            // column, for example Modified into Modified2.
                                            row[name + "2"] = myDate;
                                        }
                                    }
                                    catch (Exception e)
                                    {
                                        // Each failing cell adds one visible message to the
                                        // rendered output and the loop goes on with the next
                                        // column.
                                        renderOptions.Owner.rollupHtml += "<br>Date Column Error: " + e.Message;
                                        if (renderOptions.Owner.trace) renderOptions.Owner.debugOutput += "<br>Date Column Error: " + e.Message + "<br>" + e.StackTrace;
                                    }
                                } // end if date column
                            } // for each column
                            // Counted per row, after all of its columns.
                            rowsProcessed++;
                        } // end for
                        loc = 4;
                        // Sorting by WebId places rows of the same web together. Any other sort
                        // comes from dtSortBy, which must be a valid DataView sort expression over
                        // the table's columns, such as a shadow column with ASC or DESC.
                        if (queryData.sortBy == "WebId")
                        {
                            if (renderOptions.Owner.trace) renderOptions.Owner.debugOutput += "<li>DataView sorted by Web ID";
                            dataView.Sort = " WebId ASC";
                        }
                        else
                        {
                            if (!string.IsNullOrEmpty(renderOptions.dtSortBy))
                            {
                                if (renderOptions.Owner.trace) renderOptions.Owner.debugOutput += "<li>DataView sorted by " + renderOptions.dtSortBy;
                                dataView.Sort = " " + renderOptions.dtSortBy;
                            }
                        }
                        // Because && binds tighter than ||, the block runs either for a non-empty
                        // filter that does not start with "@", or whenever audit is on. With audit
                        // on and a null propertyFilter, the first Replace throws and the outer
                        // catch logs it with loc 4, leaving the view unfiltered.
                        if (!string.IsNullOrEmpty(queryData.propertyFilter) && !queryData.propertyFilter.StartsWith("@") || renderOptions.audit)
                        {
                            string filter = queryData.propertyFilter;
                            // URL-encoded braces and hyphens are decoded first, so tokens stored
                            // in encoded form, such as %7Btoday%7D, are still found by the token
                            // replacements below.
                            filter = filter.Replace("%7B", "{");
                            filter = filter.Replace("%7D", "}");
                            filter = filter.Replace("%2D", "-");
                            // These are plain substring replacements that redirect date
                            // comparisons to the shadow columns. For example "[@Created] >
                            // {today}" becomes "[@Created2] > {today}" here and ends up as
                            // "[Created2] > #m/d/yyyy#" once brackets and tokens are handled.
                            filter = filter.Replace("Created", "Created2");
                            filter = filter.Replace("Modified", "Modified2");
                            filter = filter.Replace(renderOptions.expires, renderOptions.expires + "2");
                            for (int i = 0; i < queryData.dataColumns.Count; i++)
                            {
                                // A bracketed reference to a configured date column is replaced by
                                // its shadow name without brackets, for example "[@EventDate]"
                                // becomes "EventDate2" when EventDate is listed in dataColumns.
                                filter = filter.Replace("[@" + queryData.dataColumns[i] + "]", queryData.dataColumns[i] + "2");
                            }
                            // Any remaining "[@name]" references become "[name]", the bracketed
                            // column syntax used by DataView expressions.
                            filter = filter.Replace("[@", "[");
                            // Token handling is skipped entirely when no opening brace is left in
                            // the filter.
                            if (filter.Contains("{"))
                            {// there are tokenized columns to be replaced with actual values
                                // {filter} takes the value of Owner.myConnField as it is, without
                                // quote doubling.
                                filter = filter.Replace("{filter}", renderOptions.Owner.myConnField);
                                // Builds month/day/year without zero padding, for example month 3
                                // and day 7 give "3/7/" plus the year, wrapped in # signs, which
                                // DataView expressions read as a date literal.
                                string current = DateTime.Today.Month + "/" + DateTime.Today.Day + "/" + DateTime.Today.Year;
                                // {now} adds hours, minutes and seconds to the same date, also
                                // without padding.
                                string currentTime = current + " " + DateTime.Now.Hour + ":" + DateTime.Now.Minute + ":" + DateTime.Now.Second;
                                filter = filter.Replace("{today}", "#" + current + "#");
                                filter = filter.Replace("{now}", "#" + currentTime + "#");
                                try
                                {
                                    // Handles only the first {today+N}. With "Due2 < {today+7}",
                                    // the digits start 7 characters after the brace, so Substring
                                    // yields "7" and the token is spliced out and replaced by the
                                    // date seven days ahead.
                                    if (filter.Contains("{today+"))
                                    {
                                        int tLoc = filter.IndexOf("{today+");
                                        int tEnd = filter.IndexOf("}", tLoc + 1);
                                        if (tEnd > 0)
                                        {
                                            string days = filter.Substring(tLoc + 7, tEnd - tLoc - 7);
                                            if (renderOptions.Owner.trace) renderOptions.Owner.debugOutput += "<li>nbrDays=" + days;
                                            // Int16.Parse limits N to -32768..32767. Text that is
                                            // not a number, or that is out of range, throws and is
                                            // reported by the catch below, leaving the token
                                            // unreplaced.
                                            int nDays = System.Int16.Parse(days);
                                            DateTime newDate = DateTime.Today.AddDays(nDays);
                                            current = newDate.Month + "/" + newDate.Day + "/" + newDate.Year;
                                            filter = filter.Substring(0, tLoc) + "#" + current + "#" + filter.Substring(tEnd + 1);
                                        }
                                    }
                                    // Same as the plus form, but the parsed count is subtracted,
                                    // so {today-7} yields the date seven days back. Only the first
                                    // occurrence is replaced.
                                    if (filter.Contains("{today-"))
                                    {
                                        int tLoc = filter.IndexOf("{today-");
                                        int tEnd = filter.IndexOf("}", tLoc + 1);
                                        if (tEnd > 0)
                                        {
                                            string days = filter.Substring(tLoc + 7, tEnd - tLoc - 7);
                                            if (renderOptions.Owner.trace) renderOptions.Owner.debugOutput += "<li>nbrDays=" + days;
                                            int nDays = System.Int16.Parse(days);
                                            DateTime newDate = DateTime.Today.AddDays(-nDays);
                                            current = newDate.Month + "/" + newDate.Day + "/" + newDate.Year;
                                            filter = filter.Substring(0, tLoc) + "#" + current + "#" + filter.Substring(tEnd + 1);
                                        }
                                    }
                                }
                                catch (Exception e)
                                {
                                    // The error and the partly replaced filter are appended to the
                                    // visible output, and filtering goes on with that text.
                                    renderOptions.Owner.rollupHtml += "Property Filter {today} Error:" + filter + "<br>" + e.Message;
                                }
                                try
                                {
                                    // The user comes from the context web, not from rootWeb.
                                    // Single quotes are doubled because the values land inside
                                    // single-quoted string literals, so a name a'b becomes a''b.
                                    SPUser thisUser = SPContext.Current.Web.CurrentUser;
                                    if (thisUser != null)
                                    {
                                        if (renderOptions.Owner.trace) renderOptions.Owner.debugOutput += "<li>CurrentUser=" + thisUser.Name + "|" + thisUser.LoginName;
                                        filter = filter.Replace("{username}", thisUser.Name.Replace("'", "''"));
                                        filter = filter.Replace("{uid}", thisUser.LoginName.Replace("'", "''"));
                                    }
                                }
                                catch (Exception e) { if (renderOptions.Owner.trace) renderOptions.Owner.debugOutput += "User Info Error: " + e.Message; }
                                // Query string values are used only for tokens still left after
                                // the fixed tokens above, and each parameter k fills every {k}.
                                if (filter.Contains("{"))
                                {// if STILL there are tokenized columns to be replaced with actual values
                                 // try to replace them now as QueryString variables
                                    foreach (string key in System.Web.HttpContext.Current.Request.QueryString)
                                    {
                                        string keyValue = System.Web.HttpContext.Current.Request.QueryString[key].ToString();
                                        keyValue = keyValue.Replace("'", "''");
                                        // Quotes are doubled first, so the quotes added next stay
                                        // unescaped. A value "A OR B" inside IN ('{k}') becomes IN
                                        // ('A','B').
                                        keyValue = keyValue.Replace(" OR ", "','");
                                        filter = filter.Replace("{" + key + "}", keyValue);
                                    }
                                }
                            }
                            // Audit mode hides rows whose audit column already contains the
                            // current account followed by a comma. For account u1 the clause is
                            // NOT LIKE '%u1,%', joined with AND only when a filter already exists.
                            if (renderOptions.audit)
                            {
                                if (!string.IsNullOrEmpty(filter)) filter += " AND ";
                                filter += renderOptions.auditColumn + " NOT LIKE '%" + queryData.userAccount + ",%'";
                            }
                            if (renderOptions.Owner.trace) renderOptions.Owner.debugOutput += "<li>Filter Expression=" + filter;
                            loc = 49;
                            // Setting RowFilter parses the expression. If it is invalid, the
                            // assignment throws, the catch logs loc 49, and the view stays
                            // unfiltered but keeps its sort.
                            dataView.RowFilter = filter;
                        }
                    }
                    catch (Exception e)
                    {
                        // Failures after the query are logged and rendering continues with
                        // whatever sort and filter were applied. A failure at loc 2 means there is
                        // no data, so the error is written to the page and the method returns,
                        // disposing both webs through the using blocks.
                        renderOptions.Owner.debugOutput += "<li>Cache or Filter error:" + e.Message + "/" + loc;
                        if (loc == 2) { renderOptions.writer.Write("<br>GetSiteData Query Error:" + e.Message); return; }
                    }
                    // Marks the start of the per-row render loop.
                    renderOptions.reason = 12;
                    // Create a foreach statement to iterate through the rows in the collection.
                    foreach (System.Data.DataRowView row in dataView)
                    {
                        // The item's web is opened by GUID from the site collection and disposed
                        // at the end of each row, including when continue or break leaves the
                        // block.
                        using (SPWeb myWeb = rootWeb.Site.OpenWeb(new Guid(row["WebId"].ToString())))
                        {
                            renderOptions.reason = 121;
                            SPList SPAnnouncementsList = null;
                            // A list that cannot be found by its GUID is logged in debug output
                            // and its row is skipped.
                            try { SPAnnouncementsList = myWeb.Lists[new Guid(row["ListId"].ToString())]; }
                            catch { renderOptions.Owner.debugOutput += "<li>Error - List not found:" + row["ListId"]; continue; }
                            // ParentWebUrl is server-relative. For the root web it is "/", which
                            // is cleared just below so that joining with "/" never produces a
                            // double slash.
                            string parentUrl = SPAnnouncementsList.ParentWebUrl;
                            renderOptions.reason = 13;
                            if (renderOptions.Owner.trace)
                            {
                                renderOptions.Owner.debugOutput += "<li style='border-top:1px solid gray'><b>" + row["ID"].ToString() + "</b> " + parentUrl + " Title=" + SPAnnouncementsList.Title;
                                renderOptions.Owner.debugOutput += "<br>Web URL=" + myWeb.Url;
                                renderOptions.Owner.debugOutput += "<br>List GUID=" + row["ListId"].ToString();
                                renderOptions.Owner.debugOutput += "<br>List URL=" + parentUrl;
                                if (queryData.isModernPage && row["PromotedState"] != null) renderOptions.Owner.debugOutput += "<br>PromotedState=" + row["PromotedState"].ToString();
                            }
                            if (parentUrl == "/") parentUrl = "";
                            // On modern pages, rows with an empty title are skipped before any
                            // counting.
                            if (queryData.isModernPage)
                            {
                                if (row[queryData.titleField] == null || string.IsNullOrEmpty(row[queryData.titleField].ToString()))
                                    continue;
                            }
                            // On modern pages, rows whose PromotedState text does not start with
                            // "2." are skipped. A DBNull cell passes the null test, gives an empty
                            // string and is skipped as well.
                            if (queryData.isModernPage && row["PromotedState"] != null && !row["PromotedState"].ToString().StartsWith("2.")) continue;
                            bool bSkip = false;
                            int iMatch = 0;
                            // A list is identified by its parent web path plus its title, for
                            // example "/teamA" and "News" give "/teamA/News". The same path is
                            // compared with the include masks below.
                            string thisFullPath = parentUrl + "/" + SPAnnouncementsList.Title;
                            // itemListPaths holds one entry for every item already accepted, so
                            // the number of matches is the count already taken from this list.
                            // With nbrItemsPerList 2, the third row of a list finds two matches
                            // and is skipped; a limit of 0 or 1 lets one item through per list.
                            for (int i = 0; i < queryData.itemListPaths.Count; i++)
                            {
                                renderOptions.reason = 14;
                                if (thisFullPath == (string)queryData.itemListPaths[i])
                                {
                                    iMatch++;
                                    if (iMatch >= renderOptions.nbrItemsPerList)
                                    {
                                        if (renderOptions.Owner.trace) renderOptions.Owner.debugOutput += " ..duplicate found";
                                        bSkip = true;
                                        break;
                                    }
                                }
                            }
                            // Keeps only the first row of each run of equal extraColumnOne values,
                            // so equal values must be next to each other in the sort order. Rows
                            // already skipped by the per-list limit leave currentGroup unchanged.
                            if (!bSkip && renderOptions.groupByTopOnly)
                            {
                                string thisGroup = row[queryData.extraColumnOne].ToString();
                                if (thisGroup != queryData.currentGroup)
                                {
                                    queryData.currentGroup = thisGroup;
                                }
                                else { bSkip = true; }
                            }
                            // With no masks configured every row is included; with masks, a row is
                            // included only if the mask loop sets it.
                            bool bInclude = !queryData.hasIncludes;
                            if (queryData.hasIncludes && !bSkip)
                            {
                                // Include masks allow you to include any lists or doc libraries
                                // that contain the mask (in the specified order) in the URL and Title.
                                // These allow traversal into subsites to display announcements
                                renderOptions.reason = 15;
                                // Masks are checked in order and the first one that matches
                                // decides. "!x*" excludes paths starting with /x and "x*" includes
                                // them, while "!x" and "x" do the same for the exact path, all
                                // compared in lower case. An exclude mask that does not match sets
                                // inclusion to true, so with {"!teamA/Drafts", "teamB*"} the path
                                // "/teamC/News" is included.
                                for (int i = 0; i < queryData.includes.Length; i++)
                                {
                                    // Trimming writes back into queryData.includes, so later rows
                                    // see already trimmed masks.
                                    queryData.includes[i] = queryData.includes[i].Trim();
                                    if (renderOptions.Owner.trace) renderOptions.Owner.debugOutput += "<li>checking " + thisFullPath + " - " + queryData.includes[i];
                                    if (queryData.includes[i].StartsWith("!") && queryData.includes[i].EndsWith("*"))
                                    {
                                        // Drops the "!" and every "*" and adds a leading slash, so
                                        // "!teamA*" becomes "/teama" and is compared as a prefix
                                        // of the lowered path.
                                        string excludeMask = queryData.includes[i].Substring(1);
                                        excludeMask = "/" + excludeMask.Replace("*", "").ToLower();
                                        if (thisFullPath.ToLower().StartsWith(excludeMask))
                                        {
                                            if (renderOptions.Owner.trace) renderOptions.Owner.debugOutput += " ..excluding";
                                            bInclude = false;
                                            break;
                                        }
                                        else bInclude = true;
                                    }
                                    else if (queryData.includes[i].EndsWith("*"))
                                    {
                                        // The leading slash is added here, so masks are written
                                        // without one, as in "teamB*".
                                        string includeMask = "/" + queryData.includes[i].Replace("*", "").ToLower();
                                        if (thisFullPath.ToLower().StartsWith(includeMask))
                                        {
                                            bInclude = true;
                                            break;
                                        }
                                    }
                                    else if (queryData.includes[i].StartsWith("!"))
                                    {
                                        // An exact exclude compares the whole lowered path with
                                        // "/" plus the mask without its "!".
                                        if (thisFullPath.ToLower() == "/" + queryData.includes[i].ToLower().Substring(1))
                                        {
                                            if (renderOptions.Owner.trace) renderOptions.Owner.debugOutput += " ..excluding";
                                            bInclude = false;
                                            break;
                                        }
                                        else bInclude = true;
                                    }
                                    else
                                    {
                                        if (thisFullPath.ToLower() == "/" + queryData.includes[i].ToLower())
                                        {
                                            bInclude = true;
                                            break;
                                        }
                                    }
                                    // Traced after every mask that did not end the loop.
                                    if (renderOptions.Owner.trace) renderOptions.Owner.debugOutput += " ..skipping";
                                }
                            }
                            renderOptions.reason = 16;
                            // Rows skipped by the per-list limit or by grouping produce no output
                            // and move no counters.
                            if (!bSkip)
                            {
                                if (bInclude)
                                {
                                    string itemHtml = "";
                                    // The path is recorded before the paging check, so items
                                    // passed over by paging still count toward the per-list limit.
                                    queryData.itemListPaths.Add(thisFullPath);
                                    if (renderOptions.Owner.paging)
                                    {// check for paging...
                                        if (renderOptions.Owner.trace) renderOptions.Owner.debugOutput += "<li>paging check=" + queryData.count + "/" + renderOptions.Owner.pageNbr + "/" + queryData.pageItemCount;
                                        // Paging skips items that belong to earlier pages and
                                        // items beyond a full page. With pageSize 5 and pageNbr 2,
                                        // the first 10 accepted items only advance count, the next
                                        // five render, and later ones are passed over once
                                        // pageItemCount reaches 5.
                                        if (queryData.count < renderOptions.Owner.pageNbr * renderOptions.Owner.pageSize || queryData.pageItemCount >= renderOptions.Owner.pageSize)
                                        {
                                            if (renderOptions.Owner.trace)
                                            {
                                                if (queryData.pageItemCount >= renderOptions.Owner.pageSize) renderOptions.Owner.debugOutput += "..page size reached";
                                                else renderOptions.Owner.debugOutput += "..skipping page " + queryData.count;
                                            }
                                            // Items passed over still advance count, so
                                            // nbrNewsItems caps rendered and skipped items
                                            // together and ends the loop once reached.
                                            queryData.count++;
                                            if (queryData.count >= renderOptions.nbrNewsItems) break;
                                            continue;
                                        }
                                    }
                                    // In Grid layout a new table row starts every nbrColumns
                                    // items: with 3 columns, rows open at pageItemCount 0, 3 and 6
                                    // and close at 2, 5 and 8. nbrColumns must not be 0, because
                                    // it is used as a modulo divisor.
                                    if (renderOptions.layout == Layouts.Grid && !renderOptions.customItemContainer)
                                    {
                                        if (queryData.pageItemCount % renderOptions.nbrColumns == 0) itemHtml += "<tr>";
                                        itemHtml += "<td valign=top width=" + queryData.columnWidth + "% >";
                                    }
                                    if (renderOptions.Owner.trace) renderOptions.Owner.debugOutput += "<br><b>adding</b> " + SPAnnouncementsList.ParentWebUrl;
                                    renderOptions.reason = 17;
                                    string itemId = row["ID"].ToString();
                                    string detailsURL = "";
                                    string listInternal = SPAnnouncementsList.RootFolder.Name;
                                    if (renderOptions.Owner.trace) renderOptions.Owner.debugOutput += "<li>List internal name=" + listInternal;
                                    // newItemURL and isListAuthor are overwritten for each
                                    // rendered item, so after the loop they describe the list of
                                    // the last rendered item.
                                    queryData.newItemURL = myWeb.Url + "/" + SPAnnouncementsList.Forms[Microsoft.SharePoint.PAGETYPE.PAGE_NEWFORM].Url;
                                    // Checks whether the current user may add items to this item's
                                    // list.
                                    queryData.isListAuthor = SPAnnouncementsList.DoesUserHavePermissions(Microsoft.SharePoint.SPBasePermissions.AddListItems);
                                    string parentUrl2 = parentUrl;
                                    // For an external site collection the server-relative parent
                                    // URL is made absolute from the siteCollection URL, so links
                                    // work from the current site.
                                    if (siteCollection != "current")
                                    {//external list	
                                        renderOptions.reason = 18;
                                        // The root web of the external site collection maps to the
                                        // siteCollection URL itself.
                                        if (parentUrl2 == "") parentUrl2 = siteCollection;
                                        else
                                        {
                                            // For a URL containing "/personal/", the scheme and
                                            // host part before that segment is joined with the
                                            // server-relative path. With siteCollection
                                            // "H/personal/u" and parent "/personal/u/blog", the
                                            // result is "H/personal/u/blog", where H is the scheme
                                            // and host.
                                            int eLoc = siteCollection.IndexOf("/personal/");
                                            if (eLoc >= 0)
                                            {
                                                //if this is a personal blog
                                                if (renderOptions.Owner.trace) renderOptions.Owner.debugOutput += "<li>ParentURL=" + parentUrl2;
                                                parentUrl2 = siteCollection.Substring(0, eLoc) + parentUrl2;
                                                if (renderOptions.Owner.trace) renderOptions.Owner.debugOutput += "<li>parentUrl 2=" + parentUrl2;
                                            }
                                            else
                                            {
                                                if (renderOptions.Owner.trace) renderOptions.Owner.debugOutput += "<li>ParentURL=" + parentUrl2;
                                                // With siteCollection "H/sites/s" and parent
                                                // "/sites/s/sub", the part before the last slash is
                                                // "/sites/s", which siteCollection ends with, so
                                                // only "/sub" is kept and then appended to give
                                                // "H/sites/s/sub".
                                                int eLoc2 = parentUrl2.LastIndexOf("/");
                                                if (eLoc2 > 0)
                                                {
                                                    string eName = parentUrl2.Substring(0, eLoc2);
                                                    if (renderOptions.Owner.trace) renderOptions.Owner.debugOutput += "|" + eName;
                                                    if (siteCollection.EndsWith(eName))
                                                        parentUrl2 = parentUrl2.Substring(eLoc2);
                                                    if (renderOptions.Owner.trace) renderOptions.Owner.debugOutput += "|" + parentUrl2;
                                                }
                                                string sitePath = siteCollection;
                                                // Strips the scheme and host from siteCollection to
                                                // get its server-relative path, for example
                                                // "/sites/s". A parent that starts with it has that
                                                // prefix removed, case-insensitively, before the
                                                // whole is prefixed with siteCollection.
                                                eLoc2 = sitePath.IndexOf("//");
                                                if (eLoc2 > 0) sitePath = sitePath.Substring(eLoc2 + 2);
                                                eLoc2 = sitePath.IndexOf("/");
                                                if (eLoc2 > 0) sitePath = sitePath.Substring(eLoc2);
                                                if (renderOptions.Owner.trace) renderOptions.Owner.debugOutput += "|" + sitePath;
                                                if (parentUrl2.ToLower().StartsWith(sitePath.ToLower()))
                                                    parentUrl2 = parentUrl2.Substring(sitePath.Length);
                                                if (renderOptions.Owner.trace) renderOptions.Owner.debugOutput += "<li>parentUrl 2=" + parentUrl2;
                                                parentUrl2 = siteCollection + parentUrl2;
                                            }
                                        }
                                        renderOptions.reason = 19;
                                    }
                                    bool externalCheck = false;
                                    // The default link target is used when no detail view is
                                    // configured, on modern pages, or when useDisplayForm is set.
                                    if (string.IsNullOrEmpty(renderOptions.detailView) || queryData.isModernPage || renderOptions.useDisplayForm)
                                    {
                                        // For these two template IDs the link is the item's own
                                        // file. FileRef arrives as an ID, ";#" and a path, so
                                        // "12;#teamA/Pages/a.aspx" becomes "/teamA/Pages/a.aspx".
                                        if (renderOptions.templateID == "850" || renderOptions.templateID == "119")
                                        { // document library or News Page
                                            detailsURL = row["FileRef"].ToString();
                                            int eLoc = detailsURL.IndexOf(";#");
                                            if (eLoc > 0) detailsURL = "/" + detailsURL.Substring(eLoc + 2);
                                        }
                                        else
                                        {
                                            // Otherwise the link is the list's display form with
                                            // the item ID in the query, relative to parentUrl2,
                                            // which is absolute for an external site collection.
                                            detailsURL = parentUrl2 + "/" + SPAnnouncementsList.Forms[Microsoft.SharePoint.PAGETYPE.PAGE_DISPLAYFORM].Url + "?ID=" + itemId;
                                        }
                                    }
                                    else
                                    {
                                        // With external links, detailView minus its first
                                        // character names a column holding a URL value. The text
                                        // before the first comma is taken as the URL, and an empty
                                        // value falls back to the display form.
                                        if (queryData.externalLinks)
                                        {
                                            try
                                            {
                                                detailsURL = row[renderOptions.detailView.Substring(1)].ToString();
                                                if (string.IsNullOrEmpty(detailsURL))
                                                    detailsURL = parentUrl2 + "/" + SPAnnouncementsList.Forms[Microsoft.SharePoint.PAGETYPE.PAGE_DISPLAYFORM].Url + "?ID=" + itemId;
                                                else
                                                {
                                                    int eLoc = detailsURL.IndexOf(",");
                                                    if (eLoc >= 0) detailsURL = detailsURL.Substring(0, eLoc);
                                                    // externalCheck marks that a real external URL was
                                                    // found, which selects the plain redirect link below
                                                    // when linkTarget is "redirect".
                                                    externalCheck = true;
                                                    if (renderOptions.Owner.trace) renderOptions.Owner.debugOutput += "<li>External link=" + detailsURL;
                                                }
                                            }
                                            catch (Exception e) { renderOptions.Owner.rollupHtml += "<br>DetailView error:" + e.Message; }
                                        }
                                        else
                                        {
                                            // Otherwise detailView is a URL template in which
                                            // {id}, {list}, {listid} and {site} are replaced with
                                            // the item ID, list title, list GUID and web URL.
                                            detailsURL = renderOptions.detailView.Replace("{id}", itemId);
                                            detailsURL = detailsURL.Replace("{list}", SPAnnouncementsList.Title);
                                            detailsURL = detailsURL.Replace("{listid}", SPAnnouncementsList.ID.ToString());
                                            detailsURL = detailsURL.Replace("{site}", myWeb.Url);
                                        }
                                    }
                                    if (renderOptions.Owner.trace) renderOptions.Owner.debugOutput += "<li>DetailUrl=" + detailsURL;
                                    // With a click column set, the link is replaced by the
                                    // AEClicks.aspx page in layouts, which receives the web ID,
                                    // list ID, item ID and the URL-encoded original target.
                                    // "&IsDlg=1" is added to the target first, when dialogs are
                                    // enabled on SPVersion 14 or later.
                                    if (!string.IsNullOrEmpty(renderOptions.clickColumn))
                                    {
                                        if (renderOptions.Owner.SPVersion >= 14 && renderOptions.openLinkInDialog) detailsURL += "&IsDlg=1";
                                        detailsURL = SPContext.Current.Web.Url + renderOptions.Owner.layouts + "/WelsaNor/AEClicks.aspx?site=" +
                                                row["WebId"].ToString() + "&list=" +
                                                SPAnnouncementsList.ID.ToString() + "&item=" +
                                                itemId + "&target=" + SPEncode.UrlEncode(detailsURL);
                                    }

                                    renderOptions.reason = 20;
                                    string linkText = "";
                                    string linkScript = "";
                                    string tileStyle = "";
                                    // Tile mode adds inline colour, cursor and weight styles to
                                    // the link elements built below.
                                    if (renderOptions.Owner.isTile) tileStyle = "style='color:#333;cursor:pointer;font-weight:500'";
                                    // The branches are tried in order: external redirect, SPFx
                                    // host, popup dialog, template 850, then a normal link. The
                                    // result fills linkText, the opening element, and linkScript,
                                    // an onclick attribute used again for images and templates.
                                    if (externalCheck && renderOptions.linkTarget == "redirect")
                                    {
                                        linkText = "<a href='" + detailsURL + "'>";
                                    }
                                    else if (renderOptions.Owner.isSPFx)
                                    {
                                        if (queryData.isModernPage) linkText = "<div " + tileStyle + "><a target=_top href='" + detailsURL + "'>";
                                        else
                                        {
                                            // The IsSPFx and isDlg parameters are appended with
                                            // "&", which assumes the URL already has a query
                                            // string, as display-form URLs do.
                                            linkText = "<a href='" + detailsURL + "&IsSPFx=1&isDlg=1' target=_blank>";
                                            // When detailPopSPFx is set, the anchor is replaced by
                                            // a span for Newsroom or a div otherwise, carrying an
                                            // onclick that opens SP.UI.ModalDialog. The matching
                                            // closing tag is chosen where the title is wrapped.
                                            if (renderOptions.detailPopSPFx)
                                            {
                                                linkScript = "onclick=\"javascript:function tdql1(){SP.UI.ModalDialog.showModalDialog({url:'" + detailsURL + "', title:'"
                                                    + renderOptions.detailPopupTitle + "'})}tdql1();\"";
                                                if (renderOptions.layout == Layouts.Newsroom) linkText = "<span " + tileStyle + linkScript + ">";
                                                else linkText = "<div " + tileStyle + linkScript + ">";
                                            }
                                        }
                                    }
                                    else if (queryData.detailViewPopup)
                                    {
                                        if (renderOptions.Owner.SPVersion >= 14 && renderOptions.openLinkInDialog)
                                        {
                                            // Template 119 links not using the NR detail view
                                            // start a query string with the ribbon tab parameter
                                            // before the dialog script is built.
                                            if (renderOptions.templateID == "119" && !queryData.usesNRDetailView) detailsURL += "?InitialTabId=Ribbon.WebPartPage";
                                            linkScript = "onclick=\"javascript:function tdql1(){SP.UI.ModalDialog.showModalDialog({url:'" + detailsURL + "', title:'"
                                                + renderOptions.detailPopupTitle + "'})}tdql1();\"";
                                            // In tile mode the dialog link has no href; otherwise
                                            // href='#' keeps the anchor clickable while the
                                            // onclick opens the dialog.
                                            if (renderOptions.Owner.isTile) linkText = "<a " + tileStyle + linkScript + ">";
                                            else linkText = "<a " + tileStyle + linkScript + " href='#'>";
                                        }
                                        else
                                        {
                                            // Without dialogs the popup opens in a new window,
                                            // through both the target attribute and a window.open
                                            // script for image clicks.
                                            linkText = "<a " + tileStyle + "href='" + detailsURL + "' target='_blank'>";
                                            linkScript = "onclick=\"window.open('" + detailsURL + "', '_blank');\"";
                                        }
                                    }
                                    else if (renderOptions.templateID == "850")
                                    { // is it a doc library or a Site Page
                                        linkText = "<a " + tileStyle + "href='" + detailsURL + "'>";
                                    }
                                    else
                                    {
                                        // The Source parameter returns the user to
                                        // queryData.pageUrl. "?" or "&" is chosen by whether the
                                        // URL already has a query, and the parameter is dropped
                                        // for external links or when sourceUrl is false.
                                        string moreURL = "?Source=";
                                        if (detailsURL.Contains("?")) moreURL = "&Source=";
                                        moreURL += queryData.pageUrl;
                                        if (queryData.externalLinks || !queryData.sourceUrl) moreURL = "";
                                        if (!string.IsNullOrEmpty(renderOptions.linkTarget))
                                        {
                                            // linkTarget is prefixed with an underscore, so a
                                            // value of "blank" yields target=_blank.
                                            linkText = "<a " + tileStyle + "href='" + detailsURL + moreURL + "'target=_" + renderOptions.linkTarget + ">";
                                            linkScript = "onclick=\"window.open('" + detailsURL + "', '_blank');\"";
                                        }
                                        else linkText = "<a " + tileStyle + "href='" + detailsURL + moreURL + "'>";
                                    }
                                    renderOptions.reason = 21;
                                    if (queryData.rssFeed) queryData.rss += "<item>" + System.Environment.NewLine;
                                    // The title is HTML-encoded before being placed in markup and
                                    // RSS, and every ".aspx" is removed once the title ends with
                                    // one, so "Welcome.aspx" becomes "Welcome".
                                    string itemTitle = HttpUtility.HtmlEncode(row[queryData.titleField].ToString());
                                    if (renderOptions.Owner.trace) renderOptions.Owner.debugOutput += "<br>Title=" + itemTitle;
                                    if (itemTitle.EndsWith(".aspx")) itemTitle = itemTitle.Replace(".aspx", "");
                                    if (queryData.rssFeed) queryData.rss += "<title>" + itemTitle + "</title>" + System.Environment.NewLine;
                                    string titleClass = "AENRitemtitle";
                                    // count includes items passed over by paging, so on later
                                    // pages no item gets the Top class.
                                    if (queryData.count == 0) titleClass += " AENRitemTitleTop";
                                    itemTitle = "<span class='" + titleClass + "' style='" + renderOptions.titleStyle + "'>" + itemTitle + "</span>";
                                    // Versions below 15 wrap the title in strong, except in the
                                    // single layout.
                                    if (renderOptions.layout != Layouts.single && renderOptions.Owner.SPVersion < 15) itemTitle = "<strong>" + itemTitle + "</strong>";
                                    string newFlag = "";
                                    // An item is flagged when its date plus newFlagDays is today
                                    // or later. With newFlagDays 3, an item dated two days ago is
                                    // flagged. The date is parsed with the thread culture.
                                    if (renderOptions.Owner._NewFlag)
                                    {
                                        DateTime itemDate = DateTime.Parse(row[queryData.showDateField].ToString());
                                        if (itemDate.AddDays(queryData.newFlagDays) >= DateTime.Today)
                                        {
                                            if (renderOptions.Owner.SPVersion > 15)
                                                newFlag = "<span class='ms-newdocument-iconouter'><img class='ms-newdocument-icon' src='/_layouts/15/images/spcommon.png?rev=40' alt='new' title='new'></span>";
                                            else newFlag = "<img src='/_layouts/" + queryData.webLCID + @"/images/new.gif' alt='New' title='New' class='ms-newgif' />";
                                        }
                                    }
                                    // With suppressTitleLink the title stays a plain span and no
                                    // RSS link is written.
                                    if (!queryData.suppressTitleLink)
                                    {
                                        if (renderOptions.detailPopSPFx)
                                        {
                                            if (renderOptions.layout == Layouts.Newsroom)
                                                itemTitle = linkText + itemTitle + newFlag + "</span>";
                                            else itemTitle = linkText + itemTitle + newFlag + "</div>";
                                        }
                                        else itemTitle = linkText + itemTitle + newFlag + "</a>";
                                        // The RSS link keeps the part from "/Lists/" on when that
                                        // segment is present and encodes spaces as %20; it is used
                                        // for both guid and link.
                                        if (queryData.rssFeed)
                                        {
                                            string cLink = detailsURL;
                                            int eLoc = cLink.IndexOf("/Lists/");
                                            if (eLoc > 0) cLink = cLink.Substring(eLoc);
                                            string fLink = cLink.Replace(" ", "%20");
                                            queryData.rss += "<guid isPermaLink=\"true\">" + fLink + "</guid>" + System.Environment.NewLine;
                                            queryData.rss += "<link>" + fLink + "</link>" + System.Environment.NewLine;
                                        }
                                    }
                                    renderOptions.reason = 22;
                                    // The body field holds the item's rich text. For template 119
                                    // everything from the first "false,false," onward is cut off.
                                    string bodyDetails = row[renderOptions.bodyField].ToString();
                                    if (renderOptions.templateID == "119" && bodyDetails.Contains("false,false,"))
                                    {
                                        int newLoc = bodyDetails.IndexOf("false,false,");
                                        bodyDetails = bodyDetails.Substring(0, newLoc);
                                    }
                                    bodyDetails = bodyDetails.Replace("&nbsp;", " ");
                                    // A single pass of Replace, so four spaces become two and
                                    // three become two.
                                    bodyDetails = bodyDetails.Replace("  ", " ");
                                    string embeddedImage = "";
                                    // Embedded mode takes the src of the first img tag in the
                                    // body. Offsets of 5 skip src and the opening double quote, so
                                    // only double-quoted src values are read, and a relative src
                                    // is prefixed with siteUrl.
                                    if (queryData.showPictures == Pictures.Embedded)
                                    {
                                        renderOptions.reason = 23;
                                        int eLoc = bodyDetails.ToLower().IndexOf("<img ");
                                        if (eLoc >= 0)
                                        {
                                            int eLoc2 = bodyDetails.IndexOf(">", eLoc + 1);
                                            if (eLoc2 > 0)
                                            {
                                                // Holds the tag from "<img" up to but not including
                                                // its closing angle bracket.
                                                embeddedImage = bodyDetails.Substring(eLoc, eLoc2 - eLoc);
                                                if (renderOptions.Owner.trace) renderOptions.Owner.debugOutput += "<br>embedded:" + embeddedImage.Replace("<", "&lt;").Replace(">", "&gt;");
                                                eLoc = embeddedImage.IndexOf("src=");
                                                if (eLoc > 0)
                                                {
                                                    eLoc2 = embeddedImage.IndexOf("\"", eLoc + 5);
                                                    if (eLoc2 > 0)
                                                    {
                                                        embeddedImage = embeddedImage.Substring(eLoc + 5, eLoc2 - eLoc - 5);
                                                        if (!embeddedImage.StartsWith("http")) embeddedImage = siteUrl + embeddedImage;
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    // rawBody keeps the body before the head and style removal. In
                                    // suppress-HTML mode it is replaced by the cleaned text; it
                                    // fills the {rawbody} template token.
                                    string rawBody = bodyDetails;
                                    // A negative more value hides the body entirely.
                                    if (queryData.more < 0) bodyDetails = "";
                                    else
                                    {
                                        renderOptions.reason = 24;
                                        // Only the first head block and the first style block are
                                        // removed; the offsets 7 and 8 are the lengths of their
                                        // closing tags.
                                        int strLoc = bodyDetails.IndexOf("<head>");
                                        if (strLoc >= 0)
                                        {
                                            int strLoc2 = bodyDetails.IndexOf("</head>");
                                            if (strLoc2 > 0) bodyDetails = bodyDetails.Substring(0, strLoc) + bodyDetails.Substring(strLoc2 + 7);
                                        }
                                        strLoc = bodyDetails.IndexOf("<style>");
                                        if (strLoc >= 0)
                                        {
                                            int strLoc2 = bodyDetails.IndexOf("</style>");
                                            if (strLoc2 > 0) bodyDetails = bodyDetails.Substring(0, strLoc) + bodyDetails.Substring(strLoc2 + 8);
                                        }
                                        // Suppress-HTML mode strips all tags but keeps links.
                                        // "<p>See <a href=\"x\">doc</a></p>" becomes "¬<p>See
                                        // [[[href=\"x\"|||doc]]]</p>", then "¬See
                                        // [[[href=\"x\"|||doc]]]" after tag removal, and finally
                                        // "See <a class=AENRlink href=\"x\">doc</a>" once the
                                        // placeholders are restored and the leading break is
                                        // trimmed.
                                        if (renderOptions.Owner._SuppressHtml)
                                        {
                                            renderOptions.reason = 25;
                                            bool bLinks = false;
                                            {
                                                // Searching again from the start after each change
                                                // works because each replaced "<a " no longer
                                                // matches. "[[[" has the same length as "<a ", so
                                                // ender stays valid for the following edits.
                                                // Upper-case "<A " tags are not matched and are
                                                // removed as ordinary tags.
                                                int i = bodyDetails.IndexOf("<a ");
                                                while (i >= 0)
                                                {
                                                    int ender = bodyDetails.IndexOf(">", i + 1);
                                                    if (ender > 0)
                                                    {
                                                        bodyDetails = bodyDetails.Remove(i, 3).Insert(i, "[[[").Remove(ender, 1).Insert(ender, "|||");
                                                        ender = bodyDetails.IndexOf("</a>", ender + 1);
                                                        if (ender > 0)
                                                            bodyDetails = bodyDetails.Remove(ender, 4).Insert(ender, "]]]");
                                                        bLinks = true;
                                                        i = bodyDetails.IndexOf("<a ");
                                                    }
                                                    else i = -1;
                                                }
                                            }
                                            // cleanupBody removes zero-width spaces and every
                                            // "<br><br>" pair before break markers are placed.
                                            if (renderOptions.cleanupBody)
                                            {
                                                if (renderOptions.Owner.trace) renderOptions.Owner.debugOutput += "<li>CleanUp:<textarea rows=2 cols=80>" + bodyDetails + "</textarea>";
                                                bodyDetails = bodyDetails.Replace("\u200B", "");
                                                bodyDetails = bodyDetails.Replace("<br><br>", ""); // no new lines since they will be stripped out
                                            }
                                            // The not sign serves as a marker placed before break
                                            // and paragraph tags. It survives the tag-stripping
                                            // regex and is turned back into "<br>" afterwards, so
                                            // line structure is kept.
                                            bodyDetails = bodyDetails.Replace("<br", "\u00AC<br");
                                            bodyDetails = bodyDetails.Replace("<p>", "\u00AC<p>");
                                            bodyDetails = bodyDetails.Replace("<p ", "\u00AC<p");
                                            // Removes every remaining tag, meaning any text from
                                            // "<" to the next ">".
                                            bodyDetails = Regex.Replace(bodyDetails, "<[^>]*>", string.Empty);
                                            if (bLinks)
                                            {
                                                bodyDetails = bodyDetails.Replace("[[[", "<a class=AENRlink ");
                                                bodyDetails = bodyDetails.Replace("|||", ">");
                                                bodyDetails = bodyDetails.Replace("]]]", "</a>");
                                            }
                                            bodyDetails = bodyDetails.Replace("\u00AC", "<br>");
                                            bodyDetails = bodyDetails.Replace(System.Environment.NewLine, "<br>");
                                            bodyDetails = bodyDetails.Trim();

                                            // Leading breaks, then leading "&#160;" entities, then
                                            // breaks again are stripped, so "<br>&#160;<br>Text"
                                            // reduces to "Text".
                                            while (bodyDetails.StartsWith("<br>"))
                                                bodyDetails = bodyDetails.Substring(4);
                                            while (bodyDetails.StartsWith("&#160;"))
                                                bodyDetails = bodyDetails.Substring(6);
                                            while (bodyDetails.StartsWith("<br>"))
                                                bodyDetails = bodyDetails.Substring(4);
                                            rawBody = bodyDetails.Trim();
                                            // The wrapper paragraph is part of the text split into
                                            // words below, so its "<p" and class attribute count
                                            // as the first two words.
                                            bodyDetails = "<p class=AENRbodytext style='margin:0;line-height:17px'>" + bodyDetails.Trim() + "</p>";
                                        }
                                        renderOptions.reason = 26;
                                        if (renderOptions.Owner.trace) renderOptions.Owner.debugOutput += "<li>Clopper:<textarea rows=2 cols=80>" + bodyDetails + "</textarea>";
                                        // Words are split on single spaces. Tag attributes left in
                                        // the text count as words too.
                                        string[] words = bodyDetails.Split(' ');
                                        int moreNbr = queryData.more;
                                        // In a headline list, items after the first get half the
                                        // word budget, using integer division: 31 gives 15.
                                        if (renderOptions.headlineList && queryData.count > 0) moreNbr = moreNbr / 2;
                                        // Word truncation applies only in suppress-HTML mode. The
                                        // other branch truncates HTML by character count through
                                        // TruncateHtml.
                                        if (words.Length > moreNbr && renderOptions.Owner._SuppressHtml)
                                        {
                                            renderOptions.reason = 27;
                                            bodyDetails = "";
                                            for (int i = 0; i < moreNbr; i++)
                                            {
                                                bodyDetails += words[i];
                                                if (i < moreNbr - 1) bodyDetails += " ";
                                            }
                                            // A budget of 0 leaves an empty body with no more
                                            // link. Modern pages and detailPopSPFx links also get
                                            // a closing div after the more link.
                                            if (moreNbr > 0)
                                            {
                                                bodyDetails += "... " + linkText + queryData.moreText + "</a>";
                                                if (queryData.isModernPage || renderOptions.detailPopSPFx) bodyDetails += "</div>";
                                            }
                                        }
                                        else
                                        {
                                            // Applies when the body is longer than queryData.more
                                            // characters and HTML is not suppressed; bodies within
                                            // the limit only get a more link when showMoreAlways
                                            // is set.
                                            if (bodyDetails.Length > queryData.more && !renderOptions.Owner.SuppressHtml)
                                            {
                                                string strTrunc = "";
                                                if (queryData.more > 0)
                                                {
                                                    // The outer ExternalClass div is removed, and if the
                                                    // content starts with a paragraph, that paragraph's
                                                    // opening and closing tags are removed while its
                                                    // text stays.
                                                    if (bodyDetails.StartsWith("<div class=\"ExternalClass"))
                                                    {
                                                        int vLoc = bodyDetails.IndexOf(">");
                                                        bodyDetails = bodyDetails.Substring(vLoc + 1);
                                                        vLoc = bodyDetails.LastIndexOf("</div>");
                                                        bodyDetails = bodyDetails.Substring(0, vLoc);
                                                        if (bodyDetails.StartsWith("<p>"))
                                                        {
                                                            vLoc = bodyDetails.IndexOf("</p>");
                                                            if (vLoc > 0)
                                                            {
                                                                bodyDetails = bodyDetails.Substring(0, vLoc) + bodyDetails.Substring(vLoc + 4);
                                                                bodyDetails = bodyDetails.Substring(3);
                                                            }
                                                        }
                                                    }
                                                    // "[eof]" marks the end of the text. The code reads
                                                    // a result ending in "[eof][[more]]" as a body that
                                                    // fit, and drops the markers without a more link;
                                                    // any other "[[more]]" becomes an ellipsis and the
                                                    // more link.
                                                    strTrunc = renderOptions.Owner.TruncateHtml(bodyDetails + "[eof]", queryData.more);
                                                    if (renderOptions.Owner.trace) renderOptions.Owner.debugOutput += "<br>Trunc=" + strTrunc.Replace("<", "[").Replace(">", "]");
                                                }
                                                if (strTrunc.EndsWith("[eof][[more]]")) bodyDetails = strTrunc.Replace("[eof][[more]]", "");
                                                else bodyDetails = strTrunc.Replace("[[more]]", "... " + linkText + queryData.moreText + "</a>");
                                                bodyDetails = bodyDetails.Replace("[eof]", "");
                                                bodyDetails = bodyDetails.Replace("</br>", "");
                                            }
                                            else
                                            {
                                                if (renderOptions.showMoreAlways) bodyDetails += "&nbsp;" + linkText + queryData.moreText + "</a>";
                                            }
                                        }
                                    }
                                    // The finished body, including any more link, goes into the
                                    // RSS description inside CDATA.
                                    if (queryData.rssFeed) queryData.rss += "<description><![CDATA[" + bodyDetails + "]]></description>" + System.Environment.NewLine;
                                    renderOptions.reason = 28;
                                    // thisUser2 carries the author ID and email and, despite its
                                    // purpose, the picture URL for every picture mode. userID -1
                                    // means no author was parsed.
                                    AuthorInfo thisUser2 = new AuthorInfo();
                                    thisUser2.userID = -1; thisUser2.email = "";
                                    string AuthorName = "";
                                    if (renderOptions.Owner.trace) renderOptions.Owner.debugOutput += "<li>Getting Author";
                                    if (row[queryData.authorField] != null)
                                    {
                                        renderOptions.reason = 29;
                                        string Author = row[queryData.authorField].ToString();
                                        if (renderOptions.Owner.trace) renderOptions.Owner.debugOutput += "=" + Author;
                                        if (!string.IsNullOrEmpty(Author))
                                        {
                                            // The author value has the form ID, ";#", name.
                                            // Splitting on ";" gives "7" and "#Name", so the ID is
                                            // 7 and the leading "#" is dropped from the name. Only
                                            // the part up to the next semicolon is kept as the
                                            // name.
                                            string[] parms = Author.Split(';');
                                            thisUser2.userID = int.Parse(parms[0]);
                                            AuthorName = parms[1].Substring(1);
                                        }
                                    }
                                    string myCat = "";
                                    // The category text is stripped up to its first ";#", and a
                                    // trailing ";#" marks several values. ";#A;#B;#" becomes
                                    // "A~B", then myCat " A B", and A and B are added to TabNames,
                                    // the first new one becoming firstCategory " A".
                                    if (renderOptions.hasTabs)
                                    {
                                        //get taxonomy category
                                        if (row[queryData.catName] != null)
                                        {
                                            myCat = row[queryData.catName].ToString();
                                            int iPos = myCat.IndexOf(";#");
                                            if (iPos >= 0) myCat = myCat.Substring(iPos + 2);
                                            if (myCat.EndsWith(";#"))
                                            {
                                                iPos = myCat.LastIndexOf(";#");
                                                myCat = myCat.Substring(0, iPos);
                                                myCat = myCat.Replace(";#", "~");
                                                if (renderOptions.Owner.trace) renderOptions.Owner.debugOutput += "<li>cat=" + myCat;
                                            }
                                            // Categories are joined with a leading space so that
                                            // myCat can be compared directly with firstCategory,
                                            // which uses the same form.
                                            string[] cats = myCat.Split('~');
                                            myCat = "";
                                            for (int i = 0; i < cats.Length; i++)
                                            {
                                                myCat += " " + cats[i];
                                                if (!renderOptions.TabNames.Contains(cats[i]))
                                                {
                                                    renderOptions.TabNames.Add(cats[i]);
                                                    if (string.IsNullOrEmpty(queryData.firstCategory)) queryData.firstCategory = " " + cats[i];
                                                    if (renderOptions.Owner.trace) renderOptions.Owner.debugOutput += "<li>firstcat=" + queryData.firstCategory;
                                                }
                                            }
                                        }
                                    }
                                    // add category to table row
                                    renderOptions.reason = 30;
                                    bool isHeadline = false;
                                    // In a headline list only the first counted item is the
                                    // headline.
                                    if (renderOptions.headlineList && queryData.count == 0) isHeadline = true;
                                    string rowClass = "AENRitem";
                                    bool isHidden = false;
                                    // The first counted item is marked Top and odd counts
                                    // alternate, so count 1 and 3 get the alternate class.
                                    // Paged-over items shift this pattern.
                                    if (queryData.count == 0) rowClass += " AENRitemTop";
                                    else if (queryData.count % 2 != 0) rowClass += " AENRitemAlternate";
                                    string tableStyle = queryData.itemStyle;
                                    if (renderOptions.hasTabs)
                                    {
                                        if (renderOptions.Owner.trace) renderOptions.Owner.debugOutput += "<li>cat=" + myCat;
                                        // Tab classes use the category list with spaces turned
                                        // into underscores, for example " A B" becomes "A_B". Only
                                        // items whose category string equals firstCategory exactly
                                        // start visible, so an item in both A and B is hidden
                                        // while A is the first tab.
                                        rowClass += " AENRcat " + myCat.Substring(1).Replace(" ", "_");
                                        isHidden = (myCat != queryData.firstCategory);
                                        if (isHidden) tableStyle += ";display:none";
                                    }
                                    // Each item gets its own table, except in a headline list,
                                    // where only the first item opens one. The closing tag further
                                    // down uses the same condition.
                                    if (!renderOptions.headlineList || queryData.count == 0)
                                    {
                                        if (renderOptions.layout != Layouts.single && !renderOptions.customItemContainer)
                                            itemHtml += "<table class='" + rowClass + "' width=100% cellpadding=0 cellspacing=0 style='" + tableStyle + "'><tr style='" + queryData.rowStyle + "'>";
                                    }
                                    string bodyClass = "AENRbody";
                                    if (queryData.count == 0) bodyClass += " AENRbodyTop";
                                    if (renderOptions.Owner.trace) renderOptions.Owner.debugOutput += "<li>Processing picture";
                                    thisUser2.pictureURL = "";
                                    // The picture comes from one source depending on mode: the
                                    // banner for modern pages, the extra column, the author
                                    // profile, the embedded body image, the site logo, or the
                                    // first image attachment.
                                    if (queryData.isModernPage)
                                    {
                                        // The banner value is a URL field; the text before the
                                        // first comma is the URL.
                                        thisUser2.pictureURL = row["BannerImageUrl"].ToString();
                                        if (renderOptions.Owner.trace) renderOptions.Owner.debugOutput += "<br>Banner=" + thisUser2.pictureURL;
                                        if (!string.IsNullOrEmpty(thisUser2.pictureURL))
                                        {
                                            int sLoc = thisUser2.pictureURL.IndexOf(",");
                                            if (sLoc >= 0) thisUser2.pictureURL = thisUser2.pictureURL.Substring(0, sLoc);
                                        }
                                    }
                                    else if (queryData.showPictures == Pictures.Extra_Column)
                                    {
                                        renderOptions.reason = 31;
                                        if (!string.IsNullOrEmpty(queryData.extraColumnOne))
                                        {
                                            renderOptions.reason = 32;
                                            if (row[queryData.extraColumnOne] != null) thisUser2.pictureURL = row[queryData.extraColumnOne].ToString();
                                            if (renderOptions.Owner.trace) renderOptions.Owner.debugOutput += "<br>Extra Column=" + thisUser2.pictureURL;
                                            if (string.IsNullOrEmpty(thisUser2.pictureURL) && !string.IsNullOrEmpty(renderOptions.Owner._DefaultThumbnail))
                                                thisUser2.pictureURL = renderOptions.Owner._DefaultThumbnail;
                                            if (!string.IsNullOrEmpty(thisUser2.pictureURL))
                                            {
                                                // For publishing image columns, or any value
                                                // starting with "<img", the src is extracted by
                                                // skipping src and the quote and cutting at the next
                                                // double quote. Otherwise the text before the comma
                                                // is used, and an ID;#path value is made absolute
                                                // with the request's scheme and host.
                                                if (queryData.extraColumnOne == "PublishingRollupImage" || queryData.extraColumnOne == "PublishingPageImage" || thisUser2.pictureURL.StartsWith("<img"))
                                                {
                                                    int bLoc = thisUser2.pictureURL.IndexOf("src=");
                                                    if (bLoc > 0)
                                                    {
                                                        thisUser2.pictureURL = thisUser2.pictureURL.Substring(bLoc + 5);
                                                        bLoc = thisUser2.pictureURL.IndexOf("\"");
                                                        if (bLoc > 0) thisUser2.pictureURL = thisUser2.pictureURL.Remove(bLoc);
                                                    }
                                                }
                                                else
                                                {
                                                    int bLoc = thisUser2.pictureURL.IndexOf(",");
                                                    if (bLoc >= 0) thisUser2.pictureURL = thisUser2.pictureURL.Substring(0, bLoc);
                                                    bLoc = thisUser2.pictureURL.IndexOf(";#");
                                                    if (bLoc >= 0)
                                                    {
                                                        HttpRequest request = System.Web.HttpContext.Current.Request;
                                                        string scheme = request.Url.Scheme;
                                                        string host = request.Url.Host;
                                                        thisUser2.pictureURL = scheme + "://" + host + "/" + thisUser2.pictureURL.Substring(bLoc + 2);
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    else
                                    {
                                        if (queryData.showPictures == Pictures.Author)
                                        {
                                            try
                                            {
                                                // Profile lookup runs only when an author ID was
                                                // parsed.
                                                if (thisUser2.userID >= 0)
                                                {
                                                    renderOptions.reason = 33;
                                                    // The list cache key is no longer needed, so the
                                                    // variable is reused for a per-user entry. The entry
                                                    // stores the picture and email joined by "|", with
                                                    // the same duration as the list data.
                                                    cacheKey = "AEBlogUser" + thisUser2.userID;
                                                    if (System.Web.HttpContext.Current.Cache[cacheKey] == null || renderOptions.Owner._CacheDuration == 0)
                                                    {
                                                        // The loader gets the author record, this context,
                                                        // the query data and render options. After
                                                        // LoadUserProfile has run with elevated privileges,
                                                        // pictureURL and email are read back from thisUser2
                                                        // and cached.
                                                        ElevatedAuthorLoader authorLoader = new ElevatedAuthorLoader();
                                                        authorLoader.Profile = thisUser2;
                                                        authorLoader.Context = this;
                                                        authorLoader.Feed = queryData;
                                                        authorLoader.Settings = renderOptions;
                                                        // The current web URL is read here, before
                                                        // elevation, and handed to the loader.
                                                        authorLoader.siteUrl = SPContext.Current.Web.Url;
                                                        SPSecurity.RunWithElevatedPrivileges(new SPSecurity.CodeToRunElevated(authorLoader.LoadUserProfile));
                                                        if (renderOptions.Owner._CacheDuration > 0)
                                                        {
                                                            System.Web.HttpContext.Current.Cache.Insert(cacheKey,
                                                                thisUser2.pictureURL + "|" + thisUser2.email, null,
                                                                DateTime.Now.AddMinutes(renderOptions.Owner._CacheDuration), System.TimeSpan.Zero);
                                                            if (renderOptions.Owner.trace) renderOptions.Owner.debugOutput += "<li>User Data added to cache:" + thisUser2.userID;
                                                        }
                                                    }
                                                    else
                                                    {
                                                        // A cached value is split at the first "|". An entry
                                                        // with an empty picture has the bar at index 0, so
                                                        // neither field is read back and both stay empty.
                                                        string myCache = (string)System.Web.HttpContext.Current.Cache[cacheKey];
                                                        int pLoc = myCache.IndexOf("|");
                                                        if (pLoc > 0)
                                                        {
                                                            thisUser2.pictureURL = myCache.Substring(0, pLoc);
                                                            thisUser2.email = myCache.Substring(pLoc + 1);
                                                        }
                                                        if (renderOptions.Owner.trace) renderOptions.Owner.debugOutput += "<li>fetched User Data from cache for user " + cacheKey + "=" + myCache;
                                                    }
                                                }
                                                // A picture value is cut at its first comma, which
                                                // drops a URL field's description. Without a
                                                // picture, _DefaultThumbnail is used, then a
                                                // built-in avatar: an embedded resource below
                                                // version 15 and person.gif otherwise.
                                                if (!string.IsNullOrEmpty(thisUser2.pictureURL))
                                                {
                                                    int pLoc = thisUser2.pictureURL.IndexOf(",");
                                                    if (pLoc > 0) thisUser2.pictureURL = thisUser2.pictureURL.Substring(0, pLoc);
                                                }
                                                else if (!string.IsNullOrEmpty(renderOptions.Owner._DefaultThumbnail))
                                                    thisUser2.pictureURL = renderOptions.Owner._DefaultThumbnail;
                                                else
                                                {
                                                    if (renderOptions.Owner.SPVersion < 15) thisUser2.pictureURL = renderOptions.Owner.Page.ClientScript.GetWebResourceUrl(renderOptions.Owner.GetType(), "WelsaNor.avatar.gif");
                                                    else thisUser2.pictureURL = @"/_layouts/15/images/person.gif";
                                                }

                                            }
                                            catch (Exception e) { renderOptions.Owner.rollupHtml += @"<td><b>" + e.Message + "</b></td>"; }
                                        }
                                        else
                                        {
                                            if (queryData.showPictures == Pictures.Embedded)
                                            {
                                                renderOptions.reason = 34;
                                                // Uses the src found while parsing the body earlier,
                                                // with _DefaultThumbnail when none was found.
                                                thisUser2.pictureURL = embeddedImage;
                                                if (string.IsNullOrEmpty(embeddedImage) && !string.IsNullOrEmpty(renderOptions.Owner._DefaultThumbnail))
                                                    thisUser2.pictureURL = renderOptions.Owner._DefaultThumbnail;
                                            }
                                            else
                                            {
                                                if (queryData.showPictures == Pictures.SiteIcon)
                                                {
                                                    // Uses the logo of the item's own web.
                                                    thisUser2.pictureURL = myWeb.SiteLogoUrl;
                                                }
                                                else
                                                {
                                                    if (queryData.showPictures == Pictures.Attachment)
                                                    {
                                                        // The code compares the Attachments field with "1",
                                                        // then uses the first attachment whose name ends in
                                                        // .gif, .jpg or .png, compared in lower case.
                                                        string Attachments = row["Attachments"].ToString();
                                                        if (Attachments == "1")
                                                        {
                                                            try
                                                            {
                                                                SPListItem thisItem = SPAnnouncementsList.GetItemById(int.Parse(itemId));
                                                                foreach (string attachName in thisItem.Attachments)
                                                                {
                                                                    if (renderOptions.Owner.trace) renderOptions.Owner.debugOutput += "<br>" + attachName;
                                                                    string temp = attachName.ToLower();
                                                                    if (temp.EndsWith(".gif") || temp.EndsWith(".jpg") || temp.EndsWith(".png"))
                                                                    {
                                                                        thisUser2.pictureURL = thisItem.Attachments.UrlPrefix + attachName;
                                                                        break;
                                                                    }
                                                                }
                                                            }
                                                            catch { renderOptions.Owner.debugOutput += "<li>Attachment List ID search error for ID " + itemId; }
                                                        }
                                                        if (string.IsNullOrEmpty(thisUser2.pictureURL) && !string.IsNullOrEmpty(renderOptions.Owner._DefaultThumbnail)) thisUser2.pictureURL = renderOptions.Owner._DefaultThumbnail;
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    // A picture cell is written when a picture exists, and always
                                    // in Extra_Column mode, so the cell is present even when the
                                    // value is empty.
                                    if (!string.IsNullOrEmpty(thisUser2.pictureURL) || queryData.showPictures == Pictures.Extra_Column)
                                    {
                                        renderOptions.reason = 35;
                                        string imageStyle = "";
                                        if (renderOptions.imageBorder) imageStyle = "border:1px solid silver;";
                                        string pictureScript = "";
                                        if (renderOptions.linkImage)
                                        {
                                            imageStyle += "cursor:pointer;";
                                            pictureScript = linkScript;
                                        }
                                        // The literal "empty" stands for a blank placeholder
                                        // image, shown without border or cursor style.
                                        if (thisUser2.pictureURL == "empty")
                                        {
                                            thisUser2.pictureURL = renderOptions.Owner.iconPath + @"empty.gif";
                                            imageStyle = "";
                                        }
                                        // Single quotes are encoded because the URL is placed in
                                        // single-quoted attributes.
                                        thisUser2.pictureURL = thisUser2.pictureURL.Replace("'", "%27"); // single quote
                                        // The first featured item gets a full-width image: a
                                        // background div when featuredImageStyle is set, otherwise
                                        // an img. Its cell is left open for the body written by
                                        // the featured branch further down.
                                        if (renderOptions.layout == Layouts.featured && queryData.count == 0)
                                        {
                                            itemHtml += "<td class='" + bodyClass + "' valign=top style='width:100%;padding-bottom:5px;position:relative'>";
                                            if (!string.IsNullOrEmpty(thisUser2.pictureURL))
                                            {
                                                if (!string.IsNullOrEmpty(renderOptions.featuredImageStyle))
                                                    itemHtml += "<div " + pictureScript + " class=AENRtopimage style='width:100%;height:200px;background-image:url(\"" + thisUser2.pictureURL.Replace("'", "%27")
                                                        + "\");background-repeat:no-repeat;background-size:cover;" + renderOptions.featuredImageStyle + "'></div>";
                                                else
                                                {
                                                    // The image is wrapped in the title link only when
                                                    // linkImage is on and there is no click script;
                                                    // otherwise the script on the image does the
                                                    // navigation.
                                                    if (renderOptions.linkImage && string.IsNullOrEmpty(pictureScript))
                                                        itemHtml += linkText;
                                                    itemHtml += "<img " + pictureScript + " class=AENRtopimage border=0 style='" + imageStyle
                                                        + "margin-top:3px;padding:2px;width:100%;" + renderOptions.pictureStyle + "' src='" + thisUser2.pictureURL.Replace("'", "%27") + "'>";
                                                    if (renderOptions.linkImage && string.IsNullOrEmpty(pictureScript))
                                                        itemHtml += "</a>";
                                                }
                                            }
                                        }
                                        else if (renderOptions.layout == Layouts.indented || renderOptions.layout == Layouts.featured)
                                        {
                                            // Indented layouts, and featured items after the
                                            // first, get a thumbnail cell spanning two rows,
                                            // thumbnailHeight pixels wide.
                                            itemHtml += "<td class=AENRpicture rowspan=2 valign=top style='width:" + queryData.thumbnailHeight + "px'>";
                                            if (!string.IsNullOrEmpty(thisUser2.pictureURL))
                                            {
                                                // A positive cropImage shows the image through a
                                                // window of that height, for example 80 gives an
                                                // 80px high box with overflow hidden.
                                                if (renderOptions.cropImage > 0) itemHtml += "<div class=AENRcrop style='position:relative;width:100%;height:" + renderOptions.cropImage + "px;overflow:hidden'>";
                                                if (renderOptions.linkImage && string.IsNullOrEmpty(pictureScript))
                                                    itemHtml += linkText;
                                                itemHtml += "<img " + pictureScript + " class=AENRimage border=0 style='" + imageStyle
                                                    + "margin-top:3px;padding:2px;" + renderOptions.pictureStyle + "' width=" + queryData.thumbnailHeight + " src='" + thisUser2.pictureURL + "'>";
                                                if (renderOptions.linkImage && string.IsNullOrEmpty(pictureScript))
                                                    itemHtml += "</a>";
                                                if (renderOptions.cropImage > 0) itemHtml += "</div>";
                                            }
                                            itemHtml += "</td>";
                                        }
                                        else
                                        {
                                            // Other layouts show a picture only for the headline
                                            // item, followed by a body cell that begins with the
                                            // web part title.
                                            if (isHeadline)
                                            {
                                                itemHtml += "<td class=AENRpicture valign=top style='width:" + queryData.thumbnailHeight + "px'>";
                                                if (!string.IsNullOrEmpty(thisUser2.pictureURL))
                                                {
                                                    itemHtml += "<img style='" + renderOptions.pictureStyle + "' width=" + queryData.thumbnailHeight + " src='" + thisUser2.pictureURL + "'>";
                                                }
                                                itemHtml += "</td>";
                                                itemHtml += "<td class='" + bodyClass + "' valign=top style='padding:5px;" + renderOptions.bodyStyle + "'><p class=AENRtitle>" + queryData.wpTitle + "</p>";
                                            }
                                        }
                                    }
                                    // footer1 to footer4 hold the first four extra column values
                                    // for the {extra} to {extra4} tokens; footer0 collects the
                                    // full footer markup joined with " | ".
                                    string footer1 = "";
                                    string footer2 = "";
                                    string footer3 = "";
                                    string footer4 = "";
                                    string footer0 = "";
                                    if (!string.IsNullOrEmpty(queryData.extraColumn))
                                    {
                                        // In Extra_Column picture mode the first extra column
                                        // supplies the picture, so footer values start at the
                                        // second column, and nothing is done when it is the only
                                        // column.
                                        if (queryData.showPictures != Pictures.Extra_Column || queryData.extraColumns.Length > 1)
                                        {
                                            renderOptions.reason = 36;
                                            int iStart = 0;
                                            if (queryData.showPictures == Pictures.Extra_Column) iStart = 1;
                                            // extraNbr advances for every column visited, even
                                            // empty ones, so slots follow column positions: with
                                            // columns pic, A and B, A fills footer1 and B fills
                                            // footer2 even when A is empty.
                                            int extraNbr = 0;
                                            for (int i = iStart; i < queryData.extraColumns.Length; i++)
                                            {
                                                if (row[queryData.extraColumns[i]] != null)
                                                {
                                                    string thisExtraData = row[queryData.extraColumns[i]].ToString();
                                                    // Substring(6) keeps the semicolon after "string",
                                                    // so "string;#x" becomes ";#x", and the ";#" step
                                                    // below reduces it to "x".
                                                    if (thisExtraData.StartsWith("string;")) thisExtraData = thisExtraData.Substring(6);
                                                    if (!string.IsNullOrEmpty(thisExtraData))
                                                    {
                                                        renderOptions.reason = 37;
                                                        if (renderOptions.Owner.trace) renderOptions.Owner.debugOutput += "<li>Extra Column=" + thisExtraData;
                                                        // Lookup and multi-value text is cut after its first
                                                        // ";#", and a trailing ";#" marks a list whose
                                                        // separators become commas, so ";#A;#B;#" yields
                                                        // "A,B".
                                                        int eLoc = thisExtraData.IndexOf(";#");
                                                        if (eLoc >= 0) thisExtraData = thisExtraData.Substring(eLoc + 2);
                                                        if (thisExtraData.EndsWith(";#"))
                                                        {
                                                            eLoc = thisExtraData.LastIndexOf(";#");
                                                            thisExtraData = thisExtraData.Substring(0, eLoc);
                                                            if (renderOptions.Owner.trace) renderOptions.Owner.debugOutput += "|" + thisExtraData;
                                                            thisExtraData = thisExtraData.Replace(";#", ",");
                                                        }
                                                        // The separator is added before handling the value,
                                                        // so it is also placed when the value ends up in a
                                                        // template slot instead of footer0.
                                                        if (!string.IsNullOrEmpty(footer0)) footer0 += " | ";
                                                        if (renderOptions.Owner.trace) renderOptions.Owner.debugOutput += "|k=" + i;
                                                        // An Attachments value of "1" is replaced by one
                                                        // paperclip link per attachment, with quotes removed
                                                        // from the file name used as title.
                                                        if (queryData.extraColumns[i] == "Attachments")
                                                        {
                                                            if (thisExtraData == "1")
                                                            {
                                                                try
                                                                {
                                                                    thisExtraData = "";
                                                                    SPListItem thisItem = SPAnnouncementsList.GetItemById(int.Parse(itemId));
                                                                    foreach (string attachName in thisItem.Attachments)
                                                                    {
                                                                        if (renderOptions.Owner.trace) renderOptions.Owner.debugOutput += "<br>Attachment=" + thisItem.Attachments.UrlPrefix + attachName;
                                                                        if (!string.IsNullOrEmpty(thisExtraData)) thisExtraData += "&nbsp;";
                                                                        thisExtraData += "<a href='" + thisItem.Attachments.UrlPrefix + attachName
                                                                            + "' target=_blank title='" + attachName.Replace("'", "")
                                                                            + "'><img src='/_layouts/images/attach.gif' border=0></a>";
                                                                    }
                                                                }
                                                                catch { renderOptions.Owner.debugOutput += "<li>Attachment List ID search error for ID " + itemId; }
                                                            }
                                                        }
                                                        else
                                                        {
                                                            // LikesCount gets an icon on version 15 and later;
                                                            // otherwise " Like" is added for a count of "1" and
                                                            // " Likes" for any other.
                                                            if (queryData.extraColumns[i] == "LikesCount")
                                                            {
                                                                if (renderOptions.Owner.SPVersion >= 15)
                                                                    thisExtraData = "<IMG src='/_layouts/15/images/LikeFull.11x11x32.png' title='Likes'> " + thisExtraData;
                                                                else if (thisExtraData == "1") thisExtraData += " Like";
                                                                else thisExtraData += " Likes";
                                                            }
                                                        }
                                                        // Because && binds tighter than ||, values starting
                                                        // with http: are always made into links, while
                                                        // https: values are only when they contain a comma.
                                                        // "url,desc" becomes a link to url labelled desc,
                                                        // and without a comma the URL is its own label.
                                                        if (thisExtraData.StartsWith("http:") || thisExtraData.StartsWith("https:") && thisExtraData.Contains(","))
                                                        {
                                                            renderOptions.reason = 38;
                                                            string desc = thisExtraData;
                                                            int eLoc3 = thisExtraData.IndexOf(",");
                                                            if (eLoc3 >= 0)
                                                            {
                                                                desc = thisExtraData.Substring(eLoc3 + 1);
                                                                thisExtraData = thisExtraData.Substring(0, eLoc3);
                                                            }
                                                            thisExtraData = "<a href='" + thisExtraData + "'>" + desc + "</a>";
                                                        }
                                                        // extraFormat is indexed like extraColumns and holds
                                                        // composite format strings. A value that parses as a
                                                        // date is formatted as a date, then one that parses
                                                        // as a number under the invariant culture as a
                                                        // number, and anything else is formatted as text;
                                                        // "{0:N0}" turns "1234" into "1,234" in an English
                                                        // culture.
                                                        if (!string.IsNullOrEmpty(queryData.extraFormat[i]))
                                                        {
                                                            renderOptions.reason = 39;
                                                            DateTime extraDate;
                                                            if (DateTime.TryParse(thisExtraData, out extraDate))
                                                            {
                                                                thisExtraData = string.Format(queryData.extraFormat[i], extraDate);
                                                                if (renderOptions.Owner.trace) renderOptions.Owner.debugOutput += "<br>Extra Format (Date):" + queryData.extraFormat[i] + "=" + thisExtraData;
                                                            }
                                                            else
                                                            {
                                                                if (renderOptions.Owner.trace) renderOptions.Owner.debugOutput += "<br>Extra Format (Number):" + queryData.extraFormat[i] + "=" + thisExtraData;
                                                                double myNum;
                                                                if (double.TryParse(thisExtraData, NumberStyles.Any, CultureInfo.InvariantCulture, out myNum))
                                                                    thisExtraData = string.Format(queryData.extraFormat[i], myNum);
                                                                else thisExtraData = string.Format(queryData.extraFormat[i], thisExtraData);
                                                            }
                                                        }
                                                        // Any leftover ";#" separators are removed from the
                                                        // final value.
                                                        thisExtraData = thisExtraData.Replace(";#", "");
                                                        if (extraNbr == 0)
                                                        {
                                                            footer1 = thisExtraData;
                                                            string swatchColor = "#aaa";
                                                            // Swatch entries have the form value=colour, and the
                                                            // first entry starting with footer1 and "=" gives
                                                            // the badge colour; "Open=green" colours the value
                                                            // Open. Without a match the badge is grey #aaa.
                                                            if (queryData.extraColorSwatches != null)
                                                            {
                                                                for (int a = 0; a < queryData.extraColorSwatches.Length; a++)
                                                                {
                                                                    if (queryData.extraColorSwatches[a].StartsWith(footer1 + "="))
                                                                    {
                                                                        int colorLoc = queryData.extraColorSwatches[a].IndexOf("=");
                                                                        swatchColor = queryData.extraColorSwatches[a].Substring(colorLoc + 1);
                                                                        break;
                                                                    }
                                                                }
                                                            }
                                                            // When the template contains {extra}, the values are
                                                            // placed through its tokens instead, so they are not
                                                            // repeated in the footer.
                                                            if (!renderOptions.layoutTemplate.Contains("{extra}"))
                                                            {
                                                                if (queryData.extraColorSwatches != null)
                                                                    footer0 += "<span class='AENRextra' style='background:" + swatchColor + ";color:white;display:inline-block;padding:0 4px 1px 4px'>" + footer1 + "</span>";
                                                                else
                                                                    footer0 += "<span class='AENRextra'>" + footer1 + "</span>";
                                                            }
                                                        }
                                                        else if (extraNbr == 1)
                                                        {
                                                            footer2 = thisExtraData;
                                                            if (!renderOptions.layoutTemplate.Contains("{extra}")) footer0 += "<span class='AENRextra'>" + footer2 + "</span>";
                                                        }
                                                        else if (extraNbr == 2)
                                                        {
                                                            footer3 = thisExtraData;
                                                            if (!renderOptions.layoutTemplate.Contains("{extra}")) footer0 += "<span class='AENRextra'>" + footer3 + "</span>";
                                                        }
                                                        else if (extraNbr == 3)
                                                        {
                                                            footer4 = thisExtraData;
                                                            if (!renderOptions.layoutTemplate.Contains("{extra}")) footer0 += "<span class='AENRextra'>" + footer4 + "</span>";
                                                        }
                                                    }
                                                }
                                                extraNbr++;
                                            }
                                        }
                                    }
                                    // Lists the item's attachments in the footer, leaving out the
                                    // one already shown as the picture. File names are added after
                                    // the icon when showAttachmentFilename is set.
                                    if (queryData.showAttachments)
                                    {
                                        renderOptions.reason = 40;
                                        string Attachments = row["Attachments"].ToString();
                                        if (renderOptions.Owner.trace) renderOptions.Owner.debugOutput += "<li>Attachment=" + Attachments;
                                        if (Attachments == "1")
                                        {
                                            try
                                            {
                                                renderOptions.reason = 41;
                                                Attachments = "";
                                                SPListItem thisItem = SPAnnouncementsList.GetItemById(int.Parse(itemId));
                                                foreach (string attachName in thisItem.Attachments)
                                                {
                                                    string thisAttach = thisItem.Attachments.UrlPrefix + attachName;
                                                    if (renderOptions.Owner.trace) renderOptions.Owner.debugOutput += "|" + thisAttach;
                                                    if (thisAttach != thisUser2.pictureURL)
                                                    {
                                                        if (!string.IsNullOrEmpty(Attachments)) Attachments += "&nbsp;";
                                                        string showImage = "";
                                                        if (renderOptions.showAttachmentFilename)
                                                            showImage = "<img src='/_layouts/images/attach.gif' hspace=2 border=0>" + attachName;
                                                        else showImage = "<img src='/_layouts/images/attach.gif' border=0>";
                                                        Attachments += "<a href='" + thisAttach + "' target=_blank title='"
                                                        + attachName.Replace("'", "")
                                                        + "'>" + showImage + "</a>";
                                                    }
                                                }
                                                // The separator and the attachment links are
                                                // appended even when every attachment was the
                                                // picture and the link string is empty.
                                                if (footer0 != "") footer0 += " | ";
                                                footer0 += Attachments;
                                            }
                                            catch { renderOptions.Owner.debugOutput += "<li>Attachment List ID search error for ID " + itemId; }
                                        }
                                        renderOptions.reason = 42;
                                    }
                                    if (queryData.showAuthor)
                                    {
                                        // The presence icon needs the author's email. It is looked
                                        // up among the site users unless author picture mode
                                        // already loaded it; a missing user, including ID -1, is
                                        // only logged.
                                        if (renderOptions.showPresence)
                                        {
                                            if (queryData.showPictures != Pictures.Author)
                                            {
                                                renderOptions.reason = 43;
                                                try
                                                {
                                                    SPUser authorUser = SPContext.Current.Web.SiteUsers.GetByID(thisUser2.userID);
                                                    thisUser2.email = authorUser.Email;
                                                    if (renderOptions.Owner.trace) renderOptions.Owner.debugOutput += "<li>Author Email=" + thisUser2.email;
                                                }
                                                catch (Exception e) { renderOptions.Owner.debugOutput += "<li>authorUser Error:" + e.Message; }
                                            }
                                            renderOptions.reason = 44;
                                            if (footer0 != "") footer0 += " | ";
                                            string fEmail = "";
                                            string fAltEmail = "";
                                            if (!string.IsNullOrEmpty(thisUser2.email))
                                            {
                                                // The email is escaped twice: with a backslash for
                                                // the JavaScript string passed to IMNRC, and as
                                                // &#39; for use in HTML attributes.
                                                fAltEmail = thisUser2.email.Replace("'", "\\'");
                                                fEmail = thisUser2.email.Replace("'", "&#39;");
                                            }
                                            // The element ID joins count and email, so each
                                            // rendered item gets its own presence element. Version
                                            // 15 and later replace this with different markup
                                            // carrying the address in a sip attribute.
                                            string pawn = "<span><img border=0 height=\"12\" src=\"/_layouts/images/imnhdr.gif\" onload=\"IMNRC('" + fAltEmail 
                                                + "')\" ShowOfflinePawn=\"1\" alt=\"presence info\" id=\"AENR_pawn" + queryData.count + "_" 
                                                + fEmail + "\" >&nbsp;</span>";
                                            if (renderOptions.Owner.SPVersion >= 15)
                                                pawn = "<span class='ms-imnSpan'><a class='ms-imnlink ms-spimn-presenceLink' onclick='IMNImageOnClick(event);return false;' href='#'><span class='ms-spimn-presenceWrapper ms-imnImg ms-spimn-imgSize-10x10'><img name='imnmark' title='' class='ms-spimn-img ms-spimn-presence-offline-10x10x32' id='imn_" + queryData.count + ",type=smtp' alt='Offline' src='/_layouts/15/images/spimn.png' sip='" + fEmail + "' showofflinepawn='1'></span></a></span>";
                                            footer0 += pawn;
                                        }
                                        // The author name follows the presence icon; a separator
                                        // is only added before it when presence is shown.
                                        footer0 += AuthorName;
                                    }
                                    if (queryData.showSiteName)
                                    {
                                        renderOptions.reason = 45;
                                        if (footer0 != "") footer0 += " | ";
                                        // Links to the parent web, which is absolute for an
                                        // external site collection, and uses "/" when the path is
                                        // empty.
                                        string sURL = parentUrl2;
                                        if (string.IsNullOrEmpty(sURL)) sURL = "/";
                                        footer0 += "<a target=_top href='" + sURL + "' title='go to the Site..'>"
                                            + SPAnnouncementsList.ParentWeb.Title + "</a>";
                                    }
                                    if (queryData.showListName)
                                    {
                                        renderOptions.reason = 46;
                                        if (footer0 != "") footer0 += " | ";
                                        // For an external site collection, the part of the list
                                        // URL from "/Lists/" on is appended to the absolute parent
                                        // URL. URLs without that segment keep their
                                        // server-relative form.
                                        string listURL = SPAnnouncementsList.DefaultViewUrl;
                                        if (siteCollection != "current")
                                        {
                                            int eLoc = listURL.IndexOf("/Lists/");
                                            if (eLoc >= 0) listURL = parentUrl2 + listURL.Substring(eLoc);
                                        }
                                        footer0 += "<a target=_top href='" + listURL + "' title='go to Announcements List..'>"
                                            + SPAnnouncementsList.Title + "</a>";
                                    }
                                    string thisItemTimeStamp = "";
                                    // Headline lists write their own date in their branch.
                                    // Embedded and Grid layouts only compute the timestamp for the
                                    // {date} token or their own date paragraph, without adding it
                                    // to footer0.
                                    if (queryData.showDate && !renderOptions.headlineList)
                                    {
                                        renderOptions.reason = 47;
                                        if (renderOptions.layout != Layouts.embedded && renderOptions.layout != Layouts.Grid)
                                        {
                                            if (footer0 != "") footer0 += " | ";
                                        }
                                        // Parsed from the field's text with the thread culture;
                                        // the RSS pubDate uses the RFC1123 "R" format in UTC.
                                        DateTime itemDate = DateTime.Parse(row[queryData.showDateField].ToString());
                                        if (queryData.rssFeed) queryData.rss += "<pubDate>" + itemDate.ToUniversalTime().ToString("R") + "</pubDate>" + System.Environment.NewLine;
                                        if (renderOptions.showTimeDelta)
                                        {
                                            // The relative time is measured against the web's
                                            // local time from its regional settings, and a "No
                                            // Date" result is shown as "Today".
                                            DateTime serverTime = SPUtility.GetServerNow(myWeb);
                                            DateTime wfeDateLocal = myWeb.RegionalSettings.TimeZone.UTCToLocalTime(serverTime);
                                            thisItemTimeStamp = SPUtility.TimeDeltaAsString(itemDate, wfeDateLocal);
                                            if (thisItemTimeStamp == "No Date") thisItemTimeStamp = "Today";
                                            if (renderOptions.layout != Layouts.embedded && renderOptions.layout != Layouts.Grid)
                                                footer0 += renderOptions.datePrefix + thisItemTimeStamp;
                                        }
                                        else
                                        {
                                            // dateFormat is inserted into a composite format, so
                                            // "MMM d" gives "{0:MMM d}".
                                            thisItemTimeStamp = String.Format("{0:" + renderOptions.dateFormat + "}", itemDate);
                                            if (renderOptions.layout != Layouts.embedded && renderOptions.layout != Layouts.Grid)
                                                footer0 += renderOptions.datePrefix + thisItemTimeStamp;
                                        }
                                        renderOptions.reason = 48;
                                    }
                                    // Click counts are parsed with the thread culture and shown
                                    // without decimals, so "12.0" shows as 12.
                                    if (renderOptions.showClicks && row[renderOptions.clickColumn] != null)
                                    {
                                        string clicks = row[renderOptions.clickColumn].ToString();
                                        if (!string.IsNullOrEmpty(clicks))
                                        {
                                            if (renderOptions.Owner.trace) renderOptions.Owner.debugOutput += "<li>Clicks=" + clicks;
                                            double nClicks = System.Double.Parse(clicks);
                                            if (renderOptions.layout != Layouts.embedded && renderOptions.layout != Layouts.Grid)
                                            {
                                                if (footer0 != "") footer0 += " | ";
                                            }
                                            footer0 += "<img src='" + renderOptions.Owner.iconPath + "views.gif' style='vertical-align:middle' title='Number of views'> " 
                                                + String.Format("{0:f0}", nClicks);
                                        }
                                    }
                                    // likesID advances once per rendered item, which keeps the
                                    // LikeCount and LikeButton element IDs unique. AELikePage
                                    // receives that index, the web URL, the list ID and the item
                                    // ID.
                                    if (renderOptions.showLikes)
                                    {
                                        if (renderOptions.layout != Layouts.embedded && renderOptions.layout != Layouts.Grid)
                                        {
                                            if (footer0 != "") footer0 += " |";
                                        }
                                        queryData.likesID++;
                                        footer0 += @"&nbsp;" +
                                            "<span ID='LikeCount" + queryData.likesID + "' class='likecount'></span>" +
                                            "<a href='#' onclick='AELikePage(" + queryData.likesID + ",\"" + myWeb.Url + "\",\"" + row["ListId"].ToString() + "\"," + itemId + ")' ID='LikeButton" + queryData.likesID + "' class='LikeButton'></a>";
                                    }
                                    // The single layout writes one row with an optional date cell
                                    // and the title; body, picture and footer are not output in
                                    // this layout.
                                    if (renderOptions.layout == ValviRioRollup.Layouts.single)
                                    {
                                        renderOptions.reason = 49;
                                        itemHtml += "<tr>";
                                        if (queryData.showDate)
                                        {
                                            DateTime itemDate = DateTime.Parse(row[queryData.showDateField].ToString());
                                            itemHtml += "<td nowrap valign=top width=5% class=AENRdate>" + renderOptions.datePrefix + String.Format("{0:" + renderOptions.dateFormat + "}", itemDate) + "</td>";
                                        }
                                        itemHtml += "<td width=95% valign=top class='" + bodyClass + "' style='" + renderOptions.bodyStyle + "'>" +
                                        itemTitle + "</tr>";
                                    }
                                    else if (renderOptions.layout == Layouts.embedded || renderOptions.layout == Layouts.Grid || renderOptions.layout == ValviRioRollup.Layouts.Newsroom || !string.IsNullOrEmpty(renderOptions.layoutTemplate))
                                    {
                                        renderOptions.reason = 50;
                                        if (!string.IsNullOrEmpty(renderOptions.layoutTemplate))
                                        {
                                            if (renderOptions.Owner.trace) renderOptions.Owner.debugOutput += "<br>applying template..";
                                            string picSrc = thisUser2.pictureURL;
                                            // {picture} falls back to the blank image, while the
                                            // {image} tokens are removed when there is no picture.
                                            if (string.IsNullOrEmpty(picSrc))
                                                picSrc = renderOptions.Owner.iconPath + @"empty.gif";
                                            string lTemplate = renderOptions.layoutTemplate;
                                            lTemplate = lTemplate.Replace("{title}", itemTitle);
                                            lTemplate = lTemplate.Replace("{date}", renderOptions.datePrefix + thisItemTimeStamp);
                                            lTemplate = lTemplate.Replace("{popup}", linkScript);
                                            lTemplate = lTemplate.Replace("{picture}", picSrc.Replace("'", "%27"));
                                            if (lTemplate.Contains("{image}") || lTemplate.Contains("{image/"))
                                            {
                                                if (string.IsNullOrEmpty(thisUser2.pictureURL))
                                                {
                                                    lTemplate = lTemplate.Replace("{image}", "");
                                                    lTemplate = lTemplate.Replace("{image/popup}", "");
                                                    lTemplate = lTemplate.Replace("{image/fit}", "");
                                                    lTemplate = lTemplate.Replace("{image/square}", "");
                                                }
                                                else
                                                {
                                                    lTemplate = lTemplate.Replace("{image}", @"<img src='" + picSrc.Replace("'", "%27") + "' width=" + queryData.thumbnailHeight + " class=AENRimage />");
                                                    lTemplate = lTemplate.Replace("{image/popup}", "<img style='cursor:pointer' " + linkScript + " src='" + picSrc.Replace("'", "%27") + "' width=" + queryData.thumbnailHeight + " class=AENRimage />");
                                                    // The fit variant uses a 7:4 box with integer
                                                    // height: a thumbnailHeight of 140 gives 80px.
                                                    lTemplate = lTemplate.Replace("{image/fit}", "<img " + linkScript + " src='" + picSrc.Replace("'", "%27") + "' style='cursor:pointer;width:" + queryData.thumbnailHeight + "px;height:" + (queryData.thumbnailHeight * 4 / 7) + "px;object-fit:cover' class=AENRimage />");
                                                    lTemplate = lTemplate.Replace("{image/square}", "<img " + linkScript + " src='" + picSrc.Replace("'", "%27") + "' style='cursor:pointer;width:" + queryData.thumbnailHeight + "px;height:" + (queryData.thumbnailHeight) + "px;object-fit:cover' class=AENRimage />");
                                                }
                                            }
                                            lTemplate = lTemplate.Replace("{rawbody}", rawBody);
                                            lTemplate = lTemplate.Replace("{body}", bodyDetails);
                                            lTemplate = lTemplate.Replace("{extra}", footer1);
                                            lTemplate = lTemplate.Replace("{extra2}", footer2);
                                            lTemplate = lTemplate.Replace("{extra3}", footer3);
                                            lTemplate = lTemplate.Replace("{extra4}", footer4);
                                            lTemplate = lTemplate.Replace("{link}", linkText);
                                            lTemplate = lTemplate.Replace("{url}", detailsURL);
                                            lTemplate = lTemplate.Replace("{footer}", footer0);
                                            lTemplate = lTemplate.Replace("[rowClass]", rowClass);
                                            lTemplate = lTemplate.Replace("[style]", queryData.itemStyle);
                                            // A custom item container outputs the filled template
                                            // as it is; otherwise it is wrapped in a body cell and
                                            // the row is closed.
                                            if (renderOptions.customItemContainer)
                                                itemHtml += lTemplate;
                                            else
                                            {
                                                itemHtml += "<td class='" + bodyClass + "' valign=top style='padding:5px;" + renderOptions.bodyStyle + "'>";
                                                itemHtml += lTemplate;
                                                itemHtml += "</td></tr>";
                                            }
                                        }
                                        else
                                        {
                                            // Without a template the cell holds the title, the
                                            // optional date, a left-floated thumbnail and the
                                            // body.
                                            itemHtml += "<td class='" + bodyClass + "' valign=top style='padding:5px;"
                                                + renderOptions.bodyStyle + "'>"
                                                + itemTitle + "<br/>";
                                            if (queryData.showDate)
                                            {
                                                itemHtml += "<p class=AENRdate>" + renderOptions.datePrefix + thisItemTimeStamp + @"</p>";
                                            }
                                            if (!string.IsNullOrEmpty(thisUser2.pictureURL))
                                            {
                                                string tempScript = "";
                                                string tempStyle = renderOptions.pictureStyle;
                                                if (renderOptions.linkImage)
                                                {
                                                    tempStyle += ";cursor:pointer";
                                                    tempScript = linkScript;
                                                }
                                                itemHtml += "<div style='float:left;padding-right:10px'>";
                                                itemHtml += "<img " + tempScript + " style='" + tempStyle + "' width="
                                                    + queryData.thumbnailHeight + " src='" + thisUser2.pictureURL.Replace("'", "%27") + "'>";
                                                itemHtml += "</div>";
                                            }
                                            itemHtml += bodyDetails + "</td></tr>";
                                        }
                                        // The footer gets its own row only outside a custom
                                        // container.
                                        if (footer0 != "" && !renderOptions.customItemContainer)
                                            itemHtml += "<tr><td valign=bottom><div class=AENRfooter style='padding:5px;" + renderOptions.footerStyle + "'>" + footer0 + @"</div></td></tr>";

                                    }
                                    else if (renderOptions.layout == Layouts.Cards)
                                    {
                                        // The default card sets its size from cardWidth and
                                        // cardHeight. [hidden] becomes display:none for items
                                        // hidden by tabs, so only the first tab's cards show at
                                        // first.
                                        renderOptions.reason = 50;
                                        if (renderOptions.Owner.trace) renderOptions.Owner.debugOutput += "<br>applying card template..";
                                        string lTemplate = renderOptions.layoutTemplate;
                                        if (string.IsNullOrEmpty(renderOptions.layoutTemplate))
                                            lTemplate = "<div class='[rowClass]' style='[hidden];border:1px solid #ccc;float:left;width:" + queryData.cardWidth + "px;height:" + queryData.cardHeight
                                                + "px;padding:5px;margin-right:8px;margin-bottom:8px;overflow:hidden;" + renderOptions.Owner._ItemStyle
                                                + "'>{image}<p style='font-size:14px;line-height:16px;margin-top:4px;margin-bottom:4px'>{title}</p><p style='font-size:12px;line-height:16px'>{body}</p><p style='font-size:12px;line-height:14px'>{footer}</p></div>";
                                        lTemplate = lTemplate.Replace("{title}", itemTitle);
                                        lTemplate = lTemplate.Replace("{date}", renderOptions.datePrefix + thisItemTimeStamp);
                                        lTemplate = lTemplate.Replace("{popup}", linkScript);
                                        if (lTemplate.Contains("{image}") || lTemplate.Contains("{image/popup}"))
                                        {
                                            if (string.IsNullOrEmpty(thisUser2.pictureURL))
                                            {
                                                lTemplate = lTemplate.Replace("{image}", "");
                                                lTemplate = lTemplate.Replace("{image/popup}", "");
                                            }
                                            else
                                            {
                                                lTemplate = lTemplate.Replace("{image}", "<div class=AENRimage style='width:100%;height:100px;" +
                                                                                 @"background-image:url(""" + thisUser2.pictureURL.Replace("'", "%27") + "\");background-size:cover'></div>");
                                                lTemplate = lTemplate.Replace("{image/popup}", "<img style='cursor:pointer' " + linkScript + " src='" + thisUser2.pictureURL.Replace("'", "%27") + "' width=100% class=AENRimage />");
                                            }
                                        }
                                        lTemplate = lTemplate.Replace("{body}", bodyDetails);
                                        lTemplate = lTemplate.Replace("{extra}", footer1);
                                        lTemplate = lTemplate.Replace("{extra2}", footer2);
                                        lTemplate = lTemplate.Replace("{extra3}", footer3);
                                        lTemplate = lTemplate.Replace("{extra4}", footer4);
                                        lTemplate = lTemplate.Replace("{link}", linkText);
                                        lTemplate = lTemplate.Replace("{url}", detailsURL);
                                        lTemplate = lTemplate.Replace("{footer}", footer0);
                                        lTemplate = lTemplate.Replace("[rowClass]", rowClass);
                                        // The hidden form replaces the placeholder together with
                                        // its semicolon; the visible form removes just the
                                        // placeholder.
                                        if (isHidden) lTemplate = lTemplate.Replace("[hidden];", "display:none;");
                                        else lTemplate = lTemplate.Replace("[hidden]", "");
                                        itemHtml += lTemplate;
                                    }
                                    else if (renderOptions.layout == Layouts.featured)
                                    {
                                        // The first featured item finishes the cell opened with
                                        // its large image and closes it only when a footer is
                                        // written; later items get a normal body cell and footer
                                        // row.
                                        if (queryData.count == 0)
                                        {
                                            itemHtml += "<div class=AENRfeatured>" + itemTitle + "<br/>" + bodyDetails + "</div>";
                                            if (footer0 != "")
                                                itemHtml += "<div class=AENRfooter style='padding:5px;" + renderOptions.footerStyle + "'>" + footer0 + @"</div></td></tr>";
                                        }
                                        else
                                        {
                                            itemHtml += "<td class='" + bodyClass + "' valign=top style='padding:5px;"
                                                + renderOptions.bodyStyle + "'>" + itemTitle + "<br/>" + bodyDetails + @"</td></tr>";
                                            if (footer0 != "")
                                                itemHtml += "<tr><td valign=bottom><div class=AENRfooter style='padding:5px;" + renderOptions.footerStyle + "'>" + footer0 + @"</div></td></tr>";
                                        }
                                    }
                                    else if (!renderOptions.headlineList)
                                    {
                                        // The default list layout removes padding in tile mode and
                                        // drops the break between title and body when hosted in
                                        // SPFx.
                                        renderOptions.reason = 51;
                                        int sPadding = 5;
                                        if (renderOptions.Owner.isTile) sPadding = 0;
                                        string sBreak = "<br/>";
                                        if (renderOptions.Owner.isSPFx) sBreak = "";
                                        itemHtml += "<td class='" + bodyClass + "' valign=top style='padding:" + sPadding + "px;"
                                            + renderOptions.bodyStyle + "'>" + itemTitle + sBreak + bodyDetails + @"</td></tr>";
                                        if (footer0 != "")
                                            itemHtml += "<tr><td valign=bottom><div class=AENRfooter style='padding:5px;" + renderOptions.footerStyle + "'>" + footer0 + @"</div></td></tr>";
                                    }
                                    else
                                    {
                                        // Headline lists render the first item as the headline,
                                        // open a ul at count 1, and wrap every later item in an li
                                        // with the item style.
                                        renderOptions.reason = 52;
                                        DateTime itemDate = DateTime.Parse(row[queryData.showDateField].ToString());
                                        if (queryData.count == 1) itemHtml += "<ul>";
                                        if (queryData.count > 0) itemHtml += "<li style='" + queryData.itemStyle + "'>";
                                        itemHtml += itemTitle;
                                        if (queryData.showDate)
                                        {
                                            DateTime serverTime = SPUtility.GetServerNow(myWeb);
                                            DateTime wfeDateLocal = myWeb.RegionalSettings.TimeZone.UTCToLocalTime(serverTime);
                                            if (renderOptions.Owner.trace)
                                            {
                                                renderOptions.Owner.debugOutput += "<br>News Time=" + itemDate;
                                                renderOptions.Owner.debugOutput += "<br>Site Time=" + serverTime;
                                                renderOptions.Owner.debugOutput += "<br>WFE  Time=" + DateTime.Now;
                                                renderOptions.Owner.debugOutput += "<br>UTC  Time=" + wfeDateLocal;
                                            }
                                            // The short date is shown unless showTimeDelta asks
                                            // for relative time against the web's local time.
                                            thisItemTimeStamp = itemDate.ToShortDateString();
                                            if (renderOptions.showTimeDelta)
                                            {
                                                thisItemTimeStamp = SPUtility.TimeDeltaAsString(itemDate, wfeDateLocal);
                                                if (thisItemTimeStamp == "No Date") thisItemTimeStamp = "Today";
                                            }
                                            itemHtml += "&nbsp;<span class=AENRdate>" + renderOptions.datePrefix + thisItemTimeStamp + "</span>";
                                        }
                                        itemHtml += "<br/>" + bodyDetails;
                                        if (footer0 != "") itemHtml += "<div class=AENRfooter>" + footer0 + "</div>";
                                        if (queryData.count > 0) itemHtml += "</li>";
                                        renderOptions.reason = 53;
                                    }
                                    renderOptions.reason = 54;
                                    // Closes the per-item table under the same conditions used
                                    // when it was opened.
                                    if (!renderOptions.customItemContainer)
                                    {
                                        if (renderOptions.layout != Layouts.single && (!renderOptions.headlineList || queryData.count == 0))
                                            itemHtml += "</table>";
                                    }
                                    if (queryData.rssFeed) queryData.rss += "</item>" + System.Environment.NewLine;
                                    // Grid closes the cell and closes the row when this item fills
                                    // it: with 3 columns, at pageItemCount 2, 5 and 8.
                                    if (renderOptions.layout == Layouts.Grid && !renderOptions.customItemContainer)
                                    {
                                        itemHtml += "</td>";
                                        if ((queryData.pageItemCount + 1) % renderOptions.nbrColumns == 0) itemHtml += "</tr>";
                                    }
                                    // When several site collections are merged, items are kept
                                    // with a key made of the sort date as two-digit year, month,
                                    // day, hour and minute, then "|" and the item index. The
                                    // zero-padded fields make text order follow time order, and
                                    // indexes beyond rowDates get no key.
                                    if (queryData.multipleSiteCollections)
                                    {
                                        if (renderOptions.Owner.trace) renderOptions.Owner.debugOutput += "<br>..adding " + queryData.totalCount;
                                        queryData.rows.Add(itemHtml);
                                        DateTime sortDate = DateTime.Parse(row[queryData.sortBy].ToString());
                                        if (queryData.totalCount < queryData.rowDates.Length) queryData.rowDates[queryData.totalCount] = sortDate.ToString("yy-MM-dd-HH-mm") + "|" + queryData.totalCount;
                                    }
                                    else
                                    {
                                        // Outside merging, a category heading is inserted whenever
                                        // the category differs from the previous rendered item's,
                                        // with all ";#" separators removed, so items of one
                                        // category must be adjacent in the sort order.
                                        if (renderOptions.groupByCategory && row[queryData.catName] != null)
                                        {
                                            string thisGroupName = row[queryData.catName].ToString().Replace(";#", "");
                                            if (queryData.currentGroupName != thisGroupName)
                                            {
                                                queryData.currentGroupName = thisGroupName;
                                                itemHtml = "<h3 class=AENRgroup>" + thisGroupName + "</h3>" + itemHtml;
                                            }
                                        }
                                        renderOptions.Owner.rollupHtml += itemHtml; // output result
                                    }
                                    // totalCount indexes the stored rows. The limit is checked
                                    // before pageItemCount is advanced, so the item that reaches
                                    // nbrNewsItems does not advance pageItemCount.
                                    queryData.count++;
                                    queryData.totalCount++;
                                    if (queryData.count >= renderOptions.nbrNewsItems) break; // exit For loop if we have displayed enough news items
                                    queryData.pageItemCount++;
                                }
                            }
                        }
                    }
                }
            }
        }
    }
}
