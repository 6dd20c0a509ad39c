using System;
using System.Windows.Forms;
using LanreNo.Commander.AssemblyResources;
using LanreNo.Commander.FileBrowser;
using LanreNo.Commander.ManagementObjectModel;
using RalnoTor.UIExtensions.Wizards;
using System.IO;

namespace LanreNo.Commander.Wizards.VirtualDisk
{
    /// <summary>
    /// Provides conversion options for virtual disks (VHD)
    /// </summary>
    internal partial class VHDConvertOptions : WizardPage
    {
        /// <summary>
        /// This comes from the wizard definition context. While it is null, browsing does nothing.
        /// </summary>
        private HyperVManager manager;

        /// <summary>
        /// Initializes a new instance of the <see cref="VHDConvertOptions"/> class.
        /// </summary>
        public VHDConvertOptions()
        {
            InitializeComponent();

            Header = Resource.ConfigureVHDOptionsHeaderHeader;
        }

        /// <summary>
        /// Occurs on wizard changed
        /// </summary>
        protected override void OnWizardChanged()
        {
            base.OnWizardChanged();

            // This is re-read whenever the page moves to another wizard, so OnBrowse uses that
            // wizard's host.
            manager = Wizard != null && Wizard.Definition != null ? 
                Wizard.Definition.Context as HyperVManager : null;
        }

        /// <overloads>
        /// When the wizard page is displayed for the first time, the framework calls the Activated method. 
        /// </overloads>
        /// <summary>
        /// Performs when the wizard page is activated, the framework calls the Activated method.
        /// </summary>
        /// <remarks>Activated occurs after the form is visible.</remarks>
        protected override void OnPageActivated(WizardPageEvent e)
        {
            base.OnPageActivated(e);

            if (Wizard == null)
                return;

            VirtualDiskOperationContext vhdContext = Wizard.TransientData as VirtualDiskOperationContext;

            // Any type other than fixed gets the dynamic wording, matching the opposite-type rule
            // applied when the target is built.
            if (vhdContext != null && vhdContext.Type == VirtualDiskType.Fixed)
                lDescription.Text = Resource.PathToConvertFixedVHD;
            else
                lDescription.Text = Resource.PathToConvertDynamicVHD;

            AdjustButtons();

            // Finishing is possible only after moving on, so this page turns Finish off.
            Wizard.SetCanFinish(false);
        }

        /// <summary>
        /// Adjusts OK button based on user input
        /// </summary>
        private void AdjustButtons()
        {
            if (Wizard == null)
                return;

            // Continue needs a drive-qualified location containing ":", such as "D:\Disks", and a
            // non-empty name.
            bool enable = txtLocation.Text.Length > 0 && txtLocation.Text.Contains(":") && txtName.Text.Length > 0;

            Wizard.SetCanContinue(enable, false);
        }

        /// <summary>
        /// Performs when user clicks on browse button
        /// </summary>
        /// <param name="sender">Message source.</param>
        /// <param name="e">Event arguments.</param>
        private void OnBrowse(object sender, EventArgs e)
        {
            if (Wizard == null || manager == null)
                return;

            // Connect to the appropriate folders
            SelectFileDlg selectFile = new SelectFileDlg();
            selectFile.Options = SelectFileOptions.SelectDirectory;
            // Browsing lists folders on the Hyper-V host through its connection options. A null
            // scope passes no options.
            selectFile.TargetConnection = new TargetConnection(manager.HyperVHost,
                manager.Scope != null ? manager.Scope.Options : null);

            // Select the destination folder
            selectFile.StartPosition = FormStartPosition.CenterParent;
            // Only OK changes the location. Setting the text raises OnLocationChanged, which
            // rebuilds the target.
            if (selectFile.ShowDialog(this) == DialogResult.OK)
                txtLocation.Text = selectFile.SelectedEntry;
        }

        /// <summary>
        /// Performs when user edits new location
        /// </summary>
        /// <param name="sender">Message source.</param>
        /// <param name="e">Event arguments.</param>
        private void OnLocationChanged(object sender, EventArgs e)
        {
            if (Wizard == null)
                return;

            // Both the name box and the location box call this handler, so the target path tracks
            // every keystroke in either.
            VirtualDiskOperationContext context = Wizard.TransientData as VirtualDiskOperationContext;
            if (context == null)
                return;

            string newPath = txtLocation.Text;

            // This adds the separator once. For example, "D:\Disks" or "D:\Disks\" with name
            // "disk1" both give "D:\Disks\disk1" before the extension step.
            if (!newPath.EndsWith(@"\"))
                newPath += @"\";
            newPath += txtName.Text;
            newPath = Utils.CreatePathWithExtension(newPath, ".vhd");

            VirtualDiskOperationContext target = new VirtualDiskOperationContext();
            target.Path = newPath;
            // Only a dynamic source becomes fixed. Every other type becomes dynamic.
            target.Type = (context.Type == VirtualDiskType.Dynamic) ? VirtualDiskType.Fixed : VirtualDiskType.Dynamic;  // convert to opposite
            // A fresh target replaces the previous one on each edit.
            context.Target = target;
            
            AdjustButtons();
        }
    }
}
