// Stand-in for System.Management.ManagementObject: the Hyper-V host stand-in binds an object to
// an instance of an in-memory host by its path, and runs Get, Put, the association walks and the
// host's methods on it.
using System.Collections.Generic;
using System.Linq;

namespace System.Management
{
    /// <summary>
    /// A WMI instance, bound to its host by path.
    /// </summary>
    public class ManagementObject : ManagementBaseObject
    {
        private ManagementScope scope;
        private ManagementPath path;

        /// <summary>
        /// Initializes an object for the instance a path names; it is fetched on first use.
        /// </summary>
        public ManagementObject(string path)
            : this(null, new ManagementPath(path), null)
        {
        }

        /// <summary>
        /// Initializes an object for the instance a path names; it is fetched on first use.
        /// </summary>
        public ManagementObject(ManagementPath path)
            : this(null, path, null)
        {
        }

        /// <summary>
        /// Initializes an object for the instance a path names; it is fetched on first use.
        /// </summary>
        public ManagementObject(ManagementPath path, ObjectGetOptions options)
            : this(null, path, options)
        {
        }

        /// <summary>
        /// Initializes an object for the instance a path names in a scope; it is fetched on first
        /// use.
        /// </summary>
        public ManagementObject(ManagementScope scope, ManagementPath path, ObjectGetOptions options)
            : base(null, null)
        {
            this.scope = scope;
            this.path = path ?? new ManagementPath();
        }

        /// <summary>
        /// Initializes an object over data the host handed out (a query result, a related object,
        /// a new instance).
        /// </summary>
        internal ManagementObject(CimInstance data, IEnumerable<string> visible, ManagementScope scope)
            : base(data, visible)
        {
            this.scope = scope;
            this.path = new ManagementPath(this.InstancePath ?? string.Empty);
        }

        /// <summary>
        /// Gets the scope the object lives in.
        /// </summary>
        public ManagementScope Scope
        {
            get { return this.scope ?? (this.scope = new ManagementScope(this.path.NamespaceName.Length > 0 ? this.path.NamespacePath : @"\\.\root\cimv2")); }
        }

        /// <summary>
        /// Gets the path of the object.
        /// </summary>
        public ManagementPath Path
        {
            get { return this.path; }
        }

        /// <summary>
        /// Gets the host the object lives on: the path's server, or else the scope's.
        /// </summary>
        internal WmiHost Host
        {
            get
            {
                WmiHost host = this.path.Server.Length > 0 ? WmiHost.Get(this.path.Server) : this.Scope.Connect();
                if (!host.HasNamespace(this.NamespaceName))
                {
                    throw new ManagementException("Invalid namespace " + this.NamespaceName);
                }
                return host;
            }
        }

        /// <summary>
        /// Gets the namespace the object lives in: the path's, or else the scope's.
        /// </summary>
        internal string NamespaceName
        {
            get { return this.path.NamespaceName.Length > 0 ? this.path.NamespaceName : this.Scope.NamespaceName; }
        }

        /// <summary>
        /// Fetches the instance from the host; a path that names none throws
        /// ManagementException (NotFound).
        /// </summary>
        public void Get()
        {
            WmiHost host = this.Host;
            lock (host.SyncRoot)
            {
                this.SetData(this.FindSelf(host).Clone(), null);
            }
        }

        /// <summary>
        /// Writes the object's values back to the host, adding the instance when it is new.
        /// </summary>
        public ManagementPath Put()
        {
            CimInstance data = this.Data;
            WmiHost host = this.Host;
            lock (host.SyncRoot)
            {
                CimInstance stored = data.RelativePath == null ? null : host.Find(this.NamespaceName, new ManagementPath(data.RelativePath));
                if (stored != null)
                {
                    stored.CopyFrom(data);
                }
                else if (data.RelativePath != null)
                {
                    stored = data.Clone();
                    stored.Namespace = this.NamespaceName;
                    host.Add(stored);
                }
                else
                {
                    throw new ManagementException("Invalid parameter: the key properties of " + data.Class.Name + " have no value.");
                }
                this.path = new ManagementPath(stored.Path);
                return this.path;
            }
        }

