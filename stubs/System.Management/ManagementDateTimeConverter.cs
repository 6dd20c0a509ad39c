// Stand-in for System.Management.ManagementDateTimeConverter: the Hyper-V host stand-in converts
// between .NET times and the DMTF text WMI uses for datetime values and intervals.
using System.Globalization;

namespace System.Management
{
    /// <summary>
    /// Converts DMTF datetimes (yyyymmddHHMMSS.mmmmmm+UUU) and intervals
    /// (ddddddddHHMMSS.mmmmmm:000).
    /// </summary>
    public static class ManagementDateTimeConverter
    {
        /// <summary>
        /// Converts a DMTF datetime to local time.
        /// </summary>
        public static DateTime ToDateTime(string dmtfDate)
        {
            CheckLength(dmtfDate, "dmtfDate");
            var time = new DateTime(Field(dmtfDate, 0, 4), Field(dmtfDate, 4, 2), Field(dmtfDate, 6, 2), Field(dmtfDate, 8, 2), Field(dmtfDate, 10, 2), Field(dmtfDate, 12, 2))
                .AddTicks(Field(dmtfDate, 15, 6) * 10L);
            int offset = Field(dmtfDate, 22, 3) * (dmtfDate[21] == '-' ? -1 : 1);
            return DateTime.SpecifyKind(time.AddMinutes(-offset), DateTimeKind.Utc).ToLocalTime();
        }

        /// <summary>
        /// Converts a time to a DMTF datetime with its offset from UTC.
        /// </summary>
        public static string ToDmtfDateTime(DateTime date)
        {
            int offset = date.Kind == DateTimeKind.Utc ? 0 : (int)TimeZoneInfo.Local.GetUtcOffset(date).TotalMinutes;
            return date.ToString("yyyyMMddHHmmss.ffffff", CultureInfo.InvariantCulture) + (offset < 0 ? "-" : "+") + Math.Abs(offset).ToString("000", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Converts a DMTF interval to a time span.
        /// </summary>
        public static TimeSpan ToTimeSpan(string dmtfTimespan)
        {
            CheckLength(dmtfTimespan, "dmtfTimespan");
            return new TimeSpan(Field(dmtfTimespan, 0, 8), Field(dmtfTimespan, 8, 2), Field(dmtfTimespan, 10, 2), Field(dmtfTimespan, 12, 2))
                + TimeSpan.FromTicks(Field(dmtfTimespan, 15, 6) * 10L);
        }

        /// <summary>
        /// Converts a time span to a DMTF interval.
        /// </summary>
        public static string ToDmtfTimeInterval(TimeSpan timespan)
        {
            return string.Format(CultureInfo.InvariantCulture, "{0:00000000}{1:00}{2:00}{3:00}.{4:000000}:000",
                timespan.Days, timespan.Hours, timespan.Minutes, timespan.Seconds, (timespan.Ticks % TimeSpan.TicksPerSecond) / 10);
        }

        private static void CheckLength(string text, string name)
        {
            if (text == null)
            {
                throw new ArgumentNullException(name);
            }
            if (text.Length != 25)
            {
                throw new ArgumentOutOfRangeException(name);
            }
        }

        private static int Field(string text, int start, int length)
        {
            int value;
            if (!int.TryParse(text.Substring(start, length), NumberStyles.None, CultureInfo.InvariantCulture, out value))
            {
                throw new ArgumentOutOfRangeException("text");
            }
            return value;
        }
    }
}
