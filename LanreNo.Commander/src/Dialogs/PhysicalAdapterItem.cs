using System;

namespace LanreNo.Commander.Dialogs
{
    /// <summary>
    /// Represents an interface for Hyper-V manager physical network adapter node
    /// </summary>
    internal sealed class PhysicalAdapterItem : NetworkManagerItem
    {
        #region Constructors
        /// <summary>
        /// Creates new instance of type PhysicalAdapterItem
        /// </summary>
        /// <param name="manager">Network manager</param>
        public PhysicalAdapterItem(/*Network manager that owns this item*/NetworkManager manager)
            : base(manager)
        {
            // Set correct image
            this.ImageListIndex = NetworkManagerItemImage.Physical;
        }
        /// <summary>
        /// Creates new instance of type PhysicalAdapterItem
        /// </summary>
        /// <param name="manager">Network manager</param>
        /// <param name="physicalNIC">Physical network connection representation</param>
        public PhysicalAdapterItem(/*Network manager that owns this item*/NetworkManager manager,
            /*Physical network connection representation*/LanreNo.Commander.ManagementObjectModel.PhysicalNIC physicalNIC)
            : this(manager)
        {
            // A null adapter is reported through the exception policy before any of its fields are
            // read.
            if (physicalNIC == null)
            {
                LanreNo.Diagnostic.ExceptionHandling.ExceptionPolicy.RaiseException(new ArgumentNullException("physicalNIC"));
            }
            // Set backing information
            this.Name = physicalNIC.Name;
            // Text fields are copied as they are, with no null or empty substitution.
            this.ConnectionName = physicalNIC.ConnectionName;
            // Speed and status are turned into display strings once, here. The item keeps no
            // reference to physicalNIC, so later changes to the adapter are not reflected.
            this.Speed = LanreNo.Commander.Utils.GetNetworkConnectionSpeedAsString(physicalNIC.Speed);
            this.ConnectionStatus = LanreNo.Commander.Utils.GetConnectionStatusAsString(physicalNIC.NetConnectionStatus);
            this.MACAddress = physicalNIC.MACAddress;
            this.DNSDomain = physicalNIC.DNSDomain;
            this.IPv4Address = physicalNIC.IPv4Address;
            this.IPv6Address = physicalNIC.IPv6Address;
        }
        #endregion

        #region Public properties
        /// <summary>
        /// Gets connection name
        /// </summary>
        /// <value>Connection name</value>
        public string ConnectionName
        {
            // These setters are private, and only the two-argument constructor assigns them. An
            // item made with the manager alone keeps every property null.
            get;
            private set;
        }
        /// <summary>
        /// Gets connection speed
        /// </summary>
        /// <value>Connection speed</value>
        public string Speed
        {
            get;
            private set;
        }
        /// <summary>
        /// Gets connection status
        /// </summary>
        /// <value>Connection status</value>
        public string ConnectionStatus
        {
            get;
            private set;
        }
        /// <summary>
        /// Gets MAC address
        /// </summary>
        /// <value>MAC address</value>
        public string MACAddress
        {
            get;
            private set;
        }
        /// <summary>
        /// Gets DNS domain
        /// </summary>
        /// <value>DNS domain</value>
        public string DNSDomain
        {
            get;
            private set;
        }
        /// <summary>
        /// Gets IPv4 address
        /// </summary>
        /// <value>IPv4 address</value>
        public string IPv4Address
        {
            get;
            private set;
        }
        /// <summary>
        /// Gets IPv6 address
        /// </summary>
        /// <value>IPv6 address</value>
        public string IPv6Address
        {
            get;
            private set;
        }
        #endregion

        #region Public methods
        /// <summary>
        /// Returns type of associated view (user control)
        /// </summary>
        /// <returns>Type</returns>
        public override System.Type GetViewType()
        {
            // This pairs the item with PhysicalAdapterView, the view shown for a physical adapter.
            return typeof(LanreNo.Commander.Dialogs.PhysicalAdapterView);
        }
        #endregion
    }
}
