using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using LanreNo.Commander.ManagementObjectModel;

namespace LanreNo.Commander.Dialogs
{
    /// <summary>
    /// Keeps the host's virtual switches and network resource pools while the Virtual Network
    /// Manager edits them: additions, removals and changes are held on the objects' status and
    /// made on the host by ApplyChanges (SetVirtualNetworks, then SetPools).
    /// </summary>
    internal sealed class VirtualNetworkManager
    {
        private readonly HyperVManager manager;
        private List<VirtualNetwork> networks;
        private List<NetworkResourcePool> pools;

        public VirtualNetworkManager(HyperVManager manager)
        {
            this.manager = manager;
            this.Refresh();
        }

        /// <summary>
        /// Occurs when a switch or a pool is added or removed.
        /// </summary>
        public event EventHandler Changed;

        /// <summary>
        /// Gets whether there are changes not yet applied.
        /// </summary>
        public bool IsDirty
        {
            get
            {
                const DeviceStatus changes = DeviceStatus.Added | DeviceStatus.Modified | DeviceStatus.Deleted;
                return this.networks.Any(n => (n.Status & changes) != 0) || this.pools.Any(p => (p.Status & changes) != 0);
            }
        }

        /// <summary>
        /// Reads the switches and the pools from the host again, dropping what was not applied.
        /// </summary>
        public void Refresh()
        {
            this.networks = this.manager.GetVirtualNetworks(false).ToList();
            this.pools = this.ReadPools();
            this.OnChanged();
        }

        /// <summary>
        /// Gets the switches whose status has every flag of <paramref name="include"/> and none of
        /// <paramref name="exclude"/>.
        /// </summary>
        public IEnumerable<VirtualNetwork> GetVirtualNetworks(DeviceStatus include, DeviceStatus exclude)
        {
            return this.networks.Where(n => (n.Status & include) == include && (n.Status & exclude) == 0).ToList();
        }

        public VirtualNetwork AddVirtualNetwork(VirtualNetwork network)
        {
            this.networks.Add(network);
            this.OnChanged();
            return network;
        }

