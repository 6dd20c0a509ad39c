namespace LanreNo.Commander.ManagementObjectModel
{
    /// <summary>
    /// The UEFI firmware settings of a generation 2 virtual machine.
    /// </summary>
    public sealed class Firmware
    {
        /// <summary>
        /// Boot sources in boot order.
        /// </summary>
        public BootDevice[] BootDevices { get; set; }

        public bool UseSecureBoot { get; set; }
    }
}
