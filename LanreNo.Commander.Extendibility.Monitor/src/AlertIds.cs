using System;

namespace LanreNo.Commander.Extendibility.Monitor
{
    /// <summary>
    /// AlertIds holds the ids of the alerts whose thresholds the monitor configuration keeps.
    /// </summary>
    public static class AlertIds
    {
        /// <summary>
        /// The host's logical processor load (guest plus hypervisor run time).
        /// </summary>
        public static readonly Guid HostLogicalProcessorAlertId = new Guid("dd38aecf-f9e7-4a03-a473-08749f152672");

        /// <summary>
        /// The host's virtual processor load (guest plus hypervisor run time).
        /// </summary>
        public static readonly Guid HostVirtualProcessorAlertId = new Guid("97087bc0-c126-4d0d-a242-e934db6a0f52");

        /// <summary>
        /// A guest's processor load.
        /// </summary>
        public static readonly Guid GuestProcessorAlertId = new Guid("f54c8c88-f252-4883-a3ab-119fad15170c");
    }
}