        /// <summary>
        /// Tells whether a switch may be removed: no pool still holds it.
        /// </summary>
        public bool CanRemoveVirtualNetwork(VirtualNetwork network)
        {
            string path = VirtualNetwork.GetVirtualSwitchPathInV2NameSpace(network.Path);
            return path == null || !this.GetResourcePools(DeviceStatus.Unknown, DeviceStatus.Deleted)
                .Any(p => p.Resources != null && p.Resources.Contains(path, StringComparer.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Removes a switch: one the host has is marked Deleted, a new one is dropped.
        /// </summary>
        public void RemoveVirtualNetwork(VirtualNetwork network)
        {
            if ((network.Status & DeviceStatus.Existing) == DeviceStatus.Existing)
            {
                network.Status |= DeviceStatus.Deleted;
            }
            else
            {
                this.networks.Remove(network);
            }
            this.OnChanged();
        }

        /// <summary>
        /// Gets the pools whose status has every flag of <paramref name="include"/> and none of
        /// <paramref name="exclude"/>.
        /// </summary>
        public IEnumerable<NetworkResourcePool> GetResourcePools(DeviceStatus include, DeviceStatus exclude)
        {
            return this.pools.Where(p => (p.Status & include) == include && (p.Status & exclude) == 0).ToList();
        }

        public NetworkResourcePool GetPool(string path)
        {
            return string.IsNullOrEmpty(path) ? null : this.pools.FirstOrDefault(p => string.Equals(p.Path, path, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Tells whether other pools (not removed) take their resources from a pool.
        /// </summary>
        public bool PoolHasCurrentChildren(NetworkResourcePool pool)
        {
            return pool != null && pool.Path != null && this.GetResourcePools(DeviceStatus.Unknown, DeviceStatus.Deleted)
                .Any(p => p != pool && string.Equals(p.Parent, pool.Path, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Moves a pool below a new parent in the pools' children lists (the pool's own Parent is
        /// set by the caller).
        /// </summary>
        public void AdjustPoolGraph(NetworkResourcePool pool, string parent)
        {
            NetworkResourcePool oldParent = this.GetPool(pool.Parent);
            if (oldParent != null)
            {
                oldParent.Children = oldParent.Children.Where(c => !string.Equals(c, pool.Path, StringComparison.OrdinalIgnoreCase)).ToArray();
            }
            NetworkResourcePool newParent = this.GetPool(parent);
            if (newParent != null && pool.Path != null)
            {
                newParent.Children = newParent.Children.Concat(new[] { pool.Path }).ToArray();
            }
        }

        /// <summary>
        /// Adds a new, empty pool taking its resources from the host.
        /// </summary>
        public NetworkResourcePool AddResourcePool(string name)
        {
            var pool = new NetworkResourcePool { Manager = this.manager, PoolID = name, Children = new string[0], Resources = new string[0] };
            pool.Parent = null;
            pool.Status = DeviceStatus.Added;
            this.pools.Add(pool);
            this.OnChanged();
            return pool;
        }

        /// <summary>
        /// Removes a pool and the pools below it: those the host has are marked Deleted, new ones
        /// are dropped.
        /// </summary>
        public void RemoveResourcePool(NetworkResourcePool pool)
        {
            this.AdjustPoolGraph(pool, null);
            foreach (NetworkResourcePool p in this.pools.Where(p => p == pool || (pool.Path != null && string.Equals(p.Parent, pool.Path, StringComparison.OrdinalIgnoreCase))).ToList())
            {
                if ((p.Status & DeviceStatus.Existing) == DeviceStatus.Existing)
                {
                    p.Status |= DeviceStatus.Deleted;
                }
                else
                {
                    this.pools.Remove(p);
                }
            }
            this.OnChanged();
        }

        /// <summary>
        /// Makes the changes on the host (switches first, then pools) and reads both again.
        /// </summary>
        public bool ApplyChanges(out string errors)
        {
            bool done = this.manager.SetVirtualNetworks(this.networks, out errors) && this.manager.SetPools(this.pools, out errors);
            this.Refresh();
            return done;
        }

        /// <summary>
        /// Reads the host's network pools other than the primordial one, each with its children.
        /// </summary>
        private List<NetworkResourcePool> ReadPools()
        {
            var result = new List<NetworkResourcePool>();
            string query = string.Format("SELECT * FROM Msvm_ResourcePool WHERE ResourceType='{0}' AND Primordial='False'", (ushort)ResourceType.EthernetConnection);
            using (var searcher = new ManagementObjectSearcher(this.manager.Scope, new ObjectQuery(query)))
            {
                foreach (ManagementObject poolObject in searcher.Get())
                {
                    using (poolObject)
                    {
                        result.Add(new NetworkResourcePool
                        {
                            Manager = this.manager,
                            Path = poolObject.Path.Path,
                            InstanceID = Utils.GetPropertyValue<string>(poolObject, "InstanceID"),
                            PoolID = Utils.GetPropertyValue<string>(poolObject, HyperVManager.poolIDProperty)
                        });
                    }
                }
            }
            foreach (NetworkResourcePool pool in result.Where(p => !result.Any(parent => string.Equals(parent.Path, p.Parent, StringComparison.OrdinalIgnoreCase))))
            {
                // A pool below the primordial pool takes its resources from no pool of its own.
                pool.Parent = null;
            }
            foreach (NetworkResourcePool pool in result)
            {
                pool.Children = result.Where(p => string.Equals(p.Parent, pool.Path, StringComparison.OrdinalIgnoreCase)).Select(p => p.Path).ToArray();
                pool.Status = DeviceStatus.Existing;
            }
            return result;
        }

        private void OnChanged()
        {
            EventHandler handler = this.Changed;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }
    }
}
