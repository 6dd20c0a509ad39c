// Stand-in for a Hyper-V host's WMI service: the Hyper-V host stand-in keeps one in-memory host
// per server name, each loaded from the seed, with its drives as folders on this machine.
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace System.Management
{
    /// <summary>
    /// One in-memory host: its instances by namespace. "." and this machine's name are the local
    /// host; any other server name is a host of its own.
    /// </summary>
    internal sealed class WmiHost
    {
        /// <summary>
        /// The environment variable that names the folder holding the hosts' drives.
        /// </summary>
        public const string RootVariable = "LANRENO_HOST_ROOT";

        private static readonly Dictionary<string, WmiHost> hosts = new Dictionary<string, WmiHost>(StringComparer.OrdinalIgnoreCase);

        private readonly Dictionary<string, List<CimInstance>> namespaces = new Dictionary<string, List<CimInstance>>(StringComparer.OrdinalIgnoreCase);

        private WmiHost(string name)
        {
            this.Name = name;
            this.SyncRoot = new object();
        }

        /// <summary>
        /// Gets the host's computer name, as it shows in paths.
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// Gets the lock that guards the host's instances.
        /// </summary>
        public object SyncRoot { get; private set; }

        /// <summary>
        /// Gets the host for a server name, loading it from the seed on first use.
        /// </summary>
        public static WmiHost Get(string server)
        {
            string name = string.IsNullOrEmpty(server) || server == "." ? Environment.MachineName : server;
            if (string.Equals(name, Environment.MachineName, StringComparison.OrdinalIgnoreCase))
            {
                name = Environment.MachineName;
            }

            lock (hosts)
            {
                WmiHost host;
                if (!hosts.TryGetValue(name, out host))
                {
                    host = new WmiHost(name == Environment.MachineName ? name : name.ToUpperInvariant());
                    Seed.Load(host);
                    hosts.Add(name, host);
                }
                return host;
            }
        }

        /// <summary>
        /// Tells whether the host has a namespace (root\cimv2, root\virtualization\v2).
        /// </summary>
        public bool HasNamespace(string namespaceName)
        {
            return this.namespaces.ContainsKey(namespaceName ?? string.Empty);
        }

        /// <summary>
        /// Gets a snapshot of the instances of a class and its subclasses in a namespace.
        /// </summary>
        public List<CimInstance> InstancesOf(string namespaceName, string className)
        {
            lock (this.SyncRoot)
            {
                if (HostFiles.Provides(namespaceName, className))
                {
                    return HostFiles.Instances(this).Where(i => i.Class.IsA(className)).ToList();
                }
                List<CimInstance> instances;
                if (!this.namespaces.TryGetValue(namespaceName, out instances))
                {
                    return new List<CimInstance>();
                }
                var result = className == null ? instances.ToList() : instances.Where(i => i.Class.IsA(className)).ToList();
                PerformanceCounters.Update(this, namespaceName, result);
                return result;
            }
        }

        /// <summary>
        /// Finds the stored instance a path names, on this host or the host the path names; null
        /// when there is none.
        /// </summary>
        public CimInstance Find(string namespaceName, ManagementPath path)
        {
            if (!string.IsNullOrEmpty(path.Server) && WmiHost.Get(path.Server) != this)
            {
                return WmiHost.Get(path.Server).Find(namespaceName, path);
            }
            string ns = string.IsNullOrEmpty(path.NamespaceName) ? namespaceName : path.NamespaceName;
            if (string.IsNullOrEmpty(path.ClassName) || !this.HasNamespace(ns))
            {
                return null;
            }
            if (HostFiles.Provides(ns, path.ClassName))
            {
                return HostFiles.Find(this, path);
            }
            var keys = path.Keys;
            return this.InstancesOf(ns, path.ClassName).FirstOrDefault(i => i.HasKeys(keys));
        }

        /// <summary>
        /// Finds the stored instance a path string names (as methods receive them).
        /// </summary>
        public CimInstance Resolve(string path, string namespaceName)
        {
            return string.IsNullOrEmpty(path) ? null : this.Find(namespaceName, new ManagementPath(path));
        }

        /// <summary>
        /// Stores a new instance.
        /// </summary>
        public void Add(CimInstance instance)
        {
            lock (this.SyncRoot)
            {
                instance.Host = this;
                List<CimInstance> instances;
                if (!this.namespaces.TryGetValue(instance.Namespace, out instances))
                {
                    instances = new List<CimInstance>();
                    this.namespaces.Add(instance.Namespace, instances);
                }
                instances.Add(instance);
            }
        }

        /// <summary>
        /// Removes a stored instance and the associations that name it.
        /// </summary>
        public void Remove(CimInstance instance)
        {
            lock (this.SyncRoot)
            {
                foreach (var end in this.AssociationsOf(instance, null, null))
                {
                    this.namespaces[end.Key.Namespace].Remove(end.Key);
                }
                this.namespaces[instance.Namespace].Remove(instance);
            }
        }

        /// <summary>
        /// Gets the associations (of a class, where given) that name an instance, each with the
        /// role (reference property) that names it.
        /// </summary>
        public List<KeyValuePair<CimInstance, string>> AssociationsOf(CimInstance instance, string relationshipClass, string thisRole)
        {
            var result = new List<KeyValuePair<CimInstance, string>>();
            var candidates = HostFiles.IsFile(instance) ? HostFiles.AssociationsOf(this, instance) : this.InstancesOf(instance.Namespace, relationshipClass);
            foreach (CimInstance association in candidates.Where(a => a.Class.IsAssociation && (relationshipClass == null || a.Class.IsA(relationshipClass))))
            {
                foreach (CimProperty role in ReferencesOf(association))
                {
                    if ((thisRole == null || string.Equals(role.Name, thisRole, StringComparison.OrdinalIgnoreCase)) && instance.IsNamedBy((string)association[role.Name]))
                    {
                        result.Add(new KeyValuePair<CimInstance, string>(association, role.Name));
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Gets the instances associated with an instance (as ASSOCIATORS OF with ResultClass,
        /// AssocClass, ResultRole and Role; a null filter matches all).
        /// </summary>
        public List<CimInstance> Related(CimInstance instance, string relatedClass, string relationshipClass, string relatedRole, string thisRole)
        {
            var related = new List<CimInstance>();
            foreach (var end in this.AssociationsOf(instance, relationshipClass, thisRole))
            {
                foreach (CimProperty role in ReferencesOf(end.Key))
                {
                    if (string.Equals(role.Name, end.Value, StringComparison.OrdinalIgnoreCase) ||
                        (relatedRole != null && !string.Equals(role.Name, relatedRole, StringComparison.OrdinalIgnoreCase)))
                    {
                        continue;
                    }
                    CimInstance target = this.Resolve((string)end.Key[role.Name], instance.Namespace);
                    if (target != null && (relatedClass == null || target.Class.IsA(relatedClass)) && !related.Contains(target))
                    {
                        related.Add(target);
                    }
                }
            }
            return related;
        }

        /// <summary>
        /// Gets the reference properties of an association.
        /// </summary>
        public static IEnumerable<CimProperty> ReferencesOf(CimInstance association)
        {
            return association.Class.Properties.Where(p => p.Type == CimType.Reference && !p.IsArray);
        }

        /// <summary>
        /// Maps a path on the host (C:\VMs\a.vhdx) to the folder that stands for it on this
        /// machine: root\host\C\VMs\a.vhdx, under LANRENO_HOST_ROOT or the temporary folder. The
        /// drive's folder is created on first use.
        /// </summary>
        public string MapPath(string hostPath)
        {
            string root = Environment.GetEnvironmentVariable(RootVariable);
            if (string.IsNullOrEmpty(root))
            {
                root = Path.Combine(Path.GetTempPath(), "LanreNoHosts");
            }
            string drive = Path.Combine(root, this.Name, hostPath.Substring(0, 1).ToUpperInvariant());
            Directory.CreateDirectory(drive);
            string rest = hostPath.Length > 3 ? hostPath.Substring(3) : string.Empty;
            return Path.Combine(new[] { drive }.Concat(rest.Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries)).ToArray());
        }
    }
}
