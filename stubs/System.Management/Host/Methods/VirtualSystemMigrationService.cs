// Stand-in for the methods of Msvm_VirtualSystemMigrationService: the Hyper-V host stand-in keeps
// the migration settings and networks in its store and moves virtual machines between its hosts.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;

namespace System.Management
{
    /// <summary>
    /// Methods of Msvm_VirtualSystemMigrationService.
    /// </summary>
    internal static class VirtualSystemMigrationService
    {
        private const uint InvalidParameter = 32773;

        /// <summary>
        /// ModifyServiceSettings(ServiceSettingData, out Job): writes the values the embedded
        /// setting carries over the host's migration service setting.
        /// </summary>
        [HostMethod("Msvm_VirtualSystemMigrationService", "ModifyServiceSettings")]
        private static uint ModifyServiceSettings(MethodCall call)
        {
            string text = (string)call.In["ServiceSettingData"];
            if (string.IsNullOrEmpty(text))
            {
                return InvalidParameter;
            }
            CimInstance settings = call.InstancesOf("Msvm_VirtualSystemMigrationServiceSettingData").First();
            CimInstance embedded = CimXml.Parse(text);
            embedded["InstanceID"] = settings["InstanceID"];
            settings.CopyFrom(embedded);
            return call.CompletedJob("Modifying migration service settings", settings);
        }

        /// <summary>
        /// AddNetworkSettings(NetworkSettings, out Job): stores each embedded network setting as a
        /// new migration network.
        /// </summary>
        [HostMethod("Msvm_VirtualSystemMigrationService", "AddNetworkSettings")]
        private static uint AddNetworkSettings(MethodCall call)
        {
            var added = new List<CimInstance>();
            foreach (string text in (string[])call.In["NetworkSettings"] ?? new string[0])
            {
                CimInstance network = call.Create("Msvm_VirtualSystemMigrationNetworkSettingData");
                network.CopyFrom(CimXml.Parse(text));
                network["InstanceID"] = @"Microsoft:" + call.Host.Name + @"\MigrationNetwork\" + Guid.NewGuid().ToString().ToUpperInvariant();
                network["ElementName"] = "Migration network";
                call.Host.Add(network);
                added.Add(network);
            }
            return call.CompletedJob("Adding migration networks", added.ToArray());
        }

        /// <summary>
        /// ModifyNetworkSettings(NetworkSettings, out Job): writes each embedded network setting
        /// over the stored one its key names.
        /// </summary>
        [HostMethod("Msvm_VirtualSystemMigrationService", "ModifyNetworkSettings")]
        private static uint ModifyNetworkSettings(MethodCall call)
        {
            var changed = new List<CimInstance>();
            foreach (string text in (string[])call.In["NetworkSettings"] ?? new string[0])
            {
                CimInstance stored = VirtualSystemDefinitions.Stored(call, text);
                if (stored == null)
                {
                    return InvalidParameter;
                }
                changed.Add(stored);
            }
            return call.CompletedJob("Modifying migration networks", changed.ToArray());
        }

        /// <summary>
        /// RemoveNetworkSettings(NetworkSettings, out Job): removes the networks the paths name.
        /// </summary>
        [HostMethod("Msvm_VirtualSystemMigrationService", "RemoveNetworkSettings")]
        private static uint RemoveNetworkSettings(MethodCall call)
        {
            var networks = ((string[])call.In["NetworkSettings"] ?? new string[0]).Select(call.Resolve).ToList();
            if (networks.Any(n => n == null))
            {
                return InvalidParameter;
            }
            networks.ForEach(call.Host.Remove);
            return call.CompletedJob("Removing migration networks");
        }

