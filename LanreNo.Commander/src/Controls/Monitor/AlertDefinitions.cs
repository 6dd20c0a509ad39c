/*
 * Edits the warning and critical thresholds of one scope's alerts in a monitor configuration.
 * Assigning MonitorConfiguration fills the list with the alerts whose Scope matches, and each row
 * keeps its AlertDefinition in Tag. Scope must therefore be set first, and changing it later does
 * not refill the list. Choosing a row loads its thresholds into the two spinners. Editing a
 * spinner writes both values back into that alert, refreshes the row and notifies Owner.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using LanreNo.Commander.Extendibility.Monitor;

namespace LanreNo.Commander.Controls.Monitor
{
    /// <summary>
    /// Lists the alerts of one scope with their thresholds; the thresholds of the chosen alert
    /// are edited below the list and written straight into the configuration.
    /// </summary>
    internal class AlertDefinitions : UserControl
    {
        private readonly ListView lvAlerts;
        private readonly NumericUpDown nupWarning;
        private readonly NumericUpDown nupCritical;
        private MonitorConfiguration monitorConfiguration;
        /// <summary>
        /// True while a newly chosen alert's thresholds are loaded into the spinners, so the
        /// ValueChanged events that the loading raises are not taken as edits.
        /// </summary>
        private bool ignoreNotifications;

        public AlertDefinitions()
        {
            this.lvAlerts = new ListView { Name = "lvAlerts", Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false };
            this.lvAlerts.Columns.Add("Alert", 170);
            this.lvAlerts.Columns.Add("Warning", 80);
            this.lvAlerts.Columns.Add("Critical", 80);
            this.lvAlerts.SelectedIndexChanged += this.OnSelectedAlertChanged;

            // Both spinners stay disabled until a row is chosen, and they keep the control's
            // default range of 0 to 100 in whole numbers.
            this.nupWarning = new NumericUpDown { Name = "nupWarning", Location = new System.Drawing.Point(70, 6), Width = 60, Enabled = false };
            this.nupCritical = new NumericUpDown { Name = "nupCritical", Location = new System.Drawing.Point(220, 6), Width = 60, Enabled = false };
            this.nupWarning.ValueChanged += this.OnThresholdChanged;
            this.nupCritical.ValueChanged += this.OnThresholdChanged;

            Panel thresholds = new Panel { Dock = DockStyle.Bottom, Height = 34 };
            thresholds.Controls.Add(new Label { Text = "Warning:", Location = new System.Drawing.Point(6, 9), AutoSize = true });
            thresholds.Controls.Add(this.nupWarning);
            thresholds.Controls.Add(new Label { Text = "Critical:", Location = new System.Drawing.Point(156, 9), AutoSize = true });
            thresholds.Controls.Add(this.nupCritical);

            this.Controls.Add(this.lvAlerts);
            this.Controls.Add(thresholds);
        }

        /// <summary>
        /// The scope whose alerts are listed.
        /// </summary>
        public Scope Scope { get; set; }

        /// <summary>
        /// The settings page told of each change.
        /// </summary>
        public MonitorSettingConfigurator Owner { get; set; }

        /// <summary>
        /// The configuration whose alerts are listed; setting it lists them.
        /// </summary>
        public MonitorConfiguration MonitorConfiguration
        {
            get
            {
                return this.monitorConfiguration;
            }
            set
            {
                this.monitorConfiguration = value;
                this.lvAlerts.Items.Clear();
                if (value == null || value.Alerts == null)
                {
                    return;
                }

                foreach (AlertDefinition alert in value.Alerts.Where(a => a.Scope == this.Scope))
                {
                    // The two empty cells are placeholders that UpdateItem fills with the
                    // thresholds right after the row is added.
                    ListViewItem item = new ListViewItem(new[] { alert.Name, string.Empty, string.Empty }) { Tag = alert };
                    this.lvAlerts.Items.Add(item);
                    UpdateItem(item);
                }
            }
        }

        private AlertDefinition SelectedAlert
        {
            get
            {
                // MultiSelect is off, so at most one row is selected; no selection gives null.
                return this.lvAlerts.SelectedItems.Count > 0 ? (AlertDefinition)this.lvAlerts.SelectedItems[0].Tag : null;
            }
        }

        private static void UpdateItem(ListViewItem item)
        {
            AlertDefinition alert = (AlertDefinition)item.Tag;
            // Formatted for the current culture, so a threshold of 2.5 shows as 2,5 under a
            // culture that uses a decimal comma.
            item.SubItems[1].Text = alert.WarningThreshold.ToString(CultureInfo.CurrentCulture);
            item.SubItems[2].Text = alert.CriticalThreshold.ToString(CultureInfo.CurrentCulture);
        }

        private void OnSelectedAlertChanged(object sender, EventArgs e)
        {
            AlertDefinition alert = this.SelectedAlert;
            this.ignoreNotifications = true;
            // With no selection both spinners are disabled and keep their last values.
            this.nupWarning.Enabled = this.nupCritical.Enabled = alert != null;
            if (alert != null)
            {
                this.nupWarning.Value = (decimal)alert.WarningThreshold;
                this.nupCritical.Value = (decimal)alert.CriticalThreshold;
            }

            this.ignoreNotifications = false;
        }

        private void OnThresholdChanged(object sender, EventArgs e)
        {
            AlertDefinition alert = this.SelectedAlert;
            if (this.ignoreNotifications || alert == null)
            {
                return;
            }

            // Both thresholds are written on every edit, so changing only the warning value also
            // stores the critical spinner's value, cast to float.
            alert.WarningThreshold = (float)this.nupWarning.Value;
            alert.CriticalThreshold = (float)this.nupCritical.Value;
            // A selected row exists here because SelectedAlert returned an alert taken from it.
            UpdateItem(this.lvAlerts.SelectedItems[0]);
            if (this.Owner != null)
            {
                // Without an Owner only this notice is skipped; the new thresholds are already in
                // the alert.
                this.Owner.CloseToCancel();
            }
        }
    }
}
