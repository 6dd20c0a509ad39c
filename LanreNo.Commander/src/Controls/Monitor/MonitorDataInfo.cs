using System;
using LanreNo.Commander.Extendibility.Monitor;

namespace LanreNo.Commander.Controls.Monitor
{
    /// <summary>
    /// The time span and period of the history last read for an indicator.
    /// </summary>
    internal struct MonitorDataInfo
    {
        public MonitorDataInfo(DateTime start, DateTime end, MonitorPeriod period)
            : this()
        {
            this.Start = start;
            this.End = end;
            this.Period = period;
        }

        /// <summary>
        /// The start of the history's first interval.
        /// </summary>
        public DateTime Start { get; private set; }

        /// <summary>
        /// The end of the history's last interval.
        /// </summary>
        public DateTime End { get; private set; }

        /// <summary>
        /// The period the history was read for.
        /// </summary>
        public MonitorPeriod Period { get; private set; }
    }
}
