using System;

namespace LanreNo.Commander.ManagementObjectModel
{
    using LanreNo.Diagnostic.ExceptionHandling;

    /// <summary>
    /// This class is abstract for Network Adapter Allocation Setting class
    /// </summary>
    public abstract class NetworkAdapter : VirtualResource
    {
        /// <summary>
        /// Default value for VMQ Offload Weight
        /// </summary>
        public const int DefaultVMQOffloadWeight = 100;

        /// <summary>
        /// Default value for IOV Offload Weight
        /// </summary>
        public const int DefaultIOVOffloadWeight = 100;

        /// <summary>
        /// allocation unit for BandwithLimit and BandwithReservation properties
        /// </summary>
        public const int BandwithAllocationUnit = 1000000;
        
        /// <summary>
        /// flag to specify static mac address
        /// </summary>
        private bool isStaticMacAddress;

        /// <summary>
        /// flag to specify if the Mac Address must be spoofed
        /// </summary>
        private bool allowMacSpoofing;

        /// <summary>
        /// stores resource name
        /// </summary>
        private string name;

        /// <summary>
        /// stores adapter address
        /// </summary>
        private string address;

        /// <summary>
        /// stores the adapter vlan id
        /// </summary>
        private ushort vLanId;

        /// <summary>
        /// stores the virtual switch name to connect the adapter
        /// </summary>
        private string virtualSwitchName;

        /// <summary>
        /// stores the virtual switch port path to connet the adapter
        /// </summary>
        private string virtualSwitchPortPath;

        /// <summary>
        /// stores the resource pool ID
        /// </summary>
        private string poolID;

        /// <summary>
        /// stores the monitor mode
        /// </summary>
        private MonitorMode monitorMode;

        /// <summary>
        /// stores the VMQ Offload Weight
        /// </summary>
        private int vmqOffloadWeight;
        
        /// <summary>
        /// stores the IP Sec Offload Limit
        /// </summary>
        private int ipSecOffloadLimit;

        /// <summary>
        /// stores the IOV Offload Weigth
        /// </summary>
        private int ioVOffloadWeight;

        /// <summary>
        /// stores the Dhcp Guard enabled flag
        /// </summary>
        private bool enableDhcpGuard;

        /// <summary>
        /// stores the allow teaming enabled flag
        /// </summary>
        private bool allowTeaming;

        /// <summary>
        /// stores the router guard enabled setting
        /// </summary>
        private bool enableRouterGuard;

        /// <summary>
        /// stores the Bandwidth Limit setting
        /// </summary>
        private int bandwidthLimit;

        /// <summary>
        /// stores the Bandwidth Reservation setting
        /// </summary>
        private int bandwidthReservation;

        /// <summary>
        /// stores the cluster monitored flag
        /// </summary>
        private bool isClusterMonitored;

        /// <summary>
        /// stores the host resource path to connect the adapter
        /// </summary>
        private string hostResource;

        /// <summary>
        /// stores the address status	
        /// </summary>
        private bool addressChanged;

        /// <summary>
        /// Initializes a new instance of the <see cref="NetworkAdapter"/> class.
        /// </summary>
        protected NetworkAdapter()
            : base()
        {
        }

        /// <summary>
        /// Gets or sets the resource name.
        /// </summary>
        /// <value>The name.</value>
        public string Name
        {
            // Name is the only adapter string setter here that neither compares nor flags
            // Modified, so renaming alone never marks the resource as changed.
            get { return this.name; }
            set { this.name = value; }
        }

