using System;

namespace LanreNo.Commander.ManagementObjectModel
{
    /// <summary>
    /// Who uses an ACL rule's address: Msvm_EthernetSwitchPortAclSettingData.Applicability.
    /// </summary>
    public enum AclApplicability : int
    {
        Local = 1,
        Remote = 2
    }

    /// <summary>
    /// Msvm_EthernetSwitchPortAclSettingData.Action.
    /// Only the values the code names are listed; other values have no name.
    /// </summary>
    public enum AclAction : int
    {
        Deny = 2
    }

    /// <summary>
    /// Msvm_EthernetSwitchPortAclSettingData.Direction.
    /// Only the values the code names are listed; other values have no name.
    /// </summary>
    public enum AclDirection : int
    {
        Incoming = 1
    }

    /// <summary>
    /// The kind of address an ACL rule matches: Msvm_EthernetSwitchPortAclSettingData.AclType.
    /// Only the values the code names are listed; other values have no name.
    /// </summary>
    public enum AclType : int
    {
        IPv4 = 2
    }

    /// <summary>
    /// The primary OperationalStatus the host reports in a virtual machine's summary.
    /// No value is named, since no code compares or shows one.
    /// </summary>
    public enum AggregatedSummaryStatus : ushort
    {
    }

    /// <summary>
    /// The BIOS boot order entries of a generation 1 machine (the BootOrder values).
    /// </summary>
    public enum BootMedia : ushort
    {
        Floppy = 0,
        CD = 1,
        IDE = 2,
        NET = 3
    }

    /// <summary>
    /// Msvm_BootSourceSettingData.BootSourceType.
    /// Only the values the code names are listed; other values have no name.
    /// </summary>
    public enum BootSourceType : ushort
    {
        Drive = 1,
        Network = 2,
        File = 3
    }

    /// <summary>
    /// The group a compatibility error belongs to; it selects how the error is fixed.
    /// Information is the default and needs no fix.
    /// </summary>
    public enum CompatibilityCategory : int
    {
        Information = 0,
        Network,
        Memory,
        Processor,
        Storage,
        SynthFc,
        SavedState,
        RemoteFx,
        Snapshots
    }

    /// <summary>
    /// The MessageID the host gives a compatibility error. VirtualSwitchNotFound (33012) and
    /// VirtualDiskResourceIsMissing (40010) are the ids hosts report; the other values are
    /// assigned within nearby ranges and still need checking against a host.
    /// </summary>
    public enum CompatibilityErrorId : int
    {
        // Memory
        MemoryPoolIdInvalid = 3050,
        DynamicMemoryRangeOutOfRange = 3051,
        WeightRangeOutOfRange = 3052,
        MemSizeMultipleOf256 = 3053,
        ReservationRangeOutOfRange = 3054,
        PageFileRangeOutOfRange = 3055,
        TargetMemoryBufferRangeOutOfRange = 3056,

        // Snapshots
        SnapshotErrorGenerall = 16010,

        // Processor
        ProcessorVirtualQuantityOutOfRange = 24010,
        ProcessorPoolIdInvalid = 24011,

        // Saved state
        SavedStateFileVersionIsIncompatible = 25010,
        SavedStateNotFound = 25011,
        SavedStateIsCorrupted = 25012,
        VmFailedTopologyInit = 25013,
        SavedStateIsInaccessible = 25014,
        SnapshotStateInvalid = 25015,
        SnapshotMissing = 25016,

        // Storage and Fibre Channel
        VDevInvalidPoolId = 32100,
        PassThroughDiskNotFound = 32101,
        StoragePoolAbsolutePathRequired = 32102,
        SnapshotVDevInvalidPath = 32103,
        SnapshotVDevMissingInvalid = 32104,
        SynthFcAdapterCreationFailed = 32110,
        SynthFcAdapterDeviceNameMissingOrInvalid = 32111,
        RemoteFxIncompatible = 32600,
        VirtualDiskResourceIsMissing = 40010,

        // Network
        InvalidVirtualNetworkSwitchName = 33010,
        VirtualSwitchNotFound = 33012,
        NetworkSettingInvalid = 33014,
        EthernetWiFiPoolNotFound = 33016
    }

    /// <summary>
    /// Pending-change flags of a model resource. Existing means the resource is on the host;
    /// Added, Modified and Deleted mark what a save must do. Unknown (no flag) also marks an
    /// entry that is gone from the host.
    /// </summary>
    [Flags]
    public enum DeviceStatus : int
    {
        Unknown = 0,
        Existing = 0x1,
        Added = 0x2,
        Modified = 0x4,
        Deleted = 0x8,
        LostCommunication = 0x10
    }

    /// <summary>
    /// CIM EnabledState values.
    /// </summary>
    public enum EnabledState : ushort
    {
        Enabled = 2,
        Disabled = 3,
        NotApplicable = 5
    }

    /// <summary>
    /// Msvm_EthernetSwitchExtension.ExtensionType.
    /// </summary>
    public enum ExtensionType : byte
    {
        Unknown = 0,
        Capture = 2,
        Filter = 3,
        Forwarding = 4
    }

    /// <summary>
    /// Return values of the file Copy method (CIM_DataFile); other codes have no name.
    /// </summary>
    public enum FileSystemErrors : uint
    {
        None = 0,
        UnspecifiedFailure = 8,
        AlreadyExists = 10
    }

    /// <summary>
    /// Msvm_ComputerSystem.HealthState.
    /// No value is named, since no code compares or shows one.
    /// </summary>
    public enum GuestHealthState : ushort
    {
    }

    /// <summary>
    /// Msvm_EthernetSwitchPortVlanSettingData.OperationMode.
    /// Only the values the code names are listed; other values have no name.
    /// </summary>
    public enum VlanOperationMode : int
    {
        Access = 1
    }
}
