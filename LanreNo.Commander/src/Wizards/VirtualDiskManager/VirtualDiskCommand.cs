using System.Windows.Forms;
using LanreNo.Commander.FileBrowser;
using LanreNo.Commander.ManagementObjectModel;
using LanreNo.Commander.Wizards.VirtualDisk;
using RalnoTor.UIExtensions.Wizards;

namespace LanreNo.Commander.Wizards.VirtualDiskManager
{
    /// <summary>
    /// Starts the Virtual Disk Manager wizard for one action: the disk (or, to create one, its
    /// folder) is picked on the host first, and the wizard shows the action's option page, if it
    /// has one, and the summary; Finish runs <see cref="DiskManager.VDActionFromWizard"/>.
    /// </summary>
    internal static class VirtualDiskCommand
    {
        /// <summary>
        /// Name the new disk page starts with, and its other defaults: dynamic, VHDX and 127 GB,
        /// as the host's own default.
        /// </summary>
        private const string NewDiskName = "New Virtual Hard Disk.vhdx";

        private const ulong NewDiskSize = 127UL * 1024 * 1024 * 1024;

        /// <summary>
        /// Runs the wizard for an action on the manager's host.
        /// </summary>
        public static void Run(IWin32Window owner, HyperVManager manager, UIService uiService, VirtualDiskOperation action)
        {
            string path = Pick(owner, manager, uiService, action == VirtualDiskOperation.Create ? SelectFileOptions.SelectDirectory : SelectFileOptions.SelectFile);
            if (path == null)
            {
                return;
            }

            VirtualDiskOperationContext context = new VirtualDiskOperationContext { Manager = manager, Action = action };
            if (action == VirtualDiskOperation.Create)
            {
                context.Path = path.TrimEnd('\\') + "\\" + NewDiskName;
                context.Type = VirtualDiskType.Dynamic;
                context.Format = VirtualDiskFormat.VHDX;
                context.MaxSize = NewDiskSize;
            }
            else
            {
                string errors;
                VirtualDiskInformation info = manager.GetVirtualHardDiskInfo(path, false, out errors);
                if (info == null)
                {
                    uiService.ShowError(errors);
                    return;
                }
                context.Path = path;
                context.Type = info.Type;
                context.Format = info.Format;
                context.MaxSize = info.MaxInternalSize;
                // A merge goes into the parent, which the model reads from Source.
                context.Source = info.ParentPath;
                if (action == VirtualDiskOperation.Reconnect)
                {
                    string parent = Pick(owner, manager, uiService, SelectFileOptions.SelectFile);
                    if (parent == null)
                    {
                        return;
                    }
                    context.Target = new VirtualDiskOperationContext { Path = parent };
                }
            }

            WizardPage[] pages = action == VirtualDiskOperation.Create ? new WizardPage[] { new VHDCreateOptions(), new Summary() }
                : action == VirtualDiskOperation.Convert ? new WizardPage[] { new VHDConvertOptions(), new Summary() }
                : action == VirtualDiskOperation.Expand ? new WizardPage[] { new VHDExpandOptions(), new Summary() }
                : new WizardPage[] { new Summary() };
            WizardDefinition definition = new WizardDefinition { Title = "Virtual Disk Manager", Context = manager, Finish = DiskManager.VDActionFromWizard };
            using (Wizard wizard = new Wizard(definition, pages) { TransientData = context, UIService = uiService })
            {
                uiService.ShowDialog(owner, wizard);
            }
        }

        /// <summary>
        /// Picks a folder or a virtual hard disk on the host; null when cancelled.
        /// </summary>
        private static string Pick(IWin32Window owner, HyperVManager manager, UIService uiService, SelectFileOptions options)
        {
            using (SelectFileDlg dialog = new SelectFileDlg())
            {
                dialog.Options = options;
                dialog.TargetConnection = new TargetConnection(manager.HyperVHost, manager.Scope != null ? manager.Scope.Options : null);
                dialog.Filters.Add(new FilterEntry { Name = "Virtual Hard Disks", Filter = ".vhd;.vhdx" });
                return uiService.ShowDialog(owner, dialog) == DialogResult.OK ? dialog.SelectedEntry : null;
            }
        }
    }
}
