namespace LanreNo.Commander.ManagementObjectModel
{
    /// <summary>
    /// The emulated S3 video adapter that a virtual machine keeps beside its synthetic adapter.
    /// </summary>
    public sealed class S3DisplayController : DisplayController
    {
        public S3DisplayController()
        {
        }

        /// <summary>
        /// The subtype the host gives this adapter's settings.
        /// </summary>
        public static string GetResourceSubtype()
        {
            return "Microsoft S3 Display Controller";
        }

        public override string ResourceSubtype
        {
            get { return S3DisplayController.GetResourceSubtype(); }
        }
    }
}
