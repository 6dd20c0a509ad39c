// Stand-in for the methods of Msvm_VirtualEthernetSwitchManagementService: the Hyper-V host
// stand-in creates and removes virtual switches, their ports (with the host's internal ports, LAN
// endpoints and host network adapters behind them) and the ports' feature settings in its store.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace System.Management
{
    /// <summary>
    /// Methods of Msvm_VirtualEthernetSwitchManagementService.
    /// </summary>
    internal static class VirtualEthernetSwitchManagementService
    {
        /// <summary>
        /// The ReturnValue for a parameter that names nothing.
        /// </summary>
        private const uint InvalidParameter = 32773;

        /// <summary>
        /// DefineSystem(SystemSettings, ResourceSettings, ReferenceConfiguration, out
        /// ResultingSystem, out Job): creates a switch with the given settings, one extension per
        /// extension installed on the host, and the given ports.
        /// </summary>
        [HostMethod("Msvm_VirtualEthernetSwitchManagementService", "DefineSystem")]
        private static uint DefineSystem(MethodCall call)
        {
            string text = (string)call.In["SystemSettings"];
            if (string.IsNullOrEmpty(text))
            {
                return InvalidParameter;
            }
            string id = Guid.NewGuid().ToString().ToUpperInvariant();
            CimInstance settings = call.Create("Msvm_VirtualEthernetSwitchSettingData");
            settings.CopyFrom(CimXml.Parse(text));
            settings["InstanceID"] = "Microsoft:" + id;
            settings["VirtualSystemIdentifier"] = id;
            settings["VirtualSystemType"] = "DMTF:Switch";

            CimInstance vSwitch = call.Create("Msvm_VirtualEthernetSwitch");
            vSwitch["CreationClassName"] = "Msvm_VirtualEthernetSwitch";
            vSwitch["Name"] = id;
            vSwitch["ElementName"] = settings["ElementName"];
            vSwitch["Caption"] = "Virtual Switch";
            vSwitch["Description"] = "Microsoft Virtual Switch";
            vSwitch["EnabledState"] = 2;
            vSwitch["HealthState"] = 5;
            vSwitch["OperationalStatus"] = new ushort[] { 2 };
            call.Host.Add(vSwitch);
            call.Host.Add(settings);
            call.Link("Msvm_SettingsDefineState", vSwitch, settings);
            call.Link("Msvm_ElementSettingData", vSwitch, settings);

            foreach (CimInstance installed in call.InstancesOf("Msvm_InstalledEthernetSwitchExtension"))
            {
                CimInstance extension = call.Create("Msvm_EthernetSwitchExtension");
                extension["CreationClassName"] = "Msvm_EthernetSwitchExtension";
                extension["DeviceID"] = "Microsoft:" + id + @"\" + ((string)installed["InstanceID"]).Replace("Microsoft:", string.Empty);
                extension["SystemCreationClassName"] = "Msvm_VirtualEthernetSwitch";
                extension["SystemName"] = id;
                extension["Name"] = installed["InstanceID"];
                extension["ElementName"] = installed["ElementName"];
                extension["Description"] = installed["Description"];
                extension["ExtensionType"] = installed["ExtensionType"];
                extension["Vendor"] = installed["Manufacturer"];
                extension["Version"] = installed["VersionString"];
                extension["EnabledState"] = 2;
                call.Host.Add(extension);
                call.Link("Msvm_SystemDevice", vSwitch, extension);
            }
            foreach (string port in (string[])call.In["ResourceSettings"] ?? new string[0])
            {
                AddPort(call, settings, CimXml.Parse(port));
            }
            call.Out["ResultingSystem"] = vSwitch.Path;
            return call.CompletedJob("Creating " + vSwitch["ElementName"], vSwitch);
        }

        /// <summary>
        /// DestroySystem(AffectedSystem, out Job): removes the switch with its settings, ports and
        /// extensions; the virtual machines' connections to it are left without a switch.
        /// </summary>
        [HostMethod("Msvm_VirtualEthernetSwitchManagementService", "DestroySystem")]
        private static uint DestroySystem(MethodCall call)
        {
            CimInstance vSwitch = call.Resolve((string)call.In["AffectedSystem"]);
            if (vSwitch == null || !vSwitch.Class.IsA("Msvm_VirtualEthernetSwitch"))
            {
                return InvalidParameter;
            }
            foreach (CimInstance settings in call.Host.Related(vSwitch, "Msvm_VirtualEthernetSwitchSettingData", null, null, null))
            {
                call.Host.Related(settings, "Msvm_EthernetPortAllocationSettingData", "Msvm_VirtualSystemSettingDataComponent", null, null).ForEach(port => RemovePort(call, port));
                call.Host.Remove(settings);
            }
            call.Host.Related(vSwitch, null, "Msvm_SystemDevice", null, null).ForEach(call.Host.Remove);
            foreach (CimInstance connection in call.InstancesOf("Msvm_EthernetPortAllocationSettingData")
                .Where(c => ((string[])c["HostResource"] ?? new string[0]).Any(vSwitch.IsNamedBy)))
            {
                connection["HostResource"] = new string[0];
            }
            call.Host.Remove(vSwitch);
            return call.CompletedJob("Removing " + vSwitch["ElementName"]);
        }

        /// <summary>
        /// ModifySystemSettings(SystemSettings, out Job): stores the switch's new settings (name,
        /// notes, SR-IOV) and renames the switch.
        /// </summary>
        [HostMethod("Msvm_VirtualEthernetSwitchManagementService", "ModifySystemSettings")]
        private static uint ModifySystemSettings(MethodCall call)
        {
            string text = (string)call.In["SystemSettings"];
            CimInstance values = string.IsNullOrEmpty(text) ? null : CimXml.Parse(text);
            CimInstance settings = values == null ? null : Stored(call, values);
            CimInstance vSwitch = settings == null ? null : call.Host.Related(settings, "Msvm_VirtualEthernetSwitch", null, null, null).FirstOrDefault();
            if (vSwitch == null)
            {
                return InvalidParameter;
            }
            settings.CopyFrom(values);
            vSwitch["ElementName"] = settings["ElementName"];
            return call.CompletedJob("Changing " + vSwitch["ElementName"], vSwitch);
        }

        /// <summary>
        /// AddResourceSettings(AffectedConfiguration, ResourceSettings, out
        /// ResultingResourceSettings, out Job): adds each port to the switch whose settings are
        /// named.
        /// </summary>
        [HostMethod("Msvm_VirtualEthernetSwitchManagementService", "AddResourceSettings")]
        private static uint AddResourceSettings(MethodCall call)
        {
            CimInstance settings = call.Resolve((string)call.In["AffectedConfiguration"]);
            if (settings == null || !settings.Class.IsA("Msvm_VirtualEthernetSwitchSettingData"))
            {
                return InvalidParameter;
            }
            var added = ((string[])call.In["ResourceSettings"] ?? new string[0]).Select(text => AddPort(call, settings, CimXml.Parse(text))).ToArray();
            call.Out["ResultingResourceSettings"] = added.Select(port => port.Path).ToArray();
            return call.CompletedJob("Adding ports", added);
        }

        /// <summary>
        /// ModifyResourceSettings(ResourceSettings, out ResultingResourceSettings, out Job):
        /// stores the new values of each port.
        /// </summary>
        [HostMethod("Msvm_VirtualEthernetSwitchManagementService", "ModifyResourceSettings")]
        private static uint ModifyResourceSettings(MethodCall call)
        {
            var pairs = ((string[])call.In["ResourceSettings"] ?? new string[0]).Select(CimXml.Parse).Select(values => new { values, port = Stored(call, values) }).ToList();
            if (pairs.Any(pair => pair.port == null))
            {
                return InvalidParameter;
            }
            pairs.ForEach(pair => pair.port.CopyFrom(pair.values));
            call.Out["ResultingResourceSettings"] = pairs.Select(pair => pair.port.Path).ToArray();
            return call.CompletedJob("Changing ports", pairs.Select(pair => pair.port).ToArray());
        }

        /// <summary>
        /// RemoveResourceSettings(ResourceSettings, out Job): removes each port with what it
        /// brought (switch port, host's internal port, LAN endpoints, features).
        /// </summary>
        [HostMethod("Msvm_VirtualEthernetSwitchManagementService", "RemoveResourceSettings")]
        private static uint RemoveResourceSettings(MethodCall call)
        {
            var ports = ((string[])call.In["ResourceSettings"] ?? new string[0]).Select(call.Resolve).ToList();
            if (ports.Contains(null))
            {
                return InvalidParameter;
            }
            ports.ForEach(port => RemovePort(call, port));
            return call.CompletedJob("Removing ports");
        }

        /// <summary>
        /// AddFeatureSettings(AffectedConfiguration, FeatureSettings, out
        /// ResultingFeatureSettings, out Job): adds each feature (VLAN, ACL ...) to the port.
        /// </summary>
        [HostMethod("Msvm_VirtualEthernetSwitchManagementService", "AddFeatureSettings")]
        private static uint AddFeatureSettings(MethodCall call)
        {
            return VirtualSystemManagementService.AddFeatureSettings(call);
        }

        /// <summary>
        /// ModifyFeatureSettings(FeatureSettings, out ResultingFeatureSettings, out Job): stores
        /// the new values of each feature.
        /// </summary>
        [HostMethod("Msvm_VirtualEthernetSwitchManagementService", "ModifyFeatureSettings")]
        private static uint ModifyFeatureSettings(MethodCall call)
        {
            var pairs = ((string[])call.In["FeatureSettings"] ?? new string[0]).Select(CimXml.Parse).Select(values => new { values, feature = Stored(call, values) }).ToList();
            if (pairs.Any(pair => pair.feature == null))
            {
                return InvalidParameter;
            }
            pairs.ForEach(pair => pair.feature.CopyFrom(pair.values));
            call.Out["ResultingFeatureSettings"] = pairs.Select(pair => pair.feature.Path).ToArray();
            return call.CompletedJob("Changing features", pairs.Select(pair => pair.feature).ToArray());
        }

        /// <summary>
        /// RemoveFeatureSettings(FeatureSettings, out Job): removes each feature from its port.
        /// </summary>
        [HostMethod("Msvm_VirtualEthernetSwitchManagementService", "RemoveFeatureSettings")]
        private static uint RemoveFeatureSettings(MethodCall call)
        {
            var features = ((string[])call.In["FeatureSettings"] ?? new string[0]).Select(call.Resolve).ToList();
            if (features.Contains(null))
            {
                return InvalidParameter;
            }
            features.ForEach(call.Host.Remove);
            return call.CompletedJob("Removing features");
        }

        /// <summary>
        /// Adds a port to a switch: its allocation settings, the switch port and, where it
        /// connects the host (HostResource names the host's computer system), the host's internal
        /// port with a MAC address from the host's range, joined through two LAN endpoints, and
        /// the host's network adapter of it. An external card it connects is marked bound.
        /// </summary>
        private static CimInstance AddPort(MethodCall call, CimInstance settings, CimInstance values)
        {
            string switchId = (string)settings["VirtualSystemIdentifier"];
            string portId = Guid.NewGuid().ToString().ToUpperInvariant();
            CimInstance vSwitch = call.Host.Related(settings, "Msvm_VirtualEthernetSwitch", null, null, null).First();

            CimInstance port = call.Create("Msvm_EthernetPortAllocationSettingData");
            port.CopyFrom(values);
            port["InstanceID"] = "Microsoft:" + switchId + @"\" + portId;
            port["ResourceType"] = 33;
            port["ResourceSubType"] = "Microsoft:Hyper-V:Ethernet Connection";
            port["EnabledState"] = 2;
            call.Host.Add(port);
            call.Link("Msvm_VirtualSystemSettingDataComponent", settings, port);

            CimInstance switchPort = Device(call, "Msvm_EthernetSwitchPort", "Msvm_VirtualEthernetSwitch", switchId, portId, (string)port["ElementName"]);
            call.Link("Msvm_SystemDevice", vSwitch, switchPort);
            call.Link("Msvm_ElementSettingData", switchPort, port);

            CimInstance target = call.Resolve(((string[])port["HostResource"] ?? new string[0]).FirstOrDefault());
            if (target != null && target.Class.IsA("Msvm_ComputerSystem"))
            {
                CimInstance internalPort = Device(call, "Msvm_InternalEthernetPort", "Msvm_ComputerSystem", (string)target["Name"], portId, (string)port["ElementName"]);
                string mac = FreeMacAddress(call);
                internalPort["PermanentAddress"] = mac;
                internalPort["NetworkAddresses"] = new[] { mac };
                call.Link("Msvm_SystemDevice", target, internalPort);
                call.Link("Msvm_ActiveConnection", Endpoint(call, switchPort), Endpoint(call, internalPort));
                AddHostAdapter(call, internalPort);
            }
            else if (target != null && target.Class.IsA("Msvm_ExternalEthernetPort"))
            {
                target["IsBound"] = true;
            }
            return port;
        }

        /// <summary>
        /// Makes the host's network adapter of an internal port, "vEthernet (port name)" with the
        /// port's GUID and MAC address, and its IP configuration (no address yet, last in the
        /// binding order).
        /// </summary>
        private static void AddHostAdapter(MethodCall call, CimInstance internalPort)
        {
            const string name = "Hyper-V Virtual Ethernet Adapter";
            var adapters = call.Host.InstancesOf(HostFiles.Cimv2, "Win32_NetworkAdapter");
            var configurations = call.Host.InstancesOf(HostFiles.Cimv2, "Win32_NetworkAdapterConfiguration");
            // Windows assigns adapter and interface indexes itself, while this stub takes one
            // above the highest in its store. For example, indexes 3 and 7 give 8, and an empty
            // store gives 1.
            uint index = adapters.Select(a => (uint)a["Index"]).DefaultIfEmpty(0u).Max() + 1;
            uint interfaceIndex = adapters.Select(a => (uint)a["InterfaceIndex"]).DefaultIfEmpty(0u).Max() + 1;
            int count = adapters.Count(a => ((string)a["Name"]).StartsWith(name, StringComparison.Ordinal));

            var adapter = new CimInstance(Seed.GetClass("Win32_NetworkAdapter"), call.Host, HostFiles.Cimv2);
            adapter["CreationClassName"] = "Win32_NetworkAdapter";
            adapter["DeviceID"] = index.ToString(CultureInfo.InvariantCulture);
            adapter["SystemCreationClassName"] = "Win32_ComputerSystem";
            adapter["SystemName"] = internalPort["SystemName"];
            adapter["Name"] = count == 0 ? name : name + " #" + (count + 1);
            adapter["NetConnectionID"] = "vEthernet (" + internalPort["ElementName"] + ")";
            adapter["GUID"] = "{" + internalPort["Name"] + "}";
            adapter["Speed"] = 10000000000UL;
            adapter["NetConnectionStatus"] = 2;
            string mac = (string)internalPort["PermanentAddress"];
            adapter["MACAddress"] = mac == null ? null : string.Join(":", Enumerable.Range(0, 6).Select(i => mac.Substring(2 * i, 2)));
            adapter["InterfaceIndex"] = interfaceIndex;
            adapter["Index"] = index;
            adapter["PhysicalAdapter"] = false;
            call.Host.Add(adapter);

            var configuration = new CimInstance(Seed.GetClass("Win32_NetworkAdapterConfiguration"), call.Host, HostFiles.Cimv2);
            configuration["InstanceID"] = adapter["DeviceID"];
            configuration["Index"] = index;
            configuration["InterfaceIndex"] = interfaceIndex;
            configuration["IPAddress"] = new string[0];
            // With automatic metrics, Windows derives the metric from link speed. This stub
            // instead sets it 10 above the highest existing metric, so metrics 25 and 35 give 45.
            configuration["IPConnectionMetric"] = configurations.Select(c => (uint)c["IPConnectionMetric"]).DefaultIfEmpty(0u).Max() + 10;
            call.Host.Add(configuration);
        }

        /// <summary>
        /// Removes an internal port with the host's network adapter of it and its configuration.
        /// </summary>
        private static void RemoveHostAdapter(MethodCall call, CimInstance internalPort)
        {
            foreach (CimInstance adapter in call.Host.InstancesOf(HostFiles.Cimv2, "Win32_NetworkAdapter").Where(a => (string)a["GUID"] == "{" + internalPort["Name"] + "}"))
            {
                call.Host.InstancesOf(HostFiles.Cimv2, "Win32_NetworkAdapterConfiguration").Where(c => Equals(c["Index"], adapter["Index"])).ToList().ForEach(call.Host.Remove);
                call.Host.Remove(adapter);
            }
            call.Host.Remove(internalPort);
        }

        /// <summary>
        /// Removes a port and what AddPort made for it; an external card it connected is unbound.
        /// </summary>
        private static void RemovePort(MethodCall call, CimInstance port)
        {
            foreach (CimInstance switchPort in call.Host.Related(port, "Msvm_EthernetSwitchPort", "Msvm_ElementSettingData", null, null))
            {
                foreach (CimInstance endpoint in call.Host.Related(switchPort, "Msvm_LANEndpoint", null, null, null))
                {
                    foreach (CimInstance other in call.Host.Related(endpoint, "Msvm_LANEndpoint", null, null, null))
                    {
                        call.Host.Related(other, "Msvm_InternalEthernetPort", null, null, null).ForEach(internalPort => RemoveHostAdapter(call, internalPort));
                        call.Host.Remove(other);
                    }
                    call.Host.Remove(endpoint);
                }
                call.Host.Remove(switchPort);
            }
            call.Host.Related(port, null, "Msvm_EthernetPortSettingDataComponent", null, null).ForEach(call.Host.Remove);
            CimInstance target = call.Resolve(((string[])port["HostResource"] ?? new string[0]).FirstOrDefault());
            if (target != null && target.Class.IsA("Msvm_ExternalEthernetPort"))
            {
                target["IsBound"] = false;
            }
            call.Host.Remove(port);
        }

        private static CimInstance Device(MethodCall call, string className, string systemClass, string systemName, string id, string name)
        {
            CimInstance device = call.Create(className);
            device["CreationClassName"] = className;
            device["DeviceID"] = "Microsoft:" + id;
            device["SystemCreationClassName"] = systemClass;
            device["SystemName"] = systemName;
            device["Name"] = id;
            device["ElementName"] = name;
            device["EnabledState"] = 2;
            call.Host.Add(device);
            return device;
        }

        /// <summary>
        /// Makes the LAN endpoint of a device (switch port or internal port).
        /// </summary>
        private static CimInstance Endpoint(MethodCall call, CimInstance device)
        {
            CimInstance endpoint = call.Create("Msvm_LANEndpoint");
            endpoint["CreationClassName"] = "Msvm_LANEndpoint";
            endpoint["SystemCreationClassName"] = device["SystemCreationClassName"];
            endpoint["SystemName"] = device["SystemName"];
            endpoint["Name"] = device["DeviceID"];
            endpoint["ElementName"] = device["ElementName"];
            endpoint["MACAddress"] = device["PermanentAddress"];
            endpoint["EnabledState"] = 2;
            call.Host.Add(endpoint);
            call.Link("Msvm_EthernetDeviceSAPImplementation", device, endpoint);
            return endpoint;
        }

        /// <summary>
        /// The lowest address of the host's MAC address range that no port uses yet.
        /// </summary>
        private static string FreeMacAddress(MethodCall call)
        {
            CimInstance service = call.InstancesOf("Msvm_VirtualSystemManagementServiceSettingData").First();
            ulong minimum = ulong.Parse((string)service["MinimumMacAddress"], NumberStyles.HexNumber);
            ulong maximum = ulong.Parse((string)service["MaximumMacAddress"], NumberStyles.HexNumber);
            var used = new HashSet<string>(call.InstancesOf("CIM_LogicalDevice").Select(d => d.Class.GetProperty("PermanentAddress") == null ? null : (string)d["PermanentAddress"])
                .Where(a => a != null), StringComparer.OrdinalIgnoreCase);
            for (ulong address = minimum; address <= maximum; address++)
            {
                string text = address.ToString("X12", CultureInfo.InvariantCulture);
                if (!used.Contains(text))
                {
                    return text;
                }
            }
            return null;
        }

        /// <summary>
        /// Finds the stored instance of the same class with the same InstanceID.
        /// </summary>
        private static CimInstance Stored(MethodCall call, CimInstance values)
        {
            return call.InstancesOf(values.Class.Name).FirstOrDefault(i => string.Equals((string)i["InstanceID"], (string)values["InstanceID"], StringComparison.OrdinalIgnoreCase));
        }
    }
}
