/*
 * Shows the replication settings gathered by the earlier wizard pages as rows of names and values,
 * and switches the wizard's Finish on and off. Each activation rebuilds the rows from the settings
 * in the wizard's TransientData and turns Finish on. Leaving for an earlier page turns Finish off
 * again.
 */
using System;
using System.Windows.Forms;

using LanreNo.Commander.ManagementObjectModel;

using RalnoTor.UIExtensions.Wizards;

namespace LanreNo.Commander.Wizards.EnableReplication
{
    /// <summary>
    /// Last page of the enable-replication wizard: lists the settings collected; Finish enables
    /// the replication.
    /// </summary>
    internal class Summary : ReplicationWizardPage
    {
        private ListView lvSummary;

        public Summary()
        {
            this.Header = "Completing the Enable Replication Wizard";
            this.StepName = "Summary";
            this.lvSummary = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, HeaderStyle = ColumnHeaderStyle.Nonclickable };
            this.lvSummary.Columns.Add("Setting", 220);
            this.lvSummary.Columns.Add("Value", 320);
            this.Controls.Add(this.lvSummary);
            this.Font = new System.Drawing.Font("Tahoma", 9F);
        }

        /// <summary>
        /// Lists the settings and lets the wizard finish.
        /// </summary>
        protected override void OnPageActivated(WizardPageEvent e)
        {
            base.OnPageActivated(e);
            if (Settings == null)
            {
                return;
            }

            this.lvSummary.BeginUpdate();
            // The rows are cleared first, so coming back to this page after changing an earlier
            // one shows the current values and never duplicates rows.
            this.lvSummary.Items.Clear();
            this.AddRow("Virtual machine", Settings.VirtualSystemName);
            this.AddRow("Replica server", Settings.RecoveryConnection);
            this.AddRow("Port", Settings.RecoveryConnectionPort.ToString());
            this.AddRow("Authentication", Settings.AuthenticationType == ReplicationAuthentication.Certificate ? "Certificate-based (HTTPS)" : "Integrated Windows (HTTP)");
            this.AddRow("Compression", Settings.CompressData ? "Enabled" : "Disabled");
            // A window of 0 reads "Only the latest"; a window of 4 reads "4 hourly".
            this.AddRow("Recovery points", Settings.RecoveryWindow == 0 ? "Only the latest" : String.Format("{0} hourly", Settings.RecoveryWindow));
            this.AddRow("VSS copy frequency", Settings.ApplicationConsistentSnapshotInterval == 0 ? "None" : String.Format("Every {0} hours", Settings.ApplicationConsistentSnapshotInterval));
            // Offline shows where the copy is exported to; any other method shows its enum name,
            // e.g. "Online".
            this.AddRow("Initial replication", Settings.InitialReplicationMethod == InitialReplicationMethod.Offline ?
                "Exported to " + Settings.InitialReplicationExportLocation : Settings.InitialReplicationMethod.ToString());
            this.lvSummary.EndUpdate();

            if (Wizard != null)
            {
                Wizard.SetCanFinish(true);
            }
        }

        protected override void OnPageDeactivated(bool isCancelable, WizardPageEvent e)
        {
            base.OnPageDeactivated(isCancelable, e);
            // Only a move to a page with a lower index turns Finish off; any other move leaves it
            // on.
            if (Wizard != null && e.NewPageIndex < Index)
            {
                Wizard.SetCanFinish(false);
            }
        }

        private void AddRow(string name, string value)
        {
            // A null value becomes an empty cell, so every row still gets its second column.
            this.lvSummary.Items.Add(new ListViewItem(new[] { name, value ?? String.Empty }));
        }
    }
}
