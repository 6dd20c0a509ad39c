namespace LanreNo.Commander.ManagementObjectModel
{
    /// <summary>
    /// Base of the devices and resources of the model. Status holds the pending change flags
    /// (Existing, Added, Modified, Deleted) that the manager reads when it saves.
    /// </summary>
    public abstract class VirtualResource
    {
        private DeviceStatus status;

        protected VirtualResource()
        {
        }

        /// <summary>
        /// The CIM resource type used when the resource is created on the host.
        /// </summary>
        public abstract ResourceType ResourceType { get; }

        /// <summary>
        /// The resource subtype used when the resource is created on the host.
        /// </summary>
        public abstract string ResourceSubtype { get; }

        /// <summary>
        /// The resource type on the v2 interface. Defaults to ResourceType.
        /// </summary>
        public virtual ResourceType ResourceTypeV2
        {
            get { return this.ResourceType; }
        }

        /// <summary>
        /// The resource subtype on the v2 interface. Defaults to ResourceSubtype.
        /// </summary>
        public virtual string ResourceSubtypeV2
        {
            get { return this.ResourceSubtype; }
        }

        /// <summary>
        /// Only used to find the default settings of resources of type Other.
        /// </summary>
        public string OtherResourceType { get; set; }

        /// <summary>
        /// Virtual so that subclasses can react to a change; overrides store the value through
        /// base.Status.
        /// </summary>
        public virtual DeviceStatus Status
        {
            get { return this.status; }
            set { this.status = value; }
        }

        /// <summary>
        /// The WMI path of the resource on the host; empty until it exists there.
        /// </summary>
        public string Path { get; set; }

        /// <summary>
        /// A value that goes with the resource, for example the display name of an external
        /// port.
        /// </summary>
        public object Value { get; set; }
    }
}
