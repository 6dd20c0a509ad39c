using System.Runtime.Serialization;

namespace LanreNo.Commander.Extendibility.Monitor
{
    /// <summary>
    /// Scope tells what an alert watches: the host or its guests.
    /// </summary>
    [DataContract(Namespace = "http://lanreno.com/Monitor")]
    public enum Scope
    {
        /// <summary>
        /// The Hyper-V host.
        /// </summary>
        [EnumMember()]
        Host = 0,
        /// <summary>
        /// Each guest of the host.
        /// </summary>
        [EnumMember()]
        Guest
    }
}
