// Stand-in for the methods of Msvm_Keyboard: the Hyper-V host stand-in accepts the keys a running
// machine's keyboard is asked to type.
namespace System.Management
{
    /// <summary>
    /// Methods of Msvm_Keyboard.
    /// </summary>
    internal static class Keyboard
    {
        /// <summary>
        /// TypeCtrlAltDel(): the guest receives the keys while its keyboard is on (the machine
        /// runs); otherwise refused (32775, invalid state).
        /// </summary>
        [HostMethod("Msvm_Keyboard", "TypeCtrlAltDel")]
        private static uint TypeCtrlAltDel(MethodCall call)
        {
            return (ushort)call.Target["EnabledState"] == 2 ? 0 : 32775u;
        }
    }
}
