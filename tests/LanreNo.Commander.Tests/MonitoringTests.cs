/*
 * Drives the host monitoring UI against a monitoring service that keeps its configuration in a
 * file of the test's own. The view test hands the service to the view through a service container,
 * saves new alert thresholds through the service and changes the view's period. It then checks the
 * month figures and the threshold state label. The other tests check a processor part given no
 * monitor, and that settings saved by one settings dialog appear in a second dialog opened on the
 * same file.
 */
using System;
using System.ComponentModel.Design;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using LanreNo.Commander.Controls;
using LanreNo.Commander.Controls.Monitor;
using LanreNo.Commander.Extendibility.Monitor;
using LanreNo.Commander.ManagementObjectModel;
using LanreNo.Commander.Monitoring;
using LanreNo.Commander.Views;
using Xunit;

namespace LanreNo.Commander.Tests
{
    [Collection("UI")]
    public class MonitoringTests
    {
        // A host of its own, so other tests' machine changes don't move its counters.
        private const string Host = "127.0.0.1";

        /// <summary>
        /// xUnit creates a new instance for each test, so the random folder under the temp path
        /// gives each test its own configuration file.
        /// </summary>
        private readonly string configurationFile = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName(), "Monitor.config");

        /// <summary>
        /// Searches the whole control tree by name and takes the first match; First throws when
        /// nothing matches, and the cast throws when the control has another type.
        /// </summary>
        private static T Find<T>(Control root, string name) where T : Control
        {
            // The host alerts' controls come before the guest alerts' ones.
            return (T)root.Controls.Find(name, true).First();
        }

        [Fact]
        public void HostMonitorViewShowsTheDayAndMonthLoadWithTheStateOfTheThresholds()
        {
            using (var manager = new HyperVManager(Host, null, null))
            using (var service = new MonitoringService(Host, this.configurationFile))
            using (var view = new HostMonitorView())
            {
                // The view is given the service through this container, which is set before
                // Initialize is called.
                var services = new ServiceContainer();
                services.AddService(typeof(MonitoringService), service);
                view.ServiceProvider = services;
                view.Initialize(new ViewInitializationContext { Target = Host, Manager = manager });

                // Web Server runs 2 virtual processors at 7% on the host's 8 logical processors.
                ListView processors = Find<ListView>(view, "lvProcessors");
                Assert.Equal(new[] { "2.00%", "0.00%", "2.00%" }, processors.Items[0].SubItems.Cast<ListViewItem.ListViewSubItem>().Skip(1).Select(s => s.Text));
                Assert.Equal(new[] { "7.00%", "1.00%", "8.00%" }, processors.Items[1].SubItems.Cast<ListViewItem.ListViewSubItem>().Skip(1).Select(s => s.Text));
                Assert.Contains(view.Controls[1].Controls.OfType<Label>(), label => label.Text == "Processor: Normal");

                MonitorConfiguration configuration = service.LoadConfiguration();
                AlertDefinition virtualAlert = configuration.Alerts.Single(a => a.Id == AlertIds.HostVirtualProcessorAlertId);
                // With warning at 5 and critical at 8, the month value of 8.00% read below meets
                // the critical threshold, and the label turns to Critical.
                virtualAlert.WarningThreshold = 5;
                virtualAlert.CriticalThreshold = 8;
                service.SaveConfiguration(configuration);
                // The month figures and the saved thresholds are asserted only after this period
                // change.
                view.Period = MonitorPeriod.Month;

                Assert.Equal("8.00%", processors.Items[1].SubItems[3].Text);
                Assert.Contains(view.Controls[1].Controls.OfType<Label>(), label => label.Text == "Processor: Critical");
            }
        }

        [Fact]
        public void HostProcessorWithoutMonitorHasNotEnoughData()
        {
            using (var part = new HostProcessor())
            {
                // With null as the monitor the part has no data, so its state is NotEnoughData and
                // the first value cell is left empty.
                part.RefreshData(MonitorPeriod.Day, null);
                Assert.Equal(State.NotEnoughData, part.State);
                Assert.Equal(string.Empty, Find<ListView>(part, "lvProcessors").Items[0].SubItems[1].Text);
            }
        }

        [Fact]
        public void SettingsDialogSavesThresholdActionsAndMailAndShowsThemOnReopening()
        {
            using (var dialog = new MonitorSettingsDlg(new MonitoringService(Host, this.configurationFile)))
            {
                // The dialog is shown before its controls are searched and changed, and the first
                // alert is selected so that the warning value applies to it.
                dialog.Show();
                Find<ListView>(dialog, "lvAlerts").Items[0].Selected = true;
                Find<NumericUpDown>(dialog, "nupWarning").Value = 50;
                dialog.Controls.OfType<TabControl>().Single().SelectedIndex = 1;
                Find<CheckBox>(dialog, "chkPostWarningEventLog").Checked = true;
                Find<CheckBox>(dialog, "chkSendErrorEMail").Checked = true;
                Find<TextBox>(dialog, "txSMTPServerAddress").Text = "mail.example.com";
                Find<TextBox>(dialog, "txtPort").Text = "587";
                Assert.Equal("Cancel", Find<Button>(dialog, "btnClose").Text);
                Find<Button>(dialog, "btnSave").PerformClick();
            }

            // A fresh service and dialog on the same file show that the choices were saved, not
            // just kept by the first dialog; the close button now reads Close instead of Cancel.
            using (var dialog = new MonitorSettingsDlg(new MonitoringService(Host, this.configurationFile)))
            {
                dialog.Show();
                Assert.Equal("50", Find<ListView>(dialog, "lvAlerts").Items[0].SubItems[1].Text);
                dialog.Controls.OfType<TabControl>().Single().SelectedIndex = 1;
                Assert.True(Find<CheckBox>(dialog, "chkPostWarningEventLog").Checked);
                Assert.False(Find<CheckBox>(dialog, "chkSendWarningEMail").Checked);
                Assert.True(Find<CheckBox>(dialog, "chkSendErrorEMail").Checked);
                Assert.Equal("mail.example.com", Find<TextBox>(dialog, "txSMTPServerAddress").Text);
                Assert.Equal("587", Find<TextBox>(dialog, "txtPort").Text);
                Assert.Equal("Close", Find<Button>(dialog, "btnClose").Text);
            }
        }

        [Fact]
        public void MailPortThatIsNotANumberIsSavedAsPort25()
        {
            var service = new MonitoringService(Host, this.configurationFile);
            using (var dialog = new MonitorSettingsDlg(service))
            {
                dialog.Show();
                Find<TextBox>(dialog, "txtPort").Text = "smtp";
                Find<Button>(dialog, "btnSave").PerformClick();
            }

            // A port text that is not a number is stored as 25, and it is read back through the
            // same service.
            Assert.Equal((short)25, service.LoadConfiguration().MailNotificationConfig.Port);
        }
    }
}
