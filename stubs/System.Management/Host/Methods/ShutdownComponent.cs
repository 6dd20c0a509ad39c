// Stand-in for the methods of Msvm_ShutdownComponent: the Hyper-V host stand-in turns off the
// machine whose guest is asked to shut down.
using System.Linq;

namespace System.Management
{
    /// <summary>
    /// Methods of Msvm_ShutdownComponent.
    /// </summary>
    internal static class ShutdownComponent
    {
        /// <summary>
        /// InitiateShutdown(Force, Reason): the guest shuts down, so its machine turns off with
        /// its devices; refused (32775, invalid state) while the component is not running.
        /// </summary>
        [HostMethod("Msvm_ShutdownComponent", "InitiateShutdown")]
        private static uint InitiateShutdown(MethodCall call)
        {
            if ((ushort)call.Target["EnabledState"] != 2)
            {
                return 32775;
            }
            CimInstance system = call.Host.Related(call.Target, "Msvm_ComputerSystem", "Msvm_SystemDevice", "GroupComponent", "PartComponent").First();
            system["EnabledState"] = 3;
            system["TimeOfLastStateChange"] = ManagementDateTimeConverter.ToDmtfDateTime(DateTime.Now);
            foreach (CimInstance device in call.Host.Related(system, null, "Msvm_SystemDevice", "PartComponent", "GroupComponent"))
            {
                device["EnabledState"] = 3;
            }
            return 0;
        }
    }
}
