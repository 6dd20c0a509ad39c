/*
 * Shows hypervisor processor load for a host by pairing guest and hypervisor run-time indicators
 * for logical and for virtual processors, always treating their sum as the total. GetMonitorData
 * samples the four indicators into a dictionary, and GetNewState turns the latest logical and
 * virtual totals into an alert state. UpdateControls reads the inherited monitorModel to fill a
 * two-row list and two charts with their caption labels. The list rows are created once in
 * InitializeListView, with the logical processor as row 0 and the virtual processor as row 1;
 * UpdateListView depends on that order.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.Collections.ObjectModel;
using LanreNo.Commander.ManagementObjectModel;
using LanreNo.Commander.Extendibility.Monitor;

namespace LanreNo.Commander.Controls.Monitor
{
    internal partial class HostProcessor : MonitorViewPart
    {
        #region Private Fields

        /// <summary>
        /// Sizes the list columns; it stays null until InitializeListView runs, which is why
        /// OnSizeChanged checks it.
        /// </summary>
        private ListViewHeader processorHeader;
        #endregion

        #region Constructors

        public HostProcessor()
        {
            // Must run first so that pbImage and lvProcessors exist before the image and the list
            // are set up.
            this.InitializeComponent();

            Bitmap image = AssemblyResources.Resource.GuestCPU;
            image.MakeTransparent();
            this.pbImage.Image = image;

            this.InitializeListView();
        }

        #endregion
        #region Overriden Members

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);

            //avoid exception due to SizeChanged event before head reference initialization
            if (this.processorHeader != null)
            {
                // Refits the list columns to the new control width.
                this.processorHeader.AdjustColumnWidths();
            }
        }

        /// <summary>
        /// Returns null when no monitor is attached. Each indicator is fetched in turn, and the
        /// first exception ends the sequence silently, leaving only the entries stored before it.
        /// If a logical indicator fails, GetNewState reports NotEnoughData; if only a virtual one
        /// fails, it reports PartialData.
        /// </summary>
        protected override Dictionary<Guid, object> GetMonitorData(MonitorPeriod period)
        {
            if (this.Monitor == null)
            {
                return null;
            }

            Dictionary<Guid, object> monitorData = new Dictionary<Guid, object>();

            try
            {
                monitorData[MonitoredIndicators.HypervisorLogicalProcessorHypervisor] = 
                    this.GetMonitorValue(MonitoredIndicators.HypervisorLogicalProcessorHypervisor, period);

                monitorData[MonitoredIndicators.HypervisorLogicalProcessorGuest] =
                    this.GetMonitorValue(MonitoredIndicators.HypervisorLogicalProcessorGuest, period);

                monitorData[MonitoredIndicators.HypervisorVirtualProcessorHypervisor] =
                    this.GetMonitorValue(MonitoredIndicators.HypervisorVirtualProcessorHypervisor, period);

                monitorData[MonitoredIndicators.HypervisorVirtualProcessorGuest] =
                    this.GetMonitorValue(MonitoredIndicators.HypervisorVirtualProcessorGuest, period);
            }
            catch
            {
            }

            return monitorData;
        }

        protected override State GetNewState(Dictionary<Guid, object> newData, ReadOnlyCollection<GuestInfo> guestsInfo)
        {
            // Logical data is required for any evaluation, while missing virtual data is reported
            // separately as PartialData.
            if (newData == null ||
                !newData.ContainsKey(MonitoredIndicators.HypervisorLogicalProcessorHypervisor) ||
                !newData.ContainsKey(MonitoredIndicators.HypervisorLogicalProcessorGuest))
            {
                return State.NotEnoughData;
            }

            if (!newData.ContainsKey(MonitoredIndicators.HypervisorVirtualProcessorGuest) ||
                !newData.ContainsKey(MonitoredIndicators.HypervisorVirtualProcessorHypervisor))
            {
                return State.PartialData;
            }

            // Logical load is the last guest sample plus the last hypervisor sample, and a null or
            // empty array adds 0. For example, guest 35.5 plus hypervisor 4.5 gives 40.
            float newCpu = 0;
            float[] values = (float[])newData[MonitoredIndicators.HypervisorLogicalProcessorGuest];
            if (values != null && values.Length > 0)
            {
                newCpu += values[values.Length - 1];
            }

            values = (float[])newData[MonitoredIndicators.HypervisorLogicalProcessorHypervisor];
            if (values != null && values.Length > 0)
            {
                newCpu += values[values.Length - 1];
            }
            
            // Virtual load is built the same way from the last virtual guest and virtual
            // hypervisor samples.
            float newVirtualCpu = 0;
            values = (float[])newData[MonitoredIndicators.HypervisorVirtualProcessorGuest];
            if (values != null && values.Length > 0)
            {
                newVirtualCpu += values[values.Length - 1];
            }

            values = (float[])newData[MonitoredIndicators.HypervisorVirtualProcessorHypervisor];
            if (values != null && values.Length > 0)
            {
                newVirtualCpu += values[values.Length - 1];
            }
            
            // Passed by ref, so EvaluateThreshold may overwrite them; they are reset to these
            // defaults before the second evaluation.
            float warningThreshold = 60f;
            float criticalThreshold = 90f;
            Condition condition = Condition.InRange;

            State state = this.EvaluateThreshold(newCpu, AlertIds.HostLogicalProcessorAlertId, ref warningThreshold, 
                ref criticalThreshold, ref condition);

            // A critical logical load is final, and the virtual load is not evaluated at all.
            if (state == State.Critical)
            {
                return state;
            }

            warningThreshold = 60f;
            criticalThreshold = 90f;
            condition = Condition.InRange;

            // Combine with previous
            state = CombineStates(state, EvaluateThreshold(newVirtualCpu,
                AlertIds.HostVirtualProcessorAlertId, ref warningThreshold,
                ref criticalThreshold, ref condition));

            return state;
        }

        /// <summary>
        /// Both steps read monitorModel rather than the data passed to GetNewState.
        /// </summary>
        protected override void UpdateControls(MonitorPeriod period)
        {
            this.UpdateListView();
            this.UpdateCharts();
        }

        protected override void SetTooltipCore(ToolTip tooltip, MonitorPeriod period)
        {
            if (tooltip == null)
            {
                return;
            }

            string helpText;

            // Only Day and Month have help text; any other period sets an empty tooltip, clearing
            // the earlier one.
            switch (period)
            {
                case MonitorPeriod.Day:
                    helpText = AssemblyResources.Resource.LastDayCPUHistoryToolTip;
                    break;

                case MonitorPeriod.Month:
                    helpText = AssemblyResources.Resource.LastMonthCPUHistoryToolTip;
                    break;

                default:
                    helpText = string.Empty;
                    break;
            }

            // Applied to the control, both charts and their container; the list and the image keep
            // whatever tooltip they had.
            tooltip.SetToolTip(this, helpText);
            tooltip.SetToolTip(this.chLogicalProcessor, helpText);
            tooltip.SetToolTip(this.chVirtualProcessor, helpText);
            tooltip.SetToolTip(this.chartContainer, helpText);
        }

        #endregion
        #region Private Members

        #region ListView Data

        private void InitializeListView()
        {
            if (this.lvProcessors == null)
            {
                return;
            }

            // Supplies one width value and one header text for each of the four columns:
            // processor, guest, hypervisor and total run time.
            this.processorHeader = new ListViewHeader(this.lvProcessors, new [] { 9, 10, 10, 10 },
                new [] { AssemblyResources.Resource.MonitorHeaderProcessor,
                    AssemblyResources.Resource.MonitorHeaderGuestRuntime,
                    AssemblyResources.Resource.MonitorHeaderHyperVRuntime,
                    AssemblyResources.Resource.MonitorHeaderTotalRuntime });
            this.processorHeader.InitializeListViewHeader();

            // Row 0 is the logical processor and row 1 the virtual processor, matching the indexes
            // used in UpdateListView. The three blank cells are filled later by
            // UpdateRunningValues.
            this.lvProcessors.Items.AddRange(new System.Windows.Forms.ListViewItem[] {
                new System.Windows.Forms.ListViewItem(new [] { AssemblyResources.Resource.MonitorEntryLogicalProcessor, "", "", "" }),
                new System.Windows.Forms.ListViewItem(new [] { AssemblyResources.Resource.MonitorEntryVirtualProcessor, "", "", "" })
            });

            // Sizes the columns again now that the rows exist.
            this.processorHeader.AdjustColumnWidths();
        }

        private void UpdateListView()
        {
            string[] logicalRunningValues = this.GetRunningValues(
                MonitoredIndicators.HypervisorLogicalProcessorGuest, MonitoredIndicators.HypervisorLogicalProcessorHypervisor);
            // Row 0 takes the logical processor values.
            this.UpdateRunningValues(0, logicalRunningValues);

            string[] virtualRunningValues = this.GetRunningValues(
                MonitoredIndicators.HypervisorVirtualProcessorGuest, MonitoredIndicators.HypervisorVirtualProcessorHypervisor);
            // Row 1 takes the virtual processor values.
            this.UpdateRunningValues(1, virtualRunningValues);
        }

        /// <summary>
        /// Anything other than exactly three values, including the empty array GetRunningValues
        /// returns when data is missing, clears the row's value cells. Stale percentages are
        /// therefore not left on screen.
        /// </summary>
        private void UpdateRunningValues(int index, string[] values)
        {
            //for empty data set
            if (values == null || values.Length != 3 || index < 0 || index >= this.lvProcessors.Items.Count)
            {
                if (this.lvProcessors != null && index < this.lvProcessors.Items.Count)
                {
                    // Starts at 1 so the processor name in column 0 is kept.
                    for (int i = 1; i < this.lvProcessors.Items[index].SubItems.Count; i++)
                    {
                        this.lvProcessors.Items[index].SubItems[i].Text = string.Empty;
                    }
                }
                
                return;
            }

            for (int i = 0; i < values.Length; i++)
            {
                // values[i] goes into column i + 1, leaving column 0 with the row name.
                this.lvProcessors.Items[index].SubItems[i + 1].Text = values[i];
            }
        }

        /// <summary>
        /// Returns guest, hypervisor and total percentages from the last sample of each series, or
        /// an empty array when either series is missing or empty or their lengths differ. For
        /// example, 35.5 and 4.5 become "35.50%", "4.50%" and "40.00%"; formatting follows the
        /// current culture.
        /// </summary>
        private string[] GetRunningValues(Guid indicatorGuestRuntime, Guid indicatorHyperVRuntime)
        {
            if (this.monitorModel == null || !this.monitorModel.ContainsKey(indicatorGuestRuntime) ||
                !this.monitorModel.ContainsKey(indicatorHyperVRuntime))
            {
                return new string[0];
            }

            float[] values = (float[])this.monitorModel[indicatorGuestRuntime];
            if (values == null || values.Length == 0)
            {
                return new string[0];
            }

            float[] hypervValues = (float[])this.monitorModel[indicatorHyperVRuntime];
            if (hypervValues == null || values.Length != hypervValues.Length)
            {
                return new string[0];
            }

            return new string[] {
                string.Format("{0:F2}%", values[values.Length - 1]),
                string.Format("{0:F2}%", hypervValues[hypervValues.Length - 1]),
                string.Format("{0:F2}%", (hypervValues[hypervValues.Length - 1] + values[values.Length - 1]))
            };
        }

        #endregion
        #region Charts Data

        /// <summary>
        /// Each label shows the newest total, or is blank when there is no data. Each chart gets up
        /// to 100 summed points on a fixed 0–100 scale, with start, end and period taken from the
        /// hypervisor indicator of the pair.
        /// </summary>
        private void UpdateCharts()
        {
            float[] totalData = this.GetNormalizedTotals(MonitoredIndicators.HypervisorLogicalProcessorGuest,
                MonitoredIndicators.HypervisorLogicalProcessorHypervisor, 100);
            if (totalData != null && totalData.Length > 0)
            {
                this.lLogicalProcessorUtilization.Text = string.Format("{0}: {1:F2}%", AssemblyResources.Resource.MonitorStatusLogicalProcessor,
                    totalData[totalData.Length - 1]);
            }
            else
            {
                this.lLogicalProcessorUtilization.Text = string.Empty;
            }

            MonitorDataInfo data = this.GetMonitorDataInfo(MonitoredIndicators.HypervisorLogicalProcessorHypervisor);
            // Called even when totalData is empty, so the chart also receives the no-data case.
            this.chLogicalProcessor.DisplayData(totalData, 0, 100, data.Start, data.End, data.Period);

            totalData = this.GetNormalizedTotals(MonitoredIndicators.HypervisorVirtualProcessorGuest,
                MonitoredIndicators.HypervisorVirtualProcessorHypervisor, 100);
            if (totalData != null && totalData.Length > 0)
            {
                this.lVirtualProcessorUtilization.Text = string.Format("{0}: {1:F2}%", AssemblyResources.Resource.MonitorStatusVirtualProcessor,
                    totalData[totalData.Length - 1]);
            }
            else
            {
                this.lVirtualProcessorUtilization.Text = string.Empty;
            }

            data = this.GetMonitorDataInfo(MonitoredIndicators.HypervisorVirtualProcessorHypervisor);
            this.chVirtualProcessor.DisplayData(totalData, 0, 100, data.Start, data.End, data.Period);
        }

        /// <summary>
        /// Adds guest and hypervisor values point by point and keeps only the newest maxEntries
        /// sums. Missing, empty or mismatched series give an empty array, as in GetRunningValues.
        /// </summary>
        private float[] GetNormalizedTotals(Guid indicatorGuestRuntime, Guid indicatorHyperVRuntime, int maxEntries)
        {
            if (this.monitorModel == null || !this.monitorModel.ContainsKey(indicatorGuestRuntime)
                || !this.monitorModel.ContainsKey(indicatorHyperVRuntime))
            {
                return new float[0];
            }

            float[] runningValues = (float[])this.monitorModel[indicatorGuestRuntime];
            if (runningValues == null || runningValues.Length == 0)
            {
                return new float[0];
            }

            float[] hypervValues = (float[])this.monitorModel[indicatorHyperVRuntime];
            if (hypervValues == null || runningValues.Length != hypervValues.Length)
            {
                return new float[0];
            }

            int allValuesCount = runningValues.Length;

            float[] results = new float[Math.Min(allValuesCount, maxEntries)];
            // Fill the data with the last 'length' values
            int startIndex = allValuesCount >= maxEntries ? allValuesCount - maxEntries : 0;
            for (int i = 0; i < results.Length; i++)
            {
                results[i] = runningValues[startIndex + i] + hypervValues[startIndex + i];
            }

            return results;
        }

        #endregion
        #endregion
    }
}
