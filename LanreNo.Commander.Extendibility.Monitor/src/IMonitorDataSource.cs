using System;

namespace LanreNo.Commander.Extendibility.Monitor
{
    /// <summary>
    /// IMonitorDataSource is what monitor views read: the sampled history of an indicator and
    /// the configuration its alerts are judged by.
    /// </summary>
    public interface IMonitorDataSource
    {
        /// <summary>
        /// Gets the configuration in force.
        /// </summary>
        MonitorConfiguration Configuration { get; }

        /// <summary>
        /// Gets the history of an indicator over a period, oldest first, one value per interval
        /// of the period that has samples.
        /// </summary>
        /// <param name="indicator">The indicator, one of <see cref="MonitoredIndicators"/>.</param>
        /// <param name="period">The period.</param>
        /// <param name="start">The start of the first interval returned.</param>
        /// <param name="end">The end of the last interval returned.</param>
        /// <returns>The values; empty when there are no samples in the period.</returns>
        float[] GetValues(Guid indicator, MonitorPeriod period, out DateTime start, out DateTime end);
    }
}
