namespace LanreNo.Commander.ManagementObjectModel
{
    using System;

    /// <summary>
    /// This class represents replication authorization data
    /// </summary>
    public class ReplicationAuthorizationSetting : VirtualResource
    {
        /// <summary>
        /// Value for specifies that all primary servers are authorized.
        /// </summary>
        public const string AnyPrimaryServer = @"*";

        /// <summary>
        /// Initializes a new instance of the <see cref="ReplicationAuthorizationSetting"/> class.
        /// </summary>
        public ReplicationAuthorizationSetting()
        {
        }

        /// <summary>
        /// Gets or sets the allowed primary server.
        /// </summary>
        /// <value>The allowed primary server.</value>
        public string AllowedPrimaryServer { get; set; }

        /// <summary>
        /// Gets or sets the recovery tag.
        /// </summary>
        /// <value>The recovery tag.</value>
        public string RecoveryTag { get; set; }

        /// <summary>
        /// Gets or sets the replica storage location.
        /// </summary>
        /// <value>The replica storage location.</value>
        public string ReplicaStorageLocation { get; set; }

        /// <summary>
        /// Gets the resource subtype.
        /// </summary>
        /// <value>The resource subtype.</value>
        public override string ResourceSubtype
        {
            // This setting has no resource subtype, so any reader of this property gets an
            // exception.
            get { throw new NotSupportedException(); }
        }

        /// <summary>
        /// Gets the type of the resource.
        /// </summary>
        /// <value>The type of the resource.</value>
        public override ResourceType ResourceType
        {
            get { throw new NotSupportedException(); }
        }

        /// <summary>
        /// Deeps the clone.
        /// </summary>
        /// <returns>A deep-cloned twin of the called instance</returns>
        public ReplicationAuthorizationSetting DeepClone()
        {
            // MemberwiseClone copies fields shallowly, but every field here is a string, so the
            // clone can be changed without affecting the original.
            return this.MemberwiseClone() as ReplicationAuthorizationSetting;
        }
    }
}
