// Stand-in for the methods of Msvm_VirtualSystemManagementService: the Hyper-V host stand-in
// answers them from the virtual machines in its store.
using System.Collections.Generic;
using System.Linq;

namespace System.Management
{
    /// <summary>
    /// Methods of Msvm_VirtualSystemManagementService.
    /// </summary>
    internal static class VirtualSystemManagementService
    {
        /// <summary>
        /// The ReturnValue for a parameter that names nothing.
        /// </summary>
        private const uint InvalidParameter = 32773;

        /// <summary>
        /// GetSummaryInformation(SettingData, RequestedInformation, out SummaryInformation): one
        /// Msvm_SummaryInformation per setting data path, with the requested values filled in.
        /// </summary>
        [HostMethod("Msvm_VirtualSystemManagementService", "GetSummaryInformation")]
        private static uint GetSummaryInformation(MethodCall call)
        {
            var result = new List<ManagementBaseObject>();
            foreach (string path in (string[])call.In["SettingData"] ?? new string[0])
            {
                CimInstance setting = call.Resolve(path);
                CimInstance system = setting == null ? null : call.InstancesOf("Msvm_ComputerSystem")
                    .FirstOrDefault(s => string.Equals((string)s["Name"], (string)setting["VirtualSystemIdentifier"], StringComparison.OrdinalIgnoreCase));
                if (system == null)
                {
                    return InvalidParameter;
                }

                CimInstance summary = call.Create("Msvm_SummaryInformation");
                foreach (uint code in (uint[])call.In["RequestedInformation"] ?? new uint[0])
                {
                    FillSummary(call, summary, code, system, setting);
                }
                result.Add(new ManagementBaseObject(summary, null));
            }
            call.Out["SummaryInformation"] = result.ToArray();
            return 0;
        }

        /// <summary>
        /// DefineSystem(SystemSettings, ResourceSettings, ReferenceConfiguration, out
        /// ResultingSystem, out Job): stores a new machine, off, with its settings (a new id) and
        /// its idle replication relationships and the devices a new machine has: processor and
        /// memory, and for generation 1 two IDE controllers, a diskette drive and two COM ports,
        /// each from its pool's default settings; then the resources given.
        /// </summary>
        [HostMethod("Msvm_VirtualSystemManagementService", "DefineSystem")]
        private static uint DefineSystem(MethodCall call)
        {
            string id = Guid.NewGuid().ToString().ToUpperInvariant();
            string now = ManagementDateTimeConverter.ToDmtfDateTime(DateTime.Now);
            CimInstance settings = call.Create("Msvm_VirtualSystemSettingData");
            if (call.In["SystemSettings"] != null)
            {
                settings.CopyFrom(CimXml.Parse((string)call.In["SystemSettings"]));
            }
            settings["InstanceID"] = "Microsoft:" + id;
            settings["ConfigurationID"] = id;
            settings["VirtualSystemIdentifier"] = id;
            settings["VirtualSystemType"] = "Microsoft:Hyper-V:System:Realized";
            settings["VirtualSystemSubType"] = settings["VirtualSystemSubType"] ?? "Microsoft:Hyper-V:SubType:1";
            settings["CreationTime"] = now;
            settings["VirtualNumaEnabled"] = settings["VirtualNumaEnabled"] ?? true;

            CimInstance system = call.Create("Msvm_ComputerSystem");
            system["CreationClassName"] = "Msvm_ComputerSystem";
            system["Name"] = id;
            system["ElementName"] = settings["ElementName"] ?? "New Virtual Machine";
            system["Caption"] = "Virtual Machine";
            system["EnabledState"] = 3;
            system["HealthState"] = 5;
            system["OperationalStatus"] = new ushort[] { 2 };
            system["InstallDate"] = now;
            system["TimeOfLastStateChange"] = now;
            call.Host.Add(system);
            call.Host.Add(settings);
            call.Link("Msvm_SettingsDefineState", system, settings);
            call.Link("Msvm_ElementSettingData", system, settings);
            ReplicationService.NewRelationship(call.Host, system, @"\0");
            ReplicationService.NewRelationship(call.Host, system, @"\1");

            var devices = new List<string> { "Microsoft:Hyper-V:Processor", "Microsoft:Hyper-V:Memory" };
            if ((string)settings["VirtualSystemSubType"] != "Microsoft:Hyper-V:SubType:2")
            {
                devices.AddRange(new[] { "Microsoft:Hyper-V:Emulated IDE Controller", "Microsoft:Hyper-V:Emulated IDE Controller", "Microsoft:Hyper-V:Synthetic Diskette Drive", "Microsoft:Hyper-V:Serial Port", "Microsoft:Hyper-V:Serial Port" });
            }
            var counts = new Dictionary<string, int>();
            foreach (string subType in devices)
            {
                CimInstance resource = Default(call, subType).Clone();
                int number = counts.ContainsKey(subType) ? counts[subType] : 0;
                counts[subType] = number + 1;
                if (subType.EndsWith("IDE Controller", StringComparison.Ordinal))
                {
                    resource["Address"] = number.ToString();
                    resource["ElementName"] = "IDE Controller " + number;
                }
                else if (subType.EndsWith("Serial Port", StringComparison.Ordinal))
                {
                    resource["ElementName"] = "COM " + (number + 1);
                }
                AddResource(call, settings, resource);
            }
            foreach (string text in (string[])call.In["ResourceSettings"] ?? new string[0])
            {
                AddResource(call, settings, CimXml.Parse(text));
            }
            call.Out["ResultingSystem"] = system.Path;
            return call.CompletedJob("Creating " + system["ElementName"], system);
        }

