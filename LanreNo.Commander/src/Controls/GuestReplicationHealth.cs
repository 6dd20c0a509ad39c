/*
 * Shows a guest's replication details: mode, state, server connection, last sync time, last test
 * failover, the health of the first statistics instance, and a counters list with one row per
 * statistics instance. Setting Model calls Bind, which clears the display when no statistics are
 * available, fills the labels, and rebuilds the list only when its rows no longer match the
 * current instances by reference. The field lastHealth keeps the health shown by the previous Bind
 * so the status icon is reloaded only when the health changes. The reset button asks for
 * confirmation through the owner view's UI service before asking the model to reset its
 * statistics.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using LanreNo.Commander.AssemblyResources;
using LanreNo.Commander.ManagementObjectModel;
using LanreNo.Commander.Views;
using LanreNo.Diagnostic.ExceptionHandling;

namespace LanreNo.Commander.Controls
{
    internal partial class GuestReplicationHealth : UserControl, IReplicationCategoryContent
    {
        /// <summary>
        /// Health applied by the previous Bind; Bind compares against it to avoid reloading the
        /// status bitmap when the health has not changed, and ClearData puts it back to Unknown.
        /// </summary>
        private ReplicationHealth lastHealth;
        /// <summary>
        /// Stays null until the constructor creates it after InitializeComponent, which already
        /// sets Size and so fires OnSizeChanged; that override checks for null for this reason.
        /// </summary>
        private ListViewHeader countersListHeader;

        #region Constructors

        public GuestReplicationHealth()
        {
            InitializeComponent();

            // Starting at Unknown means the first known health always differs, so its icon gets
            // loaded.
            lastHealth = ReplicationHealth.Unknown;

            Bitmap img = Resource.GuestReplicationImage;
            img.MakeTransparent();
            this.pbImage.Image = img;

            // Six columns: the interval text followed by the five values AddInstanceRow adds as
            // subitems, in the same order; the integer array holds one value per column, so both
            // arrays and the row layout must change together.
            countersListHeader = new ListViewHeader(
                lvCounters,
                new int[] { 5, 2, 2, 2, 2, 2 },
                new string[] { 
                    Resource.ReplicationStatsIntervalHeader,
                    Resource.ReplicationStatsTotalCyclesAttemptedHeader,
                    Resource.ReplicationStatsCyclesMissedHeader,
                    Resource.ReplicationStatsTotalErrorsHeader,
                    Resource.ReplicationStatsAverageLatencyHeader,
                    Resource.ReplicationStatsAverageSizeHeader });
            countersListHeader.InitializeListViewHeader();

            img = Resource.ImageReset;
            img.MakeTransparent();
            butReset.Image = img;
        }

        #endregion

        #region Properties

        public GuestStatusPart Owner
        {
            get;
            set;
        }

        private GuestDefinition model;

        public GuestDefinition Model
        {
            get
            {
                return model;
            }
            set
            {
                // Every assignment rebinds at once, even when the same object is assigned again,
                // so reassigning is how fresh statistics get displayed.
                model = value;
                Bind();
            }
        }

        public object Context
        {
            get;
            set;
        }

        #endregion

        #region Methods (IReplicationCategoryContent interface)

        public void OnCategoryRemoved()
        {
            // This content always refuses removal by raising an exception through the exception
            // policy.
            ExceptionPolicy.RaiseException(new InvalidOperationException("This content can't be removed"));
        }

        #endregion

        #region Methods (protected)

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }

                // The picture boxes are disposed here as well as through the base class.
                if (pbImage != null)
                {
                    pbImage.Dispose();
                }

                if (pbxHealth != null)
                {
                    pbxHealth.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            if (countersListHeader != null)
            {
                // Column widths are recomputed whenever the control is resized.
                countersListHeader.AdjustColumnWidths();
            }
        }

        #endregion

        #region Methods (private)

        private void Bind()
        {
            ReplicationStatistics statistics;
            // Short-circuit evaluation means the statistics are read only when the model is
            // non-null and reports a value for that property; a missing value or a null result
            // clears everything.
            if (!HasReplicationStatistics(this.Model)
                || (statistics = this.Model.ReplicationStatistics) == null)
            {
                ClearData();
                return;
            }

            this.lTypeData.Text = Utils.GetReplicationModeAsString(statistics.ReplicationMode);
            this.lStateData.Text = Utils.GetReplicationStateAsString(statistics.ReplicationState);

            // In Recovery mode the row is relabelled and shows the recovery connection; every
            // other mode shows the primary connection.
            if (statistics.ReplicationMode == ReplicationMode.Recovery)
            {
                this.lServer.Text = Resource.ReplicaServerLabel;
                this.lServerData.Text = statistics.RecoveryConnection;
            }
            else
            {
                this.lServer.Text = Resource.PrimaryServerLabel;
                this.lServerData.Text = statistics.PrimaryConnection;
            }

            // Times not later than 1 January 1900 are treated as never set and shown as empty
            // text.
            DateTime minDate = new DateTime(1900, 1, 1);

            if (statistics.LastCrashConsistentReplicationTime > minDate)
            {
                this.lLastTimeSyncData.Text = statistics.LastCrashConsistentReplicationTime.ToString();
            }
            else
            {
                this.lLastTimeSyncData.Text = string.Empty;
            }

            // Only the first instance drives the health row and the test failover time; an empty
            // or null array yields null.
            ReplicationStatisticsInstance lastInstance = 
                statistics.Statistics != null && statistics.Statistics.Length > 0 ?
                statistics.Statistics[0] : null;

            // With no instances the health, failover time and list are cleared, but type, state,
            // server and sync time stay filled.
            if (lastInstance == null)
            {
                pbxHealth.Visible = false;
                this.lReplicationHealthData.Text = string.Empty;
                this.lLastTestFailoverData.Text = string.Empty;
                this.lvCounters.Items.Clear();
                return;
            }
            if (lastInstance.MonitoringIntervalReplicationHealth != ReplicationHealth.Unknown)
            {
                this.lReplicationHealthData.Text =
                    Utils.GetReplicationHealthAsString(lastInstance.MonitoringIntervalReplicationHealth);

                // The bitmap is replaced only on a change, for example Ok followed by Warning; Ok
                // followed by Ok keeps the current image.
                if (lastHealth != lastInstance.MonitoringIntervalReplicationHealth)
                {
                    this.pbxHealth.Visible = true;

                    // Any health other than Ok or Warning (and not Unknown) gets the critical
                    // image.
                    Bitmap healthImage =
                        (lastInstance.MonitoringIntervalReplicationHealth == ReplicationHealth.Ok) ?
                            Resource.StatusOKImage :
                            ((lastInstance.MonitoringIntervalReplicationHealth == ReplicationHealth.Warning) ?
                                Resource.StatusWarningImage :
                                Resource.StatusCriticalImage);
                    // Magenta pixels of the status bitmap become transparent.
                    healthImage.MakeTransparent(Color.Magenta);
                    this.pbxHealth.Image = healthImage;
                }
            }
            else
            {
                lReplicationHealthData.Text = string.Empty;
                pbxHealth.Visible = false;
            }

            lastHealth = lastInstance.MonitoringIntervalReplicationHealth;

            if (lastInstance.LastPreflightReplicaTime > minDate)
            {
                this.lLastTestFailoverData.Text = lastInstance.LastPreflightReplicaTime.ToString();
            }
            else
            {
                this.lLastTestFailoverData.Text = string.Empty;
            }

            // The list is kept when it has as many rows as there are instances and each row's Tag
            // is the very same instance object; a new array holding equal but different objects
            // still forces a rebuild.
            bool needAdd = lvCounters.Items.Count != statistics.Statistics.Length;
            if (!needAdd)
            {
                int i;

                for (i = 0; i < statistics.Statistics.Length; i++)
                {
                    if (lvCounters.Items[i].Tag != (object)statistics.Statistics[i])
                    {
                        needAdd = true;
                        break;
                    }
                }
            }

            if (!needAdd)
            {
                return;
            }

            // BeginUpdate and EndUpdate batch the clear and refill into one repaint.
            this.lvCounters.BeginUpdate();

            this.lvCounters.Items.Clear();
            int t;

            for (t = 0; t < statistics.Statistics.Length; t++)
            {
                AddInstanceRow(statistics.Statistics[t]);
            }

            this.lvCounters.EndUpdate();
        }

        private void ClearData()
        {
            lastHealth = ReplicationHealth.Unknown;
            // The type label falls back to the loading text, the same text the designer gives it
            // at start-up.
            this.lTypeData.Text = Resource.LoadingData;
            this.lStateData.Text = string.Empty;
            this.lServerData.Text = string.Empty;
            this.lLastTimeSyncData.Text = string.Empty;
            this.lLastTestFailoverData.Text = string.Empty;
            this.lReplicationHealthData.Text = string.Empty;
            pbxHealth.Visible = false;

            this.lvCounters.Items.Clear();
        }

        private static bool HasReplicationStatistics(GuestDefinition model)
        {
            return model != null && model.HasPropertyValue("ReplicationStatistics");
        }

        private void AddInstanceRow(ReplicationStatisticsInstance instance)
        {
            // A skipped null instance leaves fewer rows than instances, so the count check in Bind
            // triggers a rebuild on every later Bind.
            if (instance == null)
            {
                return;
            }

            string interval = string.Format("{0} - {1}",
                instance.StartStatisticTime, instance.EndStatisticTime);
            ListViewItem instanceRow = new ListViewItem(interval);
            instanceRow.Tag = instance;

            ListViewItem.ListViewSubItem[] subItems = new ListViewItem.ListViewSubItem[5];
            // Cycles attempted is misses plus successes, for example 3 missed and 17 succeeded
            // gives 20.
            subItems[0] = new ListViewItem.ListViewSubItem(instanceRow,
                (instance.ReplicationMissCount + instance.ReplicationSuccessCount).ToString());
            subItems[1] = new ListViewItem.ListViewSubItem(instanceRow,
                instance.ReplicationMissCount.ToString());
            // Total errors adds replication, network and application-consistent snapshot errors.
            subItems[2] = new ListViewItem.ListViewSubItem(instanceRow,
                (instance.ReplicationErrorCount + instance.NetworkErrorCount + instance.ApplicationConsistentSnapshotErrorCount).ToString());

            // Average latency divides the total latency ticks by the success count; with no
            // successes it shows a zero TimeSpan rather than dividing by zero.
            TimeSpan average =
                instance.ReplicationSuccessCount > 0 ? 
                    new TimeSpan(instance.ReplicationLatency.Ticks / instance.ReplicationSuccessCount) :
                    new TimeSpan();
            subItems[3] = new ListViewItem.ListViewSubItem(instanceRow,
                average.ToString());

            // With 10 successes and 52428800 bytes replicated this gives 5242880 bytes, which
            // becomes 5.00 after the division by 1048576.
            double averageSize =
                instance.ReplicationSuccessCount > 0 ?
                    instance.ReplicationSize / instance.ReplicationSuccessCount :
                    0;
            averageSize /= 1048576.0; // 1MB = 1048576bytes
            subItems[4] = new ListViewItem.ListViewSubItem(instanceRow, averageSize.ToString("F2"));

            instanceRow.SubItems.AddRange(subItems);
            this.lvCounters.Items.Add(instanceRow);
        }

        #region Methods (reset boton)

        /// <summary>
        /// Used while the mouse is over the reset button: a popup style with a one-pixel border
        /// using the default empty color.
        /// </summary>
        private void ApplyPopupStyle()
        {
            this.butReset.FlatStyle = FlatStyle.Popup;
            this.butReset.FlatAppearance.BorderColor = new Color();
            this.butReset.FlatAppearance.BorderSize = 1;
        }

        private void RemovePopupStyle()
        {
            this.butReset.FlatStyle = FlatStyle.Flat;
            // Back to flat with a zero-width border colored like the control background, so the
            // button blends in again.
            this.butReset.FlatAppearance.BorderColor = this.BackColor;
            this.butReset.FlatAppearance.BorderSize = 0;
        }

        private void OnResetStatistics(object sender, EventArgs e)
        {
            // Without a model there is nothing to reset.
            if (this.Model == null)
            {
                return;
            }
            CommanderView view = Utils.GetOwnerView(this);
            // The reset runs only when an owner view with a UI service exists and the user answers
            // Yes; any other case returns silently.
            if (view == null || view.UIService == null ||
                view.UIService.ShowMessage(Resource.ConfirmResetReplicationStatistics,
                                           Resource.DefaultCaption,
                                           MessageBoxButtons.YesNo,
                                           MessageBoxIcon.Question) != System.Windows.Forms.DialogResult.Yes)
            {
                return;
            }
            this.Model.ResetReplicationStatistics(false);
        }

        private void OnResetButtonMouseEnter(object sender, EventArgs e)
        {
            ApplyPopupStyle();
        }

        private void OnResetButtonMouseLeave(object sender, EventArgs e)
        {
            RemovePopupStyle();
        }
        #endregion

        #endregion
    }
}
