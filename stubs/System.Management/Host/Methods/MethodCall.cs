// Stand-in for a WMI method invocation on a Hyper-V host: the Hyper-V host stand-in hands each
// method its host, target and parameters, and makes the completed jobs methods return.
using System.Collections.Generic;
using System.Linq;

namespace System.Management
{
    /// <summary>
    /// One call of a WMI method: the host, the instance it runs on (null for a static method),
    /// the in parameters and the out parameters to fill.
    /// </summary>
    internal sealed class MethodCall
    {
        /// <summary>
        /// The ReturnValue of a method that started a job.
        /// </summary>
        public const uint JobStarted = 4096;

        public MethodCall(WmiHost host, string namespaceName, CimInstance target, CimInstance inParameters, CimInstance outParameters)
        {
            this.Host = host;
            this.Namespace = namespaceName;
            this.Target = target;
            this.In = inParameters;
            this.Out = outParameters;
        }

        public WmiHost Host { get; private set; }

        public string Namespace { get; private set; }

        public CimInstance Target { get; private set; }

        public CimInstance In { get; private set; }

        public CimInstance Out { get; private set; }

        /// <summary>
        /// Finds the stored instance a path names; null when there is none.
        /// </summary>
        public CimInstance Resolve(string path)
        {
            return this.Host.Resolve(path, this.Namespace);
        }

        /// <summary>
        /// Gets the stored instances of a class and its subclasses.
        /// </summary>
        public List<CimInstance> InstancesOf(string className)
        {
            return this.Host.InstancesOf(this.Namespace, className);
        }

        /// <summary>
        /// Makes a new instance of a class in the call's namespace, not yet stored.
        /// </summary>
        public CimInstance Create(string className)
        {
            return new CimInstance(Seed.GetClass(className), this.Host, this.Namespace);
        }

        /// <summary>
        /// Stores an association of a class between two instances, its references taken in
        /// declared order.
        /// </summary>
        public CimInstance Link(string className, CimInstance first, CimInstance second)
        {
            CimInstance link = this.Create(className);
            var roles = WmiHost.ReferencesOf(link).ToList();
            link[roles[0].Name] = first.Path;
            link[roles[1].Name] = second.Path;
            this.Host.Add(link);
            return link;
        }

        /// <summary>
        /// Records the call's work as a Msvm_ConcreteJob that has already completed (JobState 7),
        /// linked by Msvm_AffectedJobElement to what it changed; puts its path in the "Job" out
        /// parameter and returns 4096 (job started).
        /// </summary>
        public uint CompletedJob(string description, params CimInstance[] affected)
        {
            string now = ManagementDateTimeConverter.ToDmtfDateTime(DateTime.Now);
            CimInstance job = this.Create("Msvm_ConcreteJob");
            job["InstanceID"] = Guid.NewGuid().ToString().ToUpperInvariant();
            job["Caption"] = description;
            job["Description"] = description;
            job["ElementName"] = description;
            job["JobState"] = 7;
            job["PercentComplete"] = 100;
            job["ErrorCode"] = 0;
            job["Status"] = "OK";
            job["TimeSubmitted"] = now;
            job["StartTime"] = now;
            job["TimeOfLastStateChange"] = now;
            job["ElapsedTime"] = ManagementDateTimeConverter.ToDmtfTimeInterval(TimeSpan.Zero);
            this.Host.Add(job);

            foreach (CimInstance element in affected)
            {
                CimInstance link = this.Create("Msvm_AffectedJobElement");
                link["AffectingElement"] = job.Path;
                link["AffectedElement"] = element.Path;
                this.Host.Add(link);
            }

            this.Out["Job"] = job.Path;
            return JobStarted;
        }
    }
}
