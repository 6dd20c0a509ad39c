// Stand-in for System.Management.ManagementObjectSearcher: the Hyper-V host stand-in runs WQL
// queries against the instances of its in-memory hosts.
using System.ComponentModel;
using System.Linq;

namespace System.Management
{
    /// <summary>
    /// Runs a query in a scope.
    /// </summary>
    public class ManagementObjectSearcher : Component
    {
        private readonly ManagementScope scope;
        private readonly ObjectQuery query;
        private readonly EnumerationOptions options;

        /// <summary>
        /// Initializes a searcher for a query in a scope.
        /// </summary>
        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query)
            : this(scope, query, null)
        {
        }

        /// <summary>
        /// Initializes a searcher for a query in a scope with enumeration options.
        /// </summary>
        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query, EnumerationOptions options)
        {
            this.scope = scope ?? new ManagementScope(@"\\.\root\cimv2");
            this.query = query;
            this.options = options ?? new EnumerationOptions();
        }

        /// <summary>
        /// Runs the query; a class the host does not know throws ManagementException
        /// (InvalidClass), a malformed query (InvalidQuery).
        /// </summary>
        public ManagementObjectCollection Get()
        {
            WmiHost host = this.scope.Connect();
            WqlQuery wql = WqlQuery.Parse(this.query.QueryString);
            CimClass cimClass = Seed.GetClass(wql.ClassName);
            if (cimClass == null)
            {
                throw new ManagementException("Invalid class " + wql.ClassName);
            }
            wql.Check(cimClass);

            var visible = wql.Properties == null ? null : this.options.EnsureLocatable ? wql.Properties.Concat(cimClass.Keys).ToArray() : wql.Properties;
            lock (host.SyncRoot)
            {
                return new ManagementObjectCollection(host.InstancesOf(this.scope.NamespaceName, cimClass.Name)
                    .Where(wql.Matches)
                    .Select(i => new ManagementObject(i.Clone(), visible, this.scope)));
            }
        }
    }
}
