/*
 * Shows a guest's extended replication statistics as labels for mode, state, primary and replica
 * connections, last sync time and health, plus a list with one row per statistics interval.
 * Assigning Model runs Bind. Bind either resets the panel to its loading state through ClearData
 * or fills the labels from ExtendedReplicationStatistics. The first statistics entry alone drives
 * the health display and the preflight sync time, and the counter list is rebuilt only when its
 * rows no longer match the entries by reference. Bind and ClearData share lastHealth so that the
 * health icon is reloaded only when the health value changes. The reset button asks for
 * confirmation through the owner view's UI service before asking the model to reset its
 * statistics, and its border toggles between popup and flat styles as the pointer enters and
 * leaves.
 */
namespace LanreNo.Commander.Controls
{
    using System;
    using System.ComponentModel;
    using System.Drawing;
    using System.Windows.Forms;
    using LanreNo.Commander.AssemblyResources;
    using LanreNo.Commander.ManagementObjectModel;
    using LanreNo.Commander.Views;
    using LanreNo.Diagnostic.ExceptionHandling;
    using Utils = LanreNo.Commander.Utils;

    /// <summary>
    /// Owner and Context are only stored by this class and are never read in it, and the panel
    /// refreshes only when Model is assigned.
    /// </summary>
    internal class GuestExtendedReplicationHealth : UserControl, IReplicationCategoryContent
    {
        /// <summary>
        /// Backing field for Model, which Bind and the reset handler read through the property.
        /// </summary>
        private GuestDefinition model;
        /// <summary>
        /// Built in the constructor after InitializeComponent has run, so it is null during
        /// InitializeComponent.
        /// </summary>
        private ListViewHeader countersListHeader;
        /// <summary>
        /// Health of the first statistics entry at the last bind, or Unknown after ClearData. Bind
        /// compares the next health against it to decide whether the icon image must be replaced.
        /// </summary>
        private ReplicationHealth lastHealth;

        private IContainer components;
        private PictureBox pbImage;
        private TableLayoutPanel dataPanel;
        private Label lTypeData;
        private Label lType;
        private Label lState;
        private Label lStateData;
        private Label lServer;
        private Label lServerData;
        private Label lReplicaServer;
        private Label lReplicaServerData;
        private Label lLastTimeSync;
        private Label lLastTimeSyncData;
        private Label lReplicationHealth;
        private Panel panelStatus;
        private Label lReplicationHealthData;
        private ExtendedListView lvCounters;
        private PictureBox pbxHealth;
        private Label lCounters;
        private Button butReset;

        public GuestExtendedReplicationHealth()
        {
            this.InitializeComponent();

            // Starting at Unknown makes the first known health load its icon.
            this.lastHealth = ReplicationHealth.Unknown;

            var image = AssemblyResources.Resource.GuestReplicationImage;
            image.MakeTransparent();

            this.pbImage.Image = image;

            // The two arrays are paired by index, one entry per column.
            this.countersListHeader = new ListViewHeader(
                this.lvCounters,
                new[] { 5, 2, 2, 2, 2, 2 },
                new[]
                {
                    AssemblyResources.Resource.ReplicationStatsIntervalHeader,
                    AssemblyResources.Resource.ReplicationStatsTotalCyclesAttemptedHeader,
                    AssemblyResources.Resource.ReplicationStatsCyclesMissedHeader,
                    AssemblyResources.Resource.ReplicationStatsTotalErrorsHeader,
                    AssemblyResources.Resource.ReplicationStatsAverageLatencyHeader,
                    AssemblyResources.Resource.ReplicationStatsAverageSizeHeader
                });
            this.countersListHeader.InitializeListViewHeader();

            image = AssemblyResources.Resource.ImageReset;
            image.MakeTransparent();

            this.butReset.Image = image;
        }

        /// <summary>
        /// Settable by callers but not read anywhere in this class.
        /// </summary>
        public GuestStatusPart Owner { get; set; }

        public GuestDefinition Model
        {
            get
            {
                return this.model;
            }

            set
            {
                this.model = value;
                // Every assignment rebinds the panel at once.
                this.Bind();
            }
        }

        public object Context { get; set; }

