/*
 * Drives the example page default.aspx and the test part page through Site.Current, the in-process
 * ASP.NET host, and through Site.Sp2010, the same deployment over the 2010 farm file. Each test
 * sends GETs or a postback and checks strings in the returned HTML. It reuses RollupTests.Part and
 * RollupTests.Titles to request part.aspx and to pull out item titles in order.
 */
using Xunit;

namespace WelsaNor.Tests
{
    /// <summary>The jobs that the host starts: the example page's tool pane, edit mode and connection, and the host's paths.</summary>
    public class HostTests
    {
        [Fact]
        public void ShowsTheToolPaneInEditMode()
        {
            string html = Site.Current.Get("default.aspx?DisplayMode=Edit");
            Assert.Contains("<div id=\"rollup_editorPart\">", html);
            Assert.Contains("AE News Rollup Web Part<br>", html);
            Assert.DoesNotContain("AE News Rollup Web Part<br>", Site.Current.Get("default.aspx"));
        }

        [Fact]
        public void StartsAtTheFirstPageInEditOrDesignMode()
        {
            // AENRpage counts from zero, so 1 asks for the second of two pages, shown as 2 / 2;
            // edit and design mode ignore it and show 1 / 2.
            Assert.Contains(" 2 / 2 ", Site.Current.Get("default.aspx?AENRpage=1"));
            Assert.Contains(" 1 / 2 ", Site.Current.Get("default.aspx?AENRpage=1&DisplayMode=Edit"));
            Assert.Contains(" 1 / 2 ", Site.Current.Get("default.aspx?AENRpage=1&DisplayMode=Design"));
        }

        [Fact]
        public void FiltersByTheConnectedField()
        {
            string page = Site.Current.Get("default.aspx");
            Assert.Equal(4, RollupTests.Titles(page).Count);
            // An empty event target posts the filter and sort fields as plain form values, with
            // %24 standing for the '$' of rollup$AENRsort; of the four titles only Delta is left.
            Assert.Equal(new[] { "Delta" }, RollupTests.Titles(Site.Current.PostBack("default.aspx", page, "", "&filter=elt&apply=Filter&rollup%24AENRsort=Created")));
        }

        [Fact]
        public void ShowsAPageOfTheSizeThatATileAsksFor()
        {
            string html = RollupTests.Part("wp=1&pagesize=3");
            Assert.Equal(new[] { "Alpha", "Bravo", "Echo" }, RollupTests.Titles(html));
            Assert.Contains("<a style='color:#333;cursor:pointer;font-weight:500'", html);
        }

        [Fact]
        public void LinksToTheItemFromAnSPFxFrame()
        {
            Assert.Contains("<a href='/Lists/Announcements/DispForm.aspx?ID=1&IsSPFx=1&isDlg=1' target=_blank>", RollupTests.Part("ifr=1&p.DetailViewPopup=false"));
        }

        [Fact]
        public void AsksForIE10ModeForCardsOnSharePoint2010()
        {
            string meta = "<meta http-equiv=\"X-UA-Compatible\" content=\"IE=10\"/>";
            Assert.Contains(meta, Site.Sp2010.Get("part.aspx?p.Layout=Cards"));
            // The meta tag needs both the 2010 farm and the Cards layout, and the option IE10=0
            // turns it off.
            Assert.DoesNotContain(meta, Site.Sp2010.Get("part.aspx?p.Layout=Cards&p.Options=IE10=0"));
            Assert.DoesNotContain(meta, Site.Current.Get("part.aspx?p.Layout=Cards"));
        }

        [Fact]
        public void GivesThePartTheClassOfTheOptions()
        {
            Assert.Contains("<div class=\"AENR AEWebpart\"><table", RollupTests.Part(""));
            Assert.Contains("<div class=\"news wide\"><table", RollupTests.Part("p.Options=wpclass=news wide"));
        }
    }
}
