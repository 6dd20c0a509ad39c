// Stand-in for the methods of Msvm_ResourcePoolConfigurationService: the Hyper-V host stand-in
// creates, changes, moves and deletes resource pools (network pools, Fibre Channel SANs) in its
// store.
using System.Linq;

namespace System.Management
{
    /// <summary>
    /// Methods of Msvm_ResourcePoolConfigurationService.
    /// </summary>
    internal static class ResourcePoolConfigurationService
    {
        /// <summary>
        /// The ReturnValue for a parameter that names nothing.
        /// </summary>
        private const uint InvalidParameter = 32773;

        /// <summary>
        /// CreatePool(PoolSettings, ParentPools, AllocationSettings, out Pool, out Job): creates a
        /// pool below its parents, with its settings, the resources it holds and allocation
        /// capabilities whose default carries the pool's id.
        /// </summary>
        [HostMethod("Msvm_ResourcePoolConfigurationService", "CreatePool")]
        private static uint CreatePool(MethodCall call)
        {
            string text = (string)call.In["PoolSettings"];
            var parents = ((string[])call.In["ParentPools"] ?? new string[0]).Select(call.Resolve).ToList();
            if (string.IsNullOrEmpty(text) || parents.Count == 0 || parents.Contains(null))
            {
                return InvalidParameter;
            }
            string id = Guid.NewGuid().ToString().ToUpperInvariant();
            CimInstance settings = call.Create("Msvm_ResourcePoolSettingData");
            settings.CopyFrom(CimXml.Parse(text));
            settings["InstanceID"] = "Microsoft:" + id;

            CimInstance pool = call.Create("Msvm_ResourcePool");
            pool["InstanceID"] = "Microsoft:" + id;
            pool["Primordial"] = false;
            pool["ResourceType"] = parents[0]["ResourceType"];
            pool["ResourceSubType"] = parents[0]["ResourceSubType"];
            pool["AllocationUnits"] = parents[0]["AllocationUnits"];
            call.Host.Add(pool);
            call.Host.Add(settings);
            call.Link("Msvm_ElementSettingData", pool, settings);
            ApplySettings(pool, settings);
            SetParents(call, pool, parents);
            SetAllocations(call, pool, (string[])call.In["AllocationSettings"]);

            CimInstance parentDefault = Default(call, parents[0]);
            if (parentDefault != null)
            {
                CimInstance capabilities = call.Create("Msvm_AllocationCapabilities");
                capabilities["InstanceID"] = "Microsoft:" + id + @"\Capabilities";
                capabilities["ResourceType"] = pool["ResourceType"];
                capabilities["ResourceSubType"] = pool["ResourceSubType"];
                CimInstance poolDefault = call.Create(parentDefault.Class.Name);
                poolDefault.CopyFrom(parentDefault);
                poolDefault["InstanceID"] = @"Microsoft:Definition\" + id + @"\Default";
                poolDefault["PoolID"] = pool["PoolID"];
                call.Host.Add(capabilities);
                call.Host.Add(poolDefault);
                call.Link("Msvm_ElementCapabilities", pool, capabilities);
                CimInstance define = call.Link("Msvm_SettingsDefineCapabilities", capabilities, poolDefault);
                define["ValueRole"] = 0;
                define["ValueRange"] = 0;
            }
            call.Out["Pool"] = pool.Path;
            return call.CompletedJob("Creating pool " + pool["PoolID"], pool);
        }

        /// <summary>
        /// ModifyPoolSettings(ChildPool, PoolSettings, out Job): renames the pool and stores its
        /// notes.
        /// </summary>
        [HostMethod("Msvm_ResourcePoolConfigurationService", "ModifyPoolSettings")]
        private static uint ModifyPoolSettings(MethodCall call)
        {
            CimInstance pool = call.Resolve((string)call.In["ChildPool"]);
            string text = (string)call.In["PoolSettings"];
            CimInstance settings = pool == null ? null : call.Host.Related(pool, "Msvm_ResourcePoolSettingData", null, null, null).FirstOrDefault();
            if (settings == null || string.IsNullOrEmpty(text))
            {
                return InvalidParameter;
            }
            CimInstance values = CimXml.Parse(text);
            settings["PoolID"] = values["PoolID"];
            settings["Notes"] = values["Notes"];
            ApplySettings(pool, settings);
            foreach (CimInstance poolDefault in call.Host.Related(pool, "Msvm_AllocationCapabilities", null, null, null)
                .SelectMany(c => call.Host.Related(c, null, "Msvm_SettingsDefineCapabilities", null, null)))
            {
                poolDefault["PoolID"] = pool["PoolID"];
            }
            return call.CompletedJob("Changing pool " + pool["PoolID"], pool);
        }

