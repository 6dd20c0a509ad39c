namespace LanreNo.Commander.ManagementObjectModel {
    using global::Microsoft.Win32;
    using System;
    using System.Collections.Generic;
    using System.DirectoryServices.ActiveDirectory;
    using System.Management;
    using System.Net.NetworkInformation;
    using System.Security.Permissions;
    using System.Security.Principal;
    using System.ServiceProcess;
    using System.Threading;
    using LanreNo.Commander.ManagementObjectModel.AssemblyResources;
    using LanreNo.Diagnostic;
    using LanreNo.Diagnostic.ExceptionHandling;

    public sealed partial class HyperVManager : IDisposable {
        /// <summary>
        /// Maps the host's system type string to SystemType, ignoring case. Only the nine listed
        /// strings are recognised.
        /// </summary>
        private static SystemType ConvertToSystemType(string systemType) {
            if (string.Equals(systemType, "Microsoft:Hyper-V:System:Realized", StringComparison.OrdinalIgnoreCase))
                return SystemType.RealizedVirtualMachine;
            if (string.Equals(systemType, "Microsoft:Hyper-V:System:Planned", StringComparison.OrdinalIgnoreCase))
                return SystemType.PlannedVirtualMachine;
            if (string.Equals(systemType, "Microsoft:Hyper-V:Snapshot:Realized", StringComparison.OrdinalIgnoreCase))
                return SystemType.RealizedSnapshot;
            if (string.Equals(systemType, "Microsoft:Hyper-V:Snapshot:Recovery", StringComparison.OrdinalIgnoreCase))
                return SystemType.RecoverySnapshot;
            if (string.Equals(systemType, "Microsoft:Hyper-V:Snapshot:Planned", StringComparison.OrdinalIgnoreCase))
                return SystemType.PlannedSnapshot;
            if (string.Equals(systemType, "Microsoft:Hyper-V:Snapshot:Missing", StringComparison.OrdinalIgnoreCase))
                return SystemType.MissingSnapshot;
            if (string.Equals(systemType, "Microsoft:Hyper-V:Snapshot:Replica:Standard", StringComparison.OrdinalIgnoreCase))
                return SystemType.ReplicaSnapshot;
            if (string.Equals(systemType, "Microsoft:Hyper-V:Snapshot:Replica:ApplicationConsistent", StringComparison.OrdinalIgnoreCase))
                return SystemType.ApplicationConsistentReplicaSnapshot;
            if (string.Equals(systemType, "Microsoft:Hyper-V:Snapshot:Replica:PlannedFailover", StringComparison.OrdinalIgnoreCase))
                return SystemType.ReplicaSnapshotWithSyncedData;

            // An unknown or null type is logged and treated as a realized machine, so callers
            // never see an exception here.
            Tracer.TraceError("HyperVManager.ConvertToSystemType: invalid type {0}", systemType);
            return SystemType.RealizedVirtualMachine;
        }

        /// <summary>
        /// Maps a legacy state to its V3 equivalent. Any state not listed falls through to
        /// GuestStateV3.None.
        /// </summary>
        private static GuestStateV3 ConvertFromLegacyState(GuestState state) {
            GuestStateV3 resultState = GuestStateV3.None;
            switch (state) {
                case GuestState.Running:
                    resultState = GuestStateV3.Running;
                    break;
                case GuestState.Off:
                    resultState = GuestStateV3.Off;
                    break;
                case GuestState.Reboot:
                    resultState = GuestStateV3.Reset;
                    break;
                case GuestState.Paused:
                    resultState = GuestStateV3.Paused;
                    break;
                case GuestState.Saved:
                    resultState = GuestStateV3.Saved;
                    break;
                case GuestState.Starting:
                    resultState = GuestStateV3.Starting;
                    break;
                case GuestState.Saving:
                    resultState = GuestStateV3.Saving;
                    break;
                case GuestState.Stopping:
                    resultState = GuestStateV3.Stopping;
                    break;
                case GuestState.Pausing:
                    resultState = GuestStateV3.Pausing;
                    break;
                case GuestState.Resuming:
                    resultState = GuestStateV3.Resuming;
                    break;
            }
            return resultState;
        }

        /// <summary>
        /// Starts from a plain numeric cast, so a value with no case below is returned as that same
        /// number reinterpreted as GuestState.
        /// </summary>
        private static GuestState ConvertToLegacyState(ushort state) {
            GuestState resultState = (GuestState)state;
            // Each normal state and its Critical variant collapse to the same legacy state,
            // because the legacy enum has no critical flavour.
            switch ((GuestStateV3)state) {
                case GuestStateV3.Running:
                case GuestStateV3.RunningCritical:
                    resultState = GuestState.Running;
                    break;
                case GuestStateV3.Off:
                case GuestStateV3.OffCritical:
                    resultState = GuestState.Off;
                    break;
                case GuestStateV3.Stopping:
                case GuestStateV3.StoppingCritical:
                    resultState = GuestState.Stopping;
                    break;
                case GuestStateV3.Saved:
                case GuestStateV3.SavedCritical:
                    resultState = GuestState.Saved;
                    break;
                case GuestStateV3.Paused:
                case GuestStateV3.PausedCritical:
                    resultState = GuestState.Paused;
                    break;
                case GuestStateV3.Starting:
                case GuestStateV3.StartingCritical:
                    resultState = GuestState.Starting;
                    break;
                case GuestStateV3.Pausing:
                case GuestStateV3.PausingCritical:
                    resultState = GuestState.Pausing;
                    break;
                case GuestStateV3.Resuming:
                case GuestStateV3.ResumingCritical:
                    resultState = GuestState.Resuming;
                    break;
                case GuestStateV3.Saving:
                case GuestStateV3.SavingCritical:
                    resultState = GuestState.Saving;
                    break;
            }

            return resultState;
        }

        /// <summary>
        /// Static, so it is shared by every manager instance in the process. A plain Dictionary
        /// does no locking of its own.
        /// </summary>
        private static Dictionary<string, HyperVHost> knownHosts = new Dictionary<string, HyperVHost>();

        /// <summary>
        /// Polls host jobs on pool threads and keeps a bounded queue of the failed ones. Callers
        /// drain that queue with GetErrors.
        /// </summary>
        private sealed class TaskTracker : IDisposable {
            private readonly HyperVManager manager;
            private bool isDisposed;
            private readonly object syncRoot;
            private readonly ManualResetEvent stopEvent;
            /// <summary>
            /// A job still starting or running after this long is reported as a timeout rather than
            /// polled further.
            /// </summary>
            private readonly TimeSpan maxTrackTime = TimeSpan.FromMinutes(5);
            /// <summary>
            /// Once the queue goes over this count, the oldest five entries are dropped.
            /// </summary>
            private const int maxErrorCount = 10;
            private readonly List<JobStatusDescriptor> errors;

            private class TrackingContext {
                public TaskTracker TaskTracker { get; set; }
                public string JobPath { get; set; }
                public JobStatusDescriptor Descriptor { get; set; }
            }

            #region constructors
            private TaskTracker() {
                this.errors = new List<JobStatusDescriptor>();
                this.syncRoot = new object();
                this.stopEvent = new ManualResetEvent(false);
            }

            public TaskTracker(HyperVManager manager)
                : this() {
                if (manager == null) {
                    ExceptionPolicy.RaiseException(new ArgumentNullException("manager"));
                }
                this.manager = manager;
            }
            #endregion

            #region IDisposable implementation
            /// <summary>
            /// Signals the workers to stop, then sleeps one second before closing the event so that
            /// workers blocked in WaitOne can wake first. A worker that touches the event after it
            /// is closed will throw, and its catch block handles that.
            /// </summary>
            public void Dispose() {
                try {
                    if (this.isDisposed)
                        return;

                    if (this.stopEvent != null) {
                        this.stopEvent.Set();
                        Thread.Sleep(1000);
                        this.stopEvent.Close();
                    }

                    this.isDisposed = true;
                } catch (Exception e) {
                    ExceptionPolicy.HandleException(e);
                }
            }
            #endregion

            /// <summary>
            /// Returns the queued errors and empties the queue, so each error is handed out only
            /// once. With nothing queued, it returns an empty array, never null.
            /// </summary>
            public JobStatusDescriptor[] GetErrors() {
                lock (this.syncRoot) {
                    if (this.errors.Count == 0) {
                        return new JobStatusDescriptor[] { };
                    }

                    JobStatusDescriptor[] errors = new JobStatusDescriptor[this.errors.Count];
                    this.errors.CopyTo(errors);
                    this.errors.Clear();
                    return errors;
                }
            }

            /// <summary>
            /// Returns false only for a null or empty path. Otherwise the polling is queued and the
            /// method returns at once, and any later failure shows up only through GetErrors.
            /// </summary>
            public bool TrackJob(string jobPath, string guestId, string operationName) {
                Tracer.TraceVerbose("TaskTracker.TrackJob: starting to track job '{0}'", jobPath);
                if (string.IsNullOrEmpty(jobPath)) {
                    Tracer.TraceError("TaskTracker.TrackJob: invalid job path");
                    return false;
                }

                JobStatusDescriptor trackingItem = new JobStatusDescriptor {
                    StartTime = DateTime.Now,
                    OperationName = operationName,
                    ElementId = guestId
                };

                ThreadPool.QueueUserWorkItem(TrackWorker, new TrackingContext {
                    TaskTracker = this,
                    JobPath = jobPath,
                    Descriptor = trackingItem
                });

                return true;
            }

            /// <summary>
            /// With a cap of 10, adding the 11th error removes the first 5, leaving 6.
            /// </summary>
            private void AddError(JobStatusDescriptor descriptor) {
                lock (this.syncRoot) {
                    this.errors.Add(descriptor);
                    if (this.errors.Count > maxErrorCount) {
                        this.errors.RemoveRange(0, Math.Min(5, maxErrorCount));
                    }
                }
            }

            /// <summary>
            /// Polls the job every 500 ms until it leaves Starting/Running, the time budget runs
            /// out, or the tracker is stopped.
            /// </summary>
            private void TrackWorker(object context) {
                Tracer.TraceVerbose("TaskTracker.TrackWorker: starting.");
                TrackingContext trackContext = context as TrackingContext;
                if (trackContext == null || trackContext.TaskTracker == null || trackContext.Descriptor == null) {
                    Tracer.TraceError("TaskTracker.TrackWorker: invalid context, exiting.");
                    return;
                }

                ManagementObject jobInstance = null;
                try {
                    jobInstance = new ManagementObject(trackContext.JobPath);
                    jobInstance.Get();
                    trackContext.Descriptor.JobState = Utils.GetPropertyValue<JobState>(jobInstance, jobStateProperty);
                    while ((trackContext.Descriptor.JobState == JobState.Starting || trackContext.Descriptor.JobState == JobState.Running) &&
                            DateTime.Now - trackContext.Descriptor.StartTime < maxTrackTime) {
                        trackContext.Descriptor.PercentComplete = Utils.GetPropertyValue<UInt16>(jobInstance, "PercentComplete");
                        // isDisposed is checked both before and after the wait, so a Dispose that
                        // lands during the 500 ms wait is still seen.
                        if (trackContext.TaskTracker.isDisposed || trackContext.TaskTracker.stopEvent.WaitOne(500) || trackContext.TaskTracker.isDisposed) {
                            Tracer.TraceVerbose("TaskTracker.TrackWorker: detected tracker termination, exiting...");
                            return;
                        }
                        jobInstance.Get();
                        trackContext.Descriptor.JobState = Utils.GetPropertyValue<JobState>(jobInstance, jobStateProperty);
                    }

                    // Set to 100 whatever the outcome, including timeouts and failures.
                    trackContext.Descriptor.PercentComplete = 100;
                    // A timeout and a job that ends in a non-Completed state are both queued.
                    if (DateTime.Now - trackContext.Descriptor.StartTime >= maxTrackTime) {
                        trackContext.Descriptor.ErrorDescription = Resource.ErrorTimeout;
                        trackContext.TaskTracker.AddError(trackContext.Descriptor);
                    } else if (trackContext.Descriptor.JobState != JobState.Completed) {
                        trackContext.Descriptor.ErrorCode = Utils.GetPropertyValue<UInt16>(jobInstance, "ErrorCode");
                        trackContext.Descriptor.ErrorDescription = Utils.GetPropertyValue<string>(jobInstance, errorDescription);
                        Tracer.TraceError("TaskTracker.TrackWorker: adding error to the queue.");
                        trackContext.TaskTracker.AddError(trackContext.Descriptor);
                    }
                } catch (Exception e) {
                    ExceptionPolicy.HandleException(e);
                } finally {
                    if (jobInstance != null)
                        jobInstance.Dispose();
                }
                Tracer.TraceVerbose("TaskTracker.TrackWorker: exiting.");
            }
        }

        private sealed class PortConnection {
            public VPortConnectionType ConnectionType { get; set; }
            public string Connection { get; set; }
            public string ConnectionEndPoint { get; set; }
            public string SettingDataInstanceID { get; set; }
            public string Address;
        }

        /// <summary>
        /// Kept index-aligned with integrationComponent. Each setting-data class sits at the same
        /// position as its component class.
        /// </summary>
        private static readonly string[] integrationComponentData = { "Msvm_ShutdownComponentSettingData", "Msvm_TimeSyncComponentSettingData", "Msvm_KvpExchangeComponentSettingData", "Msvm_HeartbeatComponentSettingData", "Msvm_VssComponentSettingData" };
        private static readonly string[] integrationComponent = { "Msvm_ShutdownComponent", "Msvm_TimeSyncComponent", "Msvm_KvpExchangeComponent", "Msvm_HeartbeatComponent", "Msvm_VssComponent" };

        /// <summary>
        /// Method return values: 0 means done, Started means an asynchronous job was created, and
        /// 0x8000 and above are failures.
        /// </summary>
        private enum ReturnCode : uint {
            Completed = 0,
            Started = 0x1000,
            Failed = 0x8000,
            AccessDenied = 0x8001,
            NotSupported = 0x8002,
            Unknown = 0x8003,
            Timeout = 0x8004,
            InvalidParameter = 0x8005,
            SystemInUse = 0x8006,
            InvalidState = 0x8007,
            IncorrectDataType = 0x8008,
            SystemNotAvailable = 0x8009,
            OutofMemory = 0x800a
        }

        private enum SnapshotType : UInt16 { FullSnapshot = 2, DiskSnapshot = 3 }

        /// <summary>
        /// ValueRange and ValueRole share the same numbering, 0 to 3.
        /// </summary>
        private enum ValueRange : ushort {
            Default = 0,
            Minimum = 1,
            Maximum = 2,
            Increment = 3
        }

        private enum ValueRole : ushort {
            Default = 0,
            Minimum = 1,
            Maximum = 2,
            Increment = 3
        }
    }
}
