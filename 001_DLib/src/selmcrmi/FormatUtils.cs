using System;
using System.Globalization;

namespace selmcrmi
{
    /// <summary>
    /// Parses the dates and times that users type into filters (invariant culture).
    /// </summary>
    public static class FormatUtils
    {
        public static DateTime ParseDate(string text)
        {
            return ParseTimeStamp(text).Date;
        }

        public static DateTime ParseTime(string text)
        {
            DateTime t = DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.NoCurrentDateDefault);
            return new DateTime(1980, 1, 1, t.Hour, t.Minute, t.Second);
        }

        public static DateTime ParseTimeStamp(string text)
        {
            return DateTime.Parse(text, CultureInfo.InvariantCulture);
        }
    }
}
