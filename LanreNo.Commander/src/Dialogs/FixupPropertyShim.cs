/*
 * Presents a planned system's compatibility conflicts as editable rows in a property grid. The
 * shim is its own type converter, so GetProperties receives the shim as the value and returns its
 * Descriptors, which are built once from PlannedSystem.Conflicts and then cached.
 * GetPropertyDescriptorForConflict picks one descriptor subclass per conflict category. Several of
 * their constructors first fill the conflict's ProposedValue with a planned device from the target
 * manager, and GetValue renders that value as display text. Editing a row stores the new value in
 * ProposedValue and marks the conflict unfixed, and SetPropertiesReadOnly can lock every row
 * already built.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using LanreNo.Commander.AssemblyResources;
using LanreNo.Commander.ManagementObjectModel;
using LanreNo.Diagnostic.ExceptionHandling;

namespace LanreNo.Commander.Dialogs
{
    /// <summary>
    /// Naming itself as its TypeConverter makes the grid route property lookups for a shim back
    /// into GetProperties below.
    /// </summary>
    [TypeConverter(typeof(FixupPropertyShim))]
    sealed class FixupPropertyShim : ExpandableObjectConverter
    {
        #region Nested Types
        /// <summary>
        /// Base for every conflict row: it keeps the conflict and planned system and reports fixed
        /// display metadata, while subclasses supply GetValue and GetEditor.
        /// </summary>
        abstract class FixupPropertyDescriptor : PropertyDescriptor, IConflictSourceProvider
        {
            protected FixupPropertyDescriptor(Type propertyType, String name, String category, String description, CompatibilityConflict conflict, PlannedSystem context)
                : base(name, null)
            {
                this.propertyType = propertyType;
                this.name = name;
                this.category = category;
                this.description = description;
                // A conflict that is already fixed starts read-only; a missing or unfixed conflict
                // starts editable.
                isReadonly = conflict != null && conflict.IsFixed;
                Conflict = conflict;
                PlannedSystem = context;
            }

            public override String Category { get { return category; } }

            public override String Description { get { return description; } }

            public override String Name { get { return name; } }

            public override bool CanResetValue(Object component) { return false; }

            /// <summary>
            /// The component each row belongs to is the shim itself.
            /// </summary>
            public override Type ComponentType { get { return typeof(FixupPropertyShim); } }

            public override bool IsReadOnly { get { return isReadonly; } }

            public override Type PropertyType { get { return propertyType; } }

            public override void ResetValue(Object component) { }

            public override bool ShouldSerializeValue(Object component) { return false; }

            /// <summary>
            /// Writes go straight to the shared conflict object, and any edit, even back to the
            /// same value, clears IsFixed.
            /// </summary>
            public override void SetValue(Object component, Object value)
            {
                Conflict.ProposedValue = value;
                Conflict.IsFixed = false;
            }

            public CompatibilityConflict Conflict { get; private set; }

            public PlannedSystem PlannedSystem { get; private set; }

            /// <summary>
            /// Overrides the starting state set in the constructor; RemoteFx rows ignore it because
            /// they override IsReadOnly.
            /// </summary>
            public void SetReadOnly(bool isReadonly) { this.isReadonly = isReadonly; }
            #region IConflictSourceProvider
            /// <summary>
            /// Hands the planned system's target manager to code holding the interface, or null
            /// when no planned system was given.
            /// </summary>
            HyperVManager IConflictSourceProvider.Manager
            {
                get { return this.TargetManager; }
            }
            #endregion

            protected HyperVManager TargetManager { get { return this.PlannedSystem != null ? this.PlannedSystem.TargetManager : null; } }

            readonly String category;
            readonly String description;
            bool isReadonly;
            readonly Type propertyType;
            readonly String name;
        }

        class MemoryConflictDescriptor : FixupPropertyDescriptor
        {
            public MemoryConflictDescriptor(Type propertyType, String name, String category, String description, CompatibilityConflict conflict, PlannedSystem context)
                : base(propertyType, name, category, description, conflict, context)
            {
                // Replaces any earlier ProposedValue with the planned memory each time this row is
                // built; with no target manager it becomes null and the row shows empty text.
                this.Conflict.ProposedValue = this.TargetManager != null && this.Conflict != null ? this.TargetManager.GetPlannedMemory(this.Conflict) : null;
            }

            public override Object GetValue(Object component)
            {
                // Shows VirtualQuantity with a unit, so 2048 becomes "2048 MB"; a missing memory
                // value or a quantity of 0 shows empty text.
                UInt64 memory = (this.Memory == null) ? 0 : this.Memory.VirtualQuantity;

                return (memory != 0)
                    ? String.Format("{0} MB", memory)
                    : String.Empty;
            }

            public override Object GetEditor(Type editorBaseType)
            {
                return new ConflictUIEditor<MemoryUISelector>();
            }

            Memory Memory
            {
                get { return Conflict != null ? Conflict.ProposedValue as Memory : null; }
            }
        }

        class ProcessorConflictDescriptor : FixupPropertyDescriptor
        {
            public ProcessorConflictDescriptor(Type propertyType, String name, String category, String description, CompatibilityConflict conflict, PlannedSystem context)
                : base(propertyType, name, category, description, conflict, context)
            {
                this.Conflict.ProposedValue = this.TargetManager != null && this.Conflict != null ? this.TargetManager.GetPlannedCPU(this.Conflict) : null;
            }

            public override Object GetValue(Object component)
            {
                // Shows LogicalProcessors as a plain number, so 4 becomes "4"; zero or a missing
                // CPU value shows empty text.
                UInt64 cpu = (this.CPU == null) ? 0 : this.CPU.LogicalProcessors;

                return (cpu != 0)
                    ? cpu.ToString()
                    : String.Empty;
            }

            public override Object GetEditor(Type editorBaseType)
            {
                return new ConflictUIEditor<CPUUISelector>();
            }

            CPU CPU
            {
                get { return Conflict != null ? Conflict.ProposedValue as CPU : null; }
            }
        }

        class NetworkConflictDescriptor : FixupPropertyDescriptor
        {
            /// <summary>
            /// Unlike the memory or storage rows, this constructor leaves ProposedValue alone,
            /// because GetPropertyDescriptorForConflict sets it before building the row.
            /// </summary>
            public NetworkConflictDescriptor(Type propertyType, String name, String category, String description, CompatibilityConflict conflict, PlannedSystem context)
                : base(propertyType, name, category, description, conflict, context)
            {
            }

            public override Object GetValue(Object component)
            {
                if (this.Adapter == null)
                    return String.Empty;

                // Prefers HostResource. If that is empty but VirtualSwitchName is set, PoolID is
                // shown; otherwise the text falls back to the not-connected label.
                String connection = !String.IsNullOrEmpty(this.Adapter.HostResource) ? this.Adapter.HostResource : (!String.IsNullOrEmpty(this.Adapter.VirtualSwitchName) ? this.Adapter.PoolID : null);

                return String.IsNullOrEmpty(connection) ? Resource.NotConnected : connection;
            }

            public override Object GetEditor(Type editorBaseType)
            {
                return new ConflictUIEditor<NetworkUISelector>();
            }

            NetworkAdapter Adapter
            {
                get { return this.Conflict != null ? this.Conflict.ProposedValue as NetworkAdapter : null; }
            }

        }

        class StorageConflictDescriptor : FixupPropertyDescriptor
        {
            public StorageConflictDescriptor(Type propertyType, String name, String category, String description, CompatibilityConflict conflict, PlannedSystem context)
                : base(propertyType, name, category, description, conflict, context)
            {
                // Seeds ProposedValue with the planned disk, in the same way the memory row seeds
                // planned memory.
                this.Conflict.ProposedValue = this.TargetManager != null && this.Conflict != null ? this.TargetManager.GetPlannedDisk(this.Conflict) : null;
            }

            public override Object GetValue(Object component)
            {
                if (this.DiskDrive == null)
                    return String.Empty;

                // A disk marked Deleted shows the removal resolution instead of its connection.
                if ((this.DiskDrive.Status & DeviceStatus.Deleted) == DeviceStatus.Deleted)
                    return Resource.RemoveVHDResolution;

                // A disk not marked Deleted shows its Connection text as is, even when that text
                // is empty.
                return this.DiskDrive.Connection;
            }

            public override Object GetEditor(Type editorBaseType)
            {
                return new ConflictUIEditor<DiskUISelector>();
            }

            DiskDrive DiskDrive
            {
                get { return Conflict != null ? Conflict.ProposedValue as DiskDrive : null; }
            }
        }

        class SnapshotConflictDescriptor : FixupPropertyDescriptor
        {
            public SnapshotConflictDescriptor(Type propertyType, String name, String category, String description, CompatibilityConflict conflict, PlannedSystem context)
                : base(propertyType, name, category, description, conflict, context)
            {
            }

            public override Object GetValue(Object component)
            {
                // Only a string ProposedValue is shown; a missing, empty or non-string value shows
                // the remove-snapshots resolution.
                String value = this.Conflict != null ? this.Conflict.ProposedValue as String : null;

                return String.IsNullOrEmpty(value) ? Resource.RemoveSnapshotsResolution : value;
            }

            public override Object GetEditor(Type editorBaseType)
            {
                return new ConflictUIEditor<SnapshotUISelector>();
            }
        }

        class RemoteFxConflictDescriptor : FixupPropertyDescriptor
        {
            public RemoteFxConflictDescriptor(Type propertyType, String name, String category, String description, CompatibilityConflict conflict, PlannedSystem context)
                : base(propertyType, name, category, description, conflict, context)
            {
            }

            /// <summary>
            /// Always read-only, whatever the conflict's fixed state or SetReadOnly says, and with
            /// no editor the only resolution shown is removal of the adapter.
            /// </summary>
            public override Boolean IsReadOnly { get { return true; } }

            public override Object GetValue(Object component) { return Resource.RemoveRemoteFxAdapterResolution; }

            public override Object GetEditor(Type editorBaseType) { return null; }
        }

        class FcConflictDescriptor : FixupPropertyDescriptor
        {
            public FcConflictDescriptor(Type propertyType, String name, String category, String description, CompatibilityConflict conflict, PlannedSystem context)
                : base(propertyType, name, category, description, conflict, context)
            {
                // Seeds ProposedValue with the planned FC adapter, in the same way the memory and
                // storage rows seed theirs.
                this.Conflict.ProposedValue = this.TargetManager != null && this.Conflict != null ? this.TargetManager.GetPlannedFcAdapter(this.Conflict) : null;
            }

            public override Object GetValue(Object component)
            {
                if (this.FcAdapter == null)
                    return String.Empty;

                // An adapter marked Deleted shows the removal resolution instead of its switch
                // name.
                if ((this.FcAdapter.Status & DeviceStatus.Deleted) == DeviceStatus.Deleted)
                    return Resource.RemoveFcAdapterResolution;

                return this.FcAdapter.FcSwitchName;
            }

            public override Object GetEditor(Type editorBaseType)
            {
                return new ConflictUIEditor<FcUISelector>();
            }

            FcAdapter FcAdapter
            {
                get { return Conflict != null ? Conflict.ProposedValue as FcAdapter : null; }
            }
        }
        #endregion

        /// <summary>
        /// Leaves descriptors unset so they are built on first access.
        /// </summary>
        FixupPropertyShim()
        {
            this.descriptors = null;
        }

        public FixupPropertyShim(Object context)
            : this()
        {
            // A null context goes to ExceptionPolicy; a context that is not a PlannedSystem leaves
            // PlannedSystem null, and then no rows are built.
            if (context == null)
            {
                ExceptionPolicy.RaiseException(new ArgumentException("context"));
            }

            this.context = context as PlannedSystem;
        }

        public PlannedSystem PlannedSystem { get { return context; } }

        public override PropertyDescriptorCollection GetProperties(ITypeDescriptorContext context, Object value, Attribute[] attributes)
        {
            FixupPropertyShim shim = value as FixupPropertyShim;
            // Any value other than a shim yields no properties.
            if (shim == null)
                return null;

            return new PropertyDescriptorCollection(shim.Descriptors);
        }

        public void SetPropertiesReadOnly()
        {
            // Before Descriptors has been read there is nothing to lock, so rows built later keep
            // the starting state their own conflict gives them.
            if (descriptors == null)
                return;

            foreach (FixupPropertyDescriptor descr in descriptors)
            {
                descr.SetReadOnly(true);
            }
        }

        PropertyDescriptor[] Descriptors
        {
            get
            {
                // Built once: later reads return the cached list even if the planned system's
                // conflicts change afterwards.
                if (this.descriptors == null && this.context != null && context.Conflicts != null)
                {
                    this.descriptors = new List<FixupPropertyDescriptor>();

                    Boolean snapshotConflictAdded = false;
                    foreach (CompatibilityConflict conflict in context.Conflicts)
                    {
                        // Only the first Snapshots conflict gets an entry. Later ones are
                        // skipped, so the grid shows a single snapshot row.
                        if (conflict.Category == CompatibilityCategory.Snapshots)
                        {
                            if (snapshotConflictAdded)
                                continue;

                            snapshotConflictAdded = true;
                        }

                        var descriptor = GetPropertyDescriptorForConflict(conflict, context);
                        // A category without a row class gives null and is left out of the grid.
                        if (descriptor != null)
                        {
                            this.descriptors.Add(descriptor);
                        }
                    }
                }

                // Each read hands out a new array over the same descriptor objects, so locking
                // them through SetPropertiesReadOnly shows in later collections.
                return this.descriptors != null ? this.descriptors.ToArray() : null;
            }
        }

        /// <summary>
        /// Maps a conflict category to its row class, property type, resource name and category,
        /// with the conflict message as the description; a null conflict or context gives null.
        /// </summary>
        private FixupPropertyDescriptor GetPropertyDescriptorForConflict(CompatibilityConflict conflict, PlannedSystem context)
        {
            if (conflict == null || context == null)
                return null;

            switch (conflict.Category)
            {
                case CompatibilityCategory.Memory:
                    return new MemoryConflictDescriptor(typeof(Memory), Resource.MemoryConflictName, Resource.MemoryConflictCategory, conflict.Message, conflict, context);

                case CompatibilityCategory.Processor:
                    return new ProcessorConflictDescriptor(typeof(CPU), Resource.CPUConflictName, Resource.CPUConflictCategory, conflict.Message, conflict, context);

                case CompatibilityCategory.Network:
                    {
                        // With no target manager the network conflict proposes null, which the row
                        // then shows as not connected.
                        HyperVManager vmms = context.TargetManager;
                        NetworkAdapter plannedAdapter = vmms == null ? null : vmms.GetPlannedAdapter(conflict);
                        // By default proposed value is the same as a disconnected network adapter
                        conflict.ProposedValue = plannedAdapter;

                        // The name of the property is different depending on the type of network adapter
                        String propertyName = (plannedAdapter == null || plannedAdapter is GuestNetworkAdapter)
                            ? Resource.NetworkAdapterPropertyName
                            : Resource.LegacyNetworkAdapterPropertyName;

                        return new NetworkConflictDescriptor(typeof(NetworkAdapter), propertyName, Resource.NetworkConflictCategory, conflict.Message, conflict, context);
                    }
                case CompatibilityCategory.Storage:
                    return new StorageConflictDescriptor(typeof(DiskDrive), Resource.StorageConflictName, Resource.StorageConflictCategory, conflict.Message, conflict, context);

                case CompatibilityCategory.SynthFc:
                    return new FcConflictDescriptor(typeof(FcAdapter), Resource.FcConflictName, Resource.FcConflictCategory, conflict.Message, conflict, context);

                case CompatibilityCategory.RemoteFx:
                    return new RemoteFxConflictDescriptor(typeof(String), Resource.RemoteFxConflictName, Resource.RemoteFxConflictCategory, conflict.Message, conflict, context);

                case CompatibilityCategory.Snapshots:
                    return new SnapshotConflictDescriptor(typeof(String), Resource.SnapshotConflictName, Resource.SnapshotConflictCategory, conflict.Message, conflict, context);
            }

            return null;
        }

        /// <summary>
        /// Planned system whose conflicts feed the rows; it stays null when the constructor's
        /// context is not a PlannedSystem.
        /// </summary>
        readonly PlannedSystem context;
        /// <summary>
        /// Null until Descriptors first builds it, and still null afterwards if there was no
        /// planned system or conflict list.
        /// </summary>
        List<FixupPropertyDescriptor> descriptors;
    }
}
