/*
 * Describes one planned migration: the source guest, the migration type, the destination host and
 * the items to move. It also carries the background job that runs the migration. The source
 * manager comes from Source, and the target manager is the inherited TargetManager.
 */
namespace LanreNo.Commander.ManagementObjectModel {
    using System.ComponentModel;

    public sealed class MigrationContext : PlannedSystem, IBackgroundJobTracker {

        #region constructors
        public MigrationContext()
            : base() {
        }
        #endregion

        public GuestInfo Source { get; set; }

        public MigrationType MigrationType { get; set; }

        public string DestinationHost { get; set; }

        /// <summary>
        /// Read from Source on each access; null while no source guest is set.
        /// </summary>
        public HyperVManager Manager {
            get {
                if (this.Source != null)
                    return this.Source.Manager;
                return null;
            }
        }

        public bool SingleRoot { get; set; }

        public string RootPath { get; set; }

        /// <summary>
        /// List of paths to virtual subsystems to be transfered (can be different from their paths on the target host)
        /// </summary>
        public MigrationItem[] ItemsToMove { get; set; }

        #region IBackgroundJobTracker implementation
        /// <summary>
        /// Explicit interface members, so CanCancel, Worker and BackgroundJob are reachable only
        /// through an IBackgroundJobTracker reference.
        /// </summary>
        bool IBackgroundJobTracker.CanCancel { get; set; }

        BackgroundWorker IBackgroundJobTracker.Worker { get; set; }

        BackgroundJob IBackgroundJobTracker.BackgroundJob { get; set; }

        /// <summary>
        /// Only raises the job's cancel flag, and the running work must check WasCancelRequested.
        /// Does nothing when no job is attached.
        /// </summary>
        void IBackgroundJobTracker.CancelAsynch() {
            if (((IBackgroundJobTracker)this).BackgroundJob != null) {
                ((IBackgroundJobTracker)this).BackgroundJob.WasCancelRequested = true;
            }
        }
        #endregion

        public object UIContext { get; set; }

        #region Dispose pattern
        private bool isDisposed;
        protected override void Dispose(bool isDisposing) {
            if (this.isDisposed) {
                return;
            }

            if (isDisposing) {
                // The target manager is disposed only when it is a different object from the
                // source guest's manager, so a same-host migration does not dispose the manager
                // the source still uses.
                if (this.TargetManager != null && this.TargetManager != this.Manager) {
                    this.TargetManager.Dispose();
                    this.TargetManager = null;
                }
            }

            this.isDisposed = true;
        }
        #endregion
    }
}
