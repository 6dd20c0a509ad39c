using System;
using System.Management;


namespace LanreNo.Commander.ManagementObjectModel
{
    
    /// <summary>
    /// Plain holder of settings: no setter validates its value, so arrays may be null or empty.
    /// </summary>
    public sealed class ReplicationSettings
    {
        public HyperVManager Manager { get; set; }

        // Basic Replication Info
        public string VirtualSystemId { get; set; }
        public string VirtualSystemName { get; set; }

        // Is a Reverse replication (Planned Failover)
        public bool IsReverseReplicationSettings { get; set; }

        // Connection Info
        public string PrimaryHost { get; set; }           // Primary site (cluster if failover cluster) 
        public string PrimaryConnection { get; set; }     // accessible PrimaryHost if failover cluster
        public string RecoveryHost { get; set; }          // Replication Site (cluster if failover cluster)
        public string RecoveryConnection { get; set; }    // accessible RecoveryHost if failover cluster 
        // Here are the settings for the connection on the PrimaryHost
        public ushort RecoveryConnectionPort { get; set; }
        public ReplicationAuthentication AuthenticationType { get; set; }

        // Recovery Window
        public ushort RecoveryWindow { get; set; }

        public int ApplicationConsistentSnapshotInterval { get; set; }

        // Encryption
        public string CertificateThumbPrint { get; set; }

        // Performance
        public bool CompressData { get; set; }

        // replication files
        public string[] IncludedDisksPaths { get; set; }
        /// <summary>
        /// Nothing ties this array to IncludedDisksPaths; their lengths and order are not checked
        /// to match.
        /// </summary>
        public GuestHardDiskDrive[] IncludedDisks { get; set; }

        // Initial replication
        public InitialReplicationMethod InitialReplicationMethod { get; set; }
        public DateTime StartTime { get; set; }

        // Initial replication: Use the folowing location to store intial copy
        public string InitialReplicationExportLocation { get; set; }



        public ReplicationState ReplicationState { get; set; }
        public ReplicationMode ReplicationMode { get; set; }
        public bool HasTestReplica { get; set; }
        public string RecoveryPoint { get; set; }

        // AutoResynchronize
        public bool AutoResynchronizeEnabled { get; set; }
        /// <summary>
        /// Nothing here checks that the start comes before the end.
        /// </summary>
        public TimeSpan AutoResynchronizeIntervalStart { get; set; }
        public TimeSpan AutoResynchronizeIntervalEnd { get; set; }

        // Replication Interval
        public ushort ReplicationInterval { get; set; }

        public bool IsExtendedReplication { get; set; }

        
        public ReplicationSettings DeepClone()
        {
            // MemberwiseClone copies only the fields, so the IncludedDisksPaths and IncludedDisks
            // arrays are copied separately; the Manager object stays shared with the original.
            var clone = MemberwiseClone() as ReplicationSettings;
            clone.IncludedDisksPaths = this.IncludedDisksPaths == null ? null : (string[])this.IncludedDisksPaths.Clone();
            clone.IncludedDisks = this.IncludedDisks == null ? null : (GuestHardDiskDrive[])this.IncludedDisks.Clone();
            return clone;
        }
    }
}
