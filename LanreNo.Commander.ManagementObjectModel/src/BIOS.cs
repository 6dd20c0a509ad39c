namespace LanreNo.Commander.ManagementObjectModel
{
    /// <summary>
    /// The BIOS settings of a generation 1 virtual machine.
    /// </summary>
    public sealed class BIOS
    {
        /// <summary>
        /// Boot media in boot order, as BootMedia values (Floppy, CD, IDE, NET).
        /// </summary>
        public ushort[] BootOrder { get; set; }

        public bool NumLock { get; set; }
    }
}
