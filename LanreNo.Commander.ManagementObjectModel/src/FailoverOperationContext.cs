namespace LanreNo.Commander.ManagementObjectModel {
    using System.ComponentModel;

    /// <summary>
    /// Options for a replica failover operation, run as a background job that can be cancelled.
    /// </summary>
    public sealed class FailoverOperationContext : IBackgroundJobTracker {

        #region constructors
        private FailoverOperationContext() {
        }

        /// <summary>
        /// The replication settings are fixed at construction. They can only be set through this
        /// constructor.
        /// </summary>
        public FailoverOperationContext(ReplicationSettings replicationSettings)
            : this() {
            this.ReplicationSettings = replicationSettings;
        }
        #endregion

        #region properties
        public ReplicationSettings ReplicationSettings { get; private set; }

        /// <summary>
        /// Defines if OperationType == StartPlannedTest or OperationType == StartUnplannedTest
        /// </summary>
        public bool StartReplica { get; set; }

        /// <summary>
        /// Defines is OperationType == ReverseReplication || OperationType == ReverseReplicationFullSync
        /// </summary>
        public bool ReverseReplicationDirection { get; set; }

        #region IBackgroundJobTracker implementation
        /// <summary>
        /// Defines whether this jon can be canceled at this point
        /// </summary>
        public bool CanCancel { get; set; }
        public BackgroundWorker Worker { get; set; }
        public BackgroundJob BackgroundJob { get; set; }

        /// <summary>
        /// Only sets the cancel flag. Nothing happens if no job is attached.
        /// </summary>
        public void CancelAsynch() {
            if (this.BackgroundJob != null) {
                this.BackgroundJob.WasCancelRequested = true;
            }
        }
        #endregion
        #endregion
    }
}