        /// <summary>
        /// AddResourceSettings(AffectedConfiguration, ResourceSettings, out
        /// ResultingResourceSettings, out Job): adds each resource to the machine's settings (the
        /// configuration may also be named by its machine).
        /// </summary>
        [HostMethod("Msvm_VirtualSystemManagementService", "AddResourceSettings")]
        private static uint AddResourceSettings(MethodCall call)
        {
            CimInstance settings = SettingsOf(call, call.Resolve((string)call.In["AffectedConfiguration"]));
            if (settings == null)
            {
                return InvalidParameter;
            }
            var added = ((string[])call.In["ResourceSettings"] ?? new string[0]).Select(text => AddResource(call, settings, CimXml.Parse(text))).ToArray();
            call.Out["ResultingResourceSettings"] = added.Select(resource => resource.Path).ToArray();
            return call.CompletedJob("Adding resources", added);
        }

        /// <summary>
        /// RemoveResourceSettings(ResourceSettings, out Job): removes each resource and the
        /// resources below it (those whose Parent names it).
        /// </summary>
        [HostMethod("Msvm_VirtualSystemManagementService", "RemoveResourceSettings")]
        private static uint RemoveResourceSettings(MethodCall call)
        {
            var resources = ((string[])call.In["ResourceSettings"] ?? new string[0]).Select(call.Resolve).ToList();
            if (resources.Contains(null))
            {
                return InvalidParameter;
            }
            resources.ForEach(resource => RemoveResource(call, resource));
            return call.CompletedJob("Removing resources");
        }

        /// <summary>
        /// DestroySystem(AffectedSystem, out Job): removes the machine, its devices, its settings
        /// and their resources.
        /// </summary>
        [HostMethod("Msvm_VirtualSystemManagementService", "DestroySystem")]
        private static uint DestroySystem(MethodCall call)
        {
            CimInstance system = call.Resolve((string)call.In["AffectedSystem"]);
            if (system == null)
            {
                return InvalidParameter;
            }
            foreach (CimInstance settings in call.InstancesOf("CIM_SettingData").Where(s => s.Class.IsA("Msvm_VirtualSystemSettingData") && string.Equals((string)s["VirtualSystemIdentifier"], (string)system["Name"], StringComparison.OrdinalIgnoreCase)))
            {
                call.Host.Related(settings, null, "Msvm_VirtualSystemSettingDataComponent", "PartComponent", "GroupComponent").ForEach(call.Host.Remove);
                call.Host.Remove(settings);
            }
            call.Host.Related(system, null, "Msvm_SystemDevice", "PartComponent", "GroupComponent").ForEach(call.Host.Remove);
            call.Host.Remove(system);
            return call.CompletedJob("Deleting " + system["ElementName"]);
        }

        /// <summary>
        /// ModifyResourceSettings(ResourceSettings, out ResultingResourceSettings, out Job): copies
        /// each resource's values onto the stored resource its keys name.
        /// </summary>
        [HostMethod("Msvm_VirtualSystemManagementService", "ModifyResourceSettings")]
        private static uint ModifyResourceSettings(MethodCall call)
        {
            var modified = new List<CimInstance>();
            foreach (string text in (string[])call.In["ResourceSettings"] ?? new string[0])
            {
                CimInstance resource = CimXml.Parse(text);
                CimInstance stored = call.Resolve(resource.RelativePath);
                if (stored == null)
                {
                    return InvalidParameter;
                }
                stored.CopyFrom(resource);
                modified.Add(stored);
            }
            call.Out["ResultingResourceSettings"] = modified.Select(resource => resource.Path).ToArray();
            return call.CompletedJob("Modifying resources", modified.ToArray());
        }

