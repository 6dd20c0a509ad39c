using System.Runtime.Serialization;

namespace LanreNo.Commander.Extendibility.Monitor
{
    /// <summary>
    /// Category represents the health category a policy belongs to.
    /// </summary>
    [DataContract(Namespace = "http://lanreno.com/Monitor")]
    public enum Category
    {
        /// <summary>
        /// The category is not known.
        /// </summary>
        [EnumMember()]
        Unknown = 0,
        /// <summary>
        /// The processor load.
        /// </summary>
        [EnumMember()]
        Processor
    }
}
