namespace LanreNo.Commander.ManagementObjectModel
{
    /// <summary>
    /// One boot source of a generation 2 virtual machine (Msvm_BootSourceSettingData).
    /// </summary>
    public sealed class BootDevice
    {
        /// <summary>
        /// The WMI path of the boot source; the boot order is written as a list of these paths.
        /// </summary>
        public string Path { get; set; }

        public string InstanceID { get; set; }

        public BootSourceType BootSourceType { get; set; }

        public string BootSourceDescription { get; set; }

        public string FirmwareDevicePath { get; set; }

        public BootMedia BootMedia { get; set; }

        /// <summary>
        /// What the source boots from: the disk image for a drive, the switch name for a network
        /// adapter, the location for a file.
        /// </summary>
        public string Value { get; set; }
    }
}