        /// <summary>
        /// Gets the objects associated with this one.
        /// </summary>
        public ManagementObjectCollection GetRelated()
        {
            return this.GetRelated(null, null, null, null, null, null, false, null);
        }

        /// <summary>
        /// Gets the objects of a class associated with this one.
        /// </summary>
        public ManagementObjectCollection GetRelated(string relatedClass)
        {
            return this.GetRelated(relatedClass, null, null, null, null, null, false, null);
        }

        /// <summary>
        /// Gets the associated objects that match the filters (as ASSOCIATORS OF: ResultClass,
        /// AssocClass, ResultRole, Role); qualifier filters are not used by the host's classes.
        /// </summary>
        public ManagementObjectCollection GetRelated(string relatedClass, string relationshipClass, string relationshipQualifier, string relatedQualifier, string relatedRole, string thisRole, bool classDefinitionsOnly, EnumerationOptions options)
        {
            WmiHost host = this.Host;
            lock (host.SyncRoot)
            {
                var related = host.Related(this.FindSelf(host), relatedClass, relationshipClass, relatedRole, thisRole);
                return new ManagementObjectCollection(related.Select(i => new ManagementObject(i.Clone(), null, this.Scope)));
            }
        }

        /// <summary>
        /// Gets the associations of a class that refer to this object.
        /// </summary>
        public ManagementObjectCollection GetRelationships(string relationshipClass)
        {
            WmiHost host = this.Host;
            lock (host.SyncRoot)
            {
                var associations = host.AssociationsOf(this.FindSelf(host), relationshipClass, null).Select(end => end.Key).Distinct();
                return new ManagementObjectCollection(associations.Select(a => new ManagementObject(a.Clone(), null, this.Scope)).ToList());
            }
        }

        /// <summary>
        /// Gets an object holding the in parameters of a method, all without value.
        /// </summary>
        public ManagementBaseObject GetMethodParameters(string methodName)
        {
            CimMethod method = this.GetMethod(methodName);
            return new ManagementBaseObject(new CimInstance(method.InParameters, null, null), null);
        }

        /// <summary>
        /// Runs a method of the host on this object and returns its out parameters, ReturnValue
        /// among them.
        /// </summary>
        public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, InvokeMethodOptions options)
        {
            CimMethod method = this.GetMethod(methodName);
            WmiHost host = this.Host;
            lock (host.SyncRoot)
            {
                CimInstance target = this is ManagementClass ? null : this.FindSelf(host);
                var call = new MethodCall(host, this.NamespaceName, target, inParameters != null ? inParameters.Data : new CimInstance(method.InParameters, null, null), new CimInstance(method.OutParameters, null, null));
                call.Out["ReturnValue"] = MethodTable.Invoke(this.ObjectClass, methodName, call);
                return new ManagementBaseObject(call.Out, null);
            }
        }

        /// <summary>
        /// Returns the path of the object.
        /// </summary>
        public override string ToString()
        {
            return this.path.Path;
        }

        internal override void Bind()
        {
            this.Get();
        }

        /// <summary>
        /// Gets the class of the object, from its data or its path.
        /// </summary>
        internal virtual CimClass ObjectClass
        {
            get { return this.Data.Class; }
        }

        /// <summary>
        /// Finds the stored instance this object stands for: by its path, or by its keys when it
        /// came without one.
        /// </summary>
        private CimInstance FindStored(WmiHost host)
        {
            if (this.path.IsInstance)
            {
                return host.Find(this.NamespaceName, this.path);
            }
            string relativePath = this.HasData ? this.Data.RelativePath : null;
            return relativePath == null ? null : host.Find(this.NamespaceName, new ManagementPath(relativePath));
        }

        /// <summary>
        /// Finds the stored instance; one that is gone throws ManagementException (NotFound).
        /// </summary>
        private CimInstance FindSelf(WmiHost host)
        {
            CimInstance self = this.FindStored(host);
            if (self == null)
            {
                throw new ManagementException("Not found: " + this.path.Path);
            }
            return self;
        }

        private CimMethod GetMethod(string methodName)
        {
            CimMethod method = this.ObjectClass.GetMethod(methodName);
            if (method == null)
            {
                throw new ManagementException("Not found: method " + this.ObjectClass.Name + "." + methodName);
            }
            return method;
        }
    }
}
