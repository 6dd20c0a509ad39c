/*
 * Mutable record of one tracked job. TaskTracker fills StartTime, OperationName and ElementId when
 * tracking starts, then sets JobState, PercentComplete and the error fields as it polls.
 */
namespace LanreNo.Commander.ManagementObjectModel {
    using System;

    public sealed class JobStatusDescriptor {
        public string Id { get; set; }

        public string ElementId { get; set; }

        public string OperationName { get; set; }

        public string Name { get; set; }

        public ushort ErrorCode { get; set; }

        public JobState JobState { get; set; }

        public string Description { get; set; }

        public ushort PercentComplete { get; set; }

        public string ErrorDescription { get; set; }

        public DateTime StartTime { get; set; }
    }
}
