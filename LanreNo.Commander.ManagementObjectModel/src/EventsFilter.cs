using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Management;

namespace LanreNo.Commander.ManagementObjectModel
{
    /// <summary>
    /// Which of a host's events to show: those of the last period, of the chosen levels, with an
    /// id in an included range (any id when there is none) and in no excluded range.
    /// </summary>
    public sealed class EventsFilter
    {
        /// <summary>
        /// The unit of a period; the order is that of the units list in the filter dialog.
        /// </summary>
        public enum TimePeriodUnit
        {
            Minutes,
            Hours,
            Days
        }

        /// <summary>
        /// A period back from now, e.g. 24 hours.
        /// </summary>
        public struct TimePeriod
        {
            public int Period { get; set; }

            public TimePeriodUnit Unit { get; set; }
        }

        /// <summary>
        /// A range of event ids, both ends included.
        /// </summary>
        public struct Range
        {
            public int Start { get; set; }

            public int End { get; set; }

            public bool IsSingle
            {
                get { return Start == End; }
            }
        }

        public EventsFilter()
        {
            Period = new TimePeriod { Period = 24, Unit = TimePeriodUnit.Hours };
            IncludeCritical = IncludeError = IncludeWarning = IncludeInformation = IncludeVerbose = true;
            IncludedIds = new List<Range>();
            ExcludedIds = new List<Range>();
        }

        public TimePeriod Period { get; set; }

        public bool IncludeCritical { get; set; }

        public bool IncludeError { get; set; }

        public bool IncludeWarning { get; set; }

        public bool IncludeInformation { get; set; }

        public bool IncludeVerbose { get; set; }

        public List<Range> IncludedIds { get; private set; }

        public List<Range> ExcludedIds { get; private set; }

        /// <summary>
        /// The WQL query for the host's System log events (Win32_NTLogEvent) that pass the
        /// filter at the given time. The log knows three levels by EventType: critical and error
        /// events are 1, warnings 2, information and verbose events 3.
        /// </summary>
        public string ToQuery(DateTime now)
        {
            TimeSpan period = Period.Unit == TimePeriodUnit.Minutes ? TimeSpan.FromMinutes(Period.Period) :
                Period.Unit == TimePeriodUnit.Hours ? TimeSpan.FromHours(Period.Period) : TimeSpan.FromDays(Period.Period);
            string query = string.Format(CultureInfo.InvariantCulture, "SELECT * FROM Win32_NTLogEvent WHERE Logfile='System' AND TimeGenerated >= '{0}'",
                HyperVManager.EscapeWqlString(ManagementDateTimeConverter.ToDmtfDateTime(now - period)));

            var types = new List<int>();
            if (IncludeCritical || IncludeError)
                types.Add(1);
            if (IncludeWarning)
                types.Add(2);
            if (IncludeInformation || IncludeVerbose)
                types.Add(3);
            query += " AND (" + (types.Count == 0 ? "EventType = 0" : string.Join(" OR ", types.Select(t => "EventType = " + t))) + ")";

            if (IncludedIds.Count > 0)
                query += " AND (" + string.Join(" OR ", IncludedIds.Select(RangeCondition)) + ")";
            foreach (Range range in ExcludedIds)
                query += " AND NOT " + RangeCondition(range);
            return query;
        }

        private static string RangeCondition(Range range)
        {
            return string.Format(CultureInfo.InvariantCulture, "(EventCode >= {0} AND EventCode <= {1})", range.Start, range.End);
        }
    }
}
