namespace LanreNo.Commander.ManagementObjectModel {
    using System;

    /// <summary>
    /// Replication counters and averages for one span, from StartStatisticTime to EndStatisticTime.
    /// </summary>
    public class ReplicationStatisticsInstance {

        public ReplicationHealth MonitoringIntervalReplicationHealth { get; set; }

        public DateTime StartStatisticTime { get; set; }

        public DateTime EndStatisticTime { get; set; }

        public Int32 ApplicationConsistentSnapshotErrorCount { get; set; }

        public Int32 NetworkErrorCount { get; set; }

        public Int32 ReplicationSuccessCount { get; set; }

        public Int32 ReplicationErrorCount { get; set; }

        public Int32 ReplicationMissCount { get; set; }

        /// <summary>
        /// Average latency of replication per VM
        /// </summary>
        public TimeSpan ReplicationLatency { get; set; }

        /// <summary>
        /// Average size of the data replicated
        /// </summary>
        public Double ReplicationSize { get; set; }
        
        public DateTime LastPreflightReplicaTime { get; set; }
    }

    /// <summary>
    /// The replication setup and health of one protected guest, with the primary and recovery
    /// endpoints.
    /// </summary>
    public sealed class ReplicationStatistics {

        public ReplicationMode ReplicationMode { get; set; }

        public ReplicationState ReplicationState { get; set; }

        /// <summary>
        /// Represents relative path to the protected guest
        /// </summary>
        public string VirtualSystemId { get; set; }

        public string PrimaryHost { get; set; }

        public string PrimaryConnection { get; set; }

        public string RecoveryHost { get; set; }

        public string RecoveryConnection { get; set; }

        /// <summary>
        /// The port used on the recovery side to receive replication traffic.
        /// </summary>
        public UInt16 RecoveryConnectionPort { get; set; }

        public DateTime LastCrashConsistentReplicationTime { get; set; }
        
        /// <summary>
        /// Collection of statistics for the monitoring interval or the entrie period
        /// </summary>
        public ReplicationStatisticsInstance[] Statistics { get; set; }
    }
}
