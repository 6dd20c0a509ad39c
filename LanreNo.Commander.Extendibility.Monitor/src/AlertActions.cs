using System;
using System.Runtime.Serialization;

namespace LanreNo.Commander.Extendibility.Monitor
{
    /// <summary>
    /// AlertActions names what is done when an alert is raised; the flags combine.
    /// </summary>
    [Flags]
    [DataContract(Namespace = "http://lanreno.com/Monitor")]
    public enum AlertActions
    {
        /// <summary>
        /// Nothing is done.
        /// </summary>
        [EnumMember()]
        None = 0,
        /// <summary>
        /// An event is written to the Application event log.
        /// </summary>
        [EnumMember()]
        CreateEvent = 1,
        /// <summary>
        /// An e-mail message is sent to the recipients of the mail settings.
        /// </summary>
        [EnumMember()]
        SendEMail = 2
    }
}
