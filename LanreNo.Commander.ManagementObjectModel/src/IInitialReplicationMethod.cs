namespace LanreNo.Commander.ManagementObjectModel
{
    /// <summary>
    /// http://msdn.microsoft.com/en-us/library/windows/desktop/hh848021%28v=vs.85%29.aspx
    /// </summary>
    public enum InitialReplicationMethod : int
    {
        /// Recommended: http://msdn.microsoft.com/en-us/library/windows/desktop/hh831742(v=vs.85).aspx 
        /// This method sends the entire VHD and configuration data from one host to another.
        Online = 0,
        /// Start initial replication at scheduled date and time.
        OnlineScheduled = 1,
        /// This method creates a backup of the VM, sends the backup copy to the replica server, restores the copy on the replica server, and then synchronizes   to merge the changes that occurred during the backup creation and restore process.
        OnlineUseBackupCopy = 2,
        /// This method performs an initial replication by using an offline backup at a scheduled date and time.
        OnlineUseBackupCopyScheduled = 3,
        /// This method can be used to move the initial replica to the replica server by any means. This method is typically used for large amounts of initial data over bandwidth-constrained, high-latency networks.
        Offline = 5,
    }

    /// <summary>
    /// Whether the current server or the remote test server is the source server for the initial replication.
    /// </summary>
    internal enum InitialReplicationType : int
    {
        /// <summary>An error condition occurred.</summary>
        Invalid = 0,
        /// <summary>Initial replication will occur Over the Network.</summary>
        OverNetwork = 1,
        /// <summary>Initial replication will occur by exporting a virtual machine.</summary>
        Export = 2,
        /// <summary>Initial replication will occur by using backup.</summary>
        UsingBackup = 3
    }
}
