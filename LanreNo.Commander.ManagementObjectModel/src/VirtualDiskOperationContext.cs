using System.ComponentModel;

namespace LanreNo.Commander.ManagementObjectModel
{
    /// <summary>
    /// Options for an operation on a virtual hard disk, run as a background job that can be
    /// cancelled. Target, when the operation has one, is another context describing the result
    /// (a converted copy, the expanded size, the merge destination or the new parent).
    /// </summary>
    public sealed class VirtualDiskOperationContext : IBackgroundJobTracker
    {

        #region properties
        public VirtualDiskOperation Action { get; set; }

        public HyperVManager Manager { get; set; }

        public string Path { get; set; }

        public VirtualDiskType Type { get; set; }

        public VirtualDiskFormat Format { get; set; }

        /// <summary>
        /// The maximum size of the disk in bytes.
        /// </summary>
        public ulong MaxSize { get; set; }

        /// <summary>
        /// What a new disk is made from: the parent path (a string) of a differencing disk, or a
        /// PhysicalDiskDrive to copy.
        /// </summary>
        public object Source { get; set; }

        public object Target { get; set; }

        /// <summary>
        /// When reconnecting a differencing disk, lets the host accept a parent whose identifier
        /// differs from the one recorded in the child.
        /// </summary>
        public bool IgnoreIDMismatch { get; set; }

        #region IBackgroundJobTracker implementation
        /// <summary>
        /// Defines whether this job can be canceled at this point
        /// </summary>
        public bool CanCancel { get; set; }
        public BackgroundWorker Worker { get; set; }
        public BackgroundJob BackgroundJob { get; set; }

        /// <summary>
        /// Only sets the cancel flag. Nothing happens if no job is attached.
        /// </summary>
        public void CancelAsynch()
        {
            if (this.BackgroundJob != null)
            {
                this.BackgroundJob.WasCancelRequested = true;
            }
        }
        #endregion
        #endregion
    }
}
