using System;

namespace LanreNo.Commander.ManagementObjectModel
{
    /// <summary>
    /// http://msdn.microsoft.com/en-us/library/cc136808(VS.85).aspx
    /// </summary>
    public enum GuestState : int
    {
        /// <summary>
        /// 0 is not a state reported by the host. It is the default value of an unset field.
        /// </summary>
        None = 0,
        // Running = EnabledState 
        Running = 2,
        // Off = RequestedState
        Off = 3,
        // Reboot
        Reboot = 10,
        // Paused = RequestedState
        Paused = 32768,
        // Saved = RequestedState
        Saved = 32769,
        // Starting = RequestedState
        Starting = 32770,
        // Snapshotting
        Snapshotting = 32771,
        // Saving = RequestedState
        Saving = 32773,
        // Stopping = Requested State
        Stopping = 32774,
        // Pausing = RequestedState
        Pausing = 32776,
        // Resuming = RequestedState
        Resuming = 32777
    }

    /// <summary>
    /// http://msdn.microsoft.com/en-us/library/dd203103%28v=VS.85%29.aspx
    /// </summary>
    public enum GuestStateV3 : int
    {
        /// <summary>
        /// The same names as GuestState carry different numbers here, e.g. Paused is 9 rather than
        /// 32768 and Stopping is 4 rather than 32774. Cast a raw value only to the enum that
        /// matches its source.
        /// </summary>
        None = 0,
        // Running = EnabledState 
        Running = 2,
        Off = 3,
        Paused = 9,
        Saved = 6,
        Starting = 10,
        Saving = 32773,
        Stopping = 4,
        Pausing = 32776,
        Resuming = 32777,
        // Other
        Other = 1,
        /// <summary>
        /// Reset and the Critical values below have no counterpart in GuestState.
        /// </summary>
        Reset = 11,
        /// <summary>
        /// The Critical values run from 32778 to 32787, one for each non-critical name, in the
        /// order Running, Off, Stopping, Saved, Paused, Starting, Reset, Saving, Pausing, Resuming.
        /// </summary>
        RunningCritical = 32778,
        OffCritical = 32779,
        StoppingCritical = 32780,
        SavedCritical = 32781,
        PausedCritical = 32782,
        StartingCritical = 32783,
        ResetCritical = 32784,
        SavingCritical = 32785,
        PausingCritical = 32786,
        ResumingCritical = 32787
    }

    /// <summary>
    /// The values are sparse. Casting an unlisted number does not throw; it gives a value with no
    /// name.
    /// </summary>
    public enum GuestStatus : int
    {
        // Virtual machine is running normally. This value can also indicate that the virtual machine is in the process of starting up.
        OK = 2, // EnabledState
        // Virtual machine is encountering some errors.
        Degraded = 3,
        //  Virtual machine may stop soon.
        PredictiveFailure = 5,
        // Virtual machine has stopped normally. This value can also indicate that the virtual machine is in the process of shutting down.
        Stopped = 10,
        //  Virtual machine is in service. This status may represent a variety of situations. For example, a Saving/Paused/Snapshotting state corresponds to InService status.
        InService = 11,
        // Virtual machine is saved.
        Dormant = 15,
    }

    /// <summary>
    /// The ushort base lets a ushort property value be cast straight to this enum.
    /// </summary>
    public enum HeartbeatStatus : ushort
    {
        OK = 2,
        Error = 6,
        NoContact = 12,
        LostCommunication = 13
    }

    /// <summary>
    /// Only Unknown is fixed. The rest are implicitly 1 to 4 by position, so inserting a member
    /// renumbers every later one.
    /// </summary>
    public enum HyperVVersion : int
    {
        Unknown = 0,
        HV2008R2,
        HV2008R2SP1,
        HV20012,
        HV20012R2
    }

    /// <summary>
    /// The values are implicit, 0 for Shutdown to 4 for Backup, so reordering changes them.
    /// </summary>
    public enum IntegrationService : int
    {
        Shutdown,
        TimeSync,
        DataExchange,
        Heartbeat,
        Backup,
    }

