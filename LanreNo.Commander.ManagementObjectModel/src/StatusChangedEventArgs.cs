using System;

namespace LanreNo.Commander.ManagementObjectModel
{
    /// <summary>
    /// Carries the status of a resource after an assignment to its Status.
    /// </summary>
    public class StatusChangedEventArgs : EventArgs
    {
        /// <summary>
        /// The raisers pass the status before the assignment too; no handler reads it, so it is
        /// not kept.
        /// </summary>
        public StatusChangedEventArgs(DeviceStatus oldStatus, DeviceStatus newStatus)
        {
            this.NewStatus = newStatus;
        }

        public DeviceStatus NewStatus { get; private set; }
    }
}
