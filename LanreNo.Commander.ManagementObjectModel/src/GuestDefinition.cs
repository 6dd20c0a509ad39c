/*
 * Exposes one virtual machine's settings as typed properties kept in a
 * ManagementPropertyContainer, each tagged with an attribute that names the callback reading it
 * and, where there is one, the callback writing it. In every property, the accessor key, the
 * attribute's first argument and the property name are the same string. The callbacks and
 * invocable methods do no work themselves: each forwards to the object's Manager, passing along
 * the container, this object or an id, and returns the manager's result. Several properties share
 * one read callback, which forms the status, general, replication, profile and device groups seen
 * below.
 */
using System;
using System.Collections;
using LanreNo.Diagnostic.ExceptionHandling;

namespace LanreNo.Commander.ManagementObjectModel
{
    /// <summary>
    /// Guest properties class.
    /// </summary>
    public sealed class GuestDefinition : ManagementPropertyContainer
    {
        /// <summary>
        /// Each constant is the exact name of a callback method declared further down, and the
        /// attributes refer to the callbacks only through these strings, so a method and its
        /// constant must be renamed together.
        /// </summary>
        private const string getGeneralCallBack = "GetGeneral";
        /// <summary>
        /// UpdateGeneral is the write side for the general group and also for Name, even though
        /// Name is read through the status callback.
        /// </summary>
        private const string setGeneralCallBack = "UpdateGeneral";
        /// <summary>
        /// GetStatus is the read callback for the largest group, from Name and State down to
        /// HasAsyncTasks.
        /// </summary>
        private const string getStatusCallBack = "GetStatus";
        /// <summary>
        /// Plain and extended replication each get their own get/set pair, while both statistics
        /// sets have read callbacks only.
        /// </summary>
        private const string getReplicationSettingsCallBack = "GetReplicationData";
        private const string getExtendedReplicationSettingsCallBack = "GetExtendedReplicationData";
        private const string setReplicationSettingsCallBack = "SetReplicationData";
        private const string setExtendedReplicationSettingsCallBack = "SetExtendedReplicationData";
        private const string getReplicationStatisticsCallBack = "GetReplicationStatistics";
        private const string getExtendedReplicationStatisticsCallBack = "GetExtendedReplicationStatistics";
        /// <summary>
        /// SetState is the only write callback for the State property; EnabledState shares State's
        /// read callback but names no write callback.
        /// </summary>
        private const string setStateCallBack = "SetState";
        private const string getInstalledServicesCallBack = "GetInstalledServices";
        /// <summary>
        /// GetProfile and SetProfile cover Bios, Firmware, CPU, Memory, FloppyDisk and SerialPorts
        /// as one group.
        /// </summary>
        private const string getProfileCallBack = "GetProfile";
        private const string setProfileCallBack = "SetProfile";
        /// <summary>
        /// The IDE and SCSI callbacks are private wrappers that pass a controller resource subtype
        /// to the shared manager methods GetDevices and SetDevices.
        /// </summary>
        private const string getIDEDevicesCallBack = "GetIDEDevices";
        private const string setIDEDevicesCallBack = "SetIDEDevices";
        private const string getSCSIDevicesCallBack = "GetSCSIDevices";
        private const string setSCSIDevicesCallBack = "SetSCSIDevices";
        private const string getFcAdaptersCallBack = "GetFcAdapters";
        private const string setFcAdaptersCallBack = "SetFcAdapters";
        private const string getNetworkAdaptersCallBack = "GetNetworkAdapters";
        private const string setNetworkAdaptersCallBack = "SetNetworkAdapters";
        /// <summary>
        /// The snapshot tree has a read callback only; snapshots are changed through AddSnapshot,
        /// DeleteSnapshot, ApplySnapshot and RenameSnapshot.
        /// </summary>
        private const string getSnapshotTreeCallBack = "GetSnapshotTree";
        /// <summary>
        /// Used by the RemoteFxAdapter property; both RemoteFx wrappers ignore their context
        /// argument.
        /// </summary>
        private const string getRemoteFxCallBack = "GetRemoteFxAdapter";
        private const string setRemoteFxCallBack = "SetRemoteFxAdapter";

