// Stand-in for the methods of MSFT_NetAdapterBindingSettingData: the Hyper-V host stand-in binds
// and unbinds a network component (protocol, client, service) to a connection in its store.
namespace System.Management
{
    /// <summary>
    /// Methods of MSFT_NetAdapterBindingSettingData.
    /// </summary>
    internal static class NetAdapterBindingSettingData
    {
        /// <summary>
        /// Enable(): binds the component to the connection.
        /// </summary>
        [HostMethod("MSFT_NetAdapterBindingSettingData", "Enable")]
        private static uint Enable(MethodCall call)
        {
            call.Target["Enabled"] = true;
            return 0;
        }

        /// <summary>
        /// Disable(): unbinds the component from the connection.
        /// </summary>
        [HostMethod("MSFT_NetAdapterBindingSettingData", "Disable")]
        private static uint Disable(MethodCall call)
        {
            call.Target["Enabled"] = false;
            return 0;
        }
    }
}
