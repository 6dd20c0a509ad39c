/*
 * Moves the recovery history between the wizard's shared ReplicationSettings and the page's
 * controls. Activation reads the window and interval into the radio buttons and spinners, and
 * deactivation writes them back. UpdateControlsState enables the spinners and check box only under
 * additional recovery points.
 */
using System;
using System.Windows.Forms;

using RalnoTor.UIExtensions.Wizards;

namespace LanreNo.Commander.Wizards.EnableReplication
{
    /// <summary>
    /// Wizard page for the recovery points the replica keeps: only the latest, or one an hour for
    /// a number of hours, and how often one of them is an application-consistent (VSS) copy.
    /// </summary>
    internal class ConfigureRecoveryHistory : ReplicationWizardPage
    {
        private RadioButton rbutLatestOnly;
        private RadioButton rbutAdditional;
        private NumericUpDown nudRecoveryHours;
        private CheckBox chkSnapshots;
        private NumericUpDown nudSnapshotHours;

        public ConfigureRecoveryHistory()
        {
            this.Header = "Configure Recovery History";
            this.StepName = "Recovery History";
            InitializeComponent();
        }

        /// <summary>
        /// Shows the settings' recovery history.
        /// </summary>
        protected override void OnPageActivated(WizardPageEvent e)
        {
            base.OnPageActivated(e);
            if (Settings == null)
            {
                return;
            }

            // A window above 0 hours selects additional points; 0 selects only the latest.
            this.rbutAdditional.Checked = Settings.RecoveryWindow > 0;
            this.rbutLatestOnly.Checked = Settings.RecoveryWindow == 0;
            // Clamped because a NumericUpDown throws on a Value outside its Minimum and Maximum: a
            // window of 0 shows 1, and 48 shows 24.
            this.nudRecoveryHours.Value = Math.Max(1, Math.Min(24, (int)Settings.RecoveryWindow));
            this.chkSnapshots.Checked = Settings.ApplicationConsistentSnapshotInterval > 0;
            // Same clamping, to 1 through 12; an interval of 0 leaves the box unchecked and shows
            // 1.
            this.nudSnapshotHours.Value = Math.Max(1, Math.Min(12, Settings.ApplicationConsistentSnapshotInterval));
            this.UpdateControlsState();
        }

        /// <summary>
        /// Keeps the choices in the settings: a recovery window of 0 hours keeps only the latest
        /// point; an interval of 0 takes no application-consistent copies.
        /// </summary>
        protected override void OnPageDeactivated(bool isCancelable, WizardPageEvent e)
        {
            base.OnPageDeactivated(isCancelable, e);
            if (Settings == null)
            {
                return;
            }

            Settings.RecoveryWindow = this.rbutAdditional.Checked ? (ushort)this.nudRecoveryHours.Value : (ushort)0;
            // The check box keeps its check while disabled, so the additional choice is tested
            // too; latest only stores 0 even when the box is checked.
            Settings.ApplicationConsistentSnapshotInterval = this.rbutAdditional.Checked && this.chkSnapshots.Checked ? (int)this.nudSnapshotHours.Value : 0;
        }

        private void UpdateControlsState()
        {
            this.nudRecoveryHours.Enabled = this.rbutAdditional.Checked;
            this.chkSnapshots.Enabled = this.rbutAdditional.Checked;
            this.nudSnapshotHours.Enabled = this.rbutAdditional.Checked && this.chkSnapshots.Checked;
        }

        /// <summary>
        /// Only rbutAdditional and the check box are hooked; choosing latest only unchecks
        /// rbutAdditional, which raises its CheckedChanged.
        /// </summary>
        private void InitializeComponent()
        {
            Label lDescription = new Label { AutoSize = true, Location = new System.Drawing.Point(10, 20), Text = "Specify the number of recovery points to keep on the replica server." };
            this.rbutLatestOnly = new RadioButton { AutoSize = true, Location = new System.Drawing.Point(10, 56), Text = "Only the latest recovery point", Checked = true };
            this.rbutAdditional = new RadioButton { AutoSize = true, Location = new System.Drawing.Point(10, 86), Text = "Additional hourly recovery points" };
            Label lHours = new Label { AutoSize = true, Location = new System.Drawing.Point(39, 120), Text = "Number of additional recovery points (hours):" };
            this.nudRecoveryHours = new NumericUpDown { Location = new System.Drawing.Point(340, 116), Width = 60, Minimum = 1, Maximum = 24, Value = 1 };
            this.chkSnapshots = new CheckBox { AutoSize = true, Location = new System.Drawing.Point(39, 156), Text = "Replicate an incremental VSS copy every (hours):" };
            this.nudSnapshotHours = new NumericUpDown { Location = new System.Drawing.Point(340, 152), Width = 60, Minimum = 1, Maximum = 12, Value = 4 };
            EventHandler changed = (sender, e) => this.UpdateControlsState();
            this.rbutAdditional.CheckedChanged += changed;
            this.chkSnapshots.CheckedChanged += changed;
            this.Controls.AddRange(new Control[] { lDescription, this.rbutLatestOnly, this.rbutAdditional, lHours, this.nudRecoveryHours, this.chkSnapshots, this.nudSnapshotHours });
            this.Font = new System.Drawing.Font("Tahoma", 9F);
            this.Size = new System.Drawing.Size(578, 400);
        }
    }
}
