// Stand-in for the methods of Msvm_Synthetic3DService: the Hyper-V host stand-in marks the host's
// graphics processors as used or not used for RemoteFX.
namespace System.Management
{
    /// <summary>
    /// Methods of Msvm_Synthetic3DService.
    /// </summary>
    internal static class Synthetic3DService
    {
        [HostMethod("Msvm_Synthetic3DService", "EnableGPUForVirtualization")]
        private static uint EnableGPUForVirtualization(MethodCall call)
        {
            return SetEnabled(call, true);
        }

        [HostMethod("Msvm_Synthetic3DService", "DisableGPUForVirtualization")]
        private static uint DisableGPUForVirtualization(MethodCall call)
        {
            return SetEnabled(call, false);
        }

        /// <summary>
        /// Sets EnabledForVirtualization of the graphics processor PhysicalGPU names.
        /// </summary>
        private static uint SetEnabled(MethodCall call, bool enabled)
        {
            CimInstance gpu = call.Resolve((string)call.In["PhysicalGPU"]);
            if (gpu == null)
            {
                return 32773;
            }
            gpu["EnabledForVirtualization"] = enabled;
            return call.CompletedJob((enabled ? "Enabling " : "Disabling ") + gpu["Name"], gpu);
        }
    }
}