        #region Constructor

        /// <summary>
        /// Guest properties class ctor
        /// </summary>
        /// <param name="manager"></param>
        /// <param name="objectId"></param>
        /// <param name="name"></param>
        public GuestDefinition(HyperVManager manager, string objectId, string name)
            : base(manager, objectId)
        {
            // Only Name is given a starting value here; the other properties get none from this
            // constructor.
            this.InitializeProperty("Name", name);
        }

        /// <summary>
        /// Reuses the GuestInfo's manager and id. guestInfo must not be null, because it is
        /// dereferenced in the base call before the body runs.
        /// </summary>
        public GuestDefinition(GuestInfo guestInfo) : base(guestInfo.Manager, guestInfo.Id)
        {
            // Copies the three values that GuestInfo already holds, which are the same three its
            // GuestDefinition constructor reads back when HasPropertyValue reports them.
            this.InitializeProperty("Name", guestInfo.Name);
            this.InitializeProperty("State", guestInfo.State);
            this.InitializeProperty("EnabledState", guestInfo.EnabledState);
        }

        #endregion

        #region Guest Properties

        /// <summary>
        /// Name's read and write go to different manager calls, GetGuestStatus and SetGuestGeneral.
        /// </summary>
        [ManagementPropertyAttribute("Name", getStatusCallBack, setGeneralCallBack)]
        public string Name
        {
            get
            {
                // The key is a plain string checked only at run time; it has to match the
                // attribute's first argument and the setter's key.
                return this.GetProperty<string>("Name");
            }
            set
            {
                // SetProperty stores the value under the same key. Any change on the guest itself
                // is left to the write callback named in the attribute.
                this.SetProperty<string>("Name", value);
            }
        }

        /// <summary>
        /// State is the only status-group property with a write callback. Among the properties
        /// here, only State and EnabledState pass the extra false argument.
        /// </summary>
        [ManagementPropertyAttribute("State", getStatusCallBack, setStateCallBack, false)]
        public GuestState State
        {
            get
            {
                return this.GetProperty<GuestState>("State");
            }
            set
            {
                this.SetProperty<GuestState>("State", value);
            }
        }

        /// <summary>
        /// EnabledState carries a GuestStateV3 value next to State's GuestState. Unlike State, it
        /// names null as its write callback.
        /// </summary>
        [ManagementPropertyAttribute("EnabledState", getStatusCallBack, null, false)]
        public GuestStateV3 EnabledState
        {
            get
            {
                return this.GetProperty<GuestStateV3>("EnabledState");
            }
            set
            {
                this.SetProperty<GuestStateV3>("EnabledState", value);
            }
        }

        /// <summary>
        /// HealthState and the status properties after it share GetStatus for reads and name null
        /// as the write callback.
        /// </summary>
        [ManagementPropertyAttribute("HealthState", getStatusCallBack, null)]
        public GuestHealthState HealthState
        {
            get
            {
                return this.GetProperty<GuestHealthState>("HealthState");
            }
            set
            {
                this.SetProperty<GuestHealthState>("HealthState", value);
            }
        }

        [ManagementPropertyAttribute("Status", getStatusCallBack, null)]
        public GuestStatus Status
        {
            get
            {
                return this.GetProperty<GuestStatus>("Status");
            }
            set
            {
                this.SetProperty<GuestStatus>("Status", value);
            }
        }

        [ManagementPropertyAttribute("StatusDescription", getStatusCallBack, null)]
        public string StatusDescription
        {
            get
            {
                return this.GetProperty<string>("StatusDescription");
            }
            set
            {
                this.SetProperty<string>("StatusDescription", value);
            }
        }

