// Stand-in for the Hyper-V hypervisor's processor performance counters
// (Win32_PerfFormattedData_HvStats_*): the Hyper-V host stand-in computes them, each time they are
// read, from the virtual machines running in its store.
using System.Collections.Generic;
using System.Linq;

namespace System.Management
{
    /// <summary>
    /// The hypervisor's processor counters. Each running machine's virtual processors run guest
    /// code at the load of its processor; the hypervisor's own run time is a tenth of the guest
    /// run time it serves. The logical processors share the virtual processors' run time.
    /// </summary>
    internal static class PerformanceCounters
    {
        private const string LogicalProcessor = "Win32_PerfFormattedData_HvStats_HyperVHypervisorLogicalProcessor";
        private const string VirtualProcessor = "Win32_PerfFormattedData_HvStats_HyperVHypervisorVirtualProcessor";

        /// <summary>
        /// Sets the values of the counter instances among instances being read from a namespace.
        /// </summary>
        public static void Update(WmiHost host, string namespaceName, List<CimInstance> instances)
        {
            if (!string.Equals(namespaceName, @"root\cimv2", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            var counters = instances.Where(i => i.Class.IsA(LogicalProcessor) || i.Class.IsA(VirtualProcessor)).ToList();
            if (counters.Count == 0)
            {
                return;
            }

            double virtualProcessors = 0, guestTime = 0;
            foreach (CimInstance system in host.InstancesOf(@"root\virtualization\v2", "Msvm_ComputerSystem")
                .Where(s => (string)s["Caption"] == "Virtual Machine" && Equals(s["EnabledState"], (ushort)2)))
            {
                CimInstance setting = VirtualSystemDefinitions.SettingsOf(host, system);
                CimInstance processorSetting = setting == null ? null : host.Related(setting, "Msvm_ProcessorSettingData", "Msvm_VirtualSystemSettingDataComponent", null, null).FirstOrDefault();
                CimInstance processor = host.Related(system, "Msvm_Processor", "Msvm_SystemDevice", null, null).FirstOrDefault();
                double count = processorSetting == null ? 1 : Convert.ToDouble(processorSetting["VirtualQuantity"]);
                virtualProcessors += count;
                guestTime += count * Convert.ToDouble(processor == null ? null : processor["LoadPercentage"]);
            }

            CimInstance computer = host.InstancesOf(@"root\cimv2", "Win32_ComputerSystem").FirstOrDefault();
            double logicalProcessors = Math.Max(1, Convert.ToDouble(computer == null ? null : computer["NumberOfLogicalProcessors"]));
            foreach (CimInstance counter in counters)
            {
                double guest = counter.Class.IsA(LogicalProcessor) ? guestTime / logicalProcessors : virtualProcessors == 0 ? 0 : guestTime / virtualProcessors;
                counter["PercentGuestRunTime"] = (ulong)Math.Round(guest);
                counter["PercentHypervisorRunTime"] = (ulong)Math.Round(guest / 10);
                counter["PercentTotalRunTime"] = (ulong)Math.Round(guest * 1.1);
            }
        }
    }
}
