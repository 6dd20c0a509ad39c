// Stand-in for the methods of Msvm_VirtualSystemManagementService: the Hyper-V host stand-in
// answers them from the virtual machines in its store.
using System.Collections.Generic;
using System.Linq;

namespace System.Management
{
    /// <summary>
    /// Methods of Msvm_VirtualSystemManagementService.
    /// </summary>
    internal static class VirtualSystemManagementService
    {
        /// <summary>
        /// The ReturnValue for a parameter that names nothing.
        /// </summary>
        private const uint InvalidParameter = 32773;

        /// <summary>
        /// GetSummaryInformation(SettingData, RequestedInformation, out SummaryInformation): one
        /// Msvm_SummaryInformation per setting data path, with the requested values filled in.
        /// </summary>
        [HostMethod("Msvm_VirtualSystemManagementService", "GetSummaryInformation")]
        private static uint GetSummaryInformation(MethodCall call)
        {
            var result = new List<ManagementBaseObject>();
            foreach (string path in (string[])call.In["SettingData"] ?? new string[0])
            {
                CimInstance setting = call.Resolve(path);
                CimInstance system = setting == null ? null : call.InstancesOf("Msvm_ComputerSystem")
                    .FirstOrDefault(s => string.Equals((string)s["Name"], (string)setting["VirtualSystemIdentifier"], StringComparison.OrdinalIgnoreCase));
                if (system == null)
                {
                    return InvalidParameter;
                }

                CimInstance summary = call.Create("Msvm_SummaryInformation");
                foreach (uint code in (uint[])call.In["RequestedInformation"] ?? new uint[0])
                {
                    FillSummary(call, summary, code, system, setting);
                }
                result.Add(new ManagementBaseObject(summary, null));
            }
            call.Out["SummaryInformation"] = result.ToArray();
            return 0;
        }

        /// <summary>
        /// Fills one requested value. Values that only a running machine has (load, memory in
        /// use, heartbeat, up time, guest system) stay empty while it is not running; codes
        /// without a value here (thumbnails: the host has no screens) stay null.
        /// </summary>
        private static void FillSummary(MethodCall call, CimInstance summary, uint code, CimInstance system, CimInstance setting)
        {
            bool running = (ushort)system["EnabledState"] == 2;
            switch (code)
            {
                case 0:
                    summary["Name"] = system["Name"];
                    break;
                case 1:
                    summary["ElementName"] = system["ElementName"];
                    break;
                case 2:
                    summary["CreationTime"] = setting["CreationTime"];
                    break;
                case 4:
                    summary["NumberOfProcessors"] = Setting(call, setting, "Msvm_ProcessorSettingData", "VirtualQuantity");
                    break;
                case 100:
                    summary["EnabledState"] = system["EnabledState"];
                    break;
                case 101:
                    summary["ProcessorLoad"] = running ? ProcessorLoad(call, system) : null;
                    break;
                case 102:
                    object load = running ? ProcessorLoad(call, system) : null;
                    summary["ProcessorLoadHistory"] = load == null ? null : Enumerable.Repeat(load, 100).ToArray();
                    break;
                case 103:
                    summary["MemoryUsage"] = running ? Setting(call, setting, "Msvm_MemorySettingData", "VirtualQuantity") : 0UL;
                    break;
                case 104:
                    CimInstance heartbeat = call.Host.Related(system, "Msvm_HeartbeatComponent", "Msvm_SystemDevice", null, null).FirstOrDefault();
                    summary["Heartbeat"] = running && heartbeat != null && (ushort)heartbeat["EnabledState"] == 2 ? ((ushort[])heartbeat["OperationalStatus"])[0] : (object)null;
                    break;
                case 105:
                    summary["UpTime"] = running ? (ulong)(DateTime.Now - ManagementDateTimeConverter.ToDateTime((string)system["TimeOfLastStateChange"])).TotalMilliseconds : 0UL;
                    break;
                case 106:
                    summary["GuestOperatingSystem"] = running ? GuestItem(call, system, "OSName") : null;
                    break;
                case 108:
                    summary["AsynchronousTasks"] = call.Host.Related(system, "Msvm_ConcreteJob", "Msvm_AffectedJobElement", null, null)
                        .Where(job => (ushort)job["JobState"] == 3 || (ushort)job["JobState"] == 4)
                        .Select(job => new ManagementBaseObject(job.Clone(), null)).ToArray();
                    break;
                case 109:
                    summary["HealthState"] = system["HealthState"];
                    break;
                case 110:
                    summary["OperationalStatus"] = system["OperationalStatus"];
                    break;
                case 111:
                    summary["StatusDescriptions"] = system["StatusDescriptions"];
                    break;
            }
        }

        /// <summary>
        /// Reads a value of the machine's setting of a class (processor, memory).
        /// </summary>
        private static object Setting(MethodCall call, CimInstance setting, string className, string propertyName)
        {
            CimInstance resource = call.Host.Related(setting, className, "Msvm_VirtualSystemSettingDataComponent", null, null).FirstOrDefault();
            return resource == null ? null : resource[propertyName];
        }

        private static object ProcessorLoad(MethodCall call, CimInstance system)
        {
            CimInstance processor = call.Host.Related(system, "Msvm_Processor", "Msvm_SystemDevice", null, null).FirstOrDefault();
            return processor == null ? null : processor["LoadPercentage"];
        }

        /// <summary>
        /// Reads an item the guest reports through the key-value pair exchange component.
        /// </summary>
        private static string GuestItem(MethodCall call, CimInstance system, string name)
        {
            CimInstance exchange = call.Host.Related(system, "Msvm_KvpExchangeComponent", "Msvm_SystemDevice", null, null).FirstOrDefault();
            var items = exchange == null ? null : (string[])exchange["GuestIntrinsicExchangeItems"];
            return (items ?? new string[0]).Select(text => CimXml.Parse(text))
                .Where(item => string.Equals((string)item["Name"], name, StringComparison.OrdinalIgnoreCase))
                .Select(item => (string)item["Data"]).FirstOrDefault();
        }
    }
}