        /// <summary>
        /// This category content is fixed, so removal is reported as an error.
        /// </summary>
        public void OnCategoryRemoved()
        {
            ExceptionPolicy.RaiseException(new InvalidOperationException("This content can't be removed"));
        }

        /// <summary>
        /// The two picture boxes are disposed explicitly before base.Dispose releases the rest of
        /// the control.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (this.components != null)
                {
                    this.components.Dispose();
                }

                if (this.pbImage != null)
                {
                    this.pbImage.Dispose();
                }

                if (this.pbxHealth != null)
                {
                    this.pbxHealth.Dispose();
                }
            }

            base.Dispose(disposing);
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);

            // The header is built after InitializeComponent, which can already raise a size
            // change.
            if (this.countersListHeader != null)
            {
                this.countersListHeader.AdjustColumnWidths();
            }
        }

        /// <summary>
        /// Fills the labels in a fixed order: mode, state and connections, then the
        /// crash-consistent time, then health and preflight time from the first entry, and finally
        /// the counter rows. Each step after the guard can end the method early, leaving the later
        /// parts as they were.
        /// </summary>
        private void Bind()
        {
            ReplicationStatistics replicationStats;

            // Without a model or extended replication settings the panel shows the loading text
            // and nothing else.
            if (!HasReplicationStatistics(this.Model)
                || (replicationStats = this.Model.ExtendedReplicationStatistics) == null)
            {
                this.ClearData();
                return;
            }

            this.lTypeData.Text = Utils.GetReplicationModeAsString(replicationStats.ReplicationMode);
            this.lStateData.Text = Utils.GetReplicationStateAsString(replicationStats.ReplicationState);
            this.lServerData.Text = replicationStats.PrimaryConnection;
            this.lReplicaServerData.Text = replicationStats.RecoveryConnection;

            var minDate = new DateTime(1900, 1, 1);

            // Dates on or before 1900-01-01 count as unset and leave the label blank.
            if (replicationStats.LastCrashConsistentReplicationTime > minDate)
            {
                this.lLastTimeSyncData.Text = replicationStats.LastCrashConsistentReplicationTime.ToString();
            }
            else
            {
                this.lLastTimeSyncData.Text = string.Empty;
            }

            // A null or empty array yields no instance. Every entry, not only this one, later
            // becomes a counter row.
            ReplicationStatisticsInstance instance = replicationStats.Statistics != null && replicationStats.Statistics.Length > 0
                ? replicationStats.Statistics[0]
                : null;

            // With no interval entries, the health, sync time and counters are all blanked, even
            // if a crash-consistent time was set above.
            if (instance == null)
            {
                this.pbxHealth.Visible = false;
                this.lReplicationHealthData.Text = string.Empty;
                this.lLastTimeSyncData.Text = string.Empty;
                this.lvCounters.Items.Clear();
                return;
            }

            // An Unknown health hides the icon and blanks the text instead of mapping it to a
            // caption.
            if (instance.MonitoringIntervalReplicationHealth != ReplicationHealth.Unknown)
            {
                this.lReplicationHealthData.Text = Utils.GetReplicationHealthAsString(instance.MonitoringIntervalReplicationHealth);

                // The icon is reloaded only when health differs from the last bound value, so
                // repeated binds with the same health keep the current image.
                if (this.lastHealth != instance.MonitoringIntervalReplicationHealth)
                {
                    this.pbxHealth.Visible = true;
                    // OK and Warning have their own images; any other known value shows the
                    // critical image.
                    var image = instance.MonitoringIntervalReplicationHealth == ReplicationHealth.Ok ? AssemblyResources.Resource.StatusOKImage :
                        (instance.MonitoringIntervalReplicationHealth == ReplicationHealth.Warning ? AssemblyResources.Resource.StatusWarningImage : AssemblyResources.Resource.StatusCriticalImage);
                    // Magenta pixels become transparent.
                    image.MakeTransparent(Color.Magenta);
                    this.pbxHealth.Image = image;
                }
            }
            else
            {
                this.lReplicationHealthData.Text = string.Empty;
                this.pbxHealth.Visible = false;
            }

            // Recorded even when Unknown, so a later return to a known value is seen as a change
            // and shows the icon again.
            this.lastHealth = instance.MonitoringIntervalReplicationHealth;

            // A set preflight time replaces the crash-consistent time shown above; otherwise that
            // time stays.
            if (instance.LastPreflightReplicaTime > minDate)
            {
                this.lLastTimeSyncData.Text = instance.LastPreflightReplicaTime.ToString();
            }

            // check if the replication data need to be refreshed
            bool updateCounters = this.lvCounters.Items.Count != replicationStats.Statistics.Length;

            // Rows are compared to the entries by reference through each row's Tag, so the list is
            // rebuilt only when the count or some instance object differs.
            if (!updateCounters)
            {
                // check content of the array
                for (int i = 0; i < replicationStats.Statistics.Length; i++)
                {
                    // Indexing Items by i is in range here because the counts were found equal.
                    if (!object.ReferenceEquals(this.lvCounters.Items[i].Tag, replicationStats.Statistics[i]))
                    {
                        updateCounters = true;
                        break;
                    }
                }
            }

            // When nothing changed, the rows and any selection in them stay as they are, while the
            // labels above have already been refreshed.
            if (!updateCounters)
            {
                return;
            }

            // Suppresses redraws while the rows are cleared and re-added.
            this.lvCounters.BeginUpdate();

            // Rows are rebuilt in entry order, so row i corresponds to Statistics[i] for the
            // reference check on the next bind.
            this.lvCounters.Items.Clear();

            // populate counters
            for (int i = 0; i < replicationStats.Statistics.Length; i++)
            {
                this.AddInstanceRow(replicationStats.Statistics[i]);
            }

            this.lvCounters.EndUpdate();
        }

        /// <summary>
        /// Puts the panel back into its loading state. Only the type label gets the loading text,
        /// and every other field is blanked and the health icon is hidden.
        /// </summary>
        private void ClearData()
        {
            // Resetting to Unknown forces the next bind with a known health to reload the icon.
            this.lastHealth = ReplicationHealth.Unknown;
            this.lTypeData.Text = AssemblyResources.Resource.LoadingData;
            this.lStateData.Text = string.Empty;
            this.lServerData.Text = string.Empty;
            this.lReplicaServerData.Text = string.Empty;
            this.lLastTimeSyncData.Text = string.Empty;
            this.lReplicationHealthData.Text = string.Empty;
            this.pbxHealth.Visible = false;
            this.lvCounters.Items.Clear();
        }

        /// <summary>
        /// Statistics are read only when there is a model and it reports a value for the
        /// ExtendedReplicationSettings property.
        /// </summary>
        private static bool HasReplicationStatistics(GuestDefinition model)
        {
            return model != null && model.HasPropertyValue("ExtendedReplicationSettings");
        }

        private void AddInstanceRow(ReplicationStatisticsInstance instance)
        {
            // A null entry adds no row, so the list then holds fewer rows than there are entries.
            if (instance == null)
            {
                return;
            }

            // Start and end times use their default string forms, joined by " - ".
            var dates = string.Format("{0} - {1}", instance.StartStatisticTime, instance.EndStatisticTime);
            // The Tag holds the instance so Bind can detect unchanged data by reference.
            var row = new ListViewItem(dates) { Tag = instance };

            // Five subitems follow the interval text; their order must match the captions given to
            // the header after the interval one.
            var subitems = new ListViewItem.ListViewSubItem[5];
            var span = new TimeSpan();

            // Attempted cycles are the missed plus the successful ones.
            subitems[0] = new ListViewItem.ListViewSubItem(
                row,
                (instance.ReplicationMissCount + instance.ReplicationSuccessCount).ToString());
            subitems[1] = new ListViewItem.ListViewSubItem(row, instance.ReplicationMissCount.ToString());
            // The errors column sums replication, network and application-consistent snapshot
            // errors.
            subitems[2] = new ListViewItem.ListViewSubItem(
                row,
                (instance.ReplicationErrorCount + instance.NetworkErrorCount + instance.ApplicationConsistentSnapshotErrorCount).ToString());
            
            // Average latency is total latency over successful cycles, e.g. 30 s over 3 successes
            // gives 00:00:10. With no successes it shows zero rather than dividing by zero.
            span = instance.ReplicationSuccessCount > 0 ? new TimeSpan(instance.ReplicationLatency.Ticks / instance.ReplicationSuccessCount) : new TimeSpan();
            subitems[3] = new ListViewItem.ListViewSubItem(row, span.ToString());

            // get the replica size in MBytes
            double replicaSize = instance.ReplicationSuccessCount > 0 ? instance.ReplicationSize / instance.ReplicationSuccessCount : 0d;
            // Converts bytes to megabytes (1024 × 1024), e.g. 3,145,728 bytes shows as "3.00".
            replicaSize /= 1048576d;
            // F2 gives two decimals, formatted with the current culture's decimal separator.
            subitems[4] = new ListViewItem.ListViewSubItem(row, replicaSize.ToString("F2"));

            row.SubItems.AddRange(subitems);

            this.lvCounters.Items.Add(row);
        }

        /// <summary>
        /// Runs while the pointer is over the reset button and gives it a popup look with a
        /// one-pixel border.
        /// </summary>
        private void ApplyPopupStyle()
        {
            this.butReset.FlatStyle = FlatStyle.Popup;

            // An empty colour leaves the border at the button's default colour while hovered.
            this.butReset.FlatAppearance.BorderColor = new Color();
            this.butReset.FlatAppearance.BorderSize = 1;
        }

        /// <summary>
        /// Restores the resting look. A flat style with a zero-width border in the control's back
        /// colour leaves only the reset image visible.
        /// </summary>
        private void RemovePopupStyle()
        {
            this.butReset.FlatStyle = FlatStyle.Flat;
            this.butReset.FlatAppearance.BorderColor = this.BackColor;
            this.butReset.FlatAppearance.BorderSize = 0;
        }
        
        /// <summary>
        /// Wired to the reset button's Click in InitializeComponent. It does nothing when no model
        /// is bound.
        /// </summary>
        private void OnResetStatistics(object sender, EventArgs e)
        {
            if (this.Model == null)
            {
                return;
            }

            // display the confirmation dialog box
            var view = Utils.GetOwnerView(this);
            // Statistics are reset only on an explicit Yes; with no owner view or UI service
            // nothing is sent.
            if (view == null || view.UIService == null || view.UIService.ShowMessage(
                Resource.ConfirmResetReplicationStatistics,
                Resource.DefaultCaption,
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question) != DialogResult.Yes)
            {
                return;
            }

            // send the reset request
            this.Model.ResetReplicationStatistics(true);
        }

        private void OnResetButtonMouseEnter(object sender, EventArgs e)
        {
            this.ApplyPopupStyle();
        }

        private void OnResetButtonMouseLeave(object sender, EventArgs e)
        {
            this.RemovePopupStyle();
        }

        /// <summary>
        /// Lays out a two-column table with six equal rows: a 130-pixel caption column and a data
        /// column that fills the rest. The health icon and health text share a panel in the last
        /// data cell. The counter list stretches horizontally, the reset button is pinned to the
        /// bottom right, and the reset button's Click, MouseEnter and MouseLeave handlers are
        /// hooked up here.
        /// </summary>
        private void InitializeComponent()
        {
            this.pbImage = new PictureBox();
            this.dataPanel = new TableLayoutPanel();
            this.lReplicationHealth = new Label();
            this.lLastTimeSync = new Label();
            this.lLastTimeSyncData = new Label();
            this.lReplicaServer = new Label();
            this.lReplicaServerData = new Label();
            this.lTypeData = new Label();
            this.lType = new Label();
            this.lState = new Label();
            this.lStateData = new Label();
            this.lServer = new Label();
            this.lServerData = new Label();
            this.panelStatus = new Panel();
            this.pbxHealth = new PictureBox();
            this.lReplicationHealthData = new Label();
            this.lCounters = new Label();
            this.butReset = new Button();
            this.lvCounters = new ExtendedListView();
            ((ISupportInitialize)this.pbImage).BeginInit();
            this.dataPanel.SuspendLayout();
            this.panelStatus.SuspendLayout();
            ((ISupportInitialize)this.pbxHealth).BeginInit();
            this.SuspendLayout();

            // pbImage
            this.pbImage.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.pbImage.Location = new Point(351, 3);
            this.pbImage.Margin = new Padding(0);
            this.pbImage.Name = "pbImage";
            this.pbImage.Size = new Size(16, 16);
            this.pbImage.SizeMode = PictureBoxSizeMode.AutoSize;
            this.pbImage.TabIndex = 3;
            this.pbImage.TabStop = false;

            // dataPanel
            this.dataPanel.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.dataPanel.ColumnCount = 2;
            this.dataPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 130F));
            this.dataPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            this.dataPanel.Controls.Add(this.lReplicationHealth, 0, 5);
            this.dataPanel.Controls.Add(this.lLastTimeSync, 0, 4);
            this.dataPanel.Controls.Add(this.lLastTimeSyncData, 1, 4);
            this.dataPanel.Controls.Add(this.lReplicaServer, 0, 3);
            this.dataPanel.Controls.Add(this.lReplicaServerData, 1, 3);
            this.dataPanel.Controls.Add(this.lTypeData, 1, 0);
            this.dataPanel.Controls.Add(this.lType, 0, 0);
            this.dataPanel.Controls.Add(this.lState, 0, 1);
            this.dataPanel.Controls.Add(this.lStateData, 1, 1);
            this.dataPanel.Controls.Add(this.lServer, 0, 2);
            this.dataPanel.Controls.Add(this.lServerData, 1, 2);
            this.dataPanel.Controls.Add(this.panelStatus, 1, 5);
            this.dataPanel.Location = new Point(9, 10);
            this.dataPanel.Margin = new Padding(0);
            this.dataPanel.Name = "dataPanel";
            this.dataPanel.RowCount = 6;
            this.dataPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 16.66667F));
            this.dataPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 16.66667F));
            this.dataPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 16.66667F));
            this.dataPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 16.66667F));
            this.dataPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 16.66667F));
            this.dataPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 16.66667F));
            this.dataPanel.Size = new Size(334, 120);
            this.dataPanel.TabIndex = 0;

            // lReplicationHealth
            this.lReplicationHealth.AutoSize = true;
            this.lReplicationHealth.Dock = DockStyle.Fill;
            this.lReplicationHealth.FlatStyle = FlatStyle.Flat;
            this.lReplicationHealth.Location = new Point(0, 95);
            this.lReplicationHealth.Margin = new Padding(0, 0, 3, 0);
            this.lReplicationHealth.Name = "lReplicationHealth";
            this.lReplicationHealth.Size = new Size(127, 25);
            this.lReplicationHealth.TabIndex = 10;
            this.lReplicationHealth.Text = "ReplicationHealth:";
            this.lReplicationHealth.TextAlign = ContentAlignment.MiddleLeft;

            // lLastTimeSync
            this.lLastTimeSync.AutoSize = true;
            this.lLastTimeSync.Dock = DockStyle.Fill;
            this.lLastTimeSync.FlatStyle = FlatStyle.Flat;
            this.lLastTimeSync.Location = new Point(0, 76);
            this.lLastTimeSync.Margin = new Padding(0, 0, 3, 0);
            this.lLastTimeSync.Name = "lLastTimeSync";
            this.lLastTimeSync.Size = new Size(127, 19);
            this.lLastTimeSync.TabIndex = 8;
            this.lLastTimeSync.Text = "Time of last sync:";
            this.lLastTimeSync.TextAlign = ContentAlignment.MiddleLeft;

            // lLastTimeSyncData
            this.lLastTimeSyncData.AutoEllipsis = true;
            this.lLastTimeSyncData.Dock = DockStyle.Fill;
            this.lLastTimeSyncData.FlatStyle = FlatStyle.Flat;
            this.lLastTimeSyncData.Location = new Point(133, 76);
            this.lLastTimeSyncData.Name = "lLastTimeSyncData";
            this.lLastTimeSyncData.Size = new Size(198, 19);
            this.lLastTimeSyncData.TabIndex = 9;
            this.lLastTimeSyncData.TextAlign = ContentAlignment.MiddleLeft;

            // lReplicaServer
            this.lReplicaServer.AutoSize = true;
            this.lReplicaServer.Dock = DockStyle.Fill;
            this.lReplicaServer.FlatStyle = FlatStyle.Flat;
            this.lReplicaServer.Location = new Point(0, 57);
            this.lReplicaServer.Margin = new Padding(0, 0, 3, 0);
            this.lReplicaServer.Name = "lReplicaServer";
            this.lReplicaServer.Size = new Size(127, 19);
            this.lReplicaServer.TabIndex = 6;
            this.lReplicaServer.Text = "Replica server:";
            this.lReplicaServer.TextAlign = ContentAlignment.MiddleLeft;

            // lReplicaServerData
            this.lReplicaServerData.AutoEllipsis = true;
            this.lReplicaServerData.Dock = DockStyle.Fill;
            this.lReplicaServerData.FlatStyle = FlatStyle.Flat;
            this.lReplicaServerData.Location = new Point(133, 57);
            this.lReplicaServerData.Margin = new Padding(3, 0, 0, 0);
            this.lReplicaServerData.Name = "lReplicaServerData";
            this.lReplicaServerData.Size = new Size(201, 19);
            this.lReplicaServerData.TabIndex = 7;
            this.lReplicaServerData.TextAlign = ContentAlignment.MiddleLeft;

            // lTypeData
            this.lTypeData.AutoEllipsis = true;
            this.lTypeData.Dock = DockStyle.Fill;
            this.lTypeData.FlatStyle = FlatStyle.Flat;
            this.lTypeData.Location = new Point(133, 0);
            this.lTypeData.Name = "lTypeData";
            this.lTypeData.Size = new Size(198, 19);
            this.lTypeData.TabIndex = 1;
            this.lTypeData.Text = "Loading data...";
            this.lTypeData.TextAlign = ContentAlignment.MiddleLeft;

            // lType
            this.lType.AutoSize = true;
            this.lType.Dock = DockStyle.Fill;
            this.lType.FlatStyle = FlatStyle.Flat;
            this.lType.Location = new Point(0, 0);
            this.lType.Margin = new Padding(0, 0, 3, 0);
            this.lType.Name = "lType";
            this.lType.Size = new Size(127, 19);
            this.lType.TabIndex = 0;
            this.lType.Text = "Type:";
            this.lType.TextAlign = ContentAlignment.MiddleLeft;

            // lState
            this.lState.AutoSize = true;
            this.lState.Dock = DockStyle.Fill;
            this.lState.FlatStyle = FlatStyle.Flat;
            this.lState.Location = new Point(0, 19);
            this.lState.Margin = new Padding(0, 0, 3, 0);
            this.lState.Name = "lState";
            this.lState.Size = new Size(127, 19);
            this.lState.TabIndex = 2;
            this.lState.Text = "State:";
            this.lState.TextAlign = ContentAlignment.MiddleLeft;

            // lStateData
            this.lStateData.AutoEllipsis = true;
            this.lStateData.Dock = DockStyle.Fill;
            this.lStateData.FlatStyle = FlatStyle.Flat;
            this.lStateData.Location = new Point(133, 19);
            this.lStateData.Name = "lStateData";
            this.lStateData.Size = new Size(198, 19);
            this.lStateData.TabIndex = 3;
            this.lStateData.TextAlign = ContentAlignment.MiddleLeft;

            // lServer
            this.lServer.AutoSize = true;
            this.lServer.Dock = DockStyle.Fill;
            this.lServer.FlatStyle = FlatStyle.Flat;
            this.lServer.Location = new Point(0, 38);
            this.lServer.Margin = new Padding(0, 0, 3, 0);
            this.lServer.Name = "lServer";
            this.lServer.Size = new Size(127, 19);
            this.lServer.TabIndex = 4;
            this.lServer.Text = "Primary server:";
            this.lServer.TextAlign = ContentAlignment.MiddleLeft;

            // lServerData
            this.lServerData.AutoEllipsis = true;
            this.lServerData.Dock = DockStyle.Fill;
            this.lServerData.FlatStyle = FlatStyle.Flat;
            this.lServerData.Location = new Point(133, 38);
            this.lServerData.Name = "lServerData";
            this.lServerData.Size = new Size(198, 19);
            this.lServerData.TabIndex = 5;
            this.lServerData.TextAlign = ContentAlignment.MiddleLeft;

            // panelStatus
            this.panelStatus.Controls.Add(this.pbxHealth);
            this.panelStatus.Controls.Add(this.lReplicationHealthData);
            this.panelStatus.Dock = DockStyle.Fill;
            this.panelStatus.Location = new Point(130, 95);
            this.panelStatus.Margin = new Padding(0);
            this.panelStatus.Name = "panelStatus";
            this.panelStatus.Size = new Size(204, 25);
            this.panelStatus.TabIndex = 11;

            // pbxHealth
            this.pbxHealth.Anchor = AnchorStyles.Left;
            this.pbxHealth.Location = new Point(2, 4);
            this.pbxHealth.Margin = new Padding(0);
            this.pbxHealth.Name = "pbxHealth";
            this.pbxHealth.Size = new Size(16, 16);
            this.pbxHealth.SizeMode = PictureBoxSizeMode.AutoSize;
            this.pbxHealth.TabIndex = 4;
            this.pbxHealth.TabStop = false;

            // lReplicationHealthData
            this.lReplicationHealthData.AutoEllipsis = true;
            this.lReplicationHealthData.FlatStyle = FlatStyle.Flat;
            this.lReplicationHealthData.Location = new Point(25, 0);
            this.lReplicationHealthData.Name = "lReplicationHealthData";
            this.lReplicationHealthData.Size = new Size(179, 25);
            this.lReplicationHealthData.TabIndex = 0;
            this.lReplicationHealthData.TextAlign = ContentAlignment.MiddleLeft;

            // lCounters
            this.lCounters.AutoSize = true;
            this.lCounters.Location = new Point(9, 140);
            this.lCounters.Name = "lCounters";
            this.lCounters.Size = new Size(124, 15);
            this.lCounters.TabIndex = 0;
            this.lCounters.Text = "Replication Counters:";

            // butReset
            this.butReset.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.butReset.FlatAppearance.BorderSize = 0;
            this.butReset.FlatStyle = FlatStyle.Flat;
            this.butReset.Location = new Point(326, 133);
            this.butReset.Name = "butReset";
            this.butReset.Size = new Size(22, 22);
            this.butReset.TabIndex = 1;
            this.butReset.UseVisualStyleBackColor = true;
            this.butReset.Click += new EventHandler(this.OnResetStatistics);
            this.butReset.MouseEnter += new EventHandler(this.OnResetButtonMouseEnter);
            this.butReset.MouseLeave += new EventHandler(this.OnResetButtonMouseLeave);

            // lvCounters
            this.lvCounters.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.lvCounters.EmptyText = null;
            this.lvCounters.FullRowSelect = true;
            this.lvCounters.HeaderStyle = ColumnHeaderStyle.Nonclickable;
            this.lvCounters.LabelWrap = false;
            this.lvCounters.Location = new Point(9, 158);
            this.lvCounters.MultiSelect = false;
            this.lvCounters.Name = "lvCounters";
            this.lvCounters.ShowGroups = false;
            this.lvCounters.ShowItemToolTips = true;
            this.lvCounters.Size = new Size(339, 74);
            this.lvCounters.TabIndex = 2;
            this.lvCounters.UseCompatibleStateImageBehavior = false;
            this.lvCounters.UseDefaultTextFont = false;
            this.lvCounters.View = View.Details;

            // GuestExtendedReplicationHealth
            this.AutoScaleDimensions = new SizeF(7F, 15F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.BackColor = SystemColors.ControlLight;
            this.Controls.Add(this.butReset);
            this.Controls.Add(this.lCounters);
            this.Controls.Add(this.lvCounters);
            this.Controls.Add(this.dataPanel);
            this.Controls.Add(this.pbImage);
            this.Font = new Font("Microsoft Sans Serif", 7.2F, FontStyle.Regular, GraphicsUnit.Point, (byte)0);
            this.MinimumSize = new Size(370, 0);
            this.Name = "GuestExtendedReplicationHealth";
            this.Size = new Size(370, 242);
            ((ISupportInitialize)this.pbImage).EndInit();
            this.dataPanel.ResumeLayout(false);
            this.dataPanel.PerformLayout();
            this.panelStatus.ResumeLayout(false);
            this.panelStatus.PerformLayout();
            ((ISupportInitialize)this.pbxHealth).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
