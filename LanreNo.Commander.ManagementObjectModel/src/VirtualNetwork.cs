/*
 * Models a virtual switch held by a HyperVManager and tracks edits in memory before they are
 * applied. Ports and extensions are loaded from the manager on first read and then cached. Add,
 * remove and update calls change those cached lists and flag both the item and the network through
 * Status, whose setter raises StatusChanged on every assignment. Binding information is either
 * derived from the existing ports by GetOriginalBindingInfo or replaced by UpdateBindInfo, and the
 * two can be compared to tell whether the external connection changed. A nested type holds one
 * binding, and a static helper rewrites WMI object paths into the v2 namespace.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Management;
using System.Threading;
using System.Diagnostics.CodeAnalysis;

using LanreNo.Diagnostic;
using LanreNo.Diagnostic.ExceptionHandling;

namespace LanreNo.Commander.ManagementObjectModel
{
    public sealed class VirtualNetwork : VirtualResource
    {
        #region Private member variables

        /// <summary>
        /// Fixed at construction from the manager's version and exposed through IsHyperV3.
        /// </summary>
        private readonly bool isHyperV3;

        private readonly HyperVManager manager;

        /// <summary>
        /// Null until PopulatePorts loads it or AddPort creates it. Once it is non-null it is never
        /// reloaded from the manager.
        /// </summary>
        private List<VirtualSwitchPort> ports;

        /// <summary>
        /// Follows the same lazy rule as ports: null means the extensions have not yet been loaded
        /// from the manager.
        /// </summary>
        private List<VirtualSwitchExtension> extensions;

        /// <summary>
        /// The pending binding set by UpdateBindInfo. Null means there is none, and GetBindingInfo
        /// then derives a binding from the ports.
        /// </summary>
        private VirtualNetworkBindingInfo bindingInfo;

        private string name;

        private string description;

        private string notes;

        /// <summary>
        /// Null until BandwidthReservationMode is set; until then the getter falls back to a
        /// default chosen by IOVPreferred.
        /// </summary>
        private int? bandwidthReservationMode;

        private bool IOVPreferredBacking = false;

        #endregion

        /// <summary>
        /// Used only as the chaining target of the public constructor.
        /// </summary>
        private VirtualNetwork()
        {

        }

        public VirtualNetwork(HyperVManager manager) : this()
        {
            if (manager == null)
            {
                ExceptionPolicy.RaiseException(new ArgumentNullException("manager"));
            }

            this.manager = manager;

            // True when 6.2 compares at or below the manager's VersionInfo, that is, when the
            // manager reports version 6.2 or later.
            isHyperV3 = new PlatformVersionInfo(6, 2).CompareTo(this.manager.VersionInfo) <= 0;
        }

        #region Public Properties

        public string Id { get; set; }

        public string Name
        {
            get
            { 
                return this.name; 
            }
            // The comparison ignores case, so renaming "lan" to "LAN" keeps the old text and
            // leaves Status untouched. Any other change stores the value and adds the Modified
            // flag.
            set
            {
                if (!string.Equals(this.name, value, StringComparison.OrdinalIgnoreCase))
                {
                    this.name = value;
                    this.Status |= DeviceStatus.Modified;
                }
            }
        }

        public string Description
        {
            get
            { 
                return this.description; 
            }
            // Uses the same case-insensitive rule as Name: a change in letter case only is neither
            // stored nor flagged.
            set
            {
                if (!string.Equals(this.description, value, StringComparison.OrdinalIgnoreCase))
                {
                    this.description = value;
                    this.Status |= DeviceStatus.Modified;
                }
            }
        }

        public string Notes
        {
            get
            { 
                return this.notes; 
            }
            // Uses the same case-insensitive rule as Name and Description.
            set
            {
                if (!string.Equals(this.notes, value, StringComparison.OrdinalIgnoreCase))
                {
                    this.notes = value;
                    this.Status |= DeviceStatus.Modified;
                }
            }
        }

        public bool IOVPreferred
        {
            get
            {
                return this.IOVPreferredBacking;
            }
            // Unlike Name, every assignment adds Modified, even when the value is unchanged.
            set
            {
                this.IOVPreferredBacking = value;
                this.Status |= DeviceStatus.Modified;
            }
        }

        public int BandwidthReservationMode
        {
            get
            {
                // With no explicit value, IOVPreferred true gives 3 and false gives 2. An explicit
                // value always wins, and setting one does not flag the network Modified.
                return this.bandwidthReservationMode == null ? (this.IOVPreferred ? 3 : 2) : this.bandwidthReservationMode.Value;
            }
            set
            {
                this.bandwidthReservationMode = value;
            }
        }

        public ReadOnlyCollection<VirtualSwitchPort> Ports
        {
            get
            {
                // Loads the ports from the manager on first access. The returned wrapper is
                // read-only, so edits must go through AddPort, RemovePort and UpdatePort.
                this.PopulatePorts();

                return this.ports.AsReadOnly();
            }
        }

        public ReadOnlyCollection<VirtualSwitchExtension> Extensions
        {
            get
            {
                // Loads the extensions on first access; additions go through AddExtension.
                this.PopulateExtensions();

                return this.extensions == null ? null : this.extensions.AsReadOnly();
            }
        }

        #endregion

        #region VirtualResource members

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

        #region VirtualSwitch members

        /// <summary>
        /// Indicates whether the switch's binding information has been replaced via UpdateBindInfo
        /// since the network was loaded.
        /// </summary>
        public bool HasBindingChanged
        {
            get
            {
                // True after any UpdateBindInfo call, even one that supplies a binding equal to
                // the original. Use IsSameBinding or HasExternalInterfaceChanged to detect an
                // actual difference.
                return (this.bindingInfo != null);
            }
        }
        #endregion

        #region ManagedResource members

        /// <summary>
        /// Gets or sets the status of the network. Setting it raises the StatusChanged event.
        /// </summary>
        public override DeviceStatus Status
        {
            get
            {
                return base.Status;
            }
            set
            {
                DeviceStatus oldStatus = base.Status;

                if (base.Status != value)
                {
                    base.Status = value;
                }

                // The old value is captured first so the event can report both values. The event
                // fires on every assignment, including each |= Modified made by the setters and
                // edit methods, even when the flag was already set.
                this.OnStatusChanged(oldStatus, base.Status);
            }
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Adds an extension to the network
        /// </summary>
        /// <param name="extension"></param>
        public void AddExtension(VirtualSwitchExtension extension)
        {
            if (extension == null)
            {
                ExceptionPolicy.RaiseException(new ArgumentNullException("extension"));
            }

            if (this.extensions == null)
            {
                this.extensions = new List<VirtualSwitchExtension>();
            }

            // Clearing Deleted lets an extension that had been marked for removal come back as
            // live; its other flags are kept.
            extension.Status &= ~DeviceStatus.Deleted;
            this.extensions.Add(extension);

            this.Status |= DeviceStatus.Modified;
        }

        /// <summary>
        /// Adds a port to the network
        /// </summary>
        /// <param name="port"></param>
        public void AddPort(VirtualSwitchPort port)
        {
            // The list is created here if absent. So if AddPort runs before Ports has been read,
            // PopulatePorts later finds a list and does not query the manager.
            if (this.ports == null)
            {
                this.ports = new List<VirtualSwitchPort>();
            }

            if (port == null)
            {
                ExceptionPolicy.RaiseException(new ArgumentNullException("port"));
            }

            this.ports.Add(port);
            // Clearing Deleted revives a port that had been flagged for removal; any Existing or
            // Added flag already on it is kept.
            port.Status &= ~DeviceStatus.Deleted;
            this.Status |= DeviceStatus.Modified;
        }

        /// <summary>
        /// Removes a port from the network
        /// </summary>
        /// <param name="port"></param>
        public void RemovePort(VirtualSwitchPort port)
        {
            if (this.ports == null)
            {
                ExceptionPolicy.RaiseException(new InvalidOperationException("Can't rempove ports from uninitialized network"));
            }

            if ((port == null) || (string.IsNullOrEmpty(port.Id)))
            {
                ExceptionPolicy.RaiseException(new ArgumentException("Invalid port", "port"));
            }

            // Ports are matched by Id string equality, not by reference, so a copy such as a
            // DeepClone result still finds the stored instance.
            VirtualSwitchPort existingPort = this.ports.Find(p => p.Id == port.Id);

            if (existingPort == null)
            {
                ExceptionPolicy.RaiseException(new ArgumentOutOfRangeException("port"));
            }

            // Ports not marked Existing were only added in memory, so they are dropped from the
            // list outright. Existing ports stay in the list, carrying the Deleted flag set below,
            // so GetOriginalBindingInfo still sees them.
            if ((existingPort.Status & DeviceStatus.Existing) != DeviceStatus.Existing)
            {
                this.ports.Remove(existingPort);
            }

            existingPort.Status |= DeviceStatus.Deleted;
            this.Status |= DeviceStatus.Modified;
        }

        /// <summary>
        /// Updates a port
        /// </summary>
        /// <param name="port"></param>
        public void UpdatePort(VirtualSwitchPort port)
        {
            if (this.ports == null)
            {
                ExceptionPolicy.RaiseException(new InvalidOperationException("Can't rempove ports from uninitialized network"));
            }

            if (port == null)
            {
                ExceptionPolicy.RaiseException(new ArgumentNullException("port"));
            }

            // Matched by Id. The passed object replaces the stored one at the same index, so later
            // reads see the caller's instance.
            VirtualSwitchPort existingPort = this.ports.Find(p => p.Id == port.Id);

            int idx;

            if ((existingPort == null) || ((idx = this.ports.IndexOf(existingPort)) < 0))
            {
                ExceptionPolicy.RaiseException(new ArgumentOutOfRangeException("port"));
                return;
            }

            // Only the incoming port gets Modified. Its other flags, such as Existing, come from
            // the caller's object as given.
            port.Status |= DeviceStatus.Modified;
            this.ports[idx] = port;
            this.Status |= DeviceStatus.Modified;
        }

        [SuppressMessage("Microsoft.Design", "CA1004:GenericMethodsShouldProvideTypeParameter")]
        public VirtualNetworkBindingInfo GetBindingInfo()
        {
            // Returns the pending binding if one was set; otherwise builds a fresh binding from
            // the current port list.
            return this.bindingInfo == null ? this.GetOriginalBindingInfo() : this.bindingInfo;
        }

        public void UpdateBindInfo(VirtualNetworkBindingInfo newBinding)
        {
            if (newBinding == null)
            {
                ExceptionPolicy.RaiseException(new ArgumentNullException("newBinding"));
            }

            this.bindingInfo = newBinding;
            this.Status |= DeviceStatus.Modified;
        }

        public bool HasExternalInterfaceChanged()
        {
            // No pending binding means nothing has changed.
            if (this.bindingInfo == null)
            {
                return false;
            }
            VirtualNetworkBindingInfo bindInfo = this.GetOriginalBindingInfo();

            if (bindInfo == null)
            {
                return false;
            }

            // A switch that is non-external both before and after has no external interface to
            // compare.
            if ((this.bindingInfo.ConnectionType != VPortConnectionType.External) &&
                (bindInfo.ConnectionType != VPortConnectionType.External))
            {
                return false;
            }

            // Unchanged only when the type, the external interface (both null, or IsSameInterface
            // agrees) and the host-connection setting all match. Example: original External with
            // host connection, pending External on the same adapter without it, returns true.
            if ((bindInfo.ConnectionType == this.bindingInfo.ConnectionType) &&
                ((bindInfo.ExternalInterface == null && this.bindingInfo.ExternalInterface == null) ||
                 (bindInfo.ExternalInterface.IsSameInterface(this.bindingInfo.ExternalInterface))) &&
                (this.bindingInfo.AllowHostConnection == bindInfo.AllowHostConnection))
            {
                return false;
            }

            return true;
        }

        [SuppressMessage("Microsoft.Design", "CA1004:GenericMethodsShouldProvideTypeParameter")]
        public VirtualNetworkBindingInfo GetOriginalBindingInfo()
        {
            // Loads ports if needed, because the binding is derived entirely from them.
            this.PopulatePorts();

            bool allowHostConnection = false;

            UInt16 vlanId = 0;

            bool hasExternal = false;

            bool hasInternal = false;

            VPortConnectionType type = VPortConnectionType.None;

            SwitchEthernetPort externalPort = null;

            List<SwitchEthernetPort> internals = new List<SwitchEthernetPort>();

            // Only ports flagged Existing count. Ports added but not yet applied are ignored,
            // while ports flagged Deleted that still carry Existing are counted. Ports of other
            // connection types are skipped.
            foreach (VirtualSwitchPort port in this.ports.Where(p => (p.Status & DeviceStatus.Existing) == DeviceStatus.Existing))
            {
                // If there are several external ports, the last one in list order becomes the
                // external interface.
                if (port.ConnectionType == VPortConnectionType.External)
                {
                    externalPort = new SwitchEthernetPort{ Name = port.ConnectionEndPoint, Path = port.ConnectionEndPointPath, SwitchPortPath = port.Path, Id = port.Id, Value = port.Value };
                    hasExternal = true;
                }
                else if (port.ConnectionType == VPortConnectionType.Internal)
                {
                    hasInternal = true;

                    // The VLAN id comes from the first internal port only.
                    if (internals.Count == 0)
                    {
                        vlanId = port.VLanId;
                    }

                    internals.Add(new SwitchEthernetPort { Name = port.ConnectionEndPoint, Path = port.ConnectionEndPointPath, SwitchPortPath = port.Path, Id = port.Id, Value = port.Value });
                }
            }

            // Example: one Existing External port plus one Existing Internal port with VLAN 10
            // gives type External, host connection allowed, VLAN 10 and one internal interface.
            // The Internal port alone gives type Internal without host connection. Neither gives
            // None, VLAN 0 and no interfaces.
            if (hasExternal)
            {
                type = VPortConnectionType.External;
                allowHostConnection = hasInternal;
            }
            else if (hasInternal)
            {
                type = VPortConnectionType.Internal;
            }


            if (!hasExternal & !hasInternal)
            {
                vlanId = 0;
            }

            // Internals are passed as null when there are none. In that case host connection is
            // false, so the constructor synthesizes no interface.
            return new VirtualNetworkBindingInfo(this.Name, type, allowHostConnection, vlanId, externalPort, internals.Count == 0 ? null : internals.ToArray());
        }
        #endregion

        #region Private methods

        /// <summary>
        /// An immutable record of how a switch is bound: connection type, whether the host shares
        /// the connection, VLAN id, and the external and internal interfaces. Only the constructor
        /// sets the properties, since their setters are private.
        /// </summary>
        public sealed class VirtualNetworkBindingInfo
        {
            private VirtualNetworkBindingInfo()
            {

            }

            /// <summary>
            /// name is used only to name an internal interface created when host connection is
            /// allowed; it is not stored.
            /// </summary>
            public VirtualNetworkBindingInfo(string name, VPortConnectionType connectionType, bool allowHostConnection, UInt16 vlanId, SwitchEthernetPort externalInterface, SwitchEthernetPort[] internalInterfaces) : this()
            {
                this.ConnectionType = connectionType;
                this.AllowHostConnection = allowHostConnection;
                this.VlanId = vlanId;
                this.ExternalInterface = externalInterface;
                this.InternalInterfaces = internalInterfaces;

                // An External binding without host connection must not carry internal interfaces.
                // For example, External with false and one internal interface is rejected through
                // ExceptionPolicy.
                if ((this.ConnectionType == VPortConnectionType.External) && !this.AllowHostConnection && (this.InternalInterfaces != null) && (this.InternalInterfaces.Length > 0))
                {
                    ExceptionPolicy.RaiseException(new ArgumentException("Invalid binding information"));
                }

                if (this.AllowHostConnection)
                {
                    // When host connection is allowed but no internal interface is given, a new
                    // one named after the switch is created, flagged Added. An empty array is
                    // replaced by a new one-element array.
                    if (this.InternalInterfaces == null || this.InternalInterfaces.Length < 1)
                    {
                        this.InternalInterfaces = new SwitchEthernetPort[1];
                        this.InternalInterfaces[0] = new SwitchEthernetPort
                        {
                            Name = name,
                            Status = DeviceStatus.Added
                        };
                    }
                }
            }

            public VPortConnectionType ConnectionType { get; private set; }

            public bool AllowHostConnection { get; private set; }

            public UInt16 VlanId { get; private set; }

            public SwitchEthernetPort ExternalInterface { get; private set; }

            public SwitchEthernetPort[] InternalInterfaces { get; private set; }

            /// <summary>
            /// Compares field by field and stops at the first difference; ignoreVlanId skips only
            /// the VLAN check.
            /// </summary>
            public bool IsSameBinding(VirtualNetworkBindingInfo other, bool ignoreVlanId)
            {
                if (other == null)
                {
                    return (false);
                }

                if (this.ConnectionType != other.ConnectionType || this.AllowHostConnection != other.AllowHostConnection)
                {
                    return false;
                }
                if (!ignoreVlanId && this.VlanId != other.VlanId)
                {
                    return false;
                }
                // External interfaces match when both are null, or when both are present and
                // IsSameInterface agrees.
                if ((this.ExternalInterface != null || other.ExternalInterface != null) &&
                    (this.ExternalInterface == null || other.ExternalInterface == null ||
                     !this.ExternalInterface.IsSameInterface(other.ExternalInterface)))
                {
                    return false;
                }
                // Internal arrays match when both are null, both are empty, or they have the same
                // length and every element here has some IsSameInterface match in the other. A
                // null array against an empty one counts as different. Elements are not paired one
                // to one, so one element of the other array may satisfy several here.
                if ((this.InternalInterfaces != null || other.InternalInterfaces != null) &&
                    (this.InternalInterfaces == null || other.InternalInterfaces == null ||
                     (this.InternalInterfaces.Length != 0 || other.InternalInterfaces.Length != 0) &&
                    (this.InternalInterfaces.Length != other.InternalInterfaces.Length ||
                     !Array.TrueForAll(this.InternalInterfaces, i => other.InternalInterfaces.FirstOrDefault(o => o.IsSameInterface(i)) != null))))
                {
                    return false;
                }

                return true;
            }
        }

        /// <summary>
        /// Rewrites a v1 WMI object path by swapping the namespace and the class name. For example,
        /// \\H\root\virtualization:Msvm_VirtualSwitch.Name="x" becomes
        /// \\H\root\virtualization\v2:Msvm_VirtualEthernetSwitch.Name="x".
        /// </summary>
        public static string GetVirtualSwitchPathInV2NameSpace(string path)
        {
            // Null or empty paths, already-v2 paths and paths without the virtualization namespace
            // come back unchanged. The search is case-sensitive.
            if (string.IsNullOrEmpty(path) || path.IndexOf(@"\root\virtualization\v2") >= 0 || path.IndexOf(@"\root\virtualization") < 0)
            {
                return path;
            }

            return path.Replace(@"\root\virtualization", @"\root\virtualization\v2").Replace(@"Msvm_VirtualSwitch", @"Msvm_VirtualEthernetSwitch");
        }

        public bool IsHyperV3
        {
            get
            {
                return this.isHyperV3;
            }
        }

        /// <summary>
        /// Builds an internal port flagged Added, with a fresh Id of 32 hex digits and no hyphens.
        /// It joins this network only once passed to AddPort.
        /// </summary>
        public VirtualSwitchPort CreateHostPort(string name)
        {
            return new VirtualSwitchPort
                       {
                           ConnectionType = VPortConnectionType.Internal,
                           Name = name,
                           ConnectionEndPoint = name,
                           Status = DeviceStatus.Added,
                           Id = Guid.NewGuid().ToString("N")
                       };
        }

        /// <summary>
        /// Gets the port collection from the virtual switch
        /// </summary>
        private void PopulatePorts()
        {
            // Only the first call queries the manager; after that the cached list, including
            // in-memory edits, is used.
            if (this.ports != null)
            {
                return;
            }

            // The manager receives this network and may fill the port list during the call. If the
            // list is still null afterwards, an empty one is stored so the manager is not asked
            // again.
            this.manager.GetVirtualNetworkPorts(this);

            if (this.ports == null)
            {
                this.ports = new List<VirtualSwitchPort>();
            }
        }

        /// <summary>
        /// Gets the extension collection from the virtual switch
        /// </summary>
        private void PopulateExtensions()
        {
            if (this.extensions != null)
            {
                return;
            }

            ReadOnlyCollection<VirtualSwitchExtension> hostExtensions = this.manager.GetVirtualNetworkExtensions(this);

            if (hostExtensions == null)
            {
                this.extensions = new List<VirtualSwitchExtension>();
            }
            else
            {
                // The host collection is copied into a new list, so AddExtension changes this
                // cache and not the collection the manager returned.
                this.extensions = new List<VirtualSwitchExtension>(hostExtensions);
            }
        }

        #endregion

        #region StatusChanged Event

        private EventHandler<StatusChangedEventArgs> statusChanged;

        /// <summary>
        /// Occurs when the status of the network is set.
        /// </summary>
        public event EventHandler<StatusChangedEventArgs> StatusChanged
        {
            // A lock-free subscribe: it combines with the delegate just read, then calls
            // CompareExchange. If another thread changed the field in the meantime, the exchange
            // returns that value and the loop retries with it.
            add
            {
                EventHandler<StatusChangedEventArgs> current;
                EventHandler<StatusChangedEventArgs> orig;

                orig = this.statusChanged;
                do
                {
                    current = orig;
                    if (current != null)
                    {
                        EventHandler<StatusChangedEventArgs> next = (EventHandler<StatusChangedEventArgs>)Delegate.Combine(current, value);
                        orig = Interlocked.CompareExchange(ref this.statusChanged, next, current);
                    }
                    else
                    {
                        orig = Interlocked.CompareExchange(ref this.statusChanged, value, current);
                    }
                } while (orig != current);
            }
            // Uses the same retry loop for removal. When no handler is stored, the exchange writes
            // null over null and the loop ends at once.
            remove
            {
                EventHandler<StatusChangedEventArgs> current;
                EventHandler<StatusChangedEventArgs> orig;

                orig = this.statusChanged;
                do
                {
                    current = orig;
                    if (current != null)
                    {
                        EventHandler<StatusChangedEventArgs> next = (EventHandler<StatusChangedEventArgs>)Delegate.Remove(current, value);
                        orig = Interlocked.CompareExchange(ref this.statusChanged, next, current);
                    }
                    else
                    {
                        orig = Interlocked.CompareExchange(ref this.statusChanged, null, current);
                    }
                } while (orig != current);
            }
        }

        private void OnStatusChanged(DeviceStatus oldStatus, DeviceStatus newStatus)
        {
            // Copied to a local so a concurrent unsubscribe cannot null the field between the
            // check and the call.
            EventHandler<StatusChangedEventArgs> handler = this.statusChanged;

            if (handler != null)
            {
                handler(this, new StatusChangedEventArgs(oldStatus, newStatus));
            }
        }

        #endregion
    }
}