        /// <summary>
        /// CheckVirtualSystemIsMigratable(...): the job fails with the errors the destination finds
        /// in the planned system the migration would realize.
        /// </summary>
        [HostMethod("Msvm_VirtualSystemMigrationService", "CheckVirtualSystemIsMigratable")]
        private static uint CheckVirtualSystemIsMigratable(MethodCall call)
        {
            // The check shares one path with a real migration and returns before any file is moved
            // or any system is realized or destroyed. No IsMigratable output is set here, unlike
            // Hyper-V, where this method also returns that boolean. In this stub a caller learns
            // the result only from whether the job completes or fails.
            return Migrate(call, true);
        }

        /// <summary>
        /// MigrateVirtualSystemToHost(ComputerSystem, DestinationHost, MigrationSettingData,
        /// NewSystemSettingData, NewResourceSettingData, out Job): by the setting's MigrationType,
        /// moves the machine's disks on this host (32769), makes a planned system of it on the
        /// destination (32770), or moves it there (32768), with its disks (32771).
        /// </summary>
        [HostMethod("Msvm_VirtualSystemMigrationService", "MigrateVirtualSystemToHost")]
        private static uint MigrateVirtualSystemToHost(MethodCall call)
        {
            return Migrate(call, false);
        }

        private static uint Migrate(MethodCall call, bool check)
        {
            CimInstance system = call.Resolve((string)call.In["ComputerSystem"]);
            string text = (string)call.In["MigrationSettingData"];
            if (system == null || string.IsNullOrEmpty(text))
            {
                return InvalidParameter;
            }
            CimInstance migration = CimXml.Parse(text);
            ushort type = Convert.ToUInt16(migration["MigrationType"]);
            string systemText = (string)call.In["NewSystemSettingData"];
            CimInstance newSettings = string.IsNullOrEmpty(systemText) ? null : CimXml.Parse(systemText);
            var newResources = ((string[])call.In["NewResourceSettingData"] ?? new string[0]).Select(CimXml.Parse).ToList();
            string id = (string)system["Name"];
            List<CimInstance> definition = VirtualSystemDefinitions.Definition(call.Host, VirtualSystemDefinitions.SettingsOf(call.Host, system));
            Apply(definition, id, newSettings, newResources);

            if (type == 32769)
            {
                foreach (CimInstance resource in newResources.Where(VirtualSystemDefinitions.IsVirtualDisk))
                {
                    CimInstance stored = call.Host.Find(call.Namespace, new ManagementPath(resource.RelativePath));
                    Move(call.Host, ((string[])stored["HostResource"])[0], call.Host, ((string[])resource["HostResource"])[0]);
                    stored["HostResource"] = resource["HostResource"];
                }
                if (newSettings != null)
                {
                    VirtualSystemDefinitions.Stored(call, systemText);
                }
                return call.CompletedJob("Moving the storage of " + system["ElementName"], system);
            }

            string destination = (string)call.In["DestinationHost"];
            IPAddress address;
            WmiHost target = string.IsNullOrEmpty(destination) ? null : WmiHost.Get(IPAddress.TryParse(destination, out address) ? destination : destination.Split('.')[0]);
            if (target == null || target == call.Host)
            {
                return InvalidParameter;
            }
            if (!true.Equals(target.InstancesOf(call.Namespace, "Msvm_VirtualSystemMigrationServiceSettingData").First()["EnableVirtualSystemMigration"]))
            {
                return ConcreteJob.Failed(call, "Migrating " + system["ElementName"], new[] { ConcreteJob.Error(call, 32768, "The destination host does not accept migrations.", null) }, system);
            }

            string plannedId = (string)migration["DestinationPlannedVirtualSystemId"] ?? id;
            CimInstance planned = target.InstancesOf(call.Namespace, "Msvm_PlannedComputerSystem").FirstOrDefault(s => string.Equals((string)s["Name"], plannedId, StringComparison.OrdinalIgnoreCase));
            if (type == 32770 || planned == null)
            {
                if (planned != null)
                {
                    VirtualSystemDefinitions.Destroy(target, planned);
                }
                planned = VirtualSystemDefinitions.Define(target, call.Namespace, definition, id, VirtualSystemDefinitions.Planned);
                if (type == 32770)
                {
                    return call.CompletedJob("Planning " + system["ElementName"] + " on " + target.Name, system);
                }
            }

            // The disks that move with the machine: the source's file and the planned disk that
            // takes its new path.
            var moves = new List<KeyValuePair<string, CimInstance>>();
            if (type == 32771)
            {
                var plannedResources = target.Related(VirtualSystemDefinitions.SettingsOf(target, planned), null, "Msvm_VirtualSystemSettingDataComponent", null, null);
                foreach (CimInstance resource in newResources.Where(VirtualSystemDefinitions.IsVirtualDisk))
                {
                    CimInstance source = call.Host.Find(call.Namespace, new ManagementPath(resource.RelativePath));
                    CimInstance plannedDisk = plannedResources.FirstOrDefault(r => Suffix((string)r["InstanceID"], plannedId) == Suffix((string)resource["InstanceID"], id));
                    if (source != null && plannedDisk != null && File.Exists(call.Host.MapPath(((string[])source["HostResource"])[0])))
                    {
                        moves.Add(new KeyValuePair<string, CimInstance>(((string[])source["HostResource"])[0], plannedDisk));
                        plannedDisk["HostResource"] = resource["HostResource"];
                    }
                }
            }

            List<CimInstance> errors = VirtualSystemDefinitions.Validate(call, planned, moves.Select(m => ((string[])m.Value["HostResource"])[0]).ToList());
            if (errors.Count > 0)
            {
                return ConcreteJob.Failed(call, "Migrating " + system["ElementName"], errors, system);
            }
            if (check)
            {
                return call.CompletedJob("Checking the migration of " + system["ElementName"], system);
            }

            foreach (var move in moves)
            {
                Move(call.Host, move.Key, target, ((string[])move.Value["HostResource"])[0]);
            }
            ushort state = (ushort)system["EnabledState"];
            CimInstance migrated = VirtualSystemDefinitions.Realize(target, call.Namespace, planned);
            migrated["EnabledState"] = state;
            VirtualSystemDefinitions.Destroy(call.Host, system);
            return call.CompletedJob("Migrating " + system["ElementName"] + " to " + target.Name);
        }

