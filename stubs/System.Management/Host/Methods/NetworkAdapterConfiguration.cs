// Stand-in for the methods of Win32_NetworkAdapterConfiguration: the Hyper-V host stand-in
// changes a network connection's IP configuration in its store.
namespace System.Management
{
    /// <summary>
    /// Methods of Win32_NetworkAdapterConfiguration.
    /// </summary>
    internal static class NetworkAdapterConfiguration
    {
        /// <summary>
        /// SetIPConnectionMetric(IPConnectionMetric): sets the metric that orders the connection
        /// among the host's connections.
        /// </summary>
        [HostMethod("Win32_NetworkAdapterConfiguration", "SetIPConnectionMetric")]
        private static uint SetIPConnectionMetric(MethodCall call)
        {
            call.Target["IPConnectionMetric"] = call.In["IPConnectionMetric"];
            return 0;
        }
    }
}
