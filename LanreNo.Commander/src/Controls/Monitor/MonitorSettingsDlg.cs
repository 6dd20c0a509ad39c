/*
 * Edits the monitoring service's configuration on two tab pages, Alerts and Actions, that share
 * one configuration object loaded when the dialog is built. Save stays disabled until a page
 * reports a change; that change also turns Close into Cancel. Save writes the configuration
 * through the service and closes the dialog with OK. Close or Esc closes it with Cancel and writes
 * nothing through the service.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using LanreNo.Commander.Extendibility.Monitor;
using LanreNo.Commander.Monitoring;

namespace LanreNo.Commander.Controls.Monitor
{
    /// <summary>
    /// The monitor settings: the alerts' thresholds and the actions on warnings and errors, as
    /// pages over a copy of the <see cref="MonitoringService"/>'s configuration. Save writes the
    /// copy back; Close (Cancel once something changed) drops it.
    /// </summary>
    internal sealed class MonitorSettingsDlg : Form
    {
        private readonly MonitoringService service;
        /// <summary>
        /// The one instance both pages edit and Save writes.
        /// </summary>
        private readonly MonitorConfiguration configuration;
        private readonly Button btnSave;
        private readonly Button btnClose;

        public MonitorSettingsDlg(MonitoringService service)
        {
            this.service = service;
            this.configuration = service.LoadConfiguration();

            TabControl tabControl = new TabControl { Dock = DockStyle.Fill };
            this.AddPage(tabControl, "Alerts", new AlertsConfigurator());
            this.AddPage(tabControl, "Actions", new ActionsConfigurator());

            // Enabled only by OnConfigurationChanged, so nothing is saved before a page reports a
            // change.
            this.btnSave = new Button { Name = "btnSave", Text = "&Save", Enabled = false, Location = new Point(220, 8) };
            this.btnClose = new Button { Name = "btnClose", Text = "Close", DialogResult = DialogResult.Cancel, Location = new Point(305, 8) };
            this.btnSave.Click += this.OnSave;
            Panel buttons = new Panel { Dock = DockStyle.Bottom, Height = 40 };
            buttons.Controls.Add(this.btnSave);
            buttons.Controls.Add(this.btnClose);

            this.Controls.Add(tabControl);
            // Added after the fill-docked tabs, the bottom panel lays out first and the tabs take
            // the space left.
            this.Controls.Add(buttons);
            this.Text = "Monitor Settings";
            this.ClientSize = new Size(395, 360);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.StartPosition = FormStartPosition.CenterParent;
            // Esc acts as Close, giving DialogResult.Cancel without saving.
            this.CancelButton = this.btnClose;
        }

        private void AddPage(TabControl tabControl, string title, MonitorSettingConfigurator configurator)
        {
            // Every page gets the same instance, so an edit on one page is in what Save writes for
            // both.
            configurator.MonitorConfiguration = this.configuration;
            configurator.Dock = DockStyle.Fill;
            configurator.ConfigurationChanged += this.OnConfigurationChanged;
            TabPage page = new TabPage(title);
            page.Controls.Add(configurator);
            tabControl.TabPages.Add(page);
        }

        private void OnConfigurationChanged(object sender, EventArgs e)
        {
            // The button keeps this text for the rest of the dialog's life; nothing resets it.
            this.btnClose.Text = "Cancel";
            this.btnSave.Enabled = true;
        }

        private void OnSave(object sender, EventArgs e)
        {
            this.service.SaveConfiguration(this.configuration);
            // Setting the result closes the modal dialog; if saving throws, this line is not
            // reached and the dialog stays open.
            this.DialogResult = DialogResult.OK;
        }
    }
}
