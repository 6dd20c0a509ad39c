using System;

namespace LanreNo.Commander.ManagementObjectModel
{
    /// <summary>
    /// An ethernet port a virtual switch binds to: an external adapter of the host or an
    /// internal (host) interface. Path is the port itself, SwitchPortPath the switch port that
    /// connects it.
    /// </summary>
    public sealed class SwitchEthernetPort : VirtualResource
    {
        public SwitchEthernetPort()
        {
        }

        public string Name { get; set; }

        public string Id { get; set; }

        public string SwitchPortPath { get; set; }

        public override ResourceType ResourceType
        {
            get { return ResourceType.Other; }
        }

        public override string ResourceSubtype
        {
            get { return string.Empty; }
        }

        /// <summary>
        /// Two ports are the same interface when their paths match, ignoring case. Ports not yet
        /// on the host have no path and are matched by name.
        /// </summary>
        public bool IsSameInterface(SwitchEthernetPort other)
        {
            if (other == null)
            {
                return false;
            }

            if (string.IsNullOrEmpty(this.Path) && string.IsNullOrEmpty(other.Path))
            {
                return string.Equals(this.Name, other.Name, StringComparison.OrdinalIgnoreCase);
            }

            return string.Equals(this.Path, other.Path, StringComparison.OrdinalIgnoreCase);
        }
    }
}