        /// <summary>
        /// ModifySystemSettings(SystemSettings, out Job): copies the values onto the stored
        /// settings its keys name; a machine takes the name of its realized settings (not of a
        /// snapshot's).
        /// </summary>
        [HostMethod("Msvm_VirtualSystemManagementService", "ModifySystemSettings")]
        private static uint ModifySystemSettings(MethodCall call)
        {
            CimInstance settings = CimXml.Parse((string)call.In["SystemSettings"]);
            CimInstance stored = call.Resolve(settings.RelativePath);
            if (stored == null)
            {
                return InvalidParameter;
            }
            stored.CopyFrom(settings);
            CimInstance system = call.InstancesOf("CIM_ComputerSystem").FirstOrDefault(s => string.Equals((string)s["Name"], (string)stored["VirtualSystemIdentifier"], StringComparison.OrdinalIgnoreCase));
            if (system != null && stored["ElementName"] != null && (string)stored["VirtualSystemType"] == VirtualSystemDefinitions.Realized)
            {
                system["ElementName"] = stored["ElementName"];
            }
            return call.CompletedJob("Modifying " + stored["ElementName"], stored);
        }

        /// <summary>
        /// AddFeatureSettings(AffectedConfiguration, FeatureSettings, out
        /// ResultingFeatureSettings, out Job): adds each feature (offload, security, bandwidth,
        /// VLAN) to the port of a machine's network adapter.
        /// </summary>
        [HostMethod("Msvm_VirtualSystemManagementService", "AddFeatureSettings")]
        internal static uint AddFeatureSettings(MethodCall call)
        {
            CimInstance port = call.Resolve((string)call.In["AffectedConfiguration"]);
            if (port == null)
            {
                return InvalidParameter;
            }
            var added = new List<CimInstance>();
            foreach (string text in (string[])call.In["FeatureSettings"] ?? new string[0])
            {
                CimInstance values = CimXml.Parse(text);
                CimInstance feature = call.Create(values.Class.Name);
                feature.CopyFrom(values);
                feature["InstanceID"] = port["InstanceID"] + @"\" + Guid.NewGuid().ToString().ToUpperInvariant();
                call.Host.Add(feature);
                call.Link("Msvm_EthernetPortSettingDataComponent", port, feature);
                added.Add(feature);
            }
            call.Out["ResultingFeatureSettings"] = added.Select(feature => feature.Path).ToArray();
            return call.CompletedJob("Adding features", port);
        }

        /// <summary>
        /// ModifyFeatureSettings(FeatureSettings, out ResultingFeatureSettings, out Job): copies
        /// each feature's values onto the stored feature its keys name.
        /// </summary>
        [HostMethod("Msvm_VirtualSystemManagementService", "ModifyFeatureSettings")]
        private static uint ModifyFeatureSettings(MethodCall call)
        {
            var modified = new List<CimInstance>();
            foreach (string text in (string[])call.In["FeatureSettings"] ?? new string[0])
            {
                CimInstance values = CimXml.Parse(text);
                CimInstance stored = call.Resolve(values.RelativePath);
                if (stored == null)
                {
                    return InvalidParameter;
                }
                stored.CopyFrom(values);
                modified.Add(stored);
            }
            call.Out["ResultingFeatureSettings"] = modified.Select(feature => feature.Path).ToArray();
            return call.CompletedJob("Changing features", modified.ToArray());
        }