        /// <summary>
        /// Writes the new system setting's locations and the new resource settings' host resources
        /// over the definition's copies (matched by the part of their keys after the identifier).
        /// </summary>
        private static void Apply(List<CimInstance> definition, string id, CimInstance newSettings, List<CimInstance> newResources)
        {
            if (newSettings != null)
            {
                foreach (string name in new[] { "ConfigurationDataRoot", "SnapshotDataRoot", "SwapFileDataRoot" })
                {
                    definition[0][name] = newSettings[name] ?? definition[0][name];
                }
            }
            foreach (CimInstance resource in newResources)
            {
                CimInstance copy = definition.FirstOrDefault(r => Suffix((string)r["InstanceID"], id) == Suffix((string)resource["InstanceID"], id));
                if (copy != null && resource["HostResource"] != null)
                {
                    copy["HostResource"] = resource["HostResource"];
                }
            }
        }

        private static string Suffix(string instanceId, string id)
        {
            int at = (instanceId ?? string.Empty).IndexOf(id, StringComparison.OrdinalIgnoreCase);
            return at < 0 ? instanceId : instanceId.Substring(at + id.Length);
        }

        /// <summary>
        /// Moves a file from one host's drives to another's (or within one host); a file that is
        /// not there is left alone.
        /// </summary>
        private static void Move(WmiHost from, string fromPath, WmiHost to, string toPath)
        {
            string source = from.MapPath(fromPath);
            string target = to.MapPath(toPath);
            if (File.Exists(source) && !string.Equals(source, target, StringComparison.OrdinalIgnoreCase))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(source, target, true);
                File.Delete(source);
            }
        }
    }
}
