using System;

namespace LanreNo.Commander.ManagementObjectModel
{
    /// <summary>
    /// This class represents a physical disk drive, it may be hard disk or a CD drive
    /// </summary>
    public class PhysicalDiskDrive
    {
        /// <summary>
        /// Gets or sets the id.
        /// </summary>
        /// <value>The id.</value>
        public string Id { get; set; }

        /// <summary>
        /// Gets or sets the device ID.
        /// </summary>
        /// <value>The device ID.</value>
        public string DeviceID { get; set; }

        /// <summary>
        /// Gets or sets the size of the disk (applies only de hard disk drive)
        /// </summary>
        /// <value>The size.</value>
        public UInt64 Size { get; set; }

        /// <summary>
        /// Gets or sets the drive number.
        /// </summary>
        /// <value>The drive number.</value>
        public UInt32 DriveNumber { get; set; }
    }
}
