namespace LanreNo.Commander.ManagementObjectModel
{
    /// <summary>
    /// What the host reports about a virtual hard disk file. Sizes are in bytes.
    /// </summary>
    public sealed class VirtualDiskInformation
    {
        public VirtualDiskType Type { get; set; }

        public VirtualDiskFormat Format { get; set; }

        public ulong MaxInternalSize { get; set; }

        public ulong FileSize { get; set; }

        public bool InUse { get; set; }

        public bool InSavedState { get; set; }

        /// <summary>
        /// The parent disk of a differencing disk.
        /// </summary>
        public string ParentPath { get; set; }

        /// <summary>
        /// Set when the host could not validate the chain of a differencing disk.
        /// </summary>
        public bool IsDiffChainIsBroken { get; set; }
    }
}
