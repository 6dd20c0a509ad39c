// Stand-in for the methods of StdRegProv (root\default): the Hyper-V host stand-in reads the
// host's registry values from the RegistryValue instances of its store.
using System.Linq;

namespace System.Management
{
    /// <summary>
    /// Methods of StdRegProv.
    /// </summary>
    internal static class StdRegProv
    {
        /// <summary>
        /// The ReturnValue for a value the registry does not hold (ERROR_FILE_NOT_FOUND).
        /// </summary>
        private const uint NotFound = 2;

        /// <summary>
        /// GetDWORDValue(hDefKey, sSubKeyName, sValueName, out uValue).
        /// </summary>
        [HostMethod("StdRegProv", "GetDWORDValue")]
        private static uint GetDWORDValue(MethodCall call)
        {
            return Read(call, "uValue");
        }

        /// <summary>
        /// GetStringValue(hDefKey, sSubKeyName, sValueName, out sValue).
        /// </summary>
        [HostMethod("StdRegProv", "GetStringValue")]
        private static uint GetStringValue(MethodCall call)
        {
            return Read(call, "sValue");
        }

        /// <summary>
        /// Copies the value named by the call's key, subkey and value name into the out
        /// parameter; a value that is missing or of the other type is not found.
        /// </summary>
        private static uint Read(MethodCall call, string data)
        {
            CimInstance value = call.InstancesOf("RegistryValue").FirstOrDefault(v =>
                Equals(v["hDefKey"], call.In["hDefKey"]) &&
                string.Equals((string)v["sSubKeyName"], (string)call.In["sSubKeyName"], StringComparison.OrdinalIgnoreCase) &&
                string.Equals((string)v["sValueName"], (string)call.In["sValueName"], StringComparison.OrdinalIgnoreCase));
            if (value == null || value[data] == null)
            {
                return NotFound;
            }
            call.Out[data] = value[data];
            return 0;
        }
    }
}
