using System.Collections.Generic;
using System.Runtime.Serialization;

namespace LanreNo.Commander.Extendibility.Monitor
{
    /// <summary>
    /// MonitorConfiguration holds the monitor's settings: the alerts' thresholds, the actions
    /// taken on warnings and errors, and the mail settings.
    /// </summary>
    [DataContract(Namespace = "http://lanreno.com/Monitor")]
    public class MonitorConfiguration
    {
        /// <summary>
        /// Gets or sets the alerts and their thresholds.
        /// </summary>
        [DataMember()]
        public List<AlertDefinition> Alerts { get; set; }

        /// <summary>
        /// Gets or sets what is done when an alert becomes a warning.
        /// </summary>
        [DataMember()]
        public AlertActions WarningActions { get; set; }

        /// <summary>
        /// Gets or sets what is done when an alert becomes critical.
        /// </summary>
        [DataMember()]
        public AlertActions ErrorActions { get; set; }

        /// <summary>
        /// Gets or sets the mail settings; null until they are first set.
        /// </summary>
        [DataMember()]
        public MailNotificationConfiguration MailNotificationConfig { get; set; }
    }
}
