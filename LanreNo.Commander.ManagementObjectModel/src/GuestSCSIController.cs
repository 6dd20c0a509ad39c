namespace LanreNo.Commander.ManagementObjectModel
{
    /// <summary>
    /// This class implements a virtual SCSI hard disk controller device
    /// </summary>
    public sealed class GuestSCSIController : Controller
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="GuestSCSIController"/> class.
        /// </summary>
        public GuestSCSIController()
        {
            // Reads the virtual ResourceName from inside the constructor; this works because the
            // class is sealed and the override returns a constant.
            this.Name = ResourceName;
        }

        /// <summary>
        /// Returns the Resource Subtype
        /// </summary>
        /// <returns>The Resource Subtype</returns>
        public static string GetResourceSubtype()
        {
            return "Microsoft Synthetic SCSI Controller";
        }

        /// <summary>
        /// Returns the Resource Subtype V2
        /// </summary>
        /// <returns>The Resource Subtype V2</returns>
        public static string GetResourceSubtypeV2()
        {
            // Static so the subtype string can be matched against management data without creating
            // a controller instance.
            return "Microsoft:Hyper-V:Synthetic SCSI Controller";
        }

        /// <summary>
        /// Gets the resource subtype.
        /// </summary>
        /// <value>The resource subtype.</value>
        public override string ResourceSubtype
        {
            get { return GuestSCSIController.GetResourceSubtype(); }
        }

        /// <summary>
        /// Gets the resource subtype v2.
        /// </summary>
        /// <value>The resource subtype v2.</value>
        public override string ResourceSubtypeV2
        {
            get { return GuestSCSIController.GetResourceSubtypeV2(); }
        }

        /// <summary>
        /// Gets the type of the resource.
        /// </summary>
        /// <value>The type of the resource.</value>
        public override ResourceType ResourceType
        {
            get { return ManagementObjectModel.ResourceType.ParallelSCSIHBA; }
        }

        /// <summary>
        /// Gets the max channels.
        /// </summary>
        /// <value>The max channels.</value>
        public override int MaxChannels
        {
            // Fixed channel limit reported for this controller type.
            get { return 64; }
        }

        /// <summary>
        /// Gets the resource name.
        /// </summary>
        /// <value>The resource name.</value>
        public override string ResourceName
        {
            get { return "SCSI Controller"; }
        }
    }
}
