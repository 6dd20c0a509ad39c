using System;

namespace LanreNo.Commander.Extendibility.Monitor
{
    /// <summary>
    /// MonitoredIndicators holds the ids of the indicators a monitor data source keeps histories
    /// of, each a percentage of processor time.
    /// </summary>
    public static class MonitoredIndicators
    {
        /// <summary>
        /// The time the host's logical processors run hypervisor code.
        /// </summary>
        public static readonly Guid HypervisorLogicalProcessorHypervisor = new Guid("99d745a4-88ac-4bf3-a3c7-fc90d8db2360");

        /// <summary>
        /// The time the host's logical processors run guest code.
        /// </summary>
        public static readonly Guid HypervisorLogicalProcessorGuest = new Guid("c91beefb-365c-4d97-9ed3-fad0d26c1394");

        /// <summary>
        /// The time the guests' virtual processors run hypervisor code.
        /// </summary>
        public static readonly Guid HypervisorVirtualProcessorHypervisor = new Guid("5382ed79-90ea-497f-9473-befa40d679e5");

        /// <summary>
        /// The time the guests' virtual processors run guest code.
        /// </summary>
        public static readonly Guid HypervisorVirtualProcessorGuest = new Guid("8517cb58-dab0-4c02-934e-7011721d71d9");
    }
}
