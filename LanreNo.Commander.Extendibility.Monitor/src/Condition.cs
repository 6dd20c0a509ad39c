using System.Runtime.Serialization;

namespace LanreNo.Commander.Extendibility.Monitor
{
    /// <summary>
    /// Condition tells how a value is judged against the thresholds of its alert.
    /// </summary>
    [DataContract(Namespace = "http://lanreno.com/Monitor")]
    public enum Condition
    {
        /// <summary>
        /// A value from the warning threshold up is a warning, from the critical threshold up it
        /// is critical.
        /// </summary>
        [EnumMember()]
        InRange = 0
    }
}
