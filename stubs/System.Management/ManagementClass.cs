// Stand-in for System.Management.ManagementClass: the Hyper-V host stand-in gives a class's
// instances, new instances and static methods from its seeded class definitions.
using System.Linq;

namespace System.Management
{
    /// <summary>
    /// A WMI class.
    /// </summary>
    public class ManagementClass : ManagementObject
    {
        /// <summary>
        /// Initializes a class object for a class path in a scope.
        /// </summary>
        public ManagementClass(ManagementScope scope, ManagementPath path, ObjectGetOptions options)
            : base(scope, path, options)
        {
        }

        /// <summary>
        /// Makes a new instance of the class, with no values; Put adds it to the host.
        /// </summary>
        public ManagementObject CreateInstance()
        {
            return new ManagementObject(new CimInstance(this.ObjectClass, this.Host, this.NamespaceName), null, this.Scope);
        }

        /// <summary>
        /// Gets the instances of the class and of its subclasses.
        /// </summary>
        public ManagementObjectCollection GetInstances()
        {
            WmiHost host = this.Host;
            lock (host.SyncRoot)
            {
                return new ManagementObjectCollection(host.InstancesOf(this.NamespaceName, this.ObjectClass.Name).Select(i => new ManagementObject(i.Clone(), null, this.Scope)));
            }
        }

        /// <summary>
        /// Gets the class definition; an unknown class throws ManagementException (NotFound).
        /// </summary>
        internal override CimClass ObjectClass
        {
            get
            {
                CimClass cimClass = Seed.GetClass(this.Path.ClassName);
                if (cimClass == null)
                {
                    throw new ManagementException("Not found: class " + this.Path.ClassName);
                }
                return cimClass;
            }
        }

        internal override void Bind()
        {
            this.SetData(new CimInstance(this.ObjectClass, this.Host, this.NamespaceName), null);
        }
    }
}
