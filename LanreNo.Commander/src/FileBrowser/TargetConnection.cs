using System.Management;

namespace LanreNo.Commander.FileBrowser
{
    /// <summary>
    /// The host whose file system is browsed and the options to connect to it with.
    /// </summary>
    sealed class TargetConnection
    {
        public TargetConnection(string target, ConnectionOptions connectionOptions)
        {
            this.Target = target;
            this.ConnectionOptions = connectionOptions;
        }

        /// <summary>
        /// The host name; ".", this machine's name or 127.0.0.1 name the local host.
        /// </summary>
        public string Target
        {
            get;
            private set;
        }

        /// <summary>
        /// The options for a remote host; a local host is reached as the current user.
        /// </summary>
        public ConnectionOptions ConnectionOptions
        {
            get;
            private set;
        }
    }
}
