using System.Collections.Generic;
using System.Text.RegularExpressions;
using Xunit;

namespace WelsaNor.Tests
{
    public class RollupTests
    {
        static string Part(string query)
        {
            return Site.Current.Get("part.aspx?" + query);
        }

        static List<string> Titles(string html)
        {
            List<string> titles = new List<string>();
            foreach (Match m in Regex.Matches(html, "class='AENRitemtitle[^>]*>([^<]*)")) titles.Add(m.Groups[1].Value);
            return titles;
        }

        [Fact]
        public void RollsUpTheNewestAnnouncementsOfTheSite()
        {
            Assert.Equal(new[] { "Alpha", "Bravo", "Echo", "Delta", "Golf" }, Titles(Part("")));
        }
    }
}
