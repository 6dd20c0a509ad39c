namespace LanreNo.Commander.ManagementObjectModel
{
    /// <summary>
    /// The Hyper-V version of a host and whether it is a server edition. The default value has
    /// Level Unknown.
    /// </summary>
    public struct HyperVFunctionalityLevel
    {
        public HyperVVersion Level { get; set; }

        public bool IsServer { get; set; }
    }
}
