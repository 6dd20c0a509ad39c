/*
 * Fibre Channel connection resource with a fixed subtype string and
 * ResourceType.FibreChannelConnection. WWNN, WWPN and StatusNotes are plain properties that do not
 * mark the resource modified.
 */
namespace LanreNo.Commander.ManagementObjectModel {

    public sealed class FcPort : VirtualResource {

        public override string ResourceSubtype {
            get { return "Microsoft:Hyper-V:FibreChannel Connection"; }
        }

        public override ResourceType ResourceType {
            get {
                return ResourceType.FibreChannelConnection;
            }
        }

        #region Public accessors
        public string WWNN { get; set; }

        public string WWPN { get; set; }

        public string StatusNotes { get; set; }
        #endregion
    }
}
