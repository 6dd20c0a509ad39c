// Stand-in for System.Management.ManagementScope and ConnectionOptions: the Hyper-V host stand-in
// connects a scope to the in-memory host its server name names.
using System.Security;

namespace System.Management
{
    /// <summary>
    /// The authentication level of a connection.
    /// </summary>
    public enum AuthenticationLevel
    {
        PacketPrivacy = 6
    }

    /// <summary>
    /// The impersonation level of a connection.
    /// </summary>
    public enum ImpersonationLevel
    {
        Impersonate = 3
    }

    /// <summary>
    /// The settings of a connection to a remote host. The in-memory hosts ask for no credentials,
    /// so the values are only kept.
    /// </summary>
    public class ConnectionOptions
    {
        public string Username { get; set; }

        public SecureString SecurePassword { get; set; }

        public AuthenticationLevel Authentication { get; set; }

        public ImpersonationLevel Impersonation { get; set; }
    }

    /// <summary>
    /// A namespace on a host (\\server\root\virtualization\v2) that operations run in.
    /// </summary>
    public class ManagementScope
    {
        private ConnectionOptions options;

        /// <summary>
        /// Initializes a scope for a namespace path.
        /// </summary>
        public ManagementScope(string path)
            : this(path, null)
        {
        }

        /// <summary>
        /// Initializes a scope for a namespace path with connection options.
        /// </summary>
        public ManagementScope(string path, ConnectionOptions options)
        {
            this.Path = ManagementPath.ForNamespace(path);
            this.options = options;
        }

        /// <summary>
        /// Gets the namespace path.
        /// </summary>
        internal ManagementPath Path { get; private set; }

        /// <summary>
        /// Gets the connection options.
        /// </summary>
        public ConnectionOptions Options
        {
            get { return this.options ?? (this.options = new ConnectionOptions()); }
        }

        /// <summary>
        /// Gets the host the scope names.
        /// </summary>
        internal WmiHost Host
        {
            get { return WmiHost.Get(this.Path.Server); }
        }

        /// <summary>
        /// Gets the namespace, root\cimv2 when the path names none.
        /// </summary>
        internal string NamespaceName
        {
            get { return this.Path.NamespaceName.Length > 0 ? this.Path.NamespaceName : @"root\cimv2"; }
        }

        /// <summary>
        /// Gets the host, checking that it has the namespace: one it lacks throws
        /// ManagementException (InvalidNamespace), as a connection does.
        /// </summary>
        internal WmiHost Connect()
        {
            WmiHost host = this.Host;
            if (!host.HasNamespace(this.NamespaceName))
            {
                throw new ManagementException("Invalid namespace " + this.Path.Path);
            }
            return host;
        }
    }
}
