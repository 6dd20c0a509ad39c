// Stand-in for the methods of Msvm_EthernetSwitchExtension: the Hyper-V host stand-in turns a
// switch's extension on or off in its store.
namespace System.Management
{
    /// <summary>
    /// Methods of Msvm_EthernetSwitchExtension.
    /// </summary>
    internal static class EthernetSwitchExtension
    {
        /// <summary>
        /// RequestStateChange(RequestedState, TimeoutPeriod, out Job): enables (2) or disables (3)
        /// the extension.
        /// </summary>
        [HostMethod("Msvm_EthernetSwitchExtension", "RequestStateChange")]
        private static uint RequestStateChange(MethodCall call)
        {
            object requested = call.In["RequestedState"];
            if (requested == null || ((ushort)requested != 2 && (ushort)requested != 3))
            {
                return 32773;
            }
            call.Target["EnabledState"] = requested;
            return call.CompletedJob("Changing the state of " + call.Target["ElementName"], call.Target);
        }
    }
}
