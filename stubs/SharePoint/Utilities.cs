// Stand-in for SharePoint's utilities and regional settings (assembly Microsoft.SharePoint, which cannot
// be had here): server time, time deltas as text, URL encoding.
using System;
using System.Web;

namespace Microsoft.SharePoint
{
    public class SPRegionalSettings
    {
        public SPTimeZone TimeZone { get { return new SPTimeZone(); } }
    }

    /// <summary>The web's time zone is the server's own.</summary>
    public class SPTimeZone
    {
        public DateTime UTCToLocalTime(DateTime date)
        {
            return TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(date, DateTimeKind.Utc), TimeZoneInfo.Local);
        }
    }
}

namespace Microsoft.SharePoint.Utilities
{
    public static class SPUtility
    {
        /// <summary>The server's time, in UTC.</summary>
        public static DateTime GetServerNow(SPWeb web)
        {
            return DateTime.UtcNow;
        }

        /// <summary>How long before end the start lies, as text; "No Date" for less than a minute or a start after end.</summary>
        public static string TimeDeltaAsString(DateTime start, DateTime end)
        {
            TimeSpan delta = end - start;
            if (delta.TotalMinutes < 1) return "No Date";
            if (delta.TotalHours < 1) return Count((int)delta.TotalMinutes, "minute");
            if (delta.TotalDays < 1) return Count((int)delta.TotalHours, "hour");
            if (delta.TotalDays < 31) return Count((int)delta.TotalDays, "day");
            if (delta.TotalDays < 365) return Count((int)(delta.TotalDays / 30.4), "month");
            return Count((int)(delta.TotalDays / 365.25), "year");
        }

        static string Count(int n, string unit)
        {
            return n + " " + unit + (n == 1 ? "" : "s") + " ago";
        }
    }

    public static class SPEncode
    {
        public static string UrlEncode(string text)
        {
            return HttpUtility.UrlEncode(text);
        }
    }
}