    /// <summary>
    /// Numbering starts at 2 and then continues implicitly, so Completed is 7, Exception is 10 and
    /// Service is 11.
    /// </summary>
    public enum JobState : ushort
    {
        New = 2,
        Starting,
        Running,
        Suspened,
        ShuttingDown,
        Completed,
        Terminated,
        Killed,
        Exception,
        Service
    }

    public enum MigrationItemType : int
    {
        Invalid = 0,
        VHD = 1,
        Configuration = 2,
        Snapshots = 3,
        SecondLevelPage = 4
    }

    /// <summary>
    /// The types are consecutive from 0x8000, so Storage is 0x8001 and VirtualSystemAndStorage is
    /// 0x8003.
    /// </summary>
    [Flags]
    public enum MigrationType : int
    {
        /// We don't know what the migration type is. 
        Unknown = 0,
        ///  Move and migrate the virtual machine’s state to a different host. 
        VirtualSystem = 0x00008000,
        /// Move the virtual machine’s VHDs and configuration data to a new location on the same host. 
        Storage = 0x00008001,
        /// Create a new, planned virtual machine on a different host. 
        PlannedVirtualSystem = 0x00008002,
        /// Move the virtual machine’s VHDs, configuration data, and state to a different host. 
        VirtualSystemAndStorage = 0x00008003
    }

    /// <summary>
    /// Represents the monitor mode setting for a virtual GPU.
    /// </summary>
    public enum MonitorMode : int
    {
        None = 0,
        Destination = 1,
        Source = 2
    }

    /// <summary>
    /// Represents the monitor resolution setting for a virtual GPU.
    /// </summary>
    public enum MonitorResolution : int
    {
        R1024x768 = 0,
        R1280x1024 = 1,
        R1600x1200 = 2,
        R1900x1200 = 3
    }

    public enum NetConnectionStatus : int
    {
        Disconnected = 0,
        Connecting = 1,
        Connected = 2,
        Disconnecting = 3,
        HardwareNotPresent = 4,
        HardwareDisabled = 5,
        HardwareMalfunction = 6,
        MediaDisconnected = 7,
        Authenticating = 8,
        AuthenticationSucceeded = 9,
        AuthenticationFailed = 10,
        InvalidAddress = 11,
        CredentialsRequired = 12
    }

    /// <summary>
    /// As flags, Integrated | Certificate gives 3, meaning both methods.
    /// </summary>
    [Flags]
    public enum ReplicationAuthentication : int
    {
        None = 0,
        Integrated = 1,
        Certificate = 2
    }

    public enum ReplicationHealth : int
    {
        Unknown = 0,
        Ok = 1,
        Warning = 2,
        Error = 3
    }

    public enum ReplicationMode : int
    {
        None = 0,
        // The virtual machine on the primary server that is being replicated.
        Primary = 1,
        // The virtual machine on the replica server that receives the replication.
        Recovery = 2,
        // The virtual machine on the replica server that can be used to test failover.
        TestReplica = 3,
        // Extended Replica mode. This value indicates that the virtual machine can be in ExtendedReplica primary mode, which means the primary virtual machine is allowed to have a replica. This value cannot be used to extend an extended replica however
        ExtendedReplica = 4
    }

    public enum ReplicationState : int
    {
        // The virtual machine is disabled. 
        Disabled = 0,
        // Indicates that the virtual machine is ready to be replicated.
        Ready = 1,
        // Indicates that the virtual machine is currently being replicated and the initial replica was not created yet.
        WaitingToCompleteInitialReplication = 2,
        // Indicates that the replication is in progress, and at least one replica has been received prior to the acknowledgment, if acknowledgment is enabled.
        Replicating = 3,
        // Indicates that the initial replica is created and the replication has completed successfully; applies only to the primary virtual machine.
        SyncedReplicationComplete = 4,
        // Indicates that the replica virtual machine was created using Test-Replica.
        Recovered = 5,
        // Indicates that the Complete-Replica was called, and a planned failover has completed successfully. Applies only to the primary virtual machine.
        Committed = 6,
        // Indicates a loss of connection between a primary and a replica virtual machine.
        Suspended = 7,
        // Indicates a critical error on either the primary or replica virtual machine.
        Critical = 8,
        // Indicates that the primary server received a resynchronize request.
        WaitingForStartResynchronize = 9,
        // Indicates that the primary and replica virtual machines are being re-synchronized.
        Resynchronizing = 10,
        // Indicates that the primary and replica virtual machines are not being re-synchronized, and the re-synchronization process has been interrupted.
        ResynchronizeSuspended = 11,
        // Indicates that the primary virtual machine started a failover process, but the failover is not confirmed.
        FailoverInProgress = 12,
        // Indicates that the primary virtual machine is receiving OMR changes from the recovery virtual machine.
        FailbackInProgress = 13,
        // Indicates that the primary virtual machine has received the latest OMR changes from the recovery virtual machine.
        FailbackComplete = 14,
    }

