using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Forms;
using LanreNo.Commander.Extendibility.Monitor;
using LanreNo.Commander.ManagementObjectModel;

namespace LanreNo.Commander.Controls.Monitor
{
    /// <summary>
    /// A part of a monitor view: it reads its indicators' histories from <see cref="Monitor"/>
    /// for a period, judges them into a <see cref="State"/> and shows them.
    /// </summary>
    internal abstract class MonitorViewPart : UserControl
    {
        /// <summary>
        /// The histories last read, by indicator; null when there was nothing to read from.
        /// </summary>
        protected Dictionary<Guid, object> monitorModel;

        private readonly Dictionary<Guid, MonitorDataInfo> dataInfos = new Dictionary<Guid, MonitorDataInfo>();

        /// <summary>
        /// The data source the histories and the alert thresholds come from.
        /// </summary>
        public IMonitorDataSource Monitor { get; set; }

        /// <summary>
        /// The state the last refresh judged.
        /// </summary>
        public State State { get; private set; }

        /// <summary>
        /// Reads the histories for a period, judges the state and updates the controls.
        /// </summary>
        /// <param name="period">The period to show.</param>
        /// <param name="guestsInfo">The host's guests.</param>
        public void RefreshData(MonitorPeriod period, ReadOnlyCollection<GuestInfo> guestsInfo)
        {
            this.dataInfos.Clear();
            this.monitorModel = this.GetMonitorData(period);
            this.State = this.GetNewState(this.monitorModel, guestsInfo);
            this.UpdateControls(period);
        }

        /// <summary>
        /// Sets the part's tooltips for a period.
        /// </summary>
        public void SetTooltip(ToolTip tooltip, MonitorPeriod period)
        {
            this.SetTooltipCore(tooltip, period);
        }

        protected abstract Dictionary<Guid, object> GetMonitorData(MonitorPeriod period);

        protected abstract State GetNewState(Dictionary<Guid, object> newData, ReadOnlyCollection<GuestInfo> guestsInfo);

        protected abstract void UpdateControls(MonitorPeriod period);

        protected abstract void SetTooltipCore(ToolTip tooltip, MonitorPeriod period);

        /// <summary>
        /// Reads an indicator's history (a float[]) for a period and keeps its time span for
        /// <see cref="GetMonitorDataInfo"/>.
        /// </summary>
        protected object GetMonitorValue(Guid indicator, MonitorPeriod period)
        {
            DateTime start, end;
            float[] values = this.Monitor.GetValues(indicator, period, out start, out end);
            this.dataInfos[indicator] = new MonitorDataInfo(start, end, period);
            return values;
        }

        /// <summary>
        /// Gets the time span of the history last read for an indicator; an empty one when none
        /// was read.
        /// </summary>
        protected MonitorDataInfo GetMonitorDataInfo(Guid indicator)
        {
            MonitorDataInfo info;
            return this.dataInfos.TryGetValue(indicator, out info) ? info : new MonitorDataInfo();
        }

        /// <summary>
        /// Judges a value against an alert's thresholds. The thresholds and condition passed in
        /// are the defaults; when the configuration defines the alert, they are replaced by its
        /// own.
        /// </summary>
        protected State EvaluateThreshold(float value, Guid alertId, ref float warningThreshold, ref float criticalThreshold, ref Condition condition)
        {
            MonitorConfiguration configuration = this.Monitor != null ? this.Monitor.Configuration : null;
            AlertDefinition alert = configuration != null && configuration.Alerts != null ? configuration.Alerts.FirstOrDefault(a => a.Id == alertId) : null;
            if (alert != null)
            {
                warningThreshold = alert.WarningThreshold;
                criticalThreshold = alert.CriticalThreshold;
                condition = alert.Condition;
            }

            if (value >= criticalThreshold)
            {
                return State.Critical;
            }

            return value >= warningThreshold ? State.Warning : State.Normal;
        }

        /// <summary>
        /// Combines two states into the worse of them: critical over warning over the first.
        /// </summary>
        protected static State CombineStates(State first, State second)
        {
            if (first == State.Critical || second == State.Critical)
            {
                return State.Critical;
            }

            return first == State.Warning || second == State.Warning ? State.Warning : first;
        }
    }
}