        /// <summary>
        /// CreationTime, like the thumbnail and load history below, is read through the same
        /// GetStatus call as the state values.
        /// </summary>
        [ManagementPropertyAttribute("CreationTime", getStatusCallBack, null)]
        public DateTime CreationTime
        {
            get
            {
                return this.GetProperty<DateTime>("CreationTime");
            }
            set
            {
                this.SetProperty<DateTime>("CreationTime", value);
            }
        }

        /// <summary>
        /// The thumbnail bytes are handed out as the array the container returns.
        /// </summary>
        [ManagementPropertyAttribute("MediumThumbnailImage", getStatusCallBack, null)]
        public byte[] MediumThumbnailImage
        {
            get
            {
                return this.GetProperty<byte[]>("MediumThumbnailImage");
            }
            set
            {
                this.SetProperty<byte[]>("MediumThumbnailImage", value);
            }
        }

        /// <summary>
        /// Load history is a ushort array from the same status read.
        /// </summary>
        [ManagementPropertyAttribute("ProcessorLoadHistory", getStatusCallBack, null)]
        public ushort[] ProcessorLoadHistory
        {
            get
            {
                return this.GetProperty<ushort[]>("ProcessorLoadHistory");
            }
            set
            {
                this.SetProperty<ushort[]>("ProcessorLoadHistory", value);
            }
        }

        [ManagementPropertyAttribute("Heartbeat", getStatusCallBack, null)]
        public HeartbeatStatus Heartbeat
        {
            get
            {
                return this.GetProperty<HeartbeatStatus>("Heartbeat");
            }
            set
            {
                this.SetProperty<HeartbeatStatus>("Heartbeat", value);
            }
        }

        /// <summary>
        /// UpTime is a ulong filled by the status read; its unit is not set here.
        /// </summary>
        [ManagementPropertyAttribute("UpTime", getStatusCallBack, null)]
        public ulong UpTime
        {
            get
            {
                return this.GetProperty<ulong>("UpTime");
            }
            set
            {
                this.SetProperty<ulong>("UpTime", value);
            }
        }

        [ManagementPropertyAttribute("GuestOperatingSystem", getStatusCallBack, null)]
        public string GuestOperatingSystem
        {
            get
            {
                return this.GetProperty<string>("GuestOperatingSystem");
            }
            set
            {
                this.SetProperty<string>("GuestOperatingSystem", value);
            }
        }

        [ManagementPropertyAttribute("HasAsyncTasks", getStatusCallBack, null)]
        public bool HasAsyncTasks
        {
            get
            {
                return this.GetProperty<bool>("HasAsyncTasks");
            }
            set
            {
                this.SetProperty<bool>("HasAsyncTasks", value);
            }
        }

        /// <summary>
        /// Plain and extended settings share the ReplicationSettings type but use separate callback
        /// pairs. GuestInfo copies state, mode and the test-replica flag from this one, and only
        /// the state from the extended one.
        /// </summary>
        [ManagementPropertyAttribute("ReplicationSettings", getReplicationSettingsCallBack, setReplicationSettingsCallBack)]
        public ReplicationSettings ReplicationSettings
        {
            get
            {
                return this.GetProperty<ReplicationSettings>("ReplicationSettings");
            }
            set
            {
                this.SetProperty<ReplicationSettings>("ReplicationSettings", value);
            }
        }

        [ManagementPropertyAttribute("ExtendedReplicationSettings", getExtendedReplicationSettingsCallBack, setExtendedReplicationSettingsCallBack)]
        public ReplicationSettings ExtendedReplicationSettings
        {
            get
            {
                return this.GetProperty<ReplicationSettings>("ExtendedReplicationSettings");
            }
            set
            {
                this.SetProperty<ReplicationSettings>("ExtendedReplicationSettings", value);
            }
        }

