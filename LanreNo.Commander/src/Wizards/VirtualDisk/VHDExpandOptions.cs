using System.Windows.Forms;
using LanreNo.Commander.AssemblyResources;
using LanreNo.Commander.ManagementObjectModel;
using RalnoTor.UIExtensions.Wizards;
using System;

namespace LanreNo.Commander.Wizards.VirtualDisk
{
    /// <summary>
    /// Provides configuration options for expanding virtual disks (VHD)
    /// </summary>
    internal partial class VHDExpandOptions : WizardPage
    {
        /// <summary>
        /// Equals 1073741824 and fits in uint. Multiplying it by a ulong size keeps the result in
        /// ulong.
        /// </summary>
        private const uint gb = 1024 * 1024 * 1024;

        /// <summary>
        /// Initializes a new instance of the <see cref="VHDExpandOptions"/> class.
        /// </summary>
        public VHDExpandOptions()
        {
            InitializeComponent();

            Header = Resource.ConfigureVHDOptionsHeaderHeader;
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

            if (vhdContext != null)
            {
                lCurrentSize.Text = string.Format(Resource.CurrentVHDSize, Utils.FormatSize(vhdContext.MaxSize, UOM.GB));
                // The default is the next whole gigabyte above the current size. For example, a
                // 10.5 GB disk gives 10 + 1 = 11. Setting the text runs OnSizeChanged, which
                // stores the target.
                txtSize.Text = Convert.ToString((vhdContext.MaxSize / gb) + 1);
            }

            AdjustButtons();

            // Expanding continues to the summary, so Finish stays off here.
            Wizard.SetCanFinish(false);
        }

        /// <summary>
        /// Adjusts buttons on the wizard bar according to the page state
        /// </summary>
        private void AdjustButtons()
        {
            bool isSizeValid = ValidateSize();

            if (Wizard != null)
                Wizard.SetCanContinue(isSizeValid, false);
        }

        /// <summary>
        /// Validates size field
        /// </summary>
        /// <returns>true if size is valid, false otherwise</returns>
        private bool ValidateSize()
        {
            if (Wizard == null)
                return false;

            VirtualDiskOperationContext vhdContext = Wizard.TransientData as VirtualDiskOperationContext;
            if (vhdContext == null)
                return false;

            // Integer division truncates, so the minimum always exceeds the current size. For
            // example, exactly 20 GB gives 21.
            int min = (int)(vhdContext.MaxSize / gb) + 1;
            int newSize;
            // Empty, non-numeric, too-small or over-2048 input all fail. The upper limit matches
            // the "2048 GB max" label.
            if (!int.TryParse(txtSize.Text, out newSize) || newSize < min || newSize > 2048)
            {
                // The message shows the computed minimum so the user sees the lowest accepted
                // value.
                errorProvider.SetError(txtSize, string.Format(Resource.InvalidExpandSize, min));
                return false;
            }
            else
                errorProvider.SetError(txtSize, null);

            return true;
        }

        /// <summary>
        /// Runs when VHD size is changed
        /// </summary>
        /// <param name="sender">Message source.</param>
        /// <param name="e">Event arguments.</param>
        private void OnSizeChanged(object sender, EventArgs e)
        {
            // Invalid input only updates the error and the Continue state. A new target is built
            // only from a value that passed validation.
            if (!ValidateSize())
            {
                AdjustButtons();
                return;
            }

            if (Wizard == null)
                return;

            VirtualDiskOperationContext vhdContext = Wizard.TransientData as VirtualDiskOperationContext;
            if (vhdContext == null)
                return;

            VirtualDiskOperationContext target = new VirtualDiskOperationContext();
            // After validation the text is an integer from min to 2048, so the conversion
            // succeeds. For example, 25 gives 26843545600 bytes, and 2048 GB fits easily in ulong.
            target.MaxSize = txtSize.Text.Length == 0 ? 0 : Convert.ToUInt64(txtSize.Text) * gb;            
            vhdContext.Target = target;

            AdjustButtons();
        }
    }
}
