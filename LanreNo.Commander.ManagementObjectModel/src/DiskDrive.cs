/*
 * Abstract base for virtual disk drives that tracks edits. The setters for Address, Connection,
 * Owner, IsPhysicalDisk and HostResource store a new value only when it differs from the current
 * one, then add DeviceStatus.Modified to the inherited Status. Strings are compared ordinal and
 * case-insensitive, so replacing "D:\disk.vhd" with "d:\DISK.VHD" changes nothing and leaves
 * Status alone. Subclasses supply ExtentResourceSubtype and may override the two Core setters.
 */
namespace LanreNo.Commander.ManagementObjectModel {
    using System;

    public abstract class DiskDrive : VirtualResource {
        #region internal state
        private string connection;
        private string hostResource;
        private Controller controller;
        private bool isPhysicalDisk;
        private string lun;
        #endregion

        #region constructors
        protected DiskDrive() {
        }
        #endregion

        #region Properties
        /// <summary>
        /// Name, InstanceId, ExtentInstanceId and ExtentPath are plain auto-properties and never
        /// set the Modified flag.
        /// </summary>
        public string Name { get; set; }

        public string InstanceId { get; set; }

        public string ExtentInstanceId { get; set; }

        /// <summary>
        /// Backed by the lun field; the getter returns it as stored.
        /// </summary>
        public string Address {
            get { return this.lun; }
            set {
                if (string.Equals(this.lun, value, StringComparison.OrdinalIgnoreCase))
                    return;
                this.lun = value;
                this.Status |= DeviceStatus.Modified;
            }
        }

        public string Connection {
            get {
                return this.connection;
            }
            set {
                if (string.Equals(this.connection, value, StringComparison.OrdinalIgnoreCase))
                    return;
                this.connection = value;
                this.Status |= DeviceStatus.Modified;
            }
        }

        public abstract string ExtentResourceSubtype { get; }

        /// <summary>
        /// Compared with ==, which is by reference unless Controller overloads that operator.
        /// </summary>
        public Controller Owner {
            get {
                return this.controller;
            }
            set {
                if (this.controller == value)
                    return;
                this.controller = value;
                this.Status |= DeviceStatus.Modified;
            }
        }

        public bool IsPhysicalDisk {
            get {
                return this.isPhysicalDisk;
            }
            set {
                this.SetIsPhysicalDiskCore(value);
            }
        }

        public string HostResource {
            get {
                return this.hostResource;
            }
            set {
                this.SetHostResourceCore(value);
            }
        }

        /// <summary>
        /// Defaults to ExtentResourceSubtype; a subclass may override it to report a different
        /// value.
        /// </summary>
        public virtual string ExtentResourceSubtypeV2 {
            get { return this.ExtentResourceSubtype; }
        }


        /// <summary>
        /// Defines the path to the fixed size VHD image. New property V2
        /// </summary>
        public string ExtentPath { get; set; }
        #endregion

        /// <summary>
        /// Virtual, so a subclass can add work around the change. An override that skips this base
        /// call also skips the Modified flag.
        /// </summary>
        protected virtual void SetHostResourceCore(string value) {
            if (string.Equals(this.hostResource, value, StringComparison.OrdinalIgnoreCase))
                return;

            this.hostResource = value;
            this.Status |= DeviceStatus.Modified;
        }

        protected virtual void SetIsPhysicalDiskCore(bool value) {
            if (this.isPhysicalDisk == value)
                return;

            this.isPhysicalDisk = value;
            this.Status |= DeviceStatus.Modified;
        }
    }
}
