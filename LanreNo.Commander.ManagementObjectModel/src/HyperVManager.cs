/*
 * Wraps a WMI connection to one Hyper-V host and exposes its capabilities and service settings.
 * The constructor checks the host string and, for remote hosts, builds encrypted, impersonating
 * connection options. It then registers or refreshes a shared entry in the static knownHosts cache
 * through InitializeScope, and creates the TaskTracker last. Version, server and host id queries
 * look up that cache by the host string. CPU, memory, RemoteFX and functionality-level values are
 * fetched on first read and cached per instance. Settings are read and written as hashtables keyed
 * by WMI property names, and calls that start a job are finished through JobCompleted.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.ServiceProcess;
using LanreNo.Diagnostic;
using LanreNo.Diagnostic.ExceptionHandling;

namespace LanreNo.Commander.ManagementObjectModel
{
    public sealed partial class HyperVManager : IDisposable
    {
        /// <summary>
        /// WMI property names read and written on Hyper-V setting data and service objects. WMI
        /// matches the string value, not the constant name; for example recoveryTagProperty reads
        /// TrustGroup.
        /// </summary>
        private const string subnetNumberProperty = "SubnetNumber";
        private const string prefixLengthProperty = "PrefixLength";
        private const string metricProperty = "Metric";
        private const string tagsProperty = "Tags";
        private const string allowedPrimaryServerProperty = "AllowedPrimaryHostSystem";
        private const string recoveryTagProperty = "TrustGroup";
        private const string replicaStorageLocationProperty = "ReplicaStorageLocation";
        private const string thumbnailImageProperty = "ThumbnailImage";
        private const string IOVPreferredProperty = "IOVPreferred";
        private const string virtualPortWWNNProperty = "VirtualPortWWNN";
        private const string virtualPortWWPNProperty = "VirtualPortWWPN";
        private const string secondaryWWNNProperty = "SecondaryWWNN";
        private const string secondaryWWPNProperty = "SecondaryWWPN";
        private const string replicationStateProperty = "ReplicationState";
        private const string virtualSystemSubTypeProperty = "VirtualSystemSubType";
        private const string snapshotSettingDataProperty = "SnapshotSettingData";
        private const string bootSourceOrderProperty = "BootSourceOrder";
        private const string bootSourceTypeProperty = "BootSourceType";
        private const string bootSourceDescriptionProperty = "BootSourceDescription";
        private const string firmwareDevicePathProperty = "FirmwareDevicePath";
        private const string secureBootEnabledProperty = "SecureBootEnabled";
        private const string persistentReservationsSupportedProperty = "PersistentReservationsSupported";
        private const string IOPSLimitProperty = "IOPSLimit";
        private const string IOPSReservationProperty = "IOPSReservation";
        /// <summary>
        /// WMI method names passed to GetMethodParameters and InvokeMethod on the service objects.
        /// Pairs such as DefineVirtualSystem and DefineSystem are distinct method names, and only
        /// the one that the called WMI class defines can be invoked.
        /// </summary>
        private const string requestStateChangeMethod = "RequestStateChange";
        private const string initiateShutdownMethod = "InitiateShutdown";
        private const string getSummaryInformationMethod = "GetSummaryInformation";
        private const string removeVirtualSystemSnapshotMethod = "RemoveVirtualSystemSnapshot";
        private const string createVirtualSystemSnapshotMethod = "CreateVirtualSystemSnapshot";
        private const string applyVirtualSystemSnapshotExMethod = "ApplyVirtualSystemSnapshotEx";
        private const string createDynamicVirtualHardDiskMethod = "CreateDynamicVirtualHardDisk";
        private const string createFixedVirtualHardDiskMethod = "CreateFixedVirtualHardDisk";
        private const string createDifferencingVirtualHardDiskMethod = "CreateDifferencingVirtualHardDisk";
        private const string createVirtualFloppyDiskMethod = "CreateVirtualFloppyDisk";
        private const string createVirtualHardDiskMethod = "CreateVirtualHardDisk";
        private const string convertVirtualHardDiskMethod = "ConvertVirtualHardDisk";
        private const string compactVirtualHardDiskMethod = "CompactVirtualHardDisk";
        private const string expandVirtualHardDiskMethod = "ExpandVirtualHardDisk";
        private const string resizeVirtualHardDiskMethod = "ResizeVirtualHardDisk";
        private const string mergeVirtualHardDiskMethod = "MergeVirtualHardDisk";
        private const string reconnectParentVirtualHardDiskMethod = "ReconnectParentVirtualHardDisk";
        private const string setParentVirtualHardDiskMethod = "SetParentVirtualHardDisk";
        private const string validateVirtualHardDiskMethod = "ValidateVirtualHardDisk";
        private const string defineVirtualSystemMethod = "DefineVirtualSystem";
        private const string destroyVirtualSystemMethod = "DestroyVirtualSystem";
        private const string modifyVirtualSystemResourcesMethod = "ModifyVirtualSystemResources";
        private const string modifySystemSettingsMethod = "ModifySystemSettings";
        private const string modifyVirtualSystemMethod = "ModifyVirtualSystem";
        private const string addVirtualSystemResourcesMethod = "AddVirtualSystemResources";
        private const string addResourceSettingsMethod = "AddResourceSettings";
        private const string modifyResourceSettingsMethod = "ModifyResourceSettings";
        private const string addFeatureSettingsMethod = "AddFeatureSettings";
        private const string modifyFeatureSettingsMethod = "ModifyFeatureSettings";
        private const string removeFeatureSettingsMethod = "RemoveFeatureSettings";
        private const string deleteSwitchPortMethod = "DeleteSwitchPort";
        private const string deleteInternalEthernetPortMethod = "DeleteInternalEthernetPort";
        private const string createSwitchPortMethod = "CreateSwitchPort";
        private const string createSwitchMethod = "CreateSwitch";
        private const string setupSwitchMethod = "SetupSwitch";
        private const string deleteSwitchMethod = "DeleteSwitch";
        private const string teardownSwitchMethod = "TeardownSwitch";
        private const string createInternalEthernetPortDynamicMacMethod = "CreateInternalEthernetPortDynamicMac";
        private const string bindExternalEthernetPortMethod = "BindExternalEthernetPort";
        private const string connectSwitchPortMethod = "ConnectSwitchPort";
        private const string removeVirtualSystemResourcesMethod = "RemoveVirtualSystemResources";
        private const string exportVirtualSystemExMethod = "ExportVirtualSystemEx";
        private const string importVirtualSystemExMethod = "ImportVirtualSystemEx";
        private const string getVirtualSystemImportSettingDataMethod = "GetVirtualSystemImportSettingData";
        private const string modifyServiceSettingsMethod = "ModifyServiceSettings";
        private const string formatErrorMethod = "FormatError";
        private const string removeNetworkSettingsMethod = "RemoveNetworkSettings";
        private const string addAuthorizationEntryMethod = "AddAuthorizationEntry";
        private const string modifyAuthorizationEntryMethod = "ModifyAuthorizationEntry";
        private const string removeAuthorizationEntryMethod = "RemoveAuthorizationEntry";
        private const string addNetworkSettingsMethod = "AddNetworkSettings";
        /// <summary>
        /// updateNetworkSettingsMethod carries the WMI name ModifyNetworkSettings, so a search for
        /// the WMI name will not find the constant name.
        /// </summary>
        private const string updateNetworkSettingsMethod = "ModifyNetworkSettings";
        private const string getVirtualHardDiskInfoMethod = "GetVirtualHardDiskInfo";
        private const string getVirtualHardDiskSettingDataMethod = "GetVirtualHardDiskSettingData";
        private const string getVirtualHardDiskStateMethod = "GetVirtualHardDiskState";
        private const string defineSystemMethod = "DefineSystem";
        private const string destroySystemMethod = "DestroySystem";
        private const string createPoolMethod = "CreatePool";
        private const string deletePoolMethod = "DeletePool";
        private const string modifyPoolSettingsMethod = "ModifyPoolSettings";
        private const string modifyPoolResourcesMethod = "ModifyPoolResources";
        private const string generateWwpnMethod = "GenerateWwpn";
        private const string removeResourceSettingsMethod = "RemoveResourceSettings";
        private const string createReplicationRelationshipMethod = "CreateReplicationRelationship";
        private const string removeReplicationRelationshipMethod = "RemoveReplicationRelationship";
        private const string removeReplicationRelationshipExMethod = "RemoveReplicationRelationshipEx";
        private const string modifyReplicationSettingsMethod = "ModifyReplicationSettings";
        private const string startReplicationMethod = "StartReplication";
        private const string requestReplicationStateChangeMethod = "RequestReplicationStateChange";
        private const string requestReplicationStateChangeExMethod = "RequestReplicationStateChangeEx";
        private const string resynchronizeMethod = "Resynchronize";
        /// <summary>
        /// These three replica constants map to differently named WMI methods: InitiateFailover,
        /// RevertFailover and TestReplicaSystem.
        /// </summary>
        private const string applyReplicaSnapshotMethod = "InitiateFailover";
        private const string revertReplicaSnapshotMethod = "RevertFailover";
        private const string preflightReplicaSystemMethod = "TestReplicaSystem";
        private const string importInitialReplicaMethod = "ImportInitialReplica";
        private const string reverseReplicationRelationshipMethod = "ReverseReplicationRelationship";
        private const string getReplicationStatisticsMethod = "GetReplicationStatistics";
        private const string getReplicationStatisticsExMethod = "GetReplicationStatisticsEx";
        private const string resetReplicationStatisticsMethod = "ResetReplicationStatistics";
        private const string resetReplicationStatisticsExMethod = "ResetReplicationStatisticsEx";
        private const string commitFailoverMethod = "CommitFailover";
        private const string changeReplicationToPrimaryMethod = "ChangeReplicationModeToPrimary";
        private const string migrateVirtualSystemToHostMethod = "MigrateVirtualSystemToHost";
        private const string checkVirtualSystemIsMigratableMethod = "CheckVirtualSystemIsMigratable";
        private const string clearSnapshotStateMethod = "ClearSnapshotState";
        private const string applySnapshotMethod = "ApplySnapshot";
        private const string createSnapshotMethod = "CreateSnapshot";
        private const string importSnapshotDefinitionsMethod = "ImportSnapshotDefinitions";
        private const string enableGPUForVirtualizationMethod = "EnableGPUForVirtualization";
        private const string disableGPUForVirtualizationMethod = "DisableGPUForVirtualization";
        private const string getDefinitionFileSummaryInformationMethod = "GetDefinitionFileSummaryInformation";
        private const string importSystemDefinitionMethod = "ImportSystemDefinition";
        private const string exportSystemDefinitionMethod = "ExportSystemDefinition";
        private const string validatePlannedSystemMethod = "ValidatePlannedSystem";
        private const string destroySnapshotMethod = "DestroySnapshot";
        private const string realizePlannedSystemMethod = "RealizePlannedSystem";
        /// <summary>
        /// Names of in and out parameters on WMI method calls. SettingData receives the embedded
        /// instance text, and ReturnValue holds the code that the setting methods compare against
        /// ReturnCode.
        /// </summary>
        private const string settingDataParam = "SettingData";
        private const string returnValueParam = "ReturnValue";
        private const string networkSettingsParam = "NetworkSettings";
        private const string authorizationEntryParam = "AuthorizationEntry";
        private const string allowedPrimaryServerParam = "AllowedPrimaryHostSystem";
        private const string resourceSettingsParam = "ResourceSettings";
        private const string affectedConfigurationParam = "AffectedConfiguration";
        private const string featureSettingsParam = "FeatureSettings";
        private const string poolSettingsParam = "PoolSettings";
        private const string replicationRelationshipParam = "ReplicationRelationship";
        /// <summary>
        /// Out parameter that the setting methods read only when the return code is neither Started
        /// nor Completed.
        /// </summary>
        private const string errorDescription = "ErrorDescription";
        private const string requestedInformationParam = "RequestedInformation";
        private const string summaryInformationParam = "SummaryInformation";
        private const string replicationSettingDataParam = "ReplicationSettingData";
        private const string initialReplicationTypeParam = "InitialReplicationType";
        /// <summary>
        /// WMI class names used in queries and path lookups against the connected scope.
        /// </summary>
        private const string vmImageManagementServiceName = "MsVM_ImageManagementService";
        private const string externalEthernetPortName = "Msvm_ExternalEthernetPort";
        private const string internalEthernetPortName = "Msvm_InternalEthernetPort";
        private const string syntheticEthernetPortName = "Msvm_SyntheticEthernetPort";
        private const string syntheticEthernetPortSettingDataName = "Msvm_SyntheticEthernetPortSettingData";
        private const string emulatedEthernetPortName = "Msvm_EmulatedEthernetPort";
        private const string emulatedEthernetPortSettingDataName = "Msvm_EmulatedEthernetPortSettingData";
        private const string syntheticFcPortSettingDataName = "Msvm_SyntheticFcPortSettingData";
        private const string fcPortAllocationSettingsDataName = "Msvm_FcPortAllocationSettingData";
        /// <summary>
        /// Properties read from job instances such as those of concreteJobsClass and
        /// migrationJobClass.
        /// </summary>
        private const string jobStateProperty = "JobState";
        private const string jobTypeProperty = "JobType";
        /// <summary>
        /// More WMI property names for port, bandwidth, replication and ACL settings. The string
        /// value is what gets sent, as with recoveryWindowProperty, whose value is RecoveryHistory.
        /// </summary>
        private const string enableDhcpGuardProperty = "EnableDhcpGuard";
        private const string allowTeamingProperty = "AllowTeaming";
        private const string ipSecOffloadLimitProperty = "IPSecOffloadLimit";
        private const string ioVOffloadWeightProperty = "IOVOffloadWeight";
        private const string vmQOffloadWeightProperty = "VMQOffloadWeight";
        private const string enableRouterGuardProperty = "EnableRouterGuard";
        private const string monitorModeProperty = "MonitorMode";
        private const string limitProperty = "Limit";
        private const string reservationProperty = "Reservation";
        private const string applicationConsistentSnapshotIntervalProperty = "ApplicationConsistentSnapshotInterval";
        private const string compressionEnabledProperty = "CompressionEnabled";
        private const string includedDisksProperty = "IncludedDisks";
        private const string recoveryHostSystemProperty = "RecoveryHostSystem";
        private const string recoveryConnectionPointProperty = "RecoveryConnectionPoint";
        private const string primaryConnectionPointProperty = "PrimaryConnectionPoint";
        private const string recoveryServerPortNumberProperty = "RecoveryServerPortNumber";
        private const string recoveryWindowProperty = "RecoveryHistory";
        private const string replicationIntervalProperty = "ReplicationInterval";
        private const string autoResynchronizeEnabledProperty = "AutoResynchronizeEnabled";
        private const string autoResynchronizeIntervalStartProperty = "AutoResynchronizeIntervalStart";
        private const string autoResynchronizeIntervalEndProperty = "AutoResynchronizeIntervalEnd";
        private const string hostResourceProperty = "HostResource";
        private const string virtualSystemTypeProperty = "VirtualSystemType";
        private const string aclTypeProperty = "AclType";
        private const string aclActionProperty = "Action";
        private const string aclApplicabilityProperty = "Applicability";
        private const string aclDirectionProperty = "Direction";
        private const string aclLocalAddressProperty = "LocalAddress";
        private const string aclLocalAddressPrefixLengthProperty = "LocalAddressPrefixLength";
        private const string aclRemoteAddressProperty = "RemoteAddress";
        private const string aclRemoteAddressPrefixLengthProperty = "RemoteAddressPrefixLength";
        private const string clusterMonitoredProperty = "ClusterMonitored";
        private const string propertyNotes = "Notes";
        /// <summary>
        /// Public property names that callers use as hashtable keys for the management and
        /// migration setting methods below, as GetDefaultVMLocation does with
        /// DefaultExternalDataRootProperty. WMI matches the value, so
        /// AllowInboundVirtualSystemMigrationProperty reads EnableVirtualSystemMigration and
        /// EnableRecoveryServerProperty reads RecoveryServerEnabled.
        /// </summary>
        public const string DefaultExternalDataRootProperty = "DefaultExternalDataRoot";
        public const string DefaultVirtualHardDiskPathProperty = "DefaultVirtualHardDiskPath";
        public const string NumaSpanningEnabledProperty = "NumaSpanningEnabled";
        public const string MinimumMacAddressProperty = "MinimumMacAddress";
        public const string MaximumMacAddressProperty = "MaximumMacAddress";
        public const string CurrentWWNNAddressProperty = "CurrentWWNNAddress";
        public const string MinimumWWPNAddressProperty = "MinimumWWPNAddress";
        public const string MaximumWWPNAddressProperty = "MaximumWWPNAddress";
        public const string AllowInboundVirtualSystemMigrationProperty = "EnableVirtualSystemMigration";
        public const string MaximumActiveStorageMigrationProperty = "MaximumActiveStorageMigration";
        public const string MaximumActiveVirtualSystemMigrationProperty = "MaximumActiveVirtualSystemMigration";
        public const string TransportTypeProperty = "TransportType";
        public const string EnableCompressionProperty = "EnableCompression";
        public const string EnableSmbTransportProperty = "EnableSmbTransport";
        public const string AuthenticationTypeProperty = "AuthenticationType";
        public const string EnableRecoveryServerProperty = "RecoveryServerEnabled";
        public const string HttpPortProperty = "HttpPort";
        public const string HttpsPortProperty = "HttpsPort";
        public const string CertificateThumbPrintProperty = "CertificateThumbPrint";
        public const string AllowedAuthenticationTypePropety = "AllowedAuthenticationType";
        /// <summary>
        /// Public constants with lower-case names, holding the PoolID and StaticMacAddress property
        /// names.
        /// </summary>
        public const string poolIDProperty = "PoolID";
        public const string staticMacAddressProperty = "StaticMacAddress";
        // Use this value as the security tag in order to enter an explicit secret
        public const string DefaultReplicationSecurityTag = "DEFAULT";
        /// <summary>
        /// WMI class names for setting data, services, jobs and planned systems, used to build
        /// paths and queries against Scope.
        /// </summary>
        private const string resourceAllocationSettingData = "Msvm_ResourceAllocationSettingData";
        private const string storageAllocationSettingData = "Msvm_StorageAllocationSettingData";
        private const string replicationServiceSettingsData = "Msvm_ReplicationServiceSettingData";
        private const string replicationAuthorizationSettingsData = "Msvm_ReplicationAuthorizationSettingData";
        private const string virtualEthernetSwitchSettingData = "Msvm_VirtualEthernetSwitchSettingData";
        private const string failoverReplicationSettingDataClass = "Msvm_ReplicationSettingData";
        private const string concreteJobsClass = "Msvm_ConcreteJob";
        private const string migrationJobClass = "Msvm_MigrationJob";
        private const string plannedSystemClass = "Msvm_PlannedComputerSystem";
        private const string snapshotServiceClassName = "Msvm_VirtualSystemSnapshotService";
        private const string ethernetSwitchPortAclSettingDataClassName = "Msvm_EthernetSwitchPortAclSettingData";
        private const string ethernetPortAllocationSettingsDataClassName = "Msvm_EthernetPortAllocationSettingData";
        private const string ethernetPortSwitchPortVlanSettingDataClassName = "Msvm_EthernetSwitchPortVlanSettingData";
        
        // Sufix for internal/external switch ports
        private const string internalPortNameSuffix = "_InternalPort";
        /// <summary>
        /// Appended to a switch name to form its external port name, paired with
        /// internalPortNameSuffix for the internal port.
        /// </summary>
        private const string externalPortNameSuffix = "_ExternalPort";

        /// <summary>
        /// ResourceSubType strings that identify the virtual floppy disk and the synthetic diskette
        /// drive in Hyper-V resource settings.
        /// </summary>
        private const string virtualFloppySubTypeV2 = "Microsoft:Hyper-V:Virtual Floppy Disk";

        private const string syntheticFloppyDriveResourceSubType = "Microsoft:Hyper-V:Synthetic Diskette Drive";

        /// <summary>
        /// Host string exactly as passed in. It is also the key into knownHosts, so every cache
        /// lookup below depends on it staying unchanged, which readonly guarantees.
        /// </summary>
        private readonly string hostUrl;
        /// <summary>
        /// WMI service objects held for reuse. Dispose releases each one and sets it to null.
        /// </summary>
        private ManagementObject virtualSystemService;
        private ManagementObject migrationService;
        private ManagementObject replicationService;
        private ManagementObject switchManagementService;
        private ManagementObject resourcePoolConfigurationService;
        /// <summary>
        /// Created at the end of construction and released first in Dispose.
        /// </summary>
        private TaskTracker taskTracker;
        /// <summary>
        /// Nullable caches where null means the value has not been read from the host yet. The
        /// matching property fills the field on first access and keeps it for the life of the
        /// instance.
        /// </summary>
        private bool? isRemoteFxAvailable;
        private ulong? maxVirtualCPU;
        private ulong? maxCorePerNUMANode;
        private ulong? maxNodePerSocket;
        /// <summary>
        /// Shared by MaxVirtualMemory, MinVirtualMemory and MemoryDefaults, so one fetch serves all
        /// three.
        /// </summary>
        private MemoryLimits memoryLimits;
        private bool? supportsReplication;
        /// <summary>
        /// Set once by the FunctionalityLevel getter and never cleared.
        /// </summary>
        private HyperVFunctionalityLevel? functionalityLevel;

        /// <summary>
        /// Chained by the public constructor and does nothing itself.
        /// </summary>
        private HyperVManager()
        {

        }

        /// <summary>
        /// Connects to hostUrl, which may be "." or a machine name. The user and password apply
        /// only to remote hosts, and only when both are given. Failures go through ExceptionPolicy,
        /// so whether construction throws depends on that policy.
        /// </summary>
        public HyperVManager(string hostUrl, string user, SecureString password)
            : this()
        {
            // RaiseException hands the error to the exception policy; execution only continues
            // past here if the policy does not throw.
            if (string.IsNullOrEmpty(hostUrl))
            {
                ExceptionPolicy.RaiseException(new ArgumentException("Invalid host", "hostUrl"));
            }
            // Must be assigned before IsLocalHyperVServer is read in the next step, because that
            // property compares this field.
            this.hostUrl = hostUrl;

            ConnectionOptions options = null;
            // Local connections pass null options, because WMI does not accept explicit
            // credentials for a local connection; privacy and impersonation are only set up for
            // remote hosts.
            if (!this.IsLocalHyperVServer)
            {
                // Build Connection
                options = new ConnectionOptions();
                // PacketPrivacy signs and encrypts the WMI traffic, and Impersonate lets the
                // remote service act under the caller's identity.
                options.Authentication = AuthenticationLevel.PacketPrivacy;
                options.Impersonation = ImpersonationLevel.Impersonate;
                // Credentials are applied only when both a user and a password are given;
                // otherwise the remote connection runs as the current identity and UserName and
                // Password stay null.
                if (!string.IsNullOrEmpty(user) && password != null)
                {
                    // The SecureString is stored by reference in Password, so disposing it
                    // elsewhere also affects what this instance holds.
                    options.Username = user;
                    options.SecurePassword = password;
                    UserName = user;
                    Password = password;
                }
            }

            // Create/Update the scope object and get Service Objects
            HyperVHost hyperVHost = null;
            // The list is static and keyed by the host string as given, so "." and the machine
            // name are separate entries for one host; KnownHosts collapses such aliases by HostId.
            if (!knownHosts.ContainsKey(hostUrl))
            {
                // Create a new one 
                hyperVHost = new HyperVHost(this, InitializeScope, options);
                // A host whose NetBIOS name came back empty is treated as unreachable: it is not
                // cached, and the constructor then raises "Can't connect to host".
                if (!string.IsNullOrEmpty(hyperVHost.NetBiosName))
                {
                    // Really need to keep a ref for Migration & Replication events.
                    knownHosts[hostUrl] = hyperVHost;
                }
                else
                {
                    hyperVHost = null;
                }
            }
            else
            {
                // Refresh the existing one
                hyperVHost = knownHosts[hostUrl];
                // An already known host is reused but its scope is rebuilt with the new options,
                // so connecting again with other credentials replaces the connection held by the
                // shared entry.
                InitializeScope(hyperVHost, options);
            }

            // A null host here means a new host failed the NetBIOS check above; a refreshed known
            // host is never null at this point.
            if (hyperVHost == null)
            {
                ExceptionPolicy.RaiseException(new InvalidOperationException("Can't connect to host"));
            }

            // The task tracker is created last, only after the host connected, and Dispose
            // releases it first.
            this.taskTracker = new TaskTracker(this);
        }

        /// <summary>
        /// Releases the cached WMI service objects and the cached method parameters. Entries in the
        /// static known host list are left alone, because other instances may share them.
        /// </summary>
        public void Dispose()
        {
            // Each field is cleared after release, so a second Dispose call finds only nulls and
            // does nothing. Scope itself is not touched here.
            if (this.taskTracker != null)
            {
                this.taskTracker.Dispose();
                this.taskTracker = null;
            }

            // The service objects are released in the reverse of their declaration order, after
            // the task tracker.
            if (this.resourcePoolConfigurationService != null)
            {
                this.resourcePoolConfigurationService.Dispose();
                this.resourcePoolConfigurationService = null;
            }

            if (this.switchManagementService != null)
            {
                this.switchManagementService.Dispose();
                this.switchManagementService = null;
            }

            if (this.replicationService != null)
            {
                this.replicationService.Dispose();
                this.replicationService = null;
            }

            if (this.migrationService != null)
            {
                this.migrationService.Dispose();
                this.migrationService = null;
            }

            if (this.virtualSystemService != null)
            {
                this.virtualSystemService.Dispose();
                this.virtualSystemService = null;
            }
        }

        /// <summary>
        /// Returns one alias per distinct HostId, whichever is met first in the dictionary; for
        /// example "." and "HOST1" on one machine give a single entry.
        /// </summary>
        public static IEnumerable<string> KnownHosts
        {
            // A new dictionary is built on every read, so the result is a snapshot and later
            // additions to knownHosts do not appear in it.
            get 
            {
                //Filter aliases: Count(distint GUID) == Count(host alias)
                Dictionary<Guid, string> uniqueHosts = new Dictionary<Guid, string>();

                foreach (var host in knownHosts)
                {
                    if (!uniqueHosts.ContainsKey(host.Value.HostId))
                    {
                        // The first alias seen keeps the slot. Dictionary enumeration order is not
                        // defined, so which alias is returned for a host is not fixed.
                        uniqueHosts[host.Value.HostId] = host.Key;
                    }
                }

                return uniqueHosts.Values;
            }
        }

        /// <summary>
        /// Returns the host string as given, not a resolved name. The properties below use it as
        /// the knownHosts key.
        /// </summary>
        public string HyperVHost
        {
            get
            {
                return this.hostUrl;
            }
        }

        /// <summary>
        /// Null until a scope is assigned. GetMigrationServiceSetting refuses to run on a null
        /// scope, while the other setting methods pass Scope on as it is.
        /// </summary>
        public ManagementScope Scope { get; private set; }

        public bool IsLocalHyperVServer
        {
            get
            {
                // Only "." and an exact, case-insensitive match with the local machine name count
                // as local; "localhost" or a fully qualified name is treated as remote.
                return hostUrl == "." || String.Equals(Environment.MachineName, this.hostUrl, StringComparison.OrdinalIgnoreCase);
            }
        }

        public bool IsRemoteFxAvailable
        {
            get
            {
                if (!isRemoteFxAvailable.HasValue)
                {
                    CheckRemoteFx();
                }

                // CheckRemoteFx must set isRemoteFxAvailable, or reading Value throws
                // InvalidOperationException.
                return isRemoteFxAvailable.Value;
            }
        }

        public ulong MaxVirtualCPUs
        {
            get 
            {
                if (!maxVirtualCPU.HasValue)
                {
                    // Each property checks only its own field, so one GetCPUCapabilities call has
                    // to fill all three CPU limits. Example: a reported maxCorePerNUMANode of 0
                    // returns 1, while 64 virtual CPUs return 64.
                    GetCPUCapabilities();
                }
                // A reported limit of zero is raised to 1, so callers can divide by or loop up to
                // these values safely.
                return Math.Max(1UL, maxVirtualCPU.Value);
            }
        }

        public ulong MaxCorePerNUMANode
        {
            get
            {
                if (!maxCorePerNUMANode.HasValue)
                {
                    GetCPUCapabilities();
                }
                return Math.Max(1UL, maxCorePerNUMANode.Value);
            }
        }

        public ulong MaxNodePerSocket
        {
            get
            {
                if (!maxNodePerSocket.HasValue)
                {
                    GetCPUCapabilities();
                }
                return Math.Max(1UL, maxNodePerSocket.Value);
            }
        }

        public ulong MaxVirtualMemory
        {
            get
            {
                if (memoryLimits == null)
                {
                    // Whichever of the three memory properties is read first triggers the fetch,
                    // and the others then reuse memoryLimits.
                    GetMemoryCapabilities();
                }
                // GetMemoryCapabilities must fill memoryLimits; if it leaves it null, this line
                // throws NullReferenceException.
                return memoryLimits.VirtualQuantityMax;
            }
        }

        public ulong MinVirtualMemory
        {
            get
            {
                if (memoryLimits == null)
                {
                    GetMemoryCapabilities();
                }
                return memoryLimits.VirtualQuantityMin;
            }
        }

        public MemoryLimits MemoryDefaults
        {
            get
            {
                if (memoryLimits == null)
                {
                    GetMemoryCapabilities();
                }
                // The cached instance itself is returned rather than a copy, so it is shared with
                // MaxVirtualMemory and MinVirtualMemory.
                return memoryLimits;
            }
        }

        public PlatformVersionInfo VersionInfo
        {
            get
            {
                HyperVHost host = null;
                // Lookup uses the host string this instance was built with; a host dropped from
                // the list or never cached gives a default version here.
                if (!knownHosts.TryGetValue(HyperVHost, out host) || host == null)
                {
                    return new PlatformVersionInfo();
                }
                return host.VersionInfo;
            }
        }

        public bool IsSP1OrHigher
        {
            get
            {
                HyperVHost host = null;
                if (!knownHosts.TryGetValue(HyperVHost, out host) || host == null)
                {
                    // A host missing from the cache reads as not SP1, which makes
                    // FunctionalityLevel report HV2008R2.
                    return false;
                }
                return host.IsSP1OrHigher;
            }
        }

        public bool IsServer
        {
            get
            {
                HyperVHost host = null;
                if (!knownHosts.TryGetValue(HyperVHost, out host) || host == null)
                {
                    // A host missing from the cache reads as not a server, and FunctionalityLevel
                    // copies that false into its cached value.
                    return false;
                }
                return host.IsServer;
            }
        }

        public HyperVFunctionalityLevel FunctionalityLevel
        {
            get
            {
                // The level is worked out once and cached for the life of this instance; later
                // changes on the host are not seen.
                if (!this.functionalityLevel.HasValue)
                {

                    // The checks run from oldest to newest: IsSP1OrHigher first, then IsHyperV3,
                    // then the 6.3 version compare, so each later branch assumes the earlier ones
                    // passed.
                    HyperVFunctionalityLevel level = new HyperVFunctionalityLevel();
                    if (!IsSP1OrHigher)
                    {
                        level.Level = HyperVVersion.HV2008R2;
                    }
                    else if (!IsHyperV3())
                    {
                        level.Level = HyperVVersion.HV2008R2SP1;
                    }
                    else if (new PlatformVersionInfo(6, 3).CompareTo(this.VersionInfo) <= 0) 
                    {
                        level.Level = HyperVVersion.HV20012R2;
                    }
                    else
                    {
                        level.Level = HyperVVersion.HV20012;
                    }
                    // IsServer is captured together with the level, so both are frozen in the
                    // cache at the same moment.
                    level.IsServer = this.IsServer;
                    this.functionalityLevel = level;
                }
                return this.functionalityLevel.Value;
            }
        }

        public Guid HostId 
        {
            get
            {
                HyperVHost host = null;
                if (!knownHosts.TryGetValue(HyperVHost, out host) || host == null)
                {
                    // Guid.Empty stands for an unknown host, so callers comparing HostId must not
                    // treat two unknown hosts as the same.
                    return Guid.Empty;
                }
                return host.HostId;
            }
        }

        /// <summary>
        /// Null for local hosts and for remote connections made without both a user and a password.
        /// </summary>
        public string UserName { get; private set; }

        public SecureString Password { get; private set; }

        public string GetDefaultVMLocation()
        {
            Hashtable settings = new Hashtable();
            // The empty string is only a placeholder that names the key to read; if the read
            // fails, that placeholder may be what is returned.
            settings.Add(DefaultExternalDataRootProperty, "");
            GetManagementServiceSetting(settings);
            // The bool from GetManagementServiceSetting is ignored. The as cast gives null when
            // the stored value is not a string.
            return settings[DefaultExternalDataRootProperty] as String;
        }

        public string GetDefaultVHDLocation()
        {
            Hashtable settings = new Hashtable();
            settings.Add(DefaultVirtualHardDiskPathProperty, "");
            GetManagementServiceSetting(settings);
            // Same pattern as GetDefaultVMLocation, reading DefaultVirtualHardDiskPath instead.
            return settings[DefaultVirtualHardDiskPathProperty] as string;
        }

        /// <summary>
        /// Gets the current management service settings as a hashtable
        /// </summary>
        /// <param name="settings"></param>
        /// <returns></returns>
        public bool GetManagementServiceSetting(Hashtable settings)
        {
            // Passes this instance's Scope to the overload. GetDefaultVMLocation relies on that
            // overload to fill in the values for the keys already in the table.
            return GetManagementServiceSetting(settings, Scope);
        }

        /// <summary>
        /// Sets the current management service settings
        /// </summary>
        public bool SetManagementServiceSetting(Hashtable settings, out string error)
        {
            // error stays empty on success and on the early refusal below. Only the failure branch
            // or JobCompleted changes it.
            error = string.Empty;
            // An empty table is refused before any WMI call, so a no-op never reaches the service.
            if (settings == null || settings.Count == 0)
            {
                Tracer.TraceError("HyperVManager.SetManagementServiceSetting: invalid properties to set.");
                return false;
            }

            bool success = false;
            // Uses the cached VirtualSystemService, while the V3 variant below looks the service
            // up on each call. Example: a table holding only DefaultVirtualHardDiskPath sends an
            // instance with just that one property set.
            using (ManagementBaseObject methodParameters = VirtualSystemService.GetMethodParameters(modifyServiceSettingsMethod))
            {
                // The settings travel as a new, unsaved instance serialized to CIM DTD 2.0 text,
                // which is the embedded-instance format ModifyServiceSettings expects; only the
                // properties set below carry values.
                using (ManagementClass classDefinition = new ManagementClass(Scope, new ManagementPath("Msvm_VirtualSystemManagementServiceSettingData"), null))
                {
                    using (ManagementObject instance = classDefinition.CreateInstance())
                    {
                        foreach (var key in settings.Keys)
                        {
                            // Each key must be a property name on the setting data class, or the
                            // indexer throws ManagementException; values must already have the CIM
                            // type of that property.
                            instance[(string)key] = settings[key];
                        }

                        methodParameters[settingDataParam] = instance.GetText(TextFormat.CimDtd20);
                        using (ManagementBaseObject outParams = VirtualSystemService.InvokeMethod(modifyServiceSettingsMethod, methodParameters, null))
                        {
                            // Started means the change runs as an asynchronous job, and success
                            // depends on JobCompleted waiting for it and filling error.
                            if ((ReturnCode)outParams[returnValueParam] == ReturnCode.Started)
                            {
                                success = JobCompleted(outParams, ref error);
                            }
                            else if ((ReturnCode)outParams[returnValueParam] == ReturnCode.Completed)
                            {
                                success = true;
                            }
                            else
                            {
                                success = false;
                                // ErrorDescription may not be returned, in which case error
                                // becomes null rather than empty.
                                error = outParams[errorDescription] as string;
                                Tracer.TraceError("HyperVManager.SetManagementServiceSetting failed, error code {0}", outParams[returnValueParam]);
                            }
                        }
                    }
                }
            }
            return success;
        }

        /// <summary>
        /// Same as SetManagementServiceSetting, but it looks up a fresh management service in the
        /// current scope on each call instead of using the cached VirtualSystemService.
        /// </summary>
        public bool SetManagementServiceSettingV3(Hashtable settings, out string error)
        {
            error = string.Empty;
            if (settings == null || settings.Count == 0)
            {
                Tracer.TraceError("HyperVManager.SetManagementServiceSettingV3: invalid properties to set.");
                return false;
            }

            bool success = false;
            // The looked-up service is disposed at the end of each call, so nothing is cached
            // between calls.
            using (ManagementObject service = GetManagementService("Msvm_VirtualSystemManagementService", Scope))
            {
                using (ManagementBaseObject methodParameters = service.GetMethodParameters(modifyServiceSettingsMethod))
                {
                    using (ManagementClass classDefinition = new ManagementClass(Scope, new ManagementPath("Msvm_VirtualSystemManagementServiceSettingData"), null))
                    {
                        using (ManagementObject instance = classDefinition.CreateInstance())
                        {
                            foreach (var key in settings.Keys)
                            {
                                instance[(string)key] = settings[key];
                            }

                            methodParameters[settingDataParam] = instance.GetText(TextFormat.CimDtd20);
                            using (ManagementBaseObject outParams = service.InvokeMethod(modifyServiceSettingsMethod, methodParameters, null))
                            {
                                if ((ReturnCode)outParams[returnValueParam] == ReturnCode.Started)
                                {
                                    // Same three-way handling of the return code as
                                    // SetManagementServiceSetting.
                                    success = JobCompleted(outParams, ref error);
                                }
                                else if ((ReturnCode)outParams[returnValueParam] == ReturnCode.Completed)
                                {
                                    success = true;
                                }
                                else
                                {
                                    success = false;
                                    // As in SetManagementServiceSetting, a missing
                                    // ErrorDescription leaves error null.
                                    error = outParams[errorDescription] as string;
                                    Tracer.TraceError("HyperVManager.SetManagementServiceSettingV3 failed, error code {0}", outParams[returnValueParam]);
                                }
                            }
                        }
                    }
                }
            }
            return success;
        }

        public bool GetMigrationServiceSetting(Hashtable settings)
        {
            // Unlike the management setting read, this method checks Scope itself and returns
            // false rather than querying with a null scope.
            if (Scope == null)
            {
                Tracer.TraceError("HyperVManager.GetMigrationServiceSetting: invalid scope.");
                return false;
            }

            if (settings == null || settings.Count == 0)
            {
                Tracer.TraceError("HyperVManager.GetMigrationServiceSetting: invalid properties to obtain.");
                return false;
            }

            // Selects every migration service setting data instance, but the loop below stops at
            // the first one.
            var query = new ObjectQuery("SELECT * FROM Msvm_VirtualSystemMigrationServiceSettingData");
            using (var searcher = new ManagementObjectSearcher(Scope, query))
            {
                // Each result is wrapped in using, and returning from inside the loop still
                // disposes both it and the searcher.
                foreach (ManagementObject setting in searcher.Get())
                {
                    using (setting)
                    {
                        // The keys are copied first because assigning through the indexer while
                        // enumerating Keys would invalidate the enumerator.
                        var keys = new string[settings.Count];
                        settings.Keys.CopyTo(keys, 0);
                        foreach (var key in keys)
                        {
                            // Every key requested is overwritten; a name that is not on the class
                            // throws ManagementException.
                            settings[key] = setting[key];
                        }

                        // Only the first setting data instance is read, since a host is expected
                        // to have one; an empty result returns false and leaves the table
                        // unchanged.
                        return true;
                    }
                }
            }
            // Reached only when the query returned no instances, so the table keeps the values the
            // caller put in.
            return false;
        }

    }
}
