/*
 * Models the RemoteFX 3D adapter: a static method gives its subtype text, so callers can read it
 * without an instance. Its two settings live in private fields, and their setters record a real
 * change in the inherited Status flags.
 */
namespace LanreNo.Commander.ManagementObjectModel
{
    /// <summary>
    /// The RemoteFX 3D video adapter. Its setters mark the adapter Modified only when the value
    /// really changes.
    /// </summary>
    public sealed class Synthetic3DDisplayController : DisplayController
    {
        private int maximumMonitors;
        private MonitorResolution maximumScreenResolution;

        public Synthetic3DDisplayController()
        {
        }

        /// <summary>
        /// The subtype the host gives this adapter's settings.
        /// </summary>
        public static string GetResourceSubtype()
        {
            return "Microsoft Synthetic 3D Display Controller";
        }

        public override string ResourceSubtype
        {
            // The static method and this property give the same text.
            get { return Synthetic3DDisplayController.GetResourceSubtype(); }
        }

        public int MaximumMonitors
        {
            get
            {
                return this.maximumMonitors;
            }
            set
            {
                if (this.maximumMonitors == value)
                {
                    return;
                }
                this.maximumMonitors = value;
                // The OR keeps any flags already set, so an adapter still marked Added stays Added
                // and also gets Modified.
                this.Status |= DeviceStatus.Modified;
            }
        }

        public MonitorResolution MaximumScreenResolution
        {
            get
            {
                return this.maximumScreenResolution;
            }
            set
            {
                if (this.maximumScreenResolution == value)
                {
                    return;
                }
                this.maximumScreenResolution = value;
                this.Status |= DeviceStatus.Modified;
            }
        }
    }
}
