/*
 * Abstract base for planned systems that carries an id, compatibility conflicts and the target
 * manager. Dispose() calls the virtual Dispose(true), which does nothing here and is for
 * subclasses to override.
 */
namespace LanreNo.Commander.ManagementObjectModel {
    using System;

    public abstract class PlannedSystem : IDisposable {

        public string PlannedSystemId { get; set; }

        public CompatibilityConflict[] Conflicts { get; set; }

        public HyperVManager TargetManager { get; set; }

        #region Dispose pattern
        public void Dispose() {
            Dispose(true);
        }

        protected virtual void Dispose(bool isDisposing) {
        }
        #endregion
    }
}
