// Stand-in for the definition methods of Msvm_VirtualSystemManagementService (export, import,
// planned systems): the Hyper-V host stand-in writes a machine's definition as a file of CIM-XML
// instances under the host's drive root and reads it back into a planned or realized system.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace System.Management
{
    /// <summary>
    /// Export, import, validation and realization of virtual system definitions.
    /// </summary>
    internal static class VirtualSystemDefinitions
    {
        public const string Realized = "Microsoft:Hyper-V:System:Realized";
        public const string Planned = "Microsoft:Hyper-V:System:Planned";

        private const uint InvalidParameter = 32773;

        /// <summary>
        /// ExportSystemDefinition(ComputerSystem, ExportDirectory, ExportSettingData, out Job):
        /// writes "Virtual Machines\id.xml" (in a subfolder named after the machine where asked)
        /// and copies its virtual hard disks to "Virtual Hard Disks", to which the written
        /// definition points.
        /// </summary>
        [HostMethod("Msvm_VirtualSystemManagementService", "ExportSystemDefinition")]
        private static uint ExportSystemDefinition(MethodCall call)
        {
            CimInstance system = call.Resolve((string)call.In["ComputerSystem"]);
            string directory = (string)call.In["ExportDirectory"];
            if (system == null || string.IsNullOrEmpty(directory))
            {
                return InvalidParameter;
            }
            string text = (string)call.In["ExportSettingData"];
            CimInstance options = string.IsNullOrEmpty(text) ? null : CimXml.Parse(text);
            bool subdirectory = options == null || !false.Equals(options["CreateVmExportSubdirectory"]);
            bool storage = options == null || !false.Equals(options["CopyVmStorage"]);

            string folder = directory.TrimEnd('\\') + (subdirectory ? @"\" + system["ElementName"] : string.Empty);
            List<CimInstance> definition = Definition(call.Host, SettingsOf(call.Host, system));
            foreach (CimInstance disk in definition.Where(IsVirtualDisk))
            {
                string source = ((string[])disk["HostResource"])[0];
                string target = folder + @"\Virtual Hard Disks\" + Path.GetFileName(source.Replace('\\', '/'));
                if (storage && File.Exists(call.Host.MapPath(source)))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(call.Host.MapPath(target)));
                    File.Copy(call.Host.MapPath(source), call.Host.MapPath(target), true);
                }
                disk["HostResource"] = new[] { target };
            }
            string file = call.Host.MapPath(folder + @"\Virtual Machines\" + system["Name"] + ".xml");
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            new XElement("DEFINITION", definition.Select(i => XElement.Parse(CimXml.Write(i, null, null)))).Save(file);
            return call.CompletedJob("Exporting " + system["ElementName"], system);
        }

        /// <summary>
        /// GetDefinitionFileSummaryInformation(DefinitionFiles, out SummaryInformation): the
        /// identifier, name and creation time of the machine each file defines.
        /// </summary>
        [HostMethod("Msvm_VirtualSystemManagementService", "GetDefinitionFileSummaryInformation")]
        private static uint GetDefinitionFileSummaryInformation(MethodCall call)
        {
            var result = new List<ManagementBaseObject>();
            foreach (string file in (string[])call.In["DefinitionFiles"] ?? new string[0])
            {
                List<CimInstance> definition = ReadDefinition(call.Host, file);
                if (definition == null)
                {
                    return InvalidParameter;
                }
                CimInstance summary = call.Create("Msvm_SummaryInformation");
                summary["Name"] = definition[0]["VirtualSystemIdentifier"];
                summary["ElementName"] = definition[0]["ElementName"];
                summary["CreationTime"] = definition[0]["CreationTime"];
                result.Add(new ManagementBaseObject(summary, null));
            }
            call.Out["SummaryInformation"] = result.ToArray();
            return 0;
        }

        /// <summary>
        /// ImportSystemDefinition(SystemDefinitionFile, SnapshotFolder, GenerateNewSystemIdentifier,
        /// out ImportedSystem, out Job): a planned system from the file, under a new identifier
        /// where asked; an identifier the host has already fails the job.
        /// </summary>
        [HostMethod("Msvm_VirtualSystemManagementService", "ImportSystemDefinition")]
        private static uint ImportSystemDefinition(MethodCall call)
        {
            List<CimInstance> definition = ReadDefinition(call.Host, (string)call.In["SystemDefinitionFile"]);
            if (definition == null)
            {
                return ConcreteJob.Failed(call, "Importing a definition", new[] { ConcreteJob.Error(call, 32768, "The definition file was not found.", null) });
            }
            string id = true.Equals(call.In["GenerateNewSystemIdentifier"]) ? Guid.NewGuid().ToString().ToUpperInvariant() : (string)definition[0]["VirtualSystemIdentifier"];
            if (FindSystem(call, "CIM_ComputerSystem", id) != null)
            {
                return ConcreteJob.Failed(call, "Importing a definition", new[] { ConcreteJob.Error(call, 32768, "A virtual machine with the identifier " + id + " already exists.", null) });
            }
            CimInstance planned = Define(call.Host, call.Namespace, definition, id, Planned);
            call.Out["ImportedSystem"] = planned.Path;
            return call.CompletedJob("Importing " + planned["ElementName"], planned);
        }

        /// <summary>
        /// ImportSnapshotDefinitions(PlannedSystem, SnapshotFolder, out Job): each definition in
        /// the folder becomes a planned snapshot setting of the planned system.
        /// </summary>
        [HostMethod("Msvm_VirtualSystemManagementService", "ImportSnapshotDefinitions")]
        private static uint ImportSnapshotDefinitions(MethodCall call)
        {
            CimInstance planned = call.Resolve((string)call.In["PlannedSystem"]);
            string folder = (string)call.In["SnapshotFolder"];
            if (planned == null || string.IsNullOrEmpty(folder) || !Directory.Exists(call.Host.MapPath(folder)))
            {
                return InvalidParameter;
            }
            foreach (string file in Directory.GetFiles(call.Host.MapPath(folder), "*.xml"))
            {
                List<CimInstance> definition = ParseDefinition(file);
                string snapshotId = (string)definition[0]["ConfigurationID"];
                CimInstance settings = DefineSettings(call.Host, call.Namespace, definition, snapshotId, "Microsoft:Hyper-V:Snapshot:Planned");
                settings["VirtualSystemIdentifier"] = planned["Name"];
            }
            return call.CompletedJob("Importing snapshots of " + planned["ElementName"], planned);
        }

        /// <summary>
        /// ValidatePlannedSystem(PlannedSystem, out Job): the job fails with an error for each
        /// setting the host cannot give the planned system.
        /// </summary>
        [HostMethod("Msvm_VirtualSystemManagementService", "ValidatePlannedSystem")]
        private static uint ValidatePlannedSystem(MethodCall call)
        {
            CimInstance planned = call.Resolve((string)call.In["PlannedSystem"]);
            if (planned == null)
            {
                return InvalidParameter;
            }
            List<CimInstance> errors = Validate(call, planned, null);
            return errors.Count == 0 ? call.CompletedJob("Validating " + planned["ElementName"], planned) : ConcreteJob.Failed(call, "Validating " + planned["ElementName"], errors, planned);
        }

        /// <summary>
        /// RealizePlannedSystem(PlannedSystem, out ResultingSystem, out Job): a planned system
        /// that validates becomes a virtual machine (off) with the same identifier.
        /// </summary>
        [HostMethod("Msvm_VirtualSystemManagementService", "RealizePlannedSystem")]
        private static uint RealizePlannedSystem(MethodCall call)
        {
            CimInstance planned = call.Resolve((string)call.In["PlannedSystem"]);
            if (planned == null)
            {
                return InvalidParameter;
            }
            List<CimInstance> errors = Validate(call, planned, null);
            if (errors.Count > 0)
            {
                return ConcreteJob.Failed(call, "Realizing " + planned["ElementName"], errors, planned);
            }
            CimInstance system = Realize(call.Host, call.Namespace, planned);
            call.Out["ResultingSystem"] = system.Path;
            return call.CompletedJob("Realizing " + system["ElementName"], system);
        }

        /// <summary>
        /// GetVirtualSystemImportSettingData(ImportDirectory, out ImportSettingData, out Job): the
        /// import settings of the export in the folder (same identifier, no copy).
        /// </summary>
        [HostMethod("Msvm_VirtualSystemManagementService", "GetVirtualSystemImportSettingData")]
        private static uint GetVirtualSystemImportSettingData(MethodCall call)
        {
            List<CimInstance> definition = ReadExport(call.Host, (string)call.In["ImportDirectory"]);
            if (definition == null)
            {
                return InvalidParameter;
            }
            CimInstance settings = call.Create("Msvm_VirtualSystemImportSettingData");
            settings["Name"] = definition[0]["ElementName"];
            settings["GenerateNewId"] = false;
            settings["CreateCopy"] = false;
            call.Out["ImportSettingData"] = new ManagementBaseObject(settings, null);
            return 0;
        }

        /// <summary>
        /// ImportVirtualSystemEx(ImportDirectory, ImportSettingData, out ComputerSystem, out Job):
        /// a virtual machine (off) from the export in the folder, under a new identifier where
        /// asked; a copy takes its disks to the host's default disk folder, so the export stays
        /// as it was, and fails the job where a disk of the same name is there already.
        /// </summary>
        [HostMethod("Msvm_VirtualSystemManagementService", "ImportVirtualSystemEx")]
        private static uint ImportVirtualSystemEx(MethodCall call)
        {
            List<CimInstance> definition = ReadExport(call.Host, (string)call.In["ImportDirectory"]);
            string text = (string)call.In["ImportSettingData"];
            if (definition == null || string.IsNullOrEmpty(text))
            {
                return InvalidParameter;
            }
            CimInstance settings = CimXml.Parse(text);
            string id = true.Equals(settings["GenerateNewId"]) ? Guid.NewGuid().ToString().ToUpperInvariant() : (string)definition[0]["VirtualSystemIdentifier"];
            if (FindSystem(call, "CIM_ComputerSystem", id) != null)
            {
                return ConcreteJob.Failed(call, "Importing " + definition[0]["ElementName"], new[] { ConcreteJob.Error(call, 32768, "A virtual machine with the identifier " + id + " already exists.", null) });
            }
            if (true.Equals(settings["CreateCopy"]))
            {
                string diskFolder = (string)call.InstancesOf("Msvm_VirtualSystemManagementServiceSettingData")[0]["DefaultVirtualHardDiskPath"];
                Func<CimInstance, string> targetOf = disk => diskFolder.TrimEnd('\\') + @"\" + Path.GetFileName(((string[])disk["HostResource"])[0].Replace('\\', '/'));
                string existing = definition.Where(IsVirtualDisk).Select(targetOf).FirstOrDefault(target => File.Exists(call.Host.MapPath(target)));
                if (existing != null)
                {
                    return ConcreteJob.Failed(call, "Importing " + definition[0]["ElementName"], new[] { ConcreteJob.Error(call, 32768, "The file " + existing + " already exists.", null) });
                }
                foreach (CimInstance disk in definition.Where(IsVirtualDisk))
                {
                    string source = ((string[])disk["HostResource"])[0];
                    string target = targetOf(disk);
                    if (File.Exists(call.Host.MapPath(source)))
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(call.Host.MapPath(target)));
                        File.Copy(call.Host.MapPath(source), call.Host.MapPath(target));
                    }
                    disk["HostResource"] = new[] { target };
                }
            }
            CimInstance system = Define(call.Host, call.Namespace, definition, id, Realized);
            call.Out["ComputerSystem"] = system.Path;
            return call.CompletedJob("Importing " + system["ElementName"], system);
        }

        /// <summary>
        /// Copies an embedded instance over the stored instance its keys name; null when none.
        /// </summary>
        public static CimInstance Stored(MethodCall call, string text)
        {
            CimInstance embedded = string.IsNullOrEmpty(text) ? null : CimXml.Parse(text);
            string relativePath = embedded == null ? null : embedded.RelativePath;
            CimInstance stored = relativePath == null ? null : call.Host.Find(call.Namespace, new ManagementPath(relativePath));
            if (stored != null)
            {
                stored.CopyFrom(embedded);
            }
            return stored;
        }

        /// <summary>
        /// Gets the settings (Msvm_VirtualSystemSettingData) of a system.
        /// </summary>
        public static CimInstance SettingsOf(WmiHost host, CimInstance system)
        {
            return host.Related(system, "Msvm_VirtualSystemSettingData", "Msvm_SettingsDefineState", null, null).FirstOrDefault();
        }

        /// <summary>
        /// Gets copies of a system's settings followed by its resource settings.
        /// </summary>
        public static List<CimInstance> Definition(WmiHost host, CimInstance settings)
        {
            var definition = new List<CimInstance> { settings.Clone() };
            definition.AddRange(host.Related(settings, null, "Msvm_VirtualSystemSettingDataComponent", null, null).Select(i => i.Clone()));
            return definition;
        }

        /// <summary>
        /// Tells whether a resource setting is a virtual hard disk with a file.
        /// </summary>
        public static bool IsVirtualDisk(CimInstance resource)
        {
            var hostResource = resource["HostResource"] as string[];
            return resource.Class.IsA("Msvm_StorageAllocationSettingData") && 31.Equals(Convert.ToInt32(resource["ResourceType"])) &&
                (string)resource["ResourceSubType"] == "Microsoft:Hyper-V:Virtual Hard Disk" && hostResource != null && hostResource.Length > 0 && !string.IsNullOrEmpty(hostResource[0]);
        }

        /// <summary>
        /// Finds a system (virtual machine or planned system) by identifier.
        /// </summary>
        public static CimInstance FindSystem(MethodCall call, string className, string id)
        {
            return call.InstancesOf(className).FirstOrDefault(s => !s.Class.IsA("Msvm_VirtualEthernetSwitch") && string.Equals((string)s["Name"], id, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Stores a system of a type (planned or realized) from a definition: its settings under
        /// the identifier, copies of the resource settings (keys and parents renamed with it) and
        /// the system itself, off; a virtual machine with its idle replication relationships.
        /// </summary>
        public static CimInstance Define(WmiHost host, string namespaceName, List<CimInstance> definition, string id, string type)
        {
            CimInstance settings = DefineSettings(host, namespaceName, definition, id, type);
            string className = type == Planned ? "Msvm_PlannedComputerSystem" : "Msvm_ComputerSystem";
            var system = new CimInstance(Seed.GetClass(className), host, namespaceName);
            system["CreationClassName"] = className;
            system["Name"] = id;
            system["ElementName"] = settings["ElementName"];
            system["Caption"] = type == Planned ? "Planned Virtual Machine" : "Virtual Machine";
            system["Description"] = "Microsoft Virtual Machine";
            system["EnabledState"] = true.Equals(settings["IsSaved"]) ? 6 : 3;
            system["HealthState"] = 5;
            system["OperationalStatus"] = new ushort[] { 2 };
            system["TimeOfLastStateChange"] = ManagementDateTimeConverter.ToDmtfDateTime(DateTime.Now);
            host.Add(system);
            Link(host, namespaceName, "Msvm_SettingsDefineState", "ManagedElement", system, "SettingData", settings);
            Link(host, namespaceName, "Msvm_ElementSettingData", "ManagedElement", system, "SettingData", settings);
            if (type == Realized)
            {
                ReplicationService.NewRelationship(host, system, @"\0");
                ReplicationService.NewRelationship(host, system, @"\1");
            }
            return system;
        }

        /// <summary>
        /// Stores the settings and resource settings of a definition under an identifier and a
        /// type; returns the settings.
        /// </summary>
        public static CimInstance DefineSettings(WmiHost host, string namespaceName, List<CimInstance> definition, string id, string type)
        {
            string oldId = (string)definition[0]["ConfigurationID"];
            string prefix = "Microsoft:" + (type == Planned ? "Planned:" : string.Empty) + id;
            var copies = new Dictionary<string, CimInstance>(StringComparer.OrdinalIgnoreCase);
            foreach (CimInstance instance in definition)
            {
                var copy = new CimInstance(instance.Class, host, namespaceName);
                copy.CopyFrom(instance);
                string instanceId = (string)instance["InstanceID"];
                int at = instanceId.IndexOf(oldId, StringComparison.OrdinalIgnoreCase);
                copy["InstanceID"] = at < 0 ? prefix + "\\" + Guid.NewGuid() : prefix + instanceId.Substring(at + oldId.Length);
                copies[instanceId] = copy;
            }
            CimInstance settings = copies[(string)definition[0]["InstanceID"]];
            settings["ConfigurationID"] = id;
            settings["VirtualSystemIdentifier"] = id;
            settings["VirtualSystemType"] = type;
            foreach (CimInstance copy in copies.Values.Where(c => c != settings && c["Parent"] != null))
            {
                string parentId;
                CimInstance parent;
                if (new ManagementPath((string)copy["Parent"]).Keys.TryGetValue("InstanceID", out parentId) && copies.TryGetValue(parentId, out parent))
                {
                    copy["Parent"] = parent.Path;
                }
            }
            foreach (CimInstance copy in copies.Values)
            {
                host.Add(copy);
                if (copy != settings)
                {
                    Link(host, namespaceName, "Msvm_VirtualSystemSettingDataComponent", "GroupComponent", settings, "PartComponent", copy);
                }
            }
            return settings;
        }

        /// <summary>
        /// Turns a planned system into a virtual machine with the same identifier.
        /// </summary>
        public static CimInstance Realize(WmiHost host, string namespaceName, CimInstance planned)
        {
            List<CimInstance> definition = Definition(host, SettingsOf(host, planned));
            Destroy(host, planned);
            return Define(host, namespaceName, definition, (string)planned["Name"], Realized);
        }

        /// <summary>
        /// Removes a system, its settings (snapshots among them), their resource settings and its
        /// devices.
        /// </summary>
        public static void Destroy(WmiHost host, CimInstance system)
        {
            string id = (string)system["Name"];
            var settings = host.InstancesOf(system.Namespace, "Msvm_VirtualSystemSettingData")
                .Where(s => string.Equals((string)s["VirtualSystemIdentifier"], id, StringComparison.OrdinalIgnoreCase)).ToList();
            foreach (CimInstance setting in settings)
            {
                host.Related(setting, null, "Msvm_VirtualSystemSettingDataComponent", null, null).ForEach(host.Remove);
                host.Remove(setting);
            }
            host.Related(system, null, "Msvm_SystemDevice", null, null).ForEach(host.Remove);
            host.Remove(system);
        }

        /// <summary>
        /// Checks a planned system against the host: each network connection needs a switch of
        /// the same name here (the connection is pointed at it, or left unconnected), each virtual
        /// hard disk its file (or a file about to be copied there), each Fibre Channel connection
        /// its virtual SAN, processors and memory what the host has. Gives an Msvm_Error for each
        /// failure, with the host's message ids.
        /// </summary>
        public static List<CimInstance> Validate(MethodCall call, CimInstance planned, ICollection<string> filesToCome)
        {
            WmiHost host = planned.Host;
            var errors = new List<CimInstance>();
            CimInstance computer = host.InstancesOf(@"root\cimv2", "Win32_ComputerSystem").First();
            foreach (CimInstance resource in host.Related(SettingsOf(host, planned), null, "Msvm_VirtualSystemSettingDataComponent", null, null))
            {
                var hostResource = resource["HostResource"] as string[];
                string first = hostResource != null && hostResource.Length > 0 ? hostResource[0] : null;
                if (resource.Class.IsA("Msvm_EthernetPortAllocationSettingData") && !string.IsNullOrEmpty(first))
                {
                    CimInstance named = host.Resolve(first, planned.Namespace);
                    CimInstance local = named == null ? null : host.InstancesOf(planned.Namespace, "Msvm_VirtualEthernetSwitch")
                        .FirstOrDefault(s => string.Equals((string)s["ElementName"], (string)named["ElementName"], StringComparison.OrdinalIgnoreCase));
                    if (local == null)
                    {
                        errors.Add(ConcreteJob.Error(call, 33012, "Could not find Ethernet switch '" + (named == null ? first : named["ElementName"]) + "'.", resource));
                    }
                    resource["HostResource"] = local == null ? new string[0] : new[] { local.Path };
                }
                else if (IsVirtualDisk(resource) && !File.Exists(host.MapPath(first)) && (filesToCome == null || !filesToCome.Contains(first)))
                {
                    errors.Add(ConcreteJob.Error(call, 40010, "Could not find the virtual hard disk '" + first + "'.", resource));
                }
                else if (resource.Class.IsA("Msvm_ProcessorSettingData") && Convert.ToUInt64(resource["VirtualQuantity"]) > Convert.ToUInt64(computer["NumberOfLogicalProcessors"]))
                {
                    errors.Add(ConcreteJob.Error(call, 24010, "The virtual machine has more processors than the host (" + computer["NumberOfLogicalProcessors"] + ").", resource));
                }
                else if (resource.Class.IsA("Msvm_FcPortAllocationSettingData") && !string.IsNullOrEmpty((string)resource["PoolID"]) &&
                    !host.InstancesOf(planned.Namespace, "Msvm_ResourcePool").Any(p => 64764.Equals(Convert.ToInt32(p["ResourceType"])) && string.Equals((string)p["PoolID"], (string)resource["PoolID"], StringComparison.OrdinalIgnoreCase)))
                {
                    errors.Add(ConcreteJob.Error(call, 32110, "Could not find the virtual SAN '" + resource["PoolID"] + "'.", resource));
                }
                else if (resource.Class.IsA("Msvm_MemorySettingData") && Convert.ToUInt64(resource["VirtualQuantity"]) > Convert.ToUInt64(computer["TotalPhysicalMemory"]) / (1024 * 1024))
                {
                    errors.Add(ConcreteJob.Error(call, 3051, "The memory of the virtual machine is out of the range the host offers.", resource));
                }
            }
            return errors;
        }

        /// <summary>
        /// Reads the definition in a host file; null when there is none.
        /// </summary>
        public static List<CimInstance> ReadDefinition(WmiHost host, string hostPath)
        {
            string file = string.IsNullOrEmpty(hostPath) ? null : host.MapPath(hostPath);
            return file != null && File.Exists(file) ? ParseDefinition(file) : null;
        }

        /// <summary>
        /// The instances of a definition file; null for a file that is not XML or holds none.
        /// </summary>
        private static List<CimInstance> ParseDefinition(string file)
        {
            try
            {
                List<CimInstance> definition = XElement.Load(file).Elements("INSTANCE").Select(e => CimXml.Parse(e.ToString())).ToList();
                return definition.Count > 0 ? definition : null;
            }
            catch (XmlException)
            {
                return null;
            }
        }

        /// <summary>
        /// Reads the definition of an export folder ("Virtual Machines\*.xml"); null when there
        /// is none.
        /// </summary>
        private static List<CimInstance> ReadExport(WmiHost host, string directory)
        {
            string folder = string.IsNullOrEmpty(directory) ? null : host.MapPath(directory.TrimEnd('\\') + @"\Virtual Machines");
            string file = folder != null && Directory.Exists(folder) ? Directory.GetFiles(folder, "*.xml").FirstOrDefault() : null;
            return file == null ? null : ParseDefinition(file);
        }

        private static void Link(WmiHost host, string namespaceName, string className, string role1, CimInstance end1, string role2, CimInstance end2)
        {
            var link = new CimInstance(Seed.GetClass(className), host, namespaceName);
            link[role1] = end1.Path;
            link[role2] = end2.Path;
            host.Add(link);
        }
    }
}
