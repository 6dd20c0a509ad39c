namespace LanreNo.Commander.ManagementObjectModel
{
    /// <summary>
    /// The default synthetic video adapter that a RemoteFX adapter replaces.
    /// </summary>
    public sealed class SyntheticDisplayController : DisplayController
    {
        public SyntheticDisplayController()
        {
        }

        /// <summary>
        /// The subtype the host gives this adapter's settings.
        /// </summary>
        public static string GetResourceSubtype()
        {
            return "Microsoft Synthetic Display Controller";
        }

        public override string ResourceSubtype
        {
            get { return SyntheticDisplayController.GetResourceSubtype(); }
        }
    }
}