        /// <summary>
        /// Statistics have no write callback; ResetReplicationStatistics below clears them, with a
        /// flag passed to the manager.
        /// </summary>
        [ManagementPropertyAttribute("ReplicationStatistics", getReplicationStatisticsCallBack, null)]
        public ReplicationStatistics ReplicationStatistics
        {
            get
            {
                return this.GetProperty<ReplicationStatistics>("ReplicationStatistics");
            }
            set
            {
                this.SetProperty<ReplicationStatistics>("ReplicationStatistics", value);
            }
        }

        [ManagementPropertyAttribute("ExtendedReplicationStatistics", getExtendedReplicationStatisticsCallBack, null)]
        public ReplicationStatistics ExtendedReplicationStatistics
        {
            get
            {
                return this.GetProperty<ReplicationStatistics>("ExtendedReplicationStatistics");
            }
            set
            {
                this.SetProperty<ReplicationStatistics>("ExtendedReplicationStatistics", value);
            }
        }

        /// <summary>
        /// Generation is read-only through its attribute, which has just the two arguments, unlike
        /// the explicit null setter used on other read-only properties.
        /// </summary>
        [ManagementPropertyAttribute("Generation", getGeneralCallBack)]
        public uint Generation
        {
            get
            {
                return this.GetProperty<uint>("Generation");
            }
            set
            {
                this.SetProperty<uint>("Generation", value);
            }
        }

        /// <summary>
        /// Notes, the startup and shutdown actions, StartupDelay, OfferedServices and the snapshot
        /// and swap-file roots are read by GetGeneral and written by UpdateGeneral as one group.
        /// </summary>
        [ManagementPropertyAttribute("Notes", getGeneralCallBack, setGeneralCallBack)]
        public string Notes
        {
            get
            {
                return this.GetProperty<string>("Notes");
            }
            set
            {
                this.SetProperty<string>("Notes", value);
            }
        }

        [ManagementPropertyAttribute("AutomaticShutdownAction", getGeneralCallBack, setGeneralCallBack)]
        public ShutdownAction AutomaticShutdownAction
        {
            get
            {
                return this.GetProperty<ShutdownAction>("AutomaticShutdownAction");
            }
            set
            {
                this.SetProperty<ShutdownAction>("AutomaticShutdownAction", value);
            }
        }

        [ManagementPropertyAttribute("AutomaticStartupAction", getGeneralCallBack, setGeneralCallBack)]
        public StartupAction AutomaticStartupAction
        {
            get
            {
                return this.GetProperty<StartupAction>("AutomaticStartupAction");
            }
            set
            {
                this.SetProperty<StartupAction>("AutomaticStartupAction", value);
            }
        }

        [ManagementPropertyAttribute("StartupDelay", getGeneralCallBack, setGeneralCallBack)]
        public long StartupDelay
        {
            get
            {
                return this.GetProperty<long>("StartupDelay");
            }
            set
            {
                this.SetProperty<long>("StartupDelay", value);
            }
        }

        /// <summary>
        /// OfferedServices and InstalledServices are both BitArrays, but only OfferedServices names
        /// a write callback.
        /// </summary>
        [ManagementPropertyAttribute("OfferedServices", getGeneralCallBack, setGeneralCallBack)]
        public BitArray OfferedServices
        {
            get
            {
                return this.GetProperty<BitArray>("OfferedServices");
            }
            set
            {
                this.SetProperty<BitArray>("OfferedServices", value);
            }
        }

        [ManagementPropertyAttribute("SnapshotDataRoot", getGeneralCallBack, setGeneralCallBack)]
        public string SnapshotDataRoot
        {
            get
            {
                return this.GetProperty<string>("SnapshotDataRoot");
            }
            set
            {
                this.SetProperty<string>("SnapshotDataRoot", value);
            }
        }

