using System.Runtime.Serialization;

namespace LanreNo.Commander.Extendibility.Monitor
{
    /// <summary>
    /// State represents the health of a monitored indicator.
    /// </summary>
    [DataContract(Namespace = "http://lanreno.com/Monitor")]
    public enum State
    {
        /// <summary>
        /// The state is not known.
        /// </summary>
        [EnumMember()]
        Unknown = 0,
        /// <summary>
        /// The indicator is within its limits.
        /// </summary>
        [EnumMember()]
        Normal,
        /// <summary>
        /// The indicator passed its warning threshold.
        /// </summary>
        [EnumMember()]
        Warning,
        /// <summary>
        /// The indicator passed its critical threshold.
        /// </summary>
        [EnumMember()]
        Critical,
        /// <summary>
        /// There is not enough data to tell the state.
        /// </summary>
        [EnumMember()]
        NotEnoughData,
        /// <summary>
        /// The state is told from part of the period only.
        /// </summary>
        [EnumMember()]
        PartialData
    }
}
