using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing.Design;
using System.Windows.Forms;
using System.Windows.Forms.Design;

using LanreNo.Commander.AssemblyResources;
using LanreNo.Commander.FileBrowser;
using LanreNo.Commander.ManagementObjectModel;

namespace LanreNo.Commander.Dialogs
{
    /// <summary>
    /// What a conflict entry of the conflicts grid gives its editor: the target host's manager and
    /// the conflict whose proposed value is edited.
    /// </summary>
    interface IConflictSourceProvider
    {
        HyperVManager Manager { get; }

        CompatibilityConflict Conflict { get; }
    }

    /// <summary>
    /// Drop-down editor of a conflict entry: shows a T selector over the conflict's proposed value
    /// and gives back the value chosen (the proposed value itself when nothing is chosen).
    /// </summary>
    sealed class ConflictUIEditor<T> : UITypeEditor where T : ConflictUISelector, new()
    {
        public override UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext context)
        {
            return UITypeEditorEditStyle.DropDown;
        }

        public override Object EditValue(ITypeDescriptorContext context, IServiceProvider provider, Object value)
        {
            IConflictSourceProvider source = context != null ? context.PropertyDescriptor as IConflictSourceProvider : null;
            IWindowsFormsEditorService service = provider != null ? provider.GetService(typeof(IWindowsFormsEditorService)) as IWindowsFormsEditorService : null;
            if (source == null || source.Conflict == null || service == null)
            {
                return value;
            }

            using (T selector = new T())
            {
                selector.EditorService = service;
                selector.Initialize(source.Manager, source.Conflict.ProposedValue);
                service.DropDownControl(selector);
                return selector.Value;
            }
        }
    }

    /// <summary>
    /// Base of the conflict selectors: a list of resolutions; picking one makes its value the
    /// selector's Value and closes the drop-down.
    /// </summary>
    abstract class ConflictUISelector : ListBox
    {
        readonly List<Func<Object>> resolutions = new List<Func<Object>>();

        protected ConflictUISelector()
        {
            BorderStyle = BorderStyle.None;
            Height = 120;
        }

        public IWindowsFormsEditorService EditorService { get; set; }

        public Object Value { get; private set; }

        /// <summary>
        /// Lists the resolutions the host offers for a proposed value.
        /// </summary>
        public void Initialize(HyperVManager manager, Object value)
        {
            Value = value;
            Items.Clear();
            resolutions.Clear();
            AddResolutions(manager, value);
        }

        /// <summary>
        /// Applies the resolution at an index; one that gives null (a browse cancelled) keeps the
        /// value.
        /// </summary>
        public void Choose(int index)
        {
            Object chosen = index >= 0 && index < resolutions.Count ? resolutions[index]() : null;
            if (chosen != null)
            {
                Value = chosen;
            }
            if (EditorService != null)
            {
                EditorService.CloseDropDown();
            }
        }

        protected abstract void AddResolutions(HyperVManager manager, Object value);

        protected void Add(String text, Func<Object> resolve)
        {
            Items.Add(text);
            resolutions.Add(resolve);
        }

        protected override void OnSelectedIndexChanged(EventArgs e)
        {
            base.OnSelectedIndexChanged(e);
            Choose(SelectedIndex);
        }

        /// <summary>
        /// Picks a file or folder on the manager's host; null when cancelled.
        /// </summary>
        protected String Browse(HyperVManager manager, SelectFileOptions options)
        {
            using (SelectFileDlg dialog = new SelectFileDlg())
            {
                dialog.Options = options;
                dialog.TargetConnection = new TargetConnection(manager.HyperVHost, manager.Scope != null ? manager.Scope.Options : null);
                return dialog.ShowDialog(this) == DialogResult.OK ? dialog.SelectedEntry : null;
            }
        }
    }

    /// <summary>
    /// Memory sizes for the planned machine.
    /// </summary>
    sealed class MemoryUISelector : ConflictUISelector
    {
        protected override void AddResolutions(HyperVManager manager, Object value)
        {
            Memory memory = value as Memory ?? new Memory();
            foreach (UInt64 size in new UInt64[] { 512, 1024, 2048, 4096, 8192, 16384 })
            {
                Add(String.Format("{0} MB", size), () => { memory.VirtualQuantity = size; return memory; });
            }
        }
    }

    /// <summary>
    /// Processor counts for the planned machine.
    /// </summary>
    sealed class CPUUISelector : ConflictUISelector
    {
        protected override void AddResolutions(HyperVManager manager, Object value)
        {
            CPU cpu = value as CPU;
            if (cpu == null)
            {
                return;
            }
            foreach (UInt64 count in new UInt64[] { 1, 2, 4, 8 })
            {
                Add(count.ToString(), () => { cpu.LogicalProcessors = count; return cpu; });
            }
        }
    }

    /// <summary>
    /// The host's switches for a network adapter, or no connection.
    /// </summary>
    sealed class NetworkUISelector : ConflictUISelector
    {
        protected override void AddResolutions(HyperVManager manager, Object value)
        {
            NetworkAdapter adapter = value as NetworkAdapter;
            if (adapter == null || manager == null)
            {
                return;
            }
            Add(Resource.NotConnected, () => { adapter.HostResource = null; adapter.VirtualSwitchName = null; return adapter; });
            foreach (VirtualNetwork network in manager.GetVirtualNetworks(false))
            {
                String name = network.Name;
                Add(name, () => { adapter.HostResource = name; adapter.VirtualSwitchName = name; return adapter; });
            }
        }
    }

    /// <summary>
    /// Another virtual hard disk on the host, or removing the disk.
    /// </summary>
    sealed class DiskUISelector : ConflictUISelector
    {
        protected override void AddResolutions(HyperVManager manager, Object value)
        {
            DiskDrive disk = value as DiskDrive;
            if (disk == null || manager == null)
            {
                return;
            }
            Add(Resource.RemoveVHDResolution, () => { disk.Status |= DeviceStatus.Deleted; return disk; });
            Add("Browse...", () =>
            {
                String path = Browse(manager, SelectFileOptions.SelectFile);
                if (path == null)
                {
                    return null;
                }
                disk.Connection = path;
                disk.Status &= ~DeviceStatus.Deleted;
                return disk;
            });
        }
    }

    /// <summary>
    /// A folder holding the snapshots, or removing them.
    /// </summary>
    sealed class SnapshotUISelector : ConflictUISelector
    {
        protected override void AddResolutions(HyperVManager manager, Object value)
        {
            Add(Resource.RemoveSnapshotsResolution, () => String.Empty);
            if (manager != null)
            {
                Add("Browse...", () => Browse(manager, SelectFileOptions.SelectDirectory));
            }
        }
    }

    /// <summary>
    /// Keeping the Fibre Channel adapter on its virtual SAN, or removing it.
    /// </summary>
    sealed class FcUISelector : ConflictUISelector
    {
        protected override void AddResolutions(HyperVManager manager, Object value)
        {
            FcAdapter adapter = value as FcAdapter;
            if (adapter == null)
            {
                return;
            }
            if (!String.IsNullOrEmpty(adapter.FcSwitchName))
            {
                Add(adapter.FcSwitchName, () => { adapter.Status &= ~DeviceStatus.Deleted; return adapter; });
            }
            Add(Resource.RemoveFcAdapterResolution, () => { adapter.Status |= DeviceStatus.Deleted; return adapter; });
        }
    }
}