        [ManagementPropertyAttribute("SwapFileDataRoot", getGeneralCallBack, setGeneralCallBack)]
        public string SwapFileDataRoot
        {
            get
            {
                return this.GetProperty<string>("SwapFileDataRoot");
            }
            set
            {
                this.SetProperty<string>("SwapFileDataRoot", value);
            }
        }

        /// <summary>
        /// ConfigurationDataRoot is read through GetGeneral but, unlike the two roots above it,
        /// names no write callback.
        /// </summary>
        [ManagementPropertyAttribute("ConfigurationDataRoot", getGeneralCallBack, null)]
        public string ConfigurationDataRoot
        {
            get
            {
                return this.GetProperty<string>("ConfigurationDataRoot");
            }
            set
            {
                this.SetProperty<string>("ConfigurationDataRoot", value);
            }
        }

        [ManagementPropertyAttribute("Bios", getProfileCallBack, setProfileCallBack)]
        public BIOS Bios
        {
            get
            {
                return this.GetProperty<BIOS>("Bios");
            }
            set
            {
                this.SetProperty<BIOS>("Bios", value);
            }
        }

        [ManagementPropertyAttribute("Firmware", getProfileCallBack, setProfileCallBack)]
        public Firmware Firmware
        {
            get
            {
                return this.GetProperty<Firmware>("Firmware");
            }
            set
            {
                this.SetProperty<Firmware>("Firmware", value);
            }
        }

        [ManagementPropertyAttribute("CPU", getProfileCallBack, setProfileCallBack)]
        public CPU CPU
        {
            get
            {
                return this.GetProperty<CPU>("CPU");
            }
            set
            {
                this.SetProperty<CPU>("CPU", value);
            }
        }

        [ManagementPropertyAttribute("Memory", getProfileCallBack, setProfileCallBack)]
        public Memory Memory
        {
            get
            {
                return this.GetProperty<Memory>("Memory");
            }
            set
            {
                this.SetProperty<Memory>("Memory", value);
            }
        }

        /// <summary>
        /// The floppy setting is held as a plain string inside the profile group.
        /// </summary>
        [ManagementPropertyAttribute("FloppyDisk", getProfileCallBack, setProfileCallBack)]
        public string FloppyDisk
        {
            get
            {
                return this.GetProperty<string>("FloppyDisk");
            }
            set
            {
                this.SetProperty<string>("FloppyDisk", value);
            }
        }

        /// <summary>
        /// Serial ports travel as an array within the same profile read and write.
        /// </summary>
        [ManagementPropertyAttribute("SerialPorts", getProfileCallBack, setProfileCallBack)]
        public SerialPort[] SerialPorts
        {
            get
            {
                return this.GetProperty<SerialPort[]>("SerialPorts");
            }
            set
            {
                this.SetProperty<SerialPort[]>("SerialPorts", value);
            }
        }

        /// <summary>
        /// IDEControllers and SCSIControllers share the Controller[] type. Only the subtype string
        /// passed by their private callbacks tells the manager which kind to read or write.
        /// </summary>
        [ManagementPropertyAttribute("IDEControllers", getIDEDevicesCallBack, setIDEDevicesCallBack)]
        public Controller[] IDEControllers
        {
            get
            {
                return this.GetProperty<Controller[]>("IDEControllers");
            }
            set
            {
                this.SetProperty<Controller[]>("IDEControllers", value);
            }
        }

        [ManagementPropertyAttribute("SCSIControllers", getSCSIDevicesCallBack, setSCSIDevicesCallBack)]
        public Controller[] SCSIControllers
        {
            get
            {
                return this.GetProperty<Controller[]>("SCSIControllers");
            }
            set
            {
                this.SetProperty<Controller[]>("SCSIControllers", value);
            }
        }

        /// <summary>
        /// Fibre channel and network adapters have public get callbacks and private set callbacks
        /// that pass the context on to the manager.
        /// </summary>
        [ManagementPropertyAttribute("FcAdapters", getFcAdaptersCallBack, setFcAdaptersCallBack)]
        public FcAdapter[] FcAdapters
        {
            get
            {
                return this.GetProperty<FcAdapter[]>("FcAdapters");
            }
            set
            {
                this.SetProperty<FcAdapter[]>("FcAdapters", value);
            }
        }

