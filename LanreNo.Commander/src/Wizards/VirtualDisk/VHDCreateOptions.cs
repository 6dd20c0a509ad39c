using System;
using System.IO;
using System.Windows.Forms;
using LanreNo.Commander.AssemblyResources;
using LanreNo.Commander.FileBrowser;
using LanreNo.Commander.ManagementObjectModel;
using RalnoTor.UIExtensions.Wizards;

namespace LanreNo.Commander.Wizards.VirtualDisk
{
    /// <summary>
    /// Provides the name, format, type and size (or parent) of a new virtual disk (VHD)
    /// </summary>
    internal partial class VHDCreateOptions : WizardPage
    {
        /// <summary>
        /// One gigabyte, as on the expand page.
        /// </summary>
        private const uint gb = 1024 * 1024 * 1024;

        /// <summary>
        /// The types a new disk can have, in the order of the type list.
        /// </summary>
        private static readonly VirtualDiskType[] types = { VirtualDiskType.Fixed, VirtualDiskType.Dynamic, VirtualDiskType.Differencing };

        /// <summary>
        /// The folder picked on the host, with its trailing backslash; null until the page is
        /// first activated.
        /// </summary>
        private string folder;

        /// <summary>
        /// Initializes a new instance of the <see cref="VHDCreateOptions"/> class.
        /// </summary>
        public VHDCreateOptions()
        {
            InitializeComponent();

            Header = Resource.ConfigureVHDOptionsHeaderHeader;
            cbType.Items.AddRange(new object[] { Resource.FixedDiskTypeName, Resource.DynamicDiskTypeName, Resource.DifferencingDiskTypeName });
        }

        /// <summary>
        /// Performs when the wizard page is activated: the first time, the entries show the
        /// defaults the context brings (the folder's new disk, its format, type and size).
        /// </summary>
        protected override void OnPageActivated(WizardPageEvent e)
        {
            base.OnPageActivated(e);

            if (Wizard == null)
                return;

            VirtualDiskOperationContext vhdContext = Wizard.TransientData as VirtualDiskOperationContext;
            if (vhdContext != null && folder == null)
            {
                // The lists and the size are set before the folder, so the context is rebuilt
                // once, by the name, with every entry in place.
                cbFormat.SelectedIndex = vhdContext.Format == VirtualDiskFormat.VHD ? 0 : 1;
                cbType.SelectedIndex = Array.IndexOf(types, vhdContext.Type);
                txtSize.Text = Convert.ToString(vhdContext.MaxSize / gb);
                int slash = vhdContext.Path.LastIndexOf('\\');
                folder = vhdContext.Path.Substring(0, slash + 1);
                txtName.Text = Path.GetFileNameWithoutExtension(vhdContext.Path.Substring(slash + 1));
            }

            AdjustButtons();

            // Creating continues to the summary, so Finish stays off here.
            Wizard.SetCanFinish(false);
        }

        /// <summary>
        /// Adjusts buttons on the wizard bar according to the page state
        /// </summary>
        private void AdjustButtons()
        {
            if (Wizard != null)
                Wizard.SetCanContinue(ValidateEntries(), false);
        }

        /// <summary>
        /// Validates the entries: a name, and a size of 1 to 2048 GB or, for a differencing disk,
        /// a parent
        /// </summary>
        /// <returns>true if the entries are valid, false otherwise</returns>
        private bool ValidateEntries()
        {
            VirtualDiskOperationContext vhdContext = Wizard == null ? null : Wizard.TransientData as VirtualDiskOperationContext;
            if (vhdContext == null)
                return false;

            int newSize;
            bool differencing = vhdContext.Type == VirtualDiskType.Differencing;
            bool isSizeValid = differencing || int.TryParse(txtSize.Text, out newSize) && newSize >= 1 && newSize <= 2048;
            errorProvider.SetError(txtSize, isSizeValid ? null : string.Format(Resource.InvalidExpandSize, 1));

            return txtName.Text.Length > 0 && isSizeValid && (!differencing || txtParent.Text.Length > 0);
        }

        /// <summary>
        /// Runs when any entry changes: the new disk's path in the folder from the name and the
        /// format, its type, and its size or parent
        /// </summary>
        /// <param name="sender">Message source.</param>
        /// <param name="e">Event arguments.</param>
        private void OnSettingsChanged(object sender, EventArgs e)
        {
            VirtualDiskOperationContext vhdContext = Wizard == null ? null : Wizard.TransientData as VirtualDiskOperationContext;
            if (vhdContext == null || folder == null)
                return;

            vhdContext.Format = cbFormat.SelectedIndex == 0 ? VirtualDiskFormat.VHD : VirtualDiskFormat.VHDX;
            vhdContext.Path = Utils.CreatePathWithExtension(folder + txtName.Text, vhdContext.Format == VirtualDiskFormat.VHD ? ".vhd" : ".vhdx");
            vhdContext.Type = types[cbType.SelectedIndex];

            // A differencing disk takes its parent's size; the model reads the parent's path from
            // Source.
            bool differencing = vhdContext.Type == VirtualDiskType.Differencing;
            txtSize.Enabled = !differencing;
            txtParent.Enabled = butBrowse.Enabled = differencing;
            ulong size;
            vhdContext.MaxSize = ulong.TryParse(txtSize.Text, out size) ? size * gb : 0;
            vhdContext.Source = differencing ? txtParent.Text : null;

            AdjustButtons();
        }

        /// <summary>
        /// Performs when user clicks on browse button: picks the parent disk on the host
        /// </summary>
        /// <param name="sender">Message source.</param>
        /// <param name="e">Event arguments.</param>
        private void OnBrowse(object sender, EventArgs e)
        {
            HyperVManager manager = Wizard == null || Wizard.Definition == null ? null : Wizard.Definition.Context as HyperVManager;
            if (manager == null)
                return;

            using (SelectFileDlg selectFile = new SelectFileDlg())
            {
                selectFile.Options = SelectFileOptions.SelectFile;
                selectFile.TargetConnection = new TargetConnection(manager.HyperVHost,
                    manager.Scope != null ? manager.Scope.Options : null);
                selectFile.Filters.Add(new FilterEntry { Name = "Virtual Hard Disks", Filter = ".vhd;.vhdx" });
                selectFile.StartPosition = FormStartPosition.CenterParent;
                if (selectFile.ShowDialog(this) == DialogResult.OK)
                    txtParent.Text = selectFile.SelectedEntry;
            }
        }
    }
}
