/*
 * Extension methods that format a DateTime either as a relative "time ago" phrase measured against
 * the current UTC time or as a fixed invariant-culture timestamp.
 */
using System;

namespace RALRAREX.Logging
{
    public static class DateTimeExtensions
    {
        /// <summary>
        /// Compute a string like "3 hours ago", "2 months ago", etc with the DateTime object
        /// See https://stackoverflow.com/questions/11/how-do-i-calculate-relative-time
        /// </summary>
        /// <param name="dt">This.</param>
        /// <returns>Returns 3 hours ago, 2 months ago, etc...</returns>
        public static string ToFacebookStyleTimeAgo(this DateTime dt)
        {
            // ToUniversalTime treats an Unspecified kind as local time. A future date gives a
            // negative span that passes every check below and returns "just now".
            var span = DateTime.UtcNow - dt.ToUniversalTime();

            // Units are tried from largest to smallest with 365-day years; e.g. 400 days gives
            // 1.09 and "a year ago", 800 days gives 2.19 and "2 years ago".
            var years = span.TotalDays / 365d;
            if (years >= 2d)
                return ((int)years) + " years ago";
            if (years >= 1d)
                return "a year ago";

            // Months are 31 days here; e.g. 40 days gives 1.29 and "a month ago", 364 days gives
            // 11.7 and "11 months ago".
            var months = span.TotalDays / 31d;
            if (months >= 2d)
                return ((int)months) + " months ago";
            if (months >= 1d)
                return "a month ago";

            var weeks = span.TotalDays / 7d;
            if (weeks >= 2d)
                return ((int)weeks) + " weeks ago";
            if (weeks >= 1d)
                return "a week ago";

            var days = span.TotalDays;
            if (days >= 2d)
                return ((int)days) + " days ago";
            if (days >= 1d)
                return "a day ago";

            var hours = span.TotalHours;
            if (hours >= 2d)
                return ((int)hours) + " hours ago";
            if (hours >= 1d)
                return "an hour ago";

            var minutes = span.TotalMinutes;
            if (minutes >= 2d)
                return ((int)minutes) + " minutes ago";
            if (minutes >= 1d)
                return "a minute ago";

            // Anything under 2 seconds is "just now"; e.g. 90 seconds already returned "a minute
            // ago" above.
            var seconds = span.TotalSeconds;
            if (seconds >= 2d)
                return ((int)seconds) + " sec ago";

            return "just now";
        }

        public static string ToYYYYMMDDhhmmssfff(this DateTime dt)
        {
            // The invariant culture and HH keep the 24-hour output stable across machine locales.
            return dt.ToString("yyyy-MM-dd HH:mm:ss.fff",System.Globalization.DateTimeFormatInfo.InvariantInfo);
        }
        public static string ToYYYYMMDDhhmmss(this DateTime dt)
        {
            return dt.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.DateTimeFormatInfo.InvariantInfo);
        }
        public static string ToFacebookStyleTimeAgo2(this DateTime dt)
        {
            // The absolute value below makes a future date read as if it were in the past.
            TimeSpan ts = new TimeSpan(DateTime.UtcNow.Ticks - dt.ToUniversalTime().Ticks);
            double delta = Math.Abs(ts.TotalSeconds);


            // Thresholds are compared in total seconds, while the printed figure is the TimeSpan
            // component for that unit; e.g. 5 hours gives "5 hours ago", and 50 minutes (3000 s,
            // past 2700) gives "an hour ago".
            if (delta < 1 * 60)
                return ts.Seconds == 1 ? "one second ago" : ts.Seconds + " seconds ago";

            if (delta < 2 * 60)
                return "a minute ago";

            if (delta < 45 * 60)
                return ts.Minutes + " minutes ago";

            if (delta < 90 * 60)
                return "an hour ago";

            if (delta < 24 * 60 * 60)
                return ts.Hours + " hours ago";

            if (delta < 48 * 60 * 60)
                return "yesterday";

            if (delta < 30 * 24 * 60 * 60)
                return ts.Days + " days ago";

            // 12 × 30 days is 31,104,000 seconds, which fits in an int; e.g. 45 days gives
            // floor(1.5) = 1 and "one month ago".
            if (delta < 12 * 30 * 24 * 60 * 60)
            {
                int months = Convert.ToInt32(Math.Floor(ts.TotalDays / 30));
                return months <= 1 ? "one month ago" : months + " months ago";
            }
            else
            {
                // e.g. 400 days gives floor(1.09) = 1 and "one year ago", 800 days gives "2 years
                // ago".
                int years = Convert.ToInt32(Math.Floor(ts.TotalDays / 365));
                return years <= 1 ? "one year ago" : years + " years ago";
            }
        }
    }
}
