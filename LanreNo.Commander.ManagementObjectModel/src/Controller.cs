using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace LanreNo.Commander.ManagementObjectModel
{
    /// <summary>
    /// Base of the disk controllers. A controller owns the drives attached to it.
    /// </summary>
    public abstract class Controller : VirtualResource
    {
        private readonly List<DiskDrive> disks;

        protected Controller()
        {
            this.disks = new List<DiskDrive>();
        }

        public string Name { get; set; }

        public string InstanceId { get; set; }

        public string Address { get; set; }

        /// <summary>
        /// The drives attached to this controller, in the order they were added.
        /// </summary>
        public ReadOnlyCollection<DiskDrive> Disks
        {
            get { return this.disks.AsReadOnly(); }
        }

        /// <summary>
        /// The number of drives the controller can hold.
        /// </summary>
        public abstract int MaxChannels { get; }

        /// <summary>
        /// The display name given to new controllers of this kind.
        /// </summary>
        public abstract string ResourceName { get; }

        /// <summary>
        /// Attaches a drive to this controller and marks the controller Modified. Callers that
        /// load drives from the host set the status back to Existing afterwards.
        /// </summary>
        public void AddDisk(DiskDrive disk)
        {
            disk.Owner = this;
            this.disks.Add(disk);
            this.Status |= DeviceStatus.Modified;
        }

        /// <summary>
        /// Marks the first <paramref name="count"/> drives as saved: each loses its Modified flag,
        /// and a drive that is Deleted and no longer Existing is dropped from the list.
        /// </summary>
        public void ConfirmDiskChangesSaved(int count)
        {
            for (int i = Math.Min(count, this.disks.Count) - 1; i >= 0; i--)
            {
                DiskDrive disk = this.disks[i];
                disk.Status &= ~DeviceStatus.Modified;
                if ((disk.Status & DeviceStatus.Deleted) == DeviceStatus.Deleted
                    && (disk.Status & DeviceStatus.Existing) != DeviceStatus.Existing)
                {
                    this.disks.RemoveAt(i);
                }
            }
        }
    }
}
