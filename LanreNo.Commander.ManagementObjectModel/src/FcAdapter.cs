/*
 * Synthetic Fibre Channel port resource whose switch name and four WWN strings are change-tracked.
 * Each setter passes its backing field by reference to UpdateFieldIfRequired. That helper writes
 * the value and adds DeviceStatus.Modified only when the value differs, ignoring case. The
 * overrides fix the resource subtype and type.
 */
namespace LanreNo.Commander.ManagementObjectModel {

    public sealed class FcAdapter : VirtualResource {
        #region internal state
        private string virtualPortWWNN;
        private string virtualPortWWPN;
        private string secondaryWWNN;
        private string secondaryWWPN;
        private string fcSwitchName;
        #endregion
        
        #region constructors
        /// <summary>
        /// A new adapter starts with a display name. Name is a plain auto-property and does not
        /// mark the resource modified.
        /// </summary>
        public FcAdapter() {
            this.Name = "Fibre Channel Adapter";
        }
        #endregion
        #region Public properties
        public string Name { get; set; }

        public string FcSwitchName {
            get { return fcSwitchName; }
            set { this.UpdateFieldIfRequired(ref this.fcSwitchName, value); }
        }

        public string VirtualPortWWNN {
            get {
                return this.virtualPortWWNN;
            }
            set {
                this.UpdateFieldIfRequired(ref this.virtualPortWWNN, value);
            }
        }

        public string VirtualPortWWPN {
            get {
                return this.virtualPortWWPN;
            }
            set {
                this.UpdateFieldIfRequired(ref this.virtualPortWWPN, value);
            }
        }

        public string SecondaryWWNN {
            get {
                return this.secondaryWWNN;
            }
            set {
                this.UpdateFieldIfRequired(ref this.secondaryWWNN, value);
            }
        }

        public string SecondaryWWPN {
            get {
                return this.secondaryWWPN;
            }
            set {
                this.UpdateFieldIfRequired(ref this.secondaryWWPN, value);
            }
        }
        #endregion

        #region Overrides
        public override string ResourceSubtype {
            get { return "Microsoft:Hyper-V:Synthetic FibreChannel Port"; }
        }

        public override ResourceType ResourceType {
            get {
                return ResourceType.SyntheticFCPort;
            }
        }
        #endregion

        #region Helpers
        /// <summary>
        /// Returns true when the field was replaced. Setting "AB12" over "ab12" returns false and
        /// leaves Status unchanged, and so does setting null over null.
        /// </summary>
        private bool UpdateFieldIfRequired(ref string field, string value) {
            if (!string.Equals(field, value, System.StringComparison.OrdinalIgnoreCase)) {
                field = value;
                this.Status |= DeviceStatus.Modified;
                return true;
            }
            return false;
        }
        #endregion
    }
}
