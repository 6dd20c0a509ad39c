namespace LanreNo.Commander.ManagementObjectModel
{
    using System;

    /// <summary>
    /// This class represents a migration network in Hyper-V
    /// </summary>
    public class MigrationNetworkSetting : VirtualResource
    {
        /// <summary>
        /// Tag sent with WMI calls that applies a setting to all networks Hyper-V considers enabled for migration
        /// </summary>
        public const string ManagedAllNetworksTag = @"Microsoft:UserManagedAllNetworks";

        /// <summary>
        /// Tag sent with WMI calls that applies a setting to one subnet
        /// </summary>
        public const string ManagedUserManagedNetworksTag = @"Microsoft:UserManaged";

        /// <summary>
        /// Initializes a new instance of the <see cref="MigrationNetworkSetting"/> class.
        /// </summary>
        public MigrationNetworkSetting()
        {
        }

        /// <summary>
        /// Gets or sets the subnet.
        /// </summary>
        /// <value>The subnet.</value>
        public string SubnetNumber { get; set; }

        /// <summary>
        /// Gets or sets the prefix length.
        /// </summary>
        /// <value>The prefix length.</value>
        public byte PrefixLength { get; set; }

        /// <summary>
        /// Gets or sets the metric.
        /// </summary>
        /// <value>The metric.</value>
        public int Metric { get; set; }

        /// <summary>
        /// Gets or sets the tags, only the manage all networks tag or individual tags per subnet, 
        /// cannot be set together.
        /// </summary>
        /// <value>The tags.</value>
        public string[] Tags { get; set; }
        
        /// <summary>
        /// DoesnotApply
        /// </summary>
        /// <value>The resource subtype.</value>
        public override string ResourceSubtype
        {
            // This setting has no resource subtype, so any reader of this property gets an
            // exception.
            get { throw new NotSupportedException(); }
        }

        /// <summary>
        /// DoesnotApply
        /// </summary>
        /// <value>The type of the resource.</value>
        public override ResourceType ResourceType
        {
            get { throw new NotSupportedException(); }
        }

        /// <summary>
        /// Returns a <see cref="System.String"/> that represents this instance.
        /// </summary>
        /// <returns>A <see cref="System.String"/> that represents this instance.</returns>
        public override string ToString()
        {
            return string.Format("{0}/{1}", this.SubnetNumber ?? string.Empty, this.PrefixLength);
        }

        /// <summary>
        /// Deeps the clone.
        /// </summary>
        /// <returns>A deep-cloned twin of the called instance</returns>
        public MigrationNetworkSetting DeepClone()
        {
            // MemberwiseClone copies fields shallowly, so the Tags array is copied separately.
            var clone = this.MemberwiseClone() as MigrationNetworkSetting;
            clone.Tags = this.Tags == null ? null : (string[])this.Tags.Clone();

            return clone;
        }
    }
}
