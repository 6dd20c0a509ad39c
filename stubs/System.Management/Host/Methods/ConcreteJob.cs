// Stand-in for the methods of Msvm_ConcreteJob: the Hyper-V host stand-in keeps the errors of a
// job that failed and hands them back as CIM-XML Msvm_Error instances.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace System.Management
{
    /// <summary>
    /// Methods of Msvm_ConcreteJob, and the failed jobs other methods return.
    /// </summary>
    internal static class ConcreteJob
    {
        /// <summary>
        /// The errors of each failed job, as Msvm_Error instances.
        /// </summary>
        private static readonly ConditionalWeakTable<CimInstance, List<CimInstance>> errors = new ConditionalWeakTable<CimInstance, List<CimInstance>>();

        /// <summary>
        /// Makes an Msvm_Error: the host's message id, its text and the path of the instance it is
        /// about.
        /// </summary>
        public static CimInstance Error(MethodCall call, uint messageId, string message, CimInstance source)
        {
            CimInstance error = call.Create("Msvm_Error");
            error["MessageID"] = messageId.ToString(Globalization.CultureInfo.InvariantCulture);
            error["Message"] = message;
            error["ErrorSource"] = source == null ? null : source.Path;
            error["ErrorType"] = 1;
            error["PerceivedSeverity"] = 5;
            return error;
        }

        /// <summary>
        /// Records the call's work as a job that ended in error (JobState 10, ErrorCode 32768)
        /// with the given errors and returns 4096 (job started).
        /// </summary>
        public static uint Failed(MethodCall call, string description, IEnumerable<CimInstance> jobErrors, params CimInstance[] affected)
        {
            uint result = call.CompletedJob(description, affected);
            CimInstance job = call.Resolve((string)call.Out["Job"]);
            var list = jobErrors.ToList();
            job["JobState"] = 10;
            job["ErrorCode"] = 32768;
            job["Status"] = "Error";
            job["ErrorDescription"] = string.Join(" ", list.Select(e => (string)e["Message"]));
            errors.Add(job, list);
            return result;
        }

        /// <summary>
        /// GetErrorEx(out Errors): the job's errors as CIM-XML text; none for a job that did not
        /// fail.
        /// </summary>
        [HostMethod("Msvm_ConcreteJob", "GetErrorEx")]
        private static uint GetErrorEx(MethodCall call)
        {
            List<CimInstance> list;
            call.Out["Errors"] = errors.TryGetValue(call.Target, out list) ? list.Select(e => CimXml.Write(e, null, null)).ToArray() : new string[0];
            return 0;
        }

        /// <summary>
        /// RequestStateChange(RequestedState, TimeoutPeriod): a running job asked to terminate (4)
        /// or be killed (5) ends as terminated (8) or killed (9); other requests, or a job that no
        /// longer runs, are refused (32775, invalid state).
        /// </summary>
        [HostMethod("Msvm_ConcreteJob", "RequestStateChange")]
        private static uint RequestStateChange(MethodCall call)
        {
            object requested = call.In["RequestedState"];
            ushort state = (ushort)call.Target["JobState"];
            if (requested == null || ((ushort)requested != 4 && (ushort)requested != 5) || (state != 3 && state != 4))
            {
                return 32775;
            }
            call.Target["JobState"] = (ushort)requested == 4 ? 8 : 9;
            call.Target["TimeOfLastStateChange"] = ManagementDateTimeConverter.ToDmtfDateTime(DateTime.Now);
            return 0;
        }
    }
}