        /// <summary>
        /// ModifyPoolResources(ChildPool, ParentPools, AllocationSettings, out Job): moves the pool
        /// below its new parents and replaces the resources it holds.
        /// </summary>
        [HostMethod("Msvm_ResourcePoolConfigurationService", "ModifyPoolResources")]
        private static uint ModifyPoolResources(MethodCall call)
        {
            CimInstance pool = call.Resolve((string)call.In["ChildPool"]);
            var parents = ((string[])call.In["ParentPools"] ?? new string[0]).Select(call.Resolve).ToList();
            if (pool == null || parents.Count == 0 || parents.Contains(null))
            {
                return InvalidParameter;
            }
            SetParents(call, pool, parents);
            SetAllocations(call, pool, (string[])call.In["AllocationSettings"]);
            return call.CompletedJob("Changing pool " + pool["PoolID"], pool);
        }

        /// <summary>
        /// DeletePool(Pool, out Job): removes the pool with its settings, resources and
        /// capabilities.
        /// </summary>
        [HostMethod("Msvm_ResourcePoolConfigurationService", "DeletePool")]
        private static uint DeletePool(MethodCall call)
        {
            CimInstance pool = call.Resolve((string)call.In["Pool"]);
            if (pool == null || true.Equals(pool["Primordial"]))
            {
                return InvalidParameter;
            }
            foreach (CimInstance capabilities in call.Host.Related(pool, "Msvm_AllocationCapabilities", null, null, null))
            {
                call.Host.Related(capabilities, null, "Msvm_SettingsDefineCapabilities", null, null).ForEach(call.Host.Remove);
                call.Host.Remove(capabilities);
            }
            call.Host.Related(pool, null, "Msvm_ElementSettingData", null, null).ForEach(call.Host.Remove);
            call.Host.Remove(pool);
            return call.CompletedJob("Deleting pool " + pool["PoolID"]);
        }

        private static void ApplySettings(CimInstance pool, CimInstance settings)
        {
            pool["PoolID"] = settings["PoolID"];
            pool["ElementName"] = settings["PoolID"];
        }

        private static void SetParents(MethodCall call, CimInstance pool, System.Collections.Generic.List<CimInstance> parents)
        {
            call.Host.AssociationsOf(pool, "Msvm_ElementAllocatedFromPool", "Dependent").ForEach(end => call.Host.Remove(end.Key));
            parents.ForEach(parent => call.Link("Msvm_ElementAllocatedFromPool", parent, pool));
        }

        /// <summary>
        /// Replaces the allocation settings (the resources: switches, Fibre Channel switches) the
        /// pool holds.
        /// </summary>
        private static void SetAllocations(MethodCall call, CimInstance pool, string[] texts)
        {
            call.Host.Related(pool, "CIM_ResourceAllocationSettingData", "Msvm_ElementSettingData", null, null).ForEach(call.Host.Remove);
            int number = 0;
            foreach (string text in texts ?? new string[0])
            {
                CimInstance values = CimXml.Parse(text);
                CimInstance allocation = call.Create(values.Class.Name);
                allocation.CopyFrom(values);
                allocation["InstanceID"] = pool["InstanceID"] + @"\" + number++;
                call.Host.Add(allocation);
                call.Link("Msvm_ElementSettingData", pool, allocation);
            }
        }

        /// <summary>
        /// The default setting of a pool's allocation capabilities.
        /// </summary>
        private static CimInstance Default(MethodCall call, CimInstance pool)
        {
            return call.Host.Related(pool, "Msvm_AllocationCapabilities", null, null, null)
                .SelectMany(c => call.Host.Related(c, null, "Msvm_SettingsDefineCapabilities", null, null)).FirstOrDefault();
        }
    }
}
