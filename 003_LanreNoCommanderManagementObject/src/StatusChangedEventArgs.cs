using System;

namespace LanreNo.Commander.ManagementObjectModel
{
    /// <summary>
    /// Carries the status of a resource before and after an assignment to its Status.
    /// </summary>
    public class StatusChangedEventArgs : EventArgs
    {
        public StatusChangedEventArgs(DeviceStatus oldStatus, DeviceStatus newStatus)
        {
            this.OldStatus = oldStatus;
            this.NewStatus = newStatus;
        }

        public DeviceStatus OldStatus { get; private set; }

        public DeviceStatus NewStatus { get; private set; }
    }
}
