namespace LanreNo.Commander.ManagementObjectModel
{
    /// <summary>
    /// This class implements a virtual network adapter
    /// </summary>
    public sealed class GuestNetworkAdapter : NetworkAdapter
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="GuestNetworkAdapter"/> class.
        /// </summary>
        public GuestNetworkAdapter()
        {
            // Sets the default display name; callers may overwrite it afterwards through Name.
            this.Name = "Network Adapter";
        }

        /// <summary>
        /// Returns the Resource Subtype
        /// </summary>
        /// <returns>The Resource Subtype</returns>
        public static string GetResourceSubtype()
        {
            // Static so the subtype string can be matched against management data without creating
            // an adapter instance.
            return "Microsoft Synthetic Ethernet Port";
        }

        /// <summary>
        /// Gets the resource subtype of a Network Adapter.
        /// </summary>
        /// <value>The resource subtype.</value>
        public override string ResourceSubtype
        {
            get { return GuestNetworkAdapter.GetResourceSubtype(); }
        }

        /// <summary>
        /// Gets the type of the resource.
        /// </summary>
        /// <value>The type of the resource.</value>
        public override ResourceType ResourceType
        {
            get { return ManagementObjectModel.ResourceType.EthernetAdapter; }
        }

        /// <summary>
        /// Gets the resource subtype V2.
        /// </summary>
        /// <value>The resource subtype V2.</value>
        public override string ResourceSubtypeV2
        {
            get { return "Microsoft:Hyper-V:Synthetic Ethernet Port"; }
        }
    }
}
