/*
 * Port ACL entry modeled as a VirtualResource: remote and local addresses with prefix lengths,
 * plus ACL type, action, direction and applicability. It reports a null resource subtype and
 * ResourceType.Other.
 */
namespace LanreNo.Commander.ManagementObjectModel {
    using System;

    public sealed class PortAclSettingsData : VirtualResource {

        #region constructors
        public PortAclSettingsData() {
        }
        #endregion

        #region Properties
        public override string ResourceSubtype {
            get { return null; }
        }

        public override ResourceType ResourceType {
            get { return ResourceType.Other; }
        }

        public string Name { get; set; }

        public string RemoteAddress { get; set; }

        public UInt16 RemoteAddressPrefixLength { get; set; }

        public string LocalAddress { get; set; }

        public UInt16 LocalAddressPrefixLength { get; set; }

        public AclType AclType { get; set; }

        public AclAction Action { get; set; }

        public AclDirection Direction { get; set; }

        public AclApplicability Applicability { get; set; }
        #endregion

        /// <summary>
        /// MemberwiseClone copies every field, inherited ones included. In the copy,
        /// reference-typed fields point to the same objects as in the original, while strings and
        /// value types need no further copying.
        /// </summary>
        public PortAclSettingsData DeepClone() {
            return this.MemberwiseClone() as PortAclSettingsData;
        }
    }
}
