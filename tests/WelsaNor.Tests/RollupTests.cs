/*
 * Requests the test part page with p.* settings in its query, mostly through Part, and checks the
 * HTML the part writes. Titles lists item titles in page order from their AENRitemtitle spans, and
 * Item cuts one item's HTML out by title, so most assertions compare ordered title lists or look
 * inside one item. With no settings the page shows Alpha, Bravo, Echo, Delta and Golf, and
 * p.NbrItems=9 is used where every matching item must show. An id in the query names the part's
 * control, as the postback fields sorted$AENRsort and html$AENRrefresh show.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Xunit;

namespace WelsaNor.Tests
{
    /// <summary>The part's jobs, each through a page that holds the part (tests/site/part.aspx).</summary>
    public class RollupTests
    {
        internal static string Part(string query)
        {
            return Site.Current.Get("part.aspx?" + query);
        }

        internal static List<string> Titles(string html)
        {
            List<string> titles = new List<string>();
            // The capture stops at the first '<', so it takes the title text as written, entities
            // included; an empty list means no item was rendered.
            foreach (Match m in Regex.Matches(html, "class='AENRitemtitle[^>]*>([^<]*)")) titles.Add(m.Groups[1].Value);
            return titles;
        }

        /// <summary>The HTML of one item: from its title to the next item's.</summary>
        internal static string Item(string html, string title)
        {
            // A missing title makes start -1 and IndexOf then throws; markup written before a
            // title, such as a picture cell, falls in the previous item's slice.
            int start = html.IndexOf(">" + title + "</span>");
            int end = html.IndexOf("class='AENRitemtitle", start);
            return html.Substring(start, (end < 0 ? html.Length : end) - start);
        }

        [Fact]
        public void RollsUpTheNewestAnnouncementsOfTheSiteAndItsSubsites()
        {
            // Header and footer are escaped for the query; Singleline lets .* cross lines while
            // the pattern pins both to the part's div.
            string html = Part("p.Header=" + Uri.EscapeDataString("<h2>News</h2>") + "&p.Footer=" + Uri.EscapeDataString("<p>End</p>"));
            Assert.Equal(new[] { "Alpha", "Bravo", "Echo", "Delta", "Golf" }, Titles(html));
            Assert.Matches(new Regex("<div class=\"AENR AEWebpart\"><h2>News</h2><table class='AENRitem AENRitemTop'.*Golf</span>.*<p>End</p></div>", RegexOptions.Singleline), html);
            Assert.Contains(">Juliet &lt;b&gt;new&lt;/b&gt;</span>", Part("p.SiteName=/sites/other"));
        }

        [Theory]
        [InlineData("linear", "<td class='AENRbody AENRbodyTop' valign=top style='padding:5px;'><a")]
        [InlineData("indented", "<td class=AENRpicture rowspan=2 valign=top style='width:50px'><img")]
        [InlineData("single", "<table class=AENRsingle width=100% cellpadding=0 cellspacing=0><tr><td nowrap valign=top width=5% class=AENRdate>")]
        [InlineData("embedded", "</a><br/><p class=AENRdate>[^<]*</p><div style='float:left;padding-right:10px'><img")]
        [InlineData("Grid", "<table class=AENRGrid width=100% cellpadding=0 cellspacing=0><tr><td valign=top width=33% >")]
        [InlineData("featured", "<img  class=AENRtopimage border=0 style='margin-top:3px;padding:2px;width:100%;' src='/pics/ann.png'><div class=AENRfeatured>")]
        [InlineData("Cards", "<div class='AENRitem AENRitemTop' style=';border:1px solid #ccc;float:left;width:220px;height:300px;")]
        [InlineData("Newsroom", "<div class=AENRfooter style='padding:5px;'>Ann Author \\| [^<]+</div>")]
        public void RendersEachLayout(string layout, string marker)
        {
            // One item keeps each marker on its own markup, and opening and closing table tags
            // must balance in every layout.
            string html = Part("p.NbrItems=1&p.Layout=" + layout);
            Assert.Matches(marker, html);
            Assert.Equal(Regex.Matches(html, "<table").Count, Regex.Matches(html, "</table>").Count);
        }

        [Theory]
        [InlineData("p.ShowPictures=Author", "Alpha", "/pics/ann.png")]
        [InlineData("p.ShowPictures=Author", "Bravo", "/_layouts/15/images/person.gif")]
        [InlineData("p.ShowPictures=Embedded", "Bravo", "/pics/embedded.png")]
        [InlineData("p.ShowPictures=SiteIcon", "Golf", "/logos/sub.png")]
        [InlineData("p.ShowPictures=Extra_Column&p.ExtraColumn=Image", "Alpha", "/pics/extra.png")]
        [InlineData("p.ShowPictures=Attachment", "Alpha", "/Lists/Announcements/Attachments/1/photo.png")]
        [InlineData("p.ShowPictures=Embedded&p.DefaultThumbnail=/pics/default.png", "Alpha", "/pics/default.png")]
        [InlineData("p.ShowPictures=Attachment&p.DefaultThumbnail=empty", "Bravo", "/_layouts/images/WelsaNor/empty.gif")]
        public void ShowsThePictureOfEachSource(string query, string title, string source)
        {
            // Indented puts the picture cell just before the title cell; EndsWith lets the src
            // carry any prefix before the expected path.
            string html = Part("p.Layout=indented&" + query);
            string picture = Regex.Match(html, "<td class=AENRpicture[^>]*><img[^>]* src='([^']*)'></td><td[^>]*><a[^>]*><span class='AENRitemtitle[^>]*>" + title + "<").Groups[1].Value;
            Assert.EndsWith(source, picture);
        }

        [Fact]
        public void WritesAttachmentsAuthorListSiteDateAndNewFlag()
        {
            string html = Part("p.ShowAttachments=true&p.ShowListName=true&p.ShowSiteName=true");
            string alpha = Item(html, "Alpha");
            Assert.Contains("/Lists/Announcements/Attachments/1/doc.pdf' target=_blank title='doc.pdf'>", alpha);
            Assert.Contains("Ann Author | <a target=_top href='/' title='go to the Site..'>Root</a> | "
                + "<a target=_top href='/Lists/Announcements/AllItems.aspx' title='go to Announcements List..'>Announcements</a> | ", alpha);
            // Alpha carries the ms-newgif flag, while Delta, four days old by the date check
            // below, does not.
            Assert.Contains("class='ms-newgif'", alpha);
            Assert.DoesNotContain("class='ms-newgif'", Item(html, "Delta"));
            // The delta text has the shape SPUtility.TimeDeltaAsString writes, a count, a unit
            // with s unless one, then ago; 26 hours, for instance, gives 1 day ago.
            Assert.Matches("Bob O'Brien \\| .* \\| [0-9]+ (hour|day)s? ago</div>", Item(html, "Bravo"));

            string dates = Part("p.ShowTimeDelta=false");
            Assert.Contains(" | " + string.Format("{0:d}", DateTime.Today.AddDays(-4)) + "</div>", Item(dates, "Delta"));
        }

        [Fact]
        public void CutsTheBodyAtMoreWordsWhenHtmlIsSuppressed()
        {
            // With HTML suppressed by default, the cut text ends in an ellipsis before the
            // read-more link, whose default text is (read more).
            string alpha = Item(Part("p.More=5"), "Alpha");
            Assert.Contains(">One two three... <a onclick=", alpha);
            Assert.Contains(">(read more)</a></td>", alpha);
        }

        [Fact]
        public void TruncatesTheHtmlBodyAtMoreCharactersWhenHtmlIsKept()
        {
            string bravo = Item(Part("p.SuppressHtml=false&p.More=20&p.MoreText=more"), "Bravo");
            // The cut keeps the image tag whole and closes the b, p and div elements opened before
            // it, after the more link.
            Assert.Contains("<div><p>Intro <img src=\"/pics/embedded.png\" /> text <b>bold words ... <a", bravo);
            Assert.Contains(">more</a></b></p></div></td>", bravo);
        }

        [Fact]
        public void ShowsTheExtraColumns()
        {
            // ExtraColumn names are split at ';' and written in that order, joined by ' | ';
            // LikesCount shows the like icon and Alpha's count of 3.
            Assert.Contains("<span class='AENRextra'>High</span> | <span class='AENRextra'><IMG src='/_layouts/15/images/LikeFull.11x11x32.png' title='Likes'> 3</span>",
                Item(Part("p.ExtraColumn=Priority;LikesCount"), "Alpha"));
        }

        [Theory]
        [InlineData("Archive", new[] { "Echo", "Foxtrot" })]
        [InlineData("sub*;Archive", new[] { "Echo", "Golf", "Hotel", "Foxtrot" })]
        [InlineData("!Archive", new[] { "Alpha", "Bravo", "Delta", "Golf", "Hotel" })]
        [InlineData("!sub*", new[] { "Alpha", "Bravo", "Echo", "Delta", "Foxtrot" })]
        public void IncludesTheListsThatTheMasksName(string masks, string[] titles)
        {
            // Each !mask result here is the rest of the seven items that the plain mask gives:
            // Archive yields Echo and Foxtrot, and !Archive the other five.
            Assert.Equal(titles, Titles(Part("p.NbrItems=9&p.IncludeLists=" + masks)));
        }

        [Theory]
        [InlineData("Created < {today+0} AND Created > {today-2}", "", new[] { "Bravo", "Echo" })]
        [InlineData("Created < {now}", "&p.IncludeLists=Archive", new[] { "Echo", "Foxtrot" })]
        [InlineData("Author LIKE '%{username}%'", "", new[] { "Alpha", "Delta", "Golf", "Foxtrot" })]
        [InlineData("Category = '{cat}'", "&cat=Events", new[] { "Bravo", "Hotel", "Foxtrot" })]
        public void FiltersByThePropertyFilterWithItsTokens(string filter, string query, string[] titles)
        {
            // The filter is escaped for its spaces, quotes, % and braces; {cat} is taken from the
            // page's cat parameter, so cat=Events keeps Bravo, Hotel and Foxtrot.
            Assert.Equal(titles, Titles(Part("p.NbrItems=9&p.PropertyFilter=" + Uri.EscapeDataString(filter) + query)));
        }

        [Fact]
        public void ShowsOnlyTheCategoriesNamed()
        {
            // Names split at ';' may hold spaces; Delta is the one item not among the Events items
            // of the filter test, so it is the Human Resources item.
            Assert.Equal(new[] { "Bravo", "Delta", "Hotel", "Foxtrot" }, Titles(Part("p.NbrItems=9&p.Category=Events;Human Resources")));
        }

        [Fact]
        public void ShowsExpiredItemsUnlessSuppressed()
        {
            Assert.DoesNotContain("Charlie", Titles(Part("p.NbrItems=9")));
            Assert.Contains("Charlie", Titles(Part("p.NbrItems=9&p.SuppressExpired=false")));
        }

        [Fact]
        public void RollsUpTheSubsitesOfTheCurrentWebOrTheWholeSiteCollection()
        {
            // On the sub web only Golf and Hotel roll up; SubsitesOnly=false widens to the whole
            // collection, whose first three match the root page.
            Assert.Equal(new[] { "Golf", "Hotel" }, Titles(Site.Current.Get("sub/part.aspx")));
            Assert.Equal(new[] { "Alpha", "Bravo", "Echo" }, Titles(Site.Current.Get("sub/part.aspx?p.NbrItems=3&p.SubsitesOnly=false")));
        }

        [Fact]
        public void MergesTwoSiteCollectionsNewestFirst()
        {
            // current names the page's own collection; India from /sites/other lands between Alpha
            // and Bravo, so the results are merged into one order, not appended.
            string html = Part("p.SiteName=current;/sites/other&p.ShowSiteName=true");
            Assert.Equal(new[] { "Alpha", "India", "Bravo", "Echo", "Delta" }, Titles(html));
            Assert.Contains("<a target=_top href='/sites/other' title='go to the Site..'>Other</a>", Item(html, "India"));
        }

        [Fact]
        public void LimitsTheItemsPerList()
        {
            Assert.Equal(new[] { "Alpha", "Echo", "Golf" }, Titles(Part("p.NbrItemsPerList=1")));
        }

        [Fact]
        public void KeepsTheQueriedDataForTheCacheDuration()
        {
            // The like lands after the first request stored the data, so the second still shows
            // none; Replace turns the only 5 into 0, and the fresh query shows 1.
            string query = "p.ExtraColumn=LikesCount&p.IncludeLists=Archive&p.CacheDuration=5&id=cached";
            Assert.DoesNotContain("title='Likes'", Part(query));
            LikeTests.Like("/", "{22222222-0000-0000-0000-000000000002}", 1);
            Assert.DoesNotContain("title='Likes'", Part(query));
            Assert.Contains("title='Likes'> 1</span>", Part(query.Replace("5", "0")));
        }

        [Fact]
        public void ShowsCategoryTabsWithTheFirstCategoryShown()
        {
            string html = Part("p.Tabs=true");
            // Spaces in a category become underscores in the script argument, and &#39; is the
            // encoded quote.
            Assert.Contains(">News</a> <a href='#' class=AENRtab onclick=\"return AENRtab(this,&#39;Events&#39;)\">Events</a> "
                + "<a href='#' class=AENRtab onclick=\"return AENRtab(this,&#39;Human_Resources&#39;)\">Human Resources</a> </div>", html);
            Assert.Contains("<table class='AENRitem AENRitemAlternate AENRcat Events' width=100% cellpadding=0 cellspacing=0 style='background-color:#ffffff;border-bottom:1px solid #ddd;margin-bottom:8px;display:none'>", html);
            Assert.Contains("<table class='AENRitem AENRitemTop AENRcat News' width=100% cellpadding=0 cellspacing=0 style='background-color:#ffffff;border-bottom:1px solid #ddd;margin-bottom:8px'>", html);
        }

        [Fact]
        public void SortsByTheColumnPickedInTheSortMenu()
        {
            string page = Part("p.SortBy=Title;Created&id=sorted");
            // The first SortBy entry is the default, and the five-item cut follows the sort, since
            // Foxtrot, absent from the date order, appears here.
            Assert.Equal(new[] { "Alpha", "Bravo", "Delta", "Echo", "Foxtrot" }, Titles(page));
            // The select's name is both event target and field, with %24 for '$'; the date order
            // returns and its option comes back selected.
            string picked = Site.Current.PostBack("part.aspx?p.SortBy=Title;Created&id=sorted", page, "sorted$AENRsort", "&sorted%24AENRsort=Created");
            Assert.Equal(new[] { "Alpha", "Bravo", "Echo", "Delta", "Golf" }, Titles(picked));
            Assert.Contains("<option selected=\"selected\" value=\"Created\">Created</option>", picked);
        }

        [Fact]
        public void PagesThroughTheItems()
        {
            string first = Part("p.PageSize=2");
            Assert.Equal(new[] { "Alpha", "Bravo" }, Titles(first));
            // Five items at two per page make three pages: Alpha and Bravo, Echo and Delta, then
            // Golf alone.
            Assert.Contains("<p class=AENRpagercontainer style='clear:both'> 1 / 3 <a id=\"part_AENRnext\"", first);

            string second = Site.Current.PostBack("part.aspx?p.PageSize=2", first, "part$AENRnext");
            Assert.Equal(new[] { "Echo", "Delta" }, Titles(second));
            Assert.Contains("<a id=\"part_AENRprev\"", second);
            Assert.Contains(" 2 / 3 <a id=\"part_AENRnext\"", second);

            string back = Site.Current.PostBack("part.aspx?p.PageSize=2", second, "part$AENRprev");
            Assert.Equal(new[] { "Alpha", "Bravo" }, Titles(back));

            // AENRpage counts from zero, so 2 is the third page, which has no next link.
            string last = Part("p.PageSize=2&AENRpage=2");
            Assert.Equal(new[] { "Golf" }, Titles(last));
            Assert.Contains(" 3 / 3 </p>", last);
        }

        [Fact]
        public void ReplaysTheCachedHtmlUntilRefreshed()
        {
            // htmlcache stores the rendered HTML, so asking for page 1 replays page 0; aecache=0
            // renders page 1 anew, and that HTML replaces the stored copy.
            string query = "p.PageSize=2&p.Options=htmlcache=5|refreshbutton=1&id=html";
            string page = Part(query);
            Assert.Equal(new[] { "Alpha", "Bravo" }, Titles(Part(query + "&AENRpage=1")));
            Assert.Equal(new[] { "Echo", "Delta" }, Titles(Part(query + "&AENRpage=1&aecache=0")));
            Assert.Equal(new[] { "Echo", "Delta" }, Titles(Part(query)));

            Assert.Contains("<input type=\"submit\" name=\"html$AENRrefresh\" value=\"Refresh\" id=\"html_AENRrefresh\" />", page);
            // The refresh postback renders page 0 afresh and stores it; AErefresh, naming the
            // part's id, does the same for a GET.
            Assert.Equal(new[] { "Alpha", "Bravo" }, Titles(Site.Current.PostBack("part.aspx?" + query, page, "", "&html%24AENRrefresh=Refresh")));
            Assert.Equal(new[] { "Alpha", "Bravo" }, Titles(Part(query + "&AENRpage=1")));
            Assert.Equal(new[] { "Echo", "Delta" }, Titles(Part(query + "&AENRpage=1&AErefresh=html")));
        }

        [Fact]
        public void RendersNothingWhenDisabled()
        {
            Assert.DoesNotContain("AEWebpart", Part("AEdisabled=1"));
            Assert.DoesNotContain("AEWebpart", Part("p.Title=News/disabled"));
        }

        [Fact]
        public void WritesTheTraceAfterTheItems()
        {
            Assert.Matches(new Regex("Golf</span>.*<ul class=AENRtrace><li><b>OnLoad</b>.*starting SiteDataQuery..OK", RegexOptions.Singleline), Part("AEtrace=1"));
        }

        [Fact]
        public void ReportsAnErrorOutOfTheRollupWithItsReason()
        {
            // Merging two collections while sorting by Title writes an error line in the page
            // instead of items.
            Assert.Contains("<br>Rollup Error (54): ", Part("p.SiteName=current;/sites/other&p.SortBy=Title"));
        }
    }
}
