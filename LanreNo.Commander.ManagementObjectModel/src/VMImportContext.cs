/*
 * Holds the settings for importing a virtual machine definition, plus a string-to-string map the
 * manager can fill during import. Disposing it asks the manager to clean up import state once, and
 * traces any cleanup error instead of raising it.
 */
using System;
using System.Collections.Generic;

using LanreNo.Diagnostic;

namespace LanreNo.Commander.ManagementObjectModel
{
    public class VMImportContext : PlannedSystem
    {
        public VMImportContext()
        {
            this.vhdxMap = new Dictionary<string, string>();
        }

        private bool isDisposed;

        public HyperVManager Manager { get; set; }

        public string Location { get; set; }

        public Boolean CreateNewId { get; set; }

        public Boolean CreateDuplicateCopy { get; set; }

        public String Errors { get; set; }

        public String DefinitionFile { get; set; }

        public String DefinitionId { get; set; }

        public String GuestName { get; set; }

        public String SnapshotFolder { get; set; }

        public Boolean RegisterInPlace { get; set; }

        public Boolean UseDefaultLocations { get; set; }

        public MigrationItem[] ItemsToMove { get; set; }

        private readonly Dictionary<string, string> vhdxMap;
        /// <summary>
        /// Exposed only inside the assembly, as the interface type over a dictionary that is
        /// created once and never replaced.
        /// </summary>
        internal IDictionary<string, string> DiskMap
        {
            get
            {
                return this.vhdxMap;
            }
        }

        /// <summary>
        /// Cleanup runs only on the first call, and only when isDisposing is true; later calls
        /// return at once. The object is marked disposed even when CleanUpImportState reports
        /// failure.
        /// </summary>
        protected override void Dispose(bool isDisposing)
        {
            if (this.isDisposed)
            {
                return;
            }

            if (isDisposing)
            {
                if (this.Manager != null)
                {
                    string error;
                    if (!this.Manager.CleanUpImportState(this, out error))
                    {
                        Tracer.TraceError(error);
                    }
                }
            }

            isDisposed = true;
        }
    }
}
