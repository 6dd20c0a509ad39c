using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using LanreNo.Commander.ManagementObjectModel;

namespace LanreNo.Commander.Dialogs
{
    /// <summary>
    /// Keeps the host's virtual SANs and virtual hard disk storage pools while the Storage
    /// Manager edits them; ApplyChanges makes the changes on the host (SetPools).
    /// </summary>
    internal sealed class StoragePoolManager
    {
        private readonly HyperVManager manager;
        private List<FcSAN> sans;
        private List<StorageResourcePool> pools;

        public StoragePoolManager(HyperVManager manager)
        {
            this.manager = manager;
            this.Refresh();
        }

        /// <summary>
        /// Occurs when a pool is added or removed.
        /// </summary>
        public event EventHandler Changed;

        public bool IsDirty
        {
            get { return this.sans.Cast<ResourcePool>().Concat(this.pools).Any(p => (p.Status & (DeviceStatus.Added | DeviceStatus.Modified | DeviceStatus.Deleted)) != 0); }
        }

        /// <summary>
        /// Reads the pools from the host again, dropping what was not applied.
        /// </summary>
        public void Refresh()
        {
            this.sans = this.ReadPools<FcSAN>(ResourceType.FibreChannelConnection);
            this.pools = this.ReadPools<StorageResourcePool>(ResourceType.HardDiskImage);
            this.OnChanged();
        }

        public IEnumerable<FcSAN> GetSANs()
        {
            return this.sans.Where(p => (p.Status & DeviceStatus.Deleted) == 0).ToList();
        }

        public IEnumerable<StorageResourcePool> GetPools()
        {
            return this.pools.Where(p => (p.Status & DeviceStatus.Deleted) == 0).ToList();
        }

        /// <summary>
        /// Adds a new, empty pool of virtual hard disk storage.
        /// </summary>
        public StorageResourcePool AddPool(string name)
        {
            return this.Add(this.pools, new StorageResourcePool { PoolID = name });
        }

        /// <summary>
        /// Adds a new virtual SAN without host adapters.
        /// </summary>
        public FcSAN AddSAN(string name)
        {
            return this.Add(this.sans, new FcSAN { Name = name, PoolID = name });
        }

        /// <summary>
        /// Removes a pool: one the host has is marked Deleted, a new one is dropped.
        /// </summary>
        public void RemovePool(ResourcePool pool)
        {
            if ((pool.Status & DeviceStatus.Existing) == DeviceStatus.Existing)
            {
                pool.Status |= DeviceStatus.Deleted;
            }
            else
            {
                this.sans.Remove(pool as FcSAN);
                this.pools.Remove(pool as StorageResourcePool);
            }
            this.OnChanged();
        }

        /// <summary>
        /// Makes the changes on the host and reads the pools again.
        /// </summary>
        public bool ApplyChanges(out string errors)
        {
            bool done = this.manager.SetPools(this.sans, out errors) && this.manager.SetPools(this.pools, out errors);
            this.Refresh();
            return done;
        }

        private T Add<T>(List<T> list, T pool) where T : ResourcePool
        {
            pool.Manager = this.manager;
            pool.Children = new string[0];
            pool.Resources = new string[0];
            pool.Parent = null;
            pool.Status = DeviceStatus.Added;
            list.Add(pool);
            this.OnChanged();
            return pool;
        }

        /// <summary>
        /// Reads the host's pools of a type other than the primordial one; a SAN's name is the
        /// notes of its pool settings.
        /// </summary>
        private List<T> ReadPools<T>(ResourceType type) where T : ResourcePool, new()
        {
            var result = new List<T>();
            string query = string.Format("SELECT * FROM Msvm_ResourcePool WHERE ResourceType='{0}' AND Primordial='False'", (ushort)type);
            using (var searcher = new ManagementObjectSearcher(this.manager.Scope, new ObjectQuery(query)))
            {
                foreach (ManagementObject poolObject in searcher.Get())
                {
                    using (poolObject)
                    {
                        var pool = new T { Manager = this.manager, Path = poolObject.Path.Path, InstanceID = Utils.GetPropertyValue<string>(poolObject, "InstanceID") };
                        pool.PoolID = Utils.GetPropertyValue<string>(poolObject, HyperVManager.poolIDProperty);
                        using (ManagementObjectCollection settings = poolObject.GetRelated("Msvm_ResourcePoolSettingData"))
                        {
                            foreach (ManagementObject setting in settings)
                            {
                                pool.Name = Utils.GetPropertyValue<string>(setting, "Notes") ?? pool.PoolID;
                            }
                        }
                        result.Add(pool);
                    }
                }
            }
            foreach (T pool in result)
            {
                pool.Children = result.Where(p => string.Equals(p.Parent, pool.Path, StringComparison.OrdinalIgnoreCase)).Select(p => p.Path).ToArray();
                if (!result.Any(p => string.Equals(p.Path, pool.Parent, StringComparison.OrdinalIgnoreCase)))
                {
                    pool.Parent = null;
                }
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
