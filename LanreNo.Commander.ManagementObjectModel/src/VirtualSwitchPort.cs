/*
 * Holds one port of a virtual switch: identity, MAC, VLAN, connection type and endpoint, ACL
 * settings, and the status inherited from VirtualResource. Connection type and the connected flag
 * are tied, so external and internal ports always read as connected. DeepClone copies the port
 * with independent ACL entries.
 */
using System;

namespace LanreNo.Commander.ManagementObjectModel
{
    public class VirtualSwitchPort : VirtualResource
    {
        #region Public properties

        public string Name { get; set; }

        public string Id { get; set; }

        public string SwitchId { get; set; }

        public string MAC { get; set; }

        public bool AllowMacSpoofing { get; set; }

        public UInt16 VLanId { get; set; }

        private VPortConnectionType connectionType;

        public VPortConnectionType ConnectionType
        {
            get
            { 
                return this.connectionType; 
            }
            set
            {
                // Setting External or Internal forces the connected flag to true. Any other type
                // leaves the flag as it was rather than clearing it.
                this.connectionType = value;

                if (this.connectionType == VPortConnectionType.External || this.connectionType == VPortConnectionType.Internal)
                {
                    this.isConnected = true;
                }
            }
        }

        public string ConnectionEndPoint { get; set; }

        public string ConnectionEndPointPath { get; set; }

        public string SettingDataInstanceID { get; set; }

        private Boolean isConnected;

        public Boolean IsConnected
        {
            get
            {
                return this.isConnected;
            }
            set
            {
                // While the type is External or Internal the assigned value is ignored; for
                // example, IsConnected = false on an internal port still reads true.
                if (this.connectionType == VPortConnectionType.External || this.connectionType == VPortConnectionType.Internal)
                {
                    this.isConnected = true;
                }
                else
                {
                    this.isConnected = value;
                }
            }
        }

        public bool IsWiFiConnection { get; set; }

        private PortAclSettingsData[] aclSettingsData;

        public PortAclSettingsData[] AclSettingsData
        {
            get
            {
                return this.aclSettingsData;
            }
            set
            {
                // Every assignment adds Modified, even of the same array. The constructor writes
                // the field directly, so a new port starts without that flag.
                this.aclSettingsData = value;
                this.Status |= DeviceStatus.Modified;
            }
        }

        #endregion
        #region Constructors

        public VirtualSwitchPort()
        {
            this.aclSettingsData = new PortAclSettingsData[0];
        }

        #endregion

        #region Public methods

        public VirtualSwitchPort DeepClone()
        {
            // MemberwiseClone copies every field, including Status; only the ACL array is rebuilt
            // afterwards.
            VirtualSwitchPort port = this.MemberwiseClone() as VirtualSwitchPort;
            // Assigning through the property adds Modified to the clone. Each ACL entry is cloned
            // by its own DeepClone, so edits to the clone's entries do not reach the original.
            port.AclSettingsData = new PortAclSettingsData[this.AclSettingsData.Length];
            
            for (int i = 0; i < port.AclSettingsData.Length; i++)
            {
                port.AclSettingsData[i] = this.AclSettingsData[i].DeepClone();
            }

            return port;
        }

        #endregion

        #region Public properties

        public override ResourceType ResourceType
        {
            get
            {
                return ResourceType.Other;
            }
        }

        public override string ResourceSubtype
        {
            get
            {
                return string.Empty;
            }
        }

        #endregion
    }
}