        /// <summary>
        /// ModifyServiceSettings(SettingData, out Job): sets the values given on the service's
        /// setting data; a MAC address that is not 12 hexadecimal digits, or a WWPN or WWNN that is
        /// not 16, fails the job as an invalid parameter and nothing is set.
        /// </summary>
        [HostMethod("Msvm_VirtualSystemManagementService", "ModifyServiceSettings")]
        private static uint ModifyServiceSettings(MethodCall call)
        {
            CimInstance values = CimXml.Parse((string)call.In["SettingData"]);
            CimInstance stored = call.InstancesOf("Msvm_VirtualSystemManagementServiceSettingData").First();
            var given = values.Class.Properties.Where(p => values[p.Name] != null).ToList();
            CimProperty invalid = given.FirstOrDefault(p => !Fits(p.Name, values[p.Name]));
            if (invalid != null)
            {
                string error = "The value '" + values[invalid.Name] + "' of " + invalid.Name + " is not a valid address.";
                return ConcreteJob.Failed(call, "Modifying the service settings", new[] { ConcreteJob.Error(call, InvalidParameter, error, stored) }, stored);
            }
            foreach (CimProperty property in given)
            {
                stored[property.Name] = values[property.Name];
            }
            return call.CompletedJob("Modifying the service settings", stored);
        }

        /// <summary>
        /// Tells whether a service setting's value fits it: a MAC address takes 12 hexadecimal
        /// digits, a WWPN or WWNN 16, any other setting any value.
        /// </summary>
        private static bool Fits(string name, object value)
        {
            int digits = name.EndsWith("MacAddress", StringComparison.Ordinal) ? 12 : (name.Contains("WW") ? 16 : 0);
            return digits == 0 || (value is string && ((string)value).Length == digits && ((string)value).All(Uri.IsHexDigit));
        }

        /// <summary>
        /// Gets the settings of a machine, or the settings themselves.
        /// </summary>
        private static CimInstance SettingsOf(MethodCall call, CimInstance target)
        {
            if (target == null || target.Class.IsA("CIM_SettingData"))
            {
                return target;
            }
            return VirtualSystemDefinitions.SettingsOf(call.Host, target);
        }

        /// <summary>
        /// Stores a resource of a machine's settings under a new InstanceID.
        /// </summary>
        private static CimInstance AddResource(MethodCall call, CimInstance settings, CimInstance values)
        {
            CimInstance resource = call.Create(values.Class.Name);
            resource.CopyFrom(values);
            resource["InstanceID"] = "Microsoft:" + settings["VirtualSystemIdentifier"] + @"\" + Guid.NewGuid().ToString().ToUpperInvariant();
            call.Host.Add(resource);
            call.Link("Msvm_VirtualSystemSettingDataComponent", settings, resource);
            return resource;
        }

        private static void RemoveResource(MethodCall call, CimInstance resource)
        {
            foreach (CimInstance child in call.InstancesOf("CIM_ResourceAllocationSettingData").Where(r => resource.IsNamedBy((string)r["Parent"])))
            {
                RemoveResource(call, child);
            }
            call.Host.Remove(resource);
        }

        /// <summary>
        /// Gets a pool's default settings for a resource subtype.
        /// </summary>
        private static CimInstance Default(MethodCall call, string resourceSubType)
        {
            return call.InstancesOf("CIM_ResourceAllocationSettingData").First(r => ((string)r["InstanceID"]).EndsWith(@"\Default", StringComparison.Ordinal) && (string)r["ResourceSubType"] == resourceSubType);
        }