        [ManagementPropertyAttribute("NetworkAdapters", getNetworkAdaptersCallBack, setNetworkAdaptersCallBack)]
        public NetworkAdapter[] NetworkAdapters
        {
            get
            {
                return this.GetProperty<NetworkAdapter[]>("NetworkAdapters");
            }
            set
            {
                this.SetProperty<NetworkAdapter[]>("NetworkAdapters", value);
            }
        }

        /// <summary>
        /// GuestInfo wraps its read of this property in handlers for ManagementException and
        /// COMException.
        /// </summary>
        [ManagementPropertyAttribute("InstalledServices", getInstalledServicesCallBack, null)]
        public BitArray InstalledServices
        {
            get
            {
                return this.GetProperty<BitArray>("InstalledServices");
            }
            set
            {
                this.SetProperty<BitArray>("InstalledServices", value);
            }
        }

        /// <summary>
        /// The tree arrives as an array of Snapshot roots and is changed only through the snapshot
        /// methods.
        /// </summary>
        [ManagementPropertyAttribute("SnapshotTrees", getSnapshotTreeCallBack, null)]
        public Snapshot[] SnapshotTrees
        {
            get
            {
                return this.GetProperty<Snapshot[]>("SnapshotTrees");
            }
            set
            {
                this.SetProperty<Snapshot[]>("SnapshotTrees", value);
            }
        }

        /// <summary>
        /// The RemoteFx adapter is a single Synthetic3DDisplayController rather than an array.
        /// </summary>
        [ManagementPropertyAttribute("RemoteFxAdapter", getRemoteFxCallBack, setRemoteFxCallBack)]
        public Synthetic3DDisplayController RemoteFxAdapter
        {
            get
            {
                return this.GetProperty<Synthetic3DDisplayController>("RemoteFxAdapter");
            }
            set
            {
                this.SetProperty<Synthetic3DDisplayController>("RemoteFxAdapter", value);
            }
        }

        #endregion

        /// <summary>
        /// True when the manager's platform version is at least 6.2 under the usual CompareTo
        /// convention. For 6.3, (6,2).CompareTo gives a negative result, so the property is true;
        /// for 6.2 it gives 0, also true; for 6.1 it is positive, so the property is false. A new
        /// PlatformVersionInfo is built on each read.
        /// </summary>
        public bool SupportHyperV3
        {
            get
            {
                return new PlatformVersionInfo(6, 2).CompareTo(this.Manager.VersionInfo) <= 0;
            }
        }

        #region Callbacks

        /// <summary>
        /// The public get callbacks each forward the container and context unchanged to the manager
        /// method of matching purpose and return its bool.
        /// </summary>
        public bool GetGeneral(ManagementPropertyContainer container, object context)
        {
            return this.Manager.GetGuestGeneral(container, context);
        }

        public bool GetStatus(ManagementPropertyContainer container, object context)
        {
            return this.Manager.GetGuestStatus(container, context);
        }

        public bool GetInstalledServices(ManagementPropertyContainer container, object context)
        {
            return this.Manager.GetInstalledServices(container, context);
        }

        /// <summary>
        /// The profile read forwards to GetHardwareProfile, which fills the whole profile group at
        /// once.
        /// </summary>
        public bool GetProfile(ManagementPropertyContainer container, object context)
        {
            return this.Manager.GetHardwareProfile(container, context);
        }

        public bool GetFcAdapters(ManagementPropertyContainer container, object context)
        {
            return this.Manager.GetFcAdapters(container, context);
        }

        public bool GetNetworkAdapters(ManagementPropertyContainer container, object context)
        {
            return this.Manager.GetNetworkAdapters(container, context);
        }