        /// <summary>
        /// Gets or sets the adapter address.
        /// </summary>
        /// <value>The address.</value>
        public string Address
        {
            get { return this.address; }
            set
            {
                // Comparison ignores case, so "00155D01AB02" and "00155d01ab02" count as the same
                // address and neither sets addressChanged nor Modified.
                if (!string.Equals(this.address, value, StringComparison.OrdinalIgnoreCase))
                {
                    // addressChanged is kept apart from Modified so callers can tell an address
                    // edit from any other property edit on the same adapter.
                    this.addressChanged = true;
                    this.address = value;
                    this.Status |= DeviceStatus.Modified;
                }
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is static mac address.
        /// </summary>
        /// <value>
        /// 	<c>true</c> if this instance is static mac address; otherwise, <c>false</c>.
        /// </value>
        public bool IsStaticMacAddress
        {
            get { return this.isStaticMacAddress; }
            set
            {
                // Switching between static and dynamic addressing counts as an address change even
                // when the address string itself stays the same.
                if (this.isStaticMacAddress != value)
                {
                    this.addressChanged = true;
                    this.isStaticMacAddress = value;
                    this.Status |= DeviceStatus.Modified;
                }
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the mac address must be spoofed.
        /// </summary>
        /// <value>
        /// 	<c>true</c> if spoofed, <c>false</c> otherwise.
        /// </value>
        public bool AllowMacSpoofing
        {
            get { return this.allowMacSpoofing; }
            set
            {
                if (value != this.allowMacSpoofing)
                {
                    this.allowMacSpoofing = value;
                    this.Status |= DeviceStatus.Modified;
                }
            }
        }

        /// <summary>
        /// Gets or sets the virtual network (v-lan) id.
        /// </summary>
        /// <value>The v lan id.</value>
        public ushort VLanId
        {
            get { return this.vLanId; }
            set
            {
                if (this.vLanId != value)
                {
                    this.vLanId = value;
                    this.Status |= DeviceStatus.Modified;
                }
            }
        }

        /// <summary>
        /// Gets or sets the name of the virtual switch.
        /// </summary>
        /// <value>The name of the virtual switch.</value>
        public string VirtualSwitchName
        {
            get { return this.virtualSwitchName; }
            set
            {
                // Switch name, pool ID and host resource all compare ignoring case, so a change of
                // letter case alone never flags the adapter as modified.
                if (!string.Equals(this.virtualSwitchName, value, StringComparison.OrdinalIgnoreCase))
                {
                    this.virtualSwitchName = value;
                    this.Status |= DeviceStatus.Modified;
                }
            }
        }

        /// <summary>
        /// Gets or sets the virtual switch port path.
        /// </summary>
        /// <value>The virtual switch port path.</value>
        public string VirtualSwitchPortPath
        {
            get { return this.virtualSwitchPortPath; }
            // The port path is stored without touching Status, so setting it never marks the
            // adapter modified.
            set { this.virtualSwitchPortPath = value; }
        }

        /// <summary>
        /// Gets or sets the instance id.
        /// </summary>
        /// <value>The instance id.</value>
        public string InstanceId { get; set; }

        /// <summary>
        /// Gets or sets the pool ID.
        /// </summary>
        /// <value>The pool ID.</value>
        public string PoolID
        {
            get { return this.poolID; }
            set
            {
                if (!string.Equals(this.poolID, value, StringComparison.OrdinalIgnoreCase))
                {
                    this.poolID = value;
                    this.Status |= DeviceStatus.Modified;
                }
            }
        }

        /// <summary>
        /// Gets or sets the VMQ Offload Weight.
        /// </summary>
        /// <value>The VMQ Offload Weight.</value>
        public int VMQOffloadWeight
        {
            get
            {
                return this.vmqOffloadWeight;
            }
            set
            {
                if (this.vmqOffloadWeight != value)
                {
                    this.vmqOffloadWeight = value;
                    this.Status |= DeviceStatus.Modified;
                }
            }
        }

        /// <summary>
        /// Gets or sets the IP Sec Offload Limit.
        /// </summary>
        /// <value>The IP Sec Offload Limit.</value>
        public int IPSecOffloadLimit
        {
            get
            {
                return this.ipSecOffloadLimit;
            }
            set
            {
                if (this.ipSecOffloadLimit != value)
                {
                    this.ipSecOffloadLimit = value;
                    this.Status |= DeviceStatus.Modified;
                }
            }
        }

        /// <summary>
        /// Gets or sets the IOV Offload Weight.
        /// </summary>
        /// <value>The IOV Offload Weight.</value>      
        public int IOVOffloadWeight
        {
            get
            {
                return this.ioVOffloadWeight;
            }
            set
            {
                if (this.ioVOffloadWeight != value)
                {
                    this.ioVOffloadWeight = value;
                    this.Status |= DeviceStatus.Modified;
                }
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the Dhcp Guard is enabled.
        /// </summary>
        /// <value>
        ///   <c>true</c> if Dhcp Guard is enabled; otherwise, <c>false</c>.
        /// </value>
        public bool EnableDhcpGuard
        {
            get
            {
                return this.enableDhcpGuard;
            }
            set
            {
                if (this.enableDhcpGuard != value)
                {
                    this.enableDhcpGuard = value;
                    this.Status |= DeviceStatus.Modified;
                }
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the Router Guard is enabled
        /// </summary>
        /// <value>
        ///   <c>true</c> if Router Guard is enabled; otherwise, <c>false</c>.
        /// </value>
        public bool EnableRouterGuard
        {
            get
            {
                return this.enableRouterGuard;
            }
            set
            {
                if (this.enableRouterGuard != value)
                {
                    this.enableRouterGuard = value;
                    this.Status |= DeviceStatus.Modified;
                }
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the teaming is allowed
        /// </summary>
        /// <value>
        ///   <c>true</c> if teaming is allowed; otherwise, <c>false</c>.
        /// </value>
        public bool AllowTeaming
        {
            get
            {
                return this.allowTeaming;
            }
            set
            {
                if (this.allowTeaming != value)
                {
                    this.allowTeaming = value;
                    this.Status |= DeviceStatus.Modified;
                }
            }
        }

        /// <summary>
        /// Gets or sets the monitor mode.
        /// </summary>
        /// <value>The monitor mode.</value>
        public MonitorMode MonitorMode
        {
            get { return this.monitorMode; }
            set
            {
                if (this.monitorMode != value)
                {
                    this.monitorMode = value;
                    this.Status |= DeviceStatus.Modified;
                }
            }
        }

        /// <summary>
        /// Gets or sets the Bandwidth Limit.
        /// Minimum value = 0
        /// </summary>
        /// <value>The Bandwidth Limit in bits per second.</value>
        public int BandwidthLimit
        {
            get
            {
                return this.bandwidthLimit;
            }
            set
            {
                // Only a real change flags Modified; assigning the current value leaves Status
                // untouched. The value is an int of bits per second, so no check stops it going
                // negative.
                if (this.bandwidthLimit != value)
                {
                    this.bandwidthLimit = value;
                    this.Status |= DeviceStatus.Modified;
                }
            }
        }

        /// <summary>
        /// Gets or sets the Bandwidth Reservation.
        /// Minimum value = 0
        /// </summary>
        /// <value>The Bandwidth Reservation in bits per second.</value>
        public int BandwidthReservation
        {
            get
            {
                return this.bandwidthReservation;
            }
            set
            {
                if (this.bandwidthReservation != value)
                {
                    this.bandwidthReservation = value;
                    this.Status |= DeviceStatus.Modified;
                }
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the adapter is cluster monitored
        /// </summary>
        /// <value>
        ///   <c>true</c> if adapter is cluster monitored; otherwise, <c>false</c>.
        /// </value>
        public bool IsClusterMonitored
        {
            get
            {
                return this.isClusterMonitored;
            }
            set
            {
                if (this.isClusterMonitored != value)
                {
                    this.isClusterMonitored = value;
                    this.Status |= DeviceStatus.Modified;
                }
            }
        }

        /// <summary>
        /// Gets or sets the host resource.
        /// </summary>
        /// <value>The host resource path.</value>
        public string HostResource
        {
            get { return this.hostResource; }
            set
            {
                if (!string.Equals(this.hostResource, value, StringComparison.OrdinalIgnoreCase))
                {
                    this.hostResource = value;
                    this.Status |= DeviceStatus.Modified;
                }
            }
        }

        /// <summary>
        /// Gets a value indicating whether this instance is adapter address changed.
        /// </summary>
        /// <value>
        /// 	<c>true</c> if this instance is adapter address changed; otherwise, <c>false</c>.
        /// </value>
        public bool WasAddressChanged
        {
            get
            {
                // addressChanged is reported only while the adapter is still flagged updated, so a
                // stale flag left after a save is never returned.
                if (!this.WasAdapterUpdated()) 
                { 
                    return false; 
                }

                return this.addressChanged;
            }
        }

        /// <summary>
        /// Gets or sets the resource status.
        /// </summary>
        /// <value>The resource status.</value>
        public override DeviceStatus Status
        {
            get { return base.Status; }
            set
            {
                // The base status is written first so that WasAdapterUpdated reads the new value;
                // clearing Modified and Added here also resets addressChanged.
                base.Status = value;
                if (!this.WasAdapterUpdated())
                {
                    this.addressChanged = false;
                }
            }
        }

        /// <summary>
        /// Returns true if the nic was updated
        /// </summary>
        /// <returns>true if updated, false otherwise</returns>
        private bool WasAdapterUpdated()
        {
            return (this.Status & DeviceStatus.Modified) == DeviceStatus.Modified ||
                (this.Status & DeviceStatus.Added) == DeviceStatus.Added;
        }
    }
}
