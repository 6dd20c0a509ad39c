using System;
using System.Management;
using LanreNo.Diagnostic.ExceptionHandling;

namespace LanreNo.Commander.ManagementObjectModel
{
    /// <summary>
    /// This is a class representing a virtual hard disk drive. WMI calls it a "Synthetic Disk
    /// Drive" but aside from that, the class can change the configuration for a guest's
    /// virtual hard drive.
    /// </summary>
    public sealed class GuestHardDiskDrive : DiskDrive
    {
        #region Constants

        public const string VhdSubtype = "Microsoft Synthetic Disk Drive";
        public const string PassThruSubtype = "Microsoft Physical Disk Drive";
        public const string VirtualHardDiskResourceSubtype = "Microsoft:Hyper-V:Virtual Hard Disk";
        public const string PassThruSubtypeV2 = "Microsoft:Hyper-V:Physical Disk Drive";
        public const string VhdSubtypeV2 = "Microsoft:Hyper-V:Synthetic Disk Drive";

        #endregion

        private string poolID;

        private ulong iOPSLimit;

        private ulong iOPSReservation;

        private bool persistentReservationsSupported;

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the GuestHardDiskDrive class.
        /// </summary>
        public GuestHardDiskDrive()
            : base()
        {
            this.Name = AssemblyResources.Resource.HDDName;
        }

        #endregion

        #region Resource Properties

        /// <summary>
        /// Gets the resource subtype for a guest hard disk drive. Used when creating new hard disk drives.
        /// </summary>
        public override string ResourceSubtype
        {
            // The subtype follows IsPhysicalDisk, so flipping it changes which device kind is
            // created.
            get { return this.IsPhysicalDisk ? GuestHardDiskDrive.PassThruSubtype : GuestHardDiskDrive.VhdSubtype; }
        }

        public override string ResourceSubtypeV2
        {
            get { return this.IsPhysicalDisk ? GuestHardDiskDrive.PassThruSubtypeV2 : GuestHardDiskDrive.VhdSubtypeV2; }
        }

        #endregion

        #region Clone methods

        /// <summary>
        /// Returns a deep (recursive) copy of the hard drive.
        /// </summary>
        /// <returns>A copy of the object.</returns>
        public GuestHardDiskDrive DeepClone()
        {
            return this.MemberwiseClone() as GuestHardDiskDrive;
        }

        #endregion

        /// <summary>
        /// Gets the resource subtype for a guest hard disk drive's extent. Used when creating new hard disk drives.
        /// </summary>
        public override string ExtentResourceSubtype
        {
            get { return "Microsoft Virtual Hard Disk"; }
        }

        public override string ExtentResourceSubtypeV2
        {
            get { return VirtualHardDiskResourceSubtype; }
        }

        /// <summary>
        /// Gets the resource type of a guest hard disk drive.
        /// </summary>
        public override ResourceType ResourceType
        {
            get { return ResourceType.Disk; }
        }

        public override ResourceType ResourceTypeV2
        {
            get { return ResourceType.DiskDriveV3; }
        }

        /// <summary>
        /// Gets or sets the guest's resource pool from which this drive is derived.
        /// </summary>
        public string PoolID
        {
            get { return this.poolID; }
            set 
            {
                // The case-insensitive compare means a change of letter case alone neither stores
                // the value nor marks the drive modified.
                if (!string.Equals(this.poolID, value, StringComparison.OrdinalIgnoreCase))
                {
                    this.poolID = value;
                    // The Modified flag is what tells the save path this drive must be written
                    // back.
                    this.Status |= DeviceStatus.Modified;
                }
            }
        }

        public string RootPath { get; set; }

        /// <summary>
        /// Gets or sets IOPS Limit of virtual hard disk drive
        /// </summary>
        public ulong IOPSLimit
        {
            get { return this.iOPSLimit; }
            set
            {
                // Setting the same value leaves Status untouched, so no needless update is sent.
                if (this.iOPSLimit != value)
                {
                    this.iOPSLimit = value;
                    this.Status |= DeviceStatus.Modified;
                }
            }
        }

        /// <summary>
        /// Gets or sets IOPS Reservation of virtual hard disk drive
        /// </summary>
        public ulong IOPSReservation
        {
            get { return this.iOPSReservation; }
            set
            {
                if (this.iOPSReservation != value)
                {
                    this.iOPSReservation = value;
                    this.Status |= DeviceStatus.Modified;
                }
            }
        }

        /// <summary>
        /// Gets or sets true if persisitent reservations are supported for virtual hard disk drive
        /// </summary>
        public bool PersistentReservationsSupported
        {
            get { return this.persistentReservationsSupported; }
            set 
            {
                if (this.persistentReservationsSupported != value)
                {
                    this.persistentReservationsSupported = value;
                    // Turning persistent reservations on clears both IOPS values, writing the
                    // fields directly so only one Modified mark is set. Turning it off leaves them
                    // at zero.
                    if (value)
                    {
                        this.iOPSLimit = 0;
                        this.iOPSReservation = 0;
                    }
                    this.Status |= DeviceStatus.Modified;
                }
            }
        }

        protected override void SetIsPhysicalDiskCore(bool value)
        {
            base.SetIsPhysicalDiskCore(value);
            // The old connection belongs to the previous disk kind, so it is cleared when
            // switching between virtual and physical disks.
            this.Connection = String.Empty;
        }
    }
}