        public bool GetSnapshotTree(ManagementPropertyContainer container, object context)
        {
            return this.Manager.GetSnapshotTree(container, context);
        }

        public bool GetReplicationData(ManagementPropertyContainer container, object context)
        {
            return this.Manager.GetReplicationData(container, context);
        }

        public bool GetExtendedReplicationData(ManagementPropertyContainer container, object context)
        {
            return this.Manager.GetExtendedReplicationData(container, context);
        }

        public bool GetReplicationStatistics(ManagementPropertyContainer container, object context)
        {
            return this.Manager.GetReplicationStatistics(container, context);
        }

        public bool GetExtendedReplicationStatistics(ManagementPropertyContainer container, object context)
        {
            return this.Manager.GetExtendedReplicationStatistics(container, context);
        }

        #endregion

        #region Invocable Methods

        /// <summary>
        /// Initiates an orderly shutdown of the guest. An alternative to "Save State" method.
        /// </summary>
        /// <returns>True on success.</returns>
        public bool InitiateShutdown()
        {
            // Unlike a change of State, which goes through the SetState callback, this calls the
            // manager directly with this object.
            return this.Manager.InitiateShutdown(this);
        }

        /// <summary>
        /// Get the thumb image for the desired snapshot
        /// </summary>
        /// <param name="instanceId">Desired snapshot instanceId which is InstanceID</param>
        /// <returns>Tumb image, null if snapshotId is not valid</returns>
        public byte[] GetThumbImage(string instanceId)
        {
            // Only instanceId is passed, so nothing here ties the snapshot id to this guest.
            return this.Manager.GetThumbImage(instanceId);
        }

        /// <summary>
        /// Removes the specified snapshot and its children from the hierarchy.
        /// </summary>
        /// <param name="instanceId"></param>
        /// <param name="errors"></param>
        public bool DeleteSnapshot(string instanceId, out string errors)
        {
            // The manager assigns errors. Check the bool result first; errors carries the
            // manager's message.
            return this.Manager.DeleteSnapshot(this, instanceId, out errors);
        }

        /// <summary>
        /// Initialize a new snapshot and insert it into the hierarchy. <b>AspectsFlags and Notes are ignored.</b>
        /// </summary>
        /// <param name="errors">An error message if the return value is false.</param>
        /// <returns>True on success</returns>
        public bool AddSnapshot(out string errors)
        {
            // Takes no snapshot description; the manager builds the new snapshot from this object
            // alone.
            return this.Manager.AddSnapshot(this, out errors);
        }

        /// <summary>
        /// Apply settings in a SnapshotGuest object to this guest.
        /// </summary>
        /// <param name="instanceId">Desired snapshot instanceId which is InstanceID.</param>
        /// <param name="errors">An error message if the return value is false.</param>
        /// <returns>True on success.</returns>
        public bool ApplySnapshot(string instanceId, out string errors)
        {
            // Applying is keyed by instanceId like DeleteSnapshot, while RenameSnapshot takes a
            // whole Snapshot object.
            return this.Manager.ApplySnapshot(this, instanceId, out errors);
        }

        /// <summary>
        /// Rename the specified snapshot. <b>AspectsFlags and Notes are ignored. Id is only one used query the matching snapshot.</b>
        /// </summary>
        /// <param name="snapshot">Describes the snapshot that will be renamed.</param>
        /// <param name="errors">An error message if the return value is false.</param>
        public bool RenameSnapshot(Snapshot snapshot, out string errors)
        {
            // The Snapshot argument carries both the id used to find the snapshot and the new
            // name.
            return this.Manager.RenameSnapshot(this, snapshot, out errors);
        }

        /// <summary>
        /// The flag is passed straight to the manager, which chooses between the plain and extended
        /// statistics.
        /// </summary>
        public bool ResetReplicationStatistics(bool forExtendedReplication)
        {
            return this.Manager.ResetReplicationStatistics(this, forExtendedReplication);
        }

