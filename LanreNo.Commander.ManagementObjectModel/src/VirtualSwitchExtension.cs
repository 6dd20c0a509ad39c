namespace LanreNo.Commander.ManagementObjectModel
{
    /// <summary>
    /// An extension installed on a virtual switch. Only its enabled state can be changed;
    /// changing it marks the extension Modified so the manager sends it to the host.
    /// </summary>
    public sealed class VirtualSwitchExtension : VirtualResource
    {
        private EnabledState enabledState;

        public VirtualSwitchExtension()
        {
        }

        public string Name { get; set; }

        public string Description { get; set; }

        public ExtensionType ExtensionType { get; set; }

        public string Vendor { get; set; }

        public string Version { get; set; }

        public EnabledState EnabledState
        {
            get
            {
                return this.enabledState;
            }
            set
            {
                if (this.enabledState == value)
                {
                    return;
                }
                this.enabledState = value;
                this.Status |= DeviceStatus.Modified;
            }
        }

        public override ResourceType ResourceType
        {
            get { return ResourceType.Other; }
        }

        public override string ResourceSubtype
        {
            get { return string.Empty; }
        }
    }
}
