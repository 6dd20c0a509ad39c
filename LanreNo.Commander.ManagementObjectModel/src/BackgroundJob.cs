using System.Collections.Generic;
using System.ComponentModel;
using System.Management;

namespace LanreNo.Commander.ManagementObjectModel
{
    /// <summary>
    /// State of a long-running host operation that the manager polls: the method's out
    /// parameters (whose "Job" names the host job), progress, errors and the cancel request.
    /// The worker, when set, receives the progress reports.
    /// </summary>
    public sealed class BackgroundJob
    {
        /// <summary>
        /// outParams may be null for operations that report progress without a host job.
        /// </summary>
        public BackgroundJob(ManagementBaseObject outParams)
        {
            this.OutParams = outParams;
        }

        public ManagementBaseObject OutParams { get; set; }

        public BackgroundWorker Worker { get; set; }

        /// <summary>
        /// Text describing the current step.
        /// </summary>
        public string Status { get; set; }

        public string Errors { get; set; }

        /// <summary>
        /// The host job's error code when it did not complete.
        /// </summary>
        public ushort ErrorCode { get; set; }

        public ushort PercentComplete { get; set; }

        /// <summary>
        /// Set by CancelAsynch; the manager then asks the host to stop the job.
        /// </summary>
        public bool WasCancelRequested { get; set; }

        public bool PendingTermination { get; set; }

        /// <summary>
        /// When true, the elements the job affected are collected into AffectedElements once it
        /// ends.
        /// </summary>
        public bool GetAffectedElements { get; set; }

        public List<ManagementObject> AffectedElements { get; set; }
    }
}
