using System;
using System.Runtime.Serialization;

namespace LanreNo.Commander.Extendibility.Monitor
{
    /// <summary>
    /// AlertDefinition holds the thresholds of one alert.
    /// </summary>
    [DataContract(Namespace = "http://lanreno.com/Monitor")]
    public class AlertDefinition
    {
        /// <summary>
        /// Gets or sets the alert's id, one of <see cref="AlertIds"/>.
        /// </summary>
        [DataMember()]
        public Guid Id { get; set; }

        /// <summary>
        /// Gets or sets the name the settings show for the alert.
        /// </summary>
        [DataMember()]
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets what the alert watches.
        /// </summary>
        [DataMember()]
        public Scope Scope { get; set; }

        /// <summary>
        /// Gets or sets the value from which the alert is a warning.
        /// </summary>
        [DataMember()]
        public float WarningThreshold { get; set; }

        /// <summary>
        /// Gets or sets the value from which the alert is critical.
        /// </summary>
        [DataMember()]
        public float CriticalThreshold { get; set; }

        /// <summary>
        /// Gets or sets how a value is judged against the thresholds.
        /// </summary>
        [DataMember()]
        public Condition Condition { get; set; }
    }
}
