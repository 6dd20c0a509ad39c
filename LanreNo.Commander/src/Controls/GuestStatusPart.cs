using System;
using System.Windows.Forms;
using LanreNo.Commander.ManagementObjectModel;
using LanreNo.Diagnostic.ExceptionHandling;

namespace LanreNo.Commander.Controls
{
    /// <summary>
    /// The replication status of a machine, a category of its details view: the health of its
    /// replication (<see cref="GuestReplicationHealth"/>) and, when the machine's replica is
    /// extended, of the extended replication (<see cref="GuestExtendedReplicationHealth"/>). The
    /// statistics are read again every few seconds, so a reset shows at once.
    /// </summary>
    internal sealed class GuestStatusPart : UserControl, ICategoryContent
    {
        private readonly GuestReplicationHealth replicationHealth;
        private readonly GuestExtendedReplicationHealth extendedReplicationHealth;
        private readonly Label lNotReplicated;
        private readonly Timer refreshTimer;
        private GuestDefinition model;

        public GuestStatusPart()
        {
            this.AutoScroll = true;
            this.replicationHealth = new GuestReplicationHealth { Owner = this, Dock = DockStyle.Top };
            this.extendedReplicationHealth = new GuestExtendedReplicationHealth { Owner = this, Dock = DockStyle.Top };
            this.lNotReplicated = new Label { Dock = DockStyle.Top, Height = 30, Text = "Replication is not enabled for this virtual machine." };
            this.Controls.Add(this.extendedReplicationHealth);
            this.Controls.Add(this.replicationHealth);
            this.Controls.Add(this.lNotReplicated);
            this.refreshTimer = new Timer { Interval = 5000 };
            this.refreshTimer.Tick += (sender, e) => this.RefreshStatus();
        }

        /// <summary>
        /// Gets or sets the machine shown; setting it reads its replication status.
        /// </summary>
        public GuestDefinition Model
        {
            get
            {
                return this.model;
            }
            set
            {
                this.model = value;
                this.RefreshStatus();
            }
        }

        public object Context { get; set; }

        public void OnCategoryRemoved()
        {
            this.refreshTimer.Stop();
        }

        /// <summary>
        /// Reads the machine's replication statistics (and those of its extended replication) and
        /// shows them; a machine that does not replicate shows only a note.
        /// </summary>
        public void RefreshStatus()
        {
            GuestDefinition current = this.model;
            bool replicated = false;
            bool extended = false;
            try
            {
                ReplicationSettings settings = current == null ? null : current.ReplicationSettings;
                replicated = settings != null && settings.ReplicationMode != ReplicationMode.None;
                if (replicated)
                {
                    current.Manager.GetReplicationStatistics(current, null);
                    ReplicationSettings extendedSettings = current.ExtendedReplicationSettings;
                    extended = extendedSettings != null && extendedSettings.ReplicationState != ReplicationState.Disabled && current.Manager.GetExtendedReplicationStatistics(current, null);
                }
            }
            catch (Exception error)
            {
                if (ExceptionPolicy.HandleException(error))
                {
                    throw;
                }
            }

            this.lNotReplicated.Visible = !replicated;
            this.replicationHealth.Visible = replicated;
            this.extendedReplicationHealth.Visible = extended;
            this.replicationHealth.Model = replicated ? current : null;
            this.extendedReplicationHealth.Model = extended ? current : null;
            this.refreshTimer.Enabled = replicated;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                this.refreshTimer.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
