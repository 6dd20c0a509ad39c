/*
 * Moves the initial-copy choices between the wizard's shared ReplicationSettings and the page's
 * controls. Activation reads the settings into the radio buttons, folder box and time picker, and
 * deactivation writes them back. UpdateControlsState runs after activation and on each radio or
 * folder-text change; it enables controls and tells the wizard whether it may continue.
 */
using System;
using System.Windows.Forms;

using LanreNo.Commander.ManagementObjectModel;

using RalnoTor.UIExtensions.Wizards;

namespace LanreNo.Commander.Wizards.EnableReplication
{
    /// <summary>
    /// Wizard page for the initial copy: sent over the network, exported to a folder on the
    /// primary server (to be carried to the replica server and imported there), or an existing
    /// copy on the replica server; sent at once or at a time of day.
    /// </summary>
    internal class ChooseInitialReplicationMethod : ReplicationWizardPage
    {
        private RadioButton rbutNetwork;
        private RadioButton rbutExport;
        private TextBox txtExportLocation;
        private RadioButton rbutBackup;
        private RadioButton rbutImmediately;
        private RadioButton rbutScheduled;
        private DateTimePicker dtpStartTime;

        public ChooseInitialReplicationMethod()
        {
            this.Header = "Choose Initial Replication Method";
            this.StepName = "Initial Replication";
            InitializeComponent();
        }

        /// <summary>
        /// Shows the settings' method and start.
        /// </summary>
        protected override void OnPageActivated(WizardPageEvent e)
        {
            base.OnPageActivated(e);
            if (Settings == null)
            {
                return;
            }

            InitialReplicationMethod method = Settings.InitialReplicationMethod;
            // Network is checked whenever neither export nor backup is, so both Online and
            // OnlineScheduled land on it.
            this.rbutExport.Checked = method == InitialReplicationMethod.Offline;
            this.rbutBackup.Checked = method == InitialReplicationMethod.OnlineUseBackupCopy || method == InitialReplicationMethod.OnlineUseBackupCopyScheduled;
            this.rbutNetwork.Checked = !this.rbutExport.Checked && !this.rbutBackup.Checked;
            // Offline and Online leave the start at immediately.
            this.rbutScheduled.Checked = method == InitialReplicationMethod.OnlineScheduled || method == InitialReplicationMethod.OnlineUseBackupCopyScheduled;
            this.rbutImmediately.Checked = !this.rbutScheduled.Checked;
            this.txtExportLocation.Text = Settings.InitialReplicationExportLocation ?? String.Empty;
            // A start time already past keeps the picker's own value, an hour after the page was
            // built; the wizard's default StartTime of now is already past by activation.
            if (Settings.StartTime > DateTime.Now)
            {
                this.dtpStartTime.Value = Settings.StartTime;
            }
            // Called directly because no CheckedChanged fires when the checks already match, which
            // would leave the Continue state unset.
            this.UpdateControlsState();
        }

        /// <summary>
        /// Keeps the method, export folder and start time in the settings.
        /// </summary>
        protected override void OnPageDeactivated(bool isCancelable, WizardPageEvent e)
        {
            base.OnPageDeactivated(isCancelable, e);
            if (Settings == null)
            {
                return;
            }

            // Under export the Scheduled button is only disabled, not unchecked, so it is tested
            // again here. Export with Scheduled checked still gives Offline and a start of now.
            bool scheduled = this.rbutScheduled.Checked && !this.rbutExport.Checked;
            Settings.InitialReplicationMethod = this.rbutExport.Checked ? InitialReplicationMethod.Offline
                : this.rbutBackup.Checked ? (scheduled ? InitialReplicationMethod.OnlineUseBackupCopyScheduled : InitialReplicationMethod.OnlineUseBackupCopy)
                : (scheduled ? InitialReplicationMethod.OnlineScheduled : InitialReplicationMethod.Online);
            // Any method but export clears the folder to null.
            Settings.InitialReplicationExportLocation = this.rbutExport.Checked ? this.txtExportLocation.Text : null;
            Settings.StartTime = scheduled ? this.dtpStartTime.Value : DateTime.Now;
        }

        /// <summary>
        /// An export needs its folder; an export is sent at once.
        /// </summary>
        private void UpdateControlsState()
        {
            this.txtExportLocation.Enabled = this.rbutExport.Checked;
            this.rbutScheduled.Enabled = !this.rbutExport.Checked;
            this.dtpStartTime.Enabled = this.rbutScheduled.Checked && !this.rbutExport.Checked;
            if (Wizard != null)
            {
                // Continue is blocked only by an export with an empty folder; the folder text is
                // not checked further.
                Wizard.SetCanContinue(!this.rbutExport.Checked || this.txtExportLocation.Text.Length > 0, false);
            }
        }

        /// <summary>
        /// One handler on all five radio buttons and the folder box reruns UpdateControlsState on
        /// every change.
        /// </summary>
        private void InitializeComponent()
        {
            Label lDescription = new Label { AutoSize = true, Location = new System.Drawing.Point(10, 20), Text = "Choose how the initial copy of the virtual machine reaches the replica server." };
            this.rbutNetwork = new RadioButton { AutoSize = true, Location = new System.Drawing.Point(10, 52), Text = "Send the initial copy over the network", Checked = true };
            this.rbutExport = new RadioButton { AutoSize = true, Location = new System.Drawing.Point(10, 80), Text = "Send the initial copy using external media, exported to:" };
            this.txtExportLocation = new TextBox { Location = new System.Drawing.Point(39, 106), Width = 400 };
            this.rbutBackup = new RadioButton { AutoSize = true, Location = new System.Drawing.Point(10, 140), Text = "Use an existing virtual machine on the replica server as the initial copy" };
            GroupBox gbStart = new GroupBox { Location = new System.Drawing.Point(10, 180), Size = new System.Drawing.Size(540, 100), Text = "Start" };
            this.rbutImmediately = new RadioButton { AutoSize = true, Location = new System.Drawing.Point(12, 24), Text = "Start replication immediately", Checked = true };
            this.rbutScheduled = new RadioButton { AutoSize = true, Location = new System.Drawing.Point(12, 54), Text = "Start replication on:" };
            this.dtpStartTime = new DateTimePicker { Location = new System.Drawing.Point(200, 52), Width = 220, Format = DateTimePickerFormat.Custom, CustomFormat = "g", Value = DateTime.Now.AddHours(1) };
            gbStart.Controls.AddRange(new Control[] { this.rbutImmediately, this.rbutScheduled, this.dtpStartTime });
            EventHandler changed = (sender, e) => this.UpdateControlsState();
            foreach (RadioButton button in new[] { this.rbutNetwork, this.rbutExport, this.rbutBackup, this.rbutImmediately, this.rbutScheduled })
            {
                button.CheckedChanged += changed;
            }
            this.txtExportLocation.TextChanged += changed;
            this.Controls.AddRange(new Control[] { lDescription, this.rbutNetwork, this.rbutExport, this.txtExportLocation, this.rbutBackup, gbStart });
            this.Font = new System.Drawing.Font("Tahoma", 9F);
            this.Size = new System.Drawing.Size(578, 400);
        }
    }
}
