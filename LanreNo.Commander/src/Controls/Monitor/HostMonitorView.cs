/*
 * Shows the host processor's monitor state for a period chosen in a drop-down (a day or a month)
 * and refreshes it when the period changes and on a one-minute timer. Initialize stores the
 * manager and hands the processor part the monitoring service from the view's services. It then
 * refreshes once and starts the timer. Each refresh has the part read and judge its data, set its
 * tooltips and report a state, which the label shows and colours.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using LanreNo.Commander.Extendibility.Monitor;
using LanreNo.Commander.ManagementObjectModel;
using LanreNo.Commander.Monitoring;
using LanreNo.Commander.Views;

namespace LanreNo.Commander.Controls.Monitor
{
    /// <summary>
    /// Shows the host's monitor parts for a chosen period (the last day or month) with the state
    /// they judge, read from the main window's <see cref="MonitoringService"/> and refreshed
    /// every minute.
    /// </summary>
    internal sealed class HostMonitorView : CommanderView
    {
        private readonly ComboBox cbPeriod;
        private readonly Label lState;
        private readonly HostProcessor hostProcessor;
        private readonly ToolTip toolTip;
        private readonly Timer timer;
        /// <summary>
        /// Stays null until Initialize, so RefreshData does nothing for selection changes made
        /// before that.
        /// </summary>
        private HyperVManager manager;

        public HostMonitorView()
        {
            this.cbPeriod = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(60, 5), Width = 100 };
            this.cbPeriod.Items.AddRange(new object[] { MonitorPeriod.Day, MonitorPeriod.Month });
            // Day is selected before the handler is attached, so building the view triggers no
            // refresh.
            this.cbPeriod.SelectedIndex = 0;
            this.cbPeriod.SelectedIndexChanged += (sender, e) => this.RefreshData();
            this.lState = new Label { Location = new Point(180, 8), AutoSize = true };

            Panel top = new Panel { Dock = DockStyle.Top, Height = 32 };
            top.Controls.Add(new Label { Text = "Period:", Location = new Point(6, 8), AutoSize = true });
            top.Controls.Add(this.cbPeriod);
            top.Controls.Add(this.lState);

            this.hostProcessor = new HostProcessor { Dock = DockStyle.Top };
            this.toolTip = new ToolTip();
            // 60000 ms is one minute; the timer only starts in Initialize.
            this.timer = new Timer { Interval = 60000 };
            this.timer.Tick += (sender, e) => this.RefreshData();

            this.Controls.Add(this.hostProcessor);
            // Docked controls lay out from the last added, so adding the panel last keeps it above
            // the processor part.
            this.Controls.Add(top);
        }

        /// <summary>
        /// The period shown.
        /// </summary>
        public MonitorPeriod Period
        {
            get
            {
                return (MonitorPeriod)this.cbPeriod.SelectedItem;
            }
            set
            {
                // A value that changes the selected index raises SelectedIndexChanged, which
                // refreshes the view.
                this.cbPeriod.SelectedItem = value;
            }
        }

        /// <summary>
        /// Opens the view on the host of the context and shows its last day.
        /// </summary>
        public override void Initialize(ViewInitializationContext context)
        {
            this.manager = context.Manager;
            // The explicit cast throws if the registered service is of another type.
            this.hostProcessor.Monitor = (MonitoringService)this.ServiceProvider.GetService(typeof(MonitoringService));
            this.RefreshData();
            // Refreshing before starting the timer shows data at once rather than after the first
            // minute.
            this.timer.Start();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The timer and tooltip are not child controls, so the base dispose would not
                // release them; disposing the timer also ends its ticks.
                this.timer.Dispose();
                this.toolTip.Dispose();
            }

            base.Dispose(disposing);
        }

        private void RefreshData()
        {
            if (this.manager == null)
            {
                return;
            }

            // Must run before SetTooltip and State are read, since both use what this refresh
            // reads and judges.
            this.hostProcessor.RefreshData(this.Period, this.manager.GetGuest());
            this.hostProcessor.SetTooltip(this.toolTip, this.Period);
            this.lState.Text = "Processor: " + this.hostProcessor.State;
            // Critical is red, Warning dark orange, and any other state the normal text colour.
            this.lState.ForeColor = this.hostProcessor.State == State.Critical ? Color.Red : this.hostProcessor.State == State.Warning ? Color.DarkOrange : SystemColors.ControlText;
        }
    }
}
