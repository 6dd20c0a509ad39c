using System.Runtime.Serialization;

namespace LanreNo.Commander.Extendibility.Monitor
{
    /// <summary>
    /// MonitorPeriod names the span of history a monitor view shows.
    /// </summary>
    [DataContract(Namespace = "http://lanreno.com/Monitor")]
    public enum MonitorPeriod
    {
        /// <summary>
        /// The last day.
        /// </summary>
        [EnumMember()]
        Day = 0,
        /// <summary>
        /// The last month.
        /// </summary>
        [EnumMember()]
        Month
    }
}