        #endregion

        #region Callbacks

        /// <summary>
        /// Ignores context and asks the manager for devices of the IDE controller's subtype, using
        /// the GetResourceSubtype form rather than GetResourceSubtypeV2.
        /// </summary>
        private bool GetIDEDevices(ManagementPropertyContainer container, object context)
        {
            return this.Manager.GetDevices(container, GuestIDEController.GetResourceSubtype());
        }

        /// <summary>
        /// The write uses the same subtype string as GetIDEDevices, so reads and writes address the
        /// same kind of controller.
        /// </summary>
        private bool SetIDEDevices(ManagementPropertyContainer container, object context, out string errors)
        {
            errors = string.Empty;
            return this.Manager.SetDevices(container, GuestIDEController.GetResourceSubtype(), out errors);
        }

        /// <summary>
        /// Works like the IDE pair but with GuestSCSIController's subtype; context is again
        /// ignored.
        /// </summary>
        private bool GetSCSIDevices(ManagementPropertyContainer container, object context)
        {
            return this.Manager.GetDevices(container, GuestSCSIController.GetResourceSubtype());
        }

        private bool SetSCSIDevices(ManagementPropertyContainer container, object context, out string errors)
        {
            errors = string.Empty;
            return this.Manager.SetDevices(container, GuestSCSIController.GetResourceSubtype(), out errors);
        }

        /// <summary>
        /// Both RemoteFx wrappers drop context; the manager calls take only the container.
        /// </summary>
        private bool GetRemoteFxAdapter(ManagementPropertyContainer container, object context)
        {
            return this.Manager.GetRemoteFxAdapter(container);
        }

        private bool SetRemoteFxAdapter(ManagementPropertyContainer container, object context, out string errors)
        {
            errors = string.Empty;
            return this.Manager.SetRemoteFxAdapter(container, out errors);
        }

        /// <summary>
        /// Unlike the device and RemoteFx wrappers, the adapter, profile, replication, general and
        /// state writers pass context on to the manager.
        /// </summary>
        private bool SetFcAdapters(ManagementPropertyContainer container, object context, out string errors)
        {
            errors = string.Empty;

            return this.Manager.SetFcAdapters(container, context, out errors);
        }

        private bool SetNetworkAdapters(ManagementPropertyContainer container, object context, out string errors)
        {
            errors = string.Empty;

            return this.Manager.SetNetworkAdapters(container, context, out errors);
        }

        private bool SetProfile(ManagementPropertyContainer container, object context, out string errors)
        {
            errors = string.Empty;

            return this.Manager.SetHardwareProfile(container, context, out errors);
        }

        private bool SetReplicationData(ManagementPropertyContainer container, object context, out string errors)
        {
            errors = string.Empty;

            return this.Manager.SetReplicationData(container, context, out errors);
        } 

        /// <summary>
        /// This writer is public, while the other set callbacks in this region are private.
        /// </summary>
        public bool SetExtendedReplicationData(ManagementPropertyContainer container, object context, out string errors)
        {
            errors = string.Empty;

            return this.Manager.SetExtendedReplicationData(container, context, out errors);
        }

        /// <summary>
        /// Forwards to SetGuestGeneral. It is the write callback for Name as well as for the
        /// general group.
        /// </summary>
        private bool UpdateGeneral(ManagementPropertyContainer container, object context, out string errors)
        {
            errors = string.Empty;

            return this.Manager.SetGuestGeneral(container, context, out errors);
        }

        /// <summary>
        /// Forwards to ChangeGuestState. It is the only write callback for State; EnabledState has
        /// none.
        /// </summary>
        private bool SetState(ManagementPropertyContainer container, object context, out string errors)
        {
            errors = string.Empty;

            return this.Manager.ChangeGuestState(container, context, out errors);
        }

        #endregion
    }
}
