using System.Runtime.Serialization;

namespace LanreNo.Commander.Extendibility.Monitor
{
    /// <summary>
    /// MailNotificationConfiguration holds the SMTP settings that alert e-mail messages are sent
    /// with.
    /// </summary>
    [DataContract(Namespace = "http://lanreno.com/Monitor")]
    public class MailNotificationConfiguration
    {
        /// <summary>
        /// Gets or sets the SMTP server's address.
        /// </summary>
        [DataMember()]
        public string Address { get; set; }

        /// <summary>
        /// Gets or sets the SMTP server's port.
        /// </summary>
        [DataMember()]
        public short Port { get; set; }

        /// <summary>
        /// Gets or sets whether the server requires the user name and password.
        /// </summary>
        [DataMember()]
        public bool RequiresAuthentication { get; set; }

        /// <summary>
        /// Gets or sets the user name; null without authentication.
        /// </summary>
        [DataMember()]
        public string UserName { get; set; }

        /// <summary>
        /// Gets or sets the password; null without authentication.
        /// </summary>
        [DataMember()]
        public string Password { get; set; }

        /// <summary>
        /// Gets or sets whether the connection to the server uses SSL.
        /// </summary>
        [DataMember()]
        public bool SSL { get; set; }

        /// <summary>
        /// Gets or sets the sender's address.
        /// </summary>
        [DataMember()]
        public string Sender { get; set; }

        /// <summary>
        /// Gets or sets the recipients' addresses.
        /// </summary>
        [DataMember()]
        public string Recipients { get; set; }
    }
}