    /// <summary>
    /// The base type is ushort, so 64764 still fits.
    /// </summary>
    public enum ResourceType : ushort
    {
        Other = 1,
        Processor = 3,
        Memory = 4,
        IDEController = 5,
        ParallelSCSIHBA = 6,
        SyntheticFCPort = 7,
        EthernetAdapter = 10,
        DVDDrive = 16,
        DiskDriveV3 = 17,
        /// <summary>
        /// This shares 17 with DiskDriveV3, and SerialportV3 shares 21 with StorageExtent. A raw
        /// value cannot tell these apart, and ToString may return either name.
        /// </summary>
        Serialport = 17,
        GraphicsController = 20,
        StorageExtent = 21,
        SerialportV3 = 21,
        Disk = 22,
        HardDiskImage = 31,
        EthernetConnection = 33,
        FibreChannelConnection = 64764
    }

    /// <summary>
    /// http://msdn.microsoft.com/en-us/library/cc136783%28VS.85%29.aspx
    /// </summary>
    public enum ShutdownAction : ushort
    {
        TurnOff = 0,
        SaveState = 1,
        ShutDown = 2
    }

    /// <summary>
    /// http://msdn.microsoft.com/en-us/library/cc136833%28VS.85%29.aspx
    /// </summary>
    public enum StartupAction : ushort
    {
        /// <summary>
        /// The values are implicit: None 0, RestartPreviouslyRunning 1, AlwaysStartup 2.
        /// </summary>
        None,
        RestartPreviouslyRunning,
        AlwaysStartup
    }

    public enum SystemType : int
    {
        RealizedSnapshot = 0,
        RecoverySnapshot = 1,
        PlannedSnapshot = 2,
        RealizedVirtualMachine = 3,
        PlannedVirtualMachine = 4,
        MissingSnapshot = 5,
        ReplicaSnapshot = 6,
        ApplicationConsistentReplicaSnapshot = 7,
        ReplicaSnapshotWithSyncedData = 8
    }

    /// <summary>
    /// Only the task codes listed here are named. Any other code casts to a value with no name.
    /// </summary>
    public enum TaskType : int
    {
        Unknown = 0,
        StartReplication = 94,
        Resynchronize = 107,
        ResynchronizingExtendedReplication = 121
    }

    public enum TransportType : ushort
    {
        Unknown = 0,
        Other = 1,
        SSH = 2,
        TLS = 3,
        TLSStrict = 4,
        TCP = 5,
        IPC = 6,
        /// <summary>
        /// 0x8000 is 32768.
        /// </summary>
        SMB = 0x00008000 // Hex: 8000
    }

    public enum VPortConnectionType : int
    {
        None = 0,
        PrivateEmulated = 1,
        PrivateSynthetic = 2,
        Internal = 3,
        External = 4
    }

    public enum VirtualDiskFormat : int
    {
        Invalid = 0,
        VHD = 2,
        VHDX = 3
    }

    /// <summary>
    /// http://msdn.microsoft.com/en-us/library/cc136825%28v=VS.85%29.aspx
    /// </summary>
    public enum VirtualDiskOperation
    {
        Create = 0,
        Compact = 1,
        Convert = 2,
        Expand = 3,
        Merge = 4,
        Reconnect = 5
    }

    public enum VirtualDiskType : int
    {
        Floppy = 1,
        Fixed = 2,
        Dynamic = 3,
        Differencing = 4
    }
}