        /// <summary>
        /// Fills one requested value. Values that only a running machine has (load, memory in
        /// use, heartbeat, up time, guest system, the RGB565 thumbnail of its screen, 80x60, 160x120
        /// or 320x240, blank as the host shows no guest screens) stay empty while it is not running.
        /// </summary>
        private static void FillSummary(MethodCall call, CimInstance summary, uint code, CimInstance system, CimInstance setting)
        {
            bool running = (ushort)system["EnabledState"] == 2;
            switch (code)
            {
                case 0:
                    summary["Name"] = system["Name"];
                    break;
                case 1:
                    summary["ElementName"] = system["ElementName"];
                    break;
                case 2:
                    summary["CreationTime"] = setting["CreationTime"];
                    break;
                case 5:
                case 6:
                case 7:
                    int scale = 1 << (int)(code - 5);
                    summary["ThumbnailImage"] = running ? new byte[80 * scale * 60 * scale * 2] : null;
                    break;
                case 4:
                    summary["NumberOfProcessors"] = Setting(call, setting, "Msvm_ProcessorSettingData", "VirtualQuantity");
                    break;
                case 100:
                    summary["EnabledState"] = system["EnabledState"];
                    break;
                case 101:
                    summary["ProcessorLoad"] = running ? ProcessorLoad(call, system) : null;
                    break;
                case 102:
                    object load = running ? ProcessorLoad(call, system) : null;
                    summary["ProcessorLoadHistory"] = load == null ? null : Enumerable.Repeat(load, 100).ToArray();
                    break;
                case 103:
                    summary["MemoryUsage"] = running ? Setting(call, setting, "Msvm_MemorySettingData", "VirtualQuantity") : 0UL;
                    break;
                case 104:
                    CimInstance heartbeat = call.Host.Related(system, "Msvm_HeartbeatComponent", "Msvm_SystemDevice", null, null).FirstOrDefault();
                    summary["Heartbeat"] = running && heartbeat != null && (ushort)heartbeat["EnabledState"] == 2 ? ((ushort[])heartbeat["OperationalStatus"])[0] : (object)null;
                    break;
                case 105:
                    summary["UpTime"] = running ? (ulong)(DateTime.Now - ManagementDateTimeConverter.ToDateTime((string)system["TimeOfLastStateChange"])).TotalMilliseconds : 0UL;
                    break;
                case 106:
                    summary["GuestOperatingSystem"] = running ? GuestItem(call, system, "OSName") : null;
                    break;
                case 108:
                    summary["AsynchronousTasks"] = call.Host.Related(system, "Msvm_ConcreteJob", "Msvm_AffectedJobElement", null, null)
                        .Where(job => (ushort)job["JobState"] == 3 || (ushort)job["JobState"] == 4)
                        .Select(job => new ManagementBaseObject(job.Clone(), null)).ToArray();
                    break;
                case 109:
                    summary["HealthState"] = system["HealthState"];
                    break;
                case 110:
                    summary["OperationalStatus"] = system["OperationalStatus"];
                    break;
                case 111:
                    summary["StatusDescriptions"] = system["StatusDescriptions"];
                    break;
            }
        }

        /// <summary>
        /// Reads a value of the machine's setting of a class (processor, memory).
        /// </summary>
        private static object Setting(MethodCall call, CimInstance setting, string className, string propertyName)
        {
            CimInstance resource = call.Host.Related(setting, className, "Msvm_VirtualSystemSettingDataComponent", null, null).FirstOrDefault();
            return resource == null ? null : resource[propertyName];
        }

        private static object ProcessorLoad(MethodCall call, CimInstance system)
        {
            CimInstance processor = call.Host.Related(system, "Msvm_Processor", "Msvm_SystemDevice", null, null).FirstOrDefault();
            return processor == null ? null : processor["LoadPercentage"];
        }

        /// <summary>
        /// GenerateWwpn(NumberOfWwpns, out GeneratedWwpn): the lowest addresses of the host's WWPN
        /// range that no Fibre Channel port setting uses yet.
        /// </summary>
        [HostMethod("Msvm_VirtualSystemManagementService", "GenerateWwpn")]
        private static uint GenerateWwpn(MethodCall call)
        {
            CimInstance service = call.InstancesOf("Msvm_VirtualSystemManagementServiceSettingData").First();
            ulong address = ulong.Parse((string)service["MinimumWWPNAddress"], Globalization.NumberStyles.HexNumber);
            ulong maximum = ulong.Parse((string)service["MaximumWWPNAddress"], Globalization.NumberStyles.HexNumber);
            var used = new HashSet<string>(call.InstancesOf(null).SelectMany(i => new[] { "VirtualPortWWPN", "SecondaryWWPN" }
                .Where(name => i.Class.GetProperty(name) != null).Select(name => (string)i[name])).Where(text => text != null), StringComparer.OrdinalIgnoreCase);
            var result = new List<string>();
            for (; address <= maximum && result.Count < Convert.ToInt32(call.In["NumberOfWwpns"]); address++)
            {
                string text = address.ToString("X16", Globalization.CultureInfo.InvariantCulture);
                if (!used.Contains(text))
                {
                    result.Add(text);
                }
            }
            call.Out["GeneratedWwpn"] = result.ToArray();
            return 0;
        }

        /// <summary>
        /// Reads an item the guest reports through the key-value pair exchange component.
        /// </summary>
        private static string GuestItem(MethodCall call, CimInstance system, string name)
        {
            CimInstance exchange = call.Host.Related(system, "Msvm_KvpExchangeComponent", "Msvm_SystemDevice", null, null).FirstOrDefault();
            var items = exchange == null ? null : (string[])exchange["GuestIntrinsicExchangeItems"];
            return (items ?? new string[0]).Select(text => CimXml.Parse(text))
                .Where(item => string.Equals((string)item["Name"], name, StringComparison.OrdinalIgnoreCase))
                .Select(item => (string)item["Data"]).FirstOrDefault();
        }
    }
}
