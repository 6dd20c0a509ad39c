using System;
using System.Globalization;
using System.Linq;
using System.Management;
using System.Diagnostics.CodeAnalysis;
using System.Text;
using System.ServiceProcess;
using System.Diagnostics;
using LanreNo.Diagnostic;
using LanreNo.Diagnostic.ExceptionHandling;

namespace LanreNo.Commander.ManagementObjectModel
{
    public sealed partial class HyperVManager : IDisposable
    {
        #region Public Methods

        #region Virtual Switch Management

        /// <summary>
        /// Updates Hyper v3 virtual switch
        /// </summary>
        /// <param name="network">Virtual switch data</param>
        /// <param name="bindingInfo">Optional. Virtual port binding data, vlan information for internal ports and management system binding</param>
        /// <param name="updateBindings">True in case switch bindings and extensions should be updated</param>
        /// <param name="errors"></param>
        /// <returns>true if operation was successful</returns>
        private bool UpdateVirtualSwitchV3(VirtualNetwork network, VirtualNetwork.VirtualNetworkBindingInfo bindingInfo, bool updateBindings, ref string errors)
        {
            if (network == null || string.IsNullOrEmpty(network.Path))
            {
                Tracer.TraceError("HyperVManager.UpdateVirtualSwitchV3: invalid switch data.");
                return false;
            }

            // Update virtual switch extentions
            // Important! Extension update must be performed with switch configuration and bindings intact.
            if (!UpdateExtensions(network, ref errors))
            {
                Tracer.TraceError("HyperVManager.UpdateVirtualSwitchV3: failed to update extensions.");
                return false;
            }

            // obtain virtual switch settings path
            string switchPath = VirtualNetwork.GetVirtualSwitchPathInV2NameSpace(network.Path);
            if (string.IsNullOrEmpty(switchPath))
            {
                Tracer.TraceWarning("HyperVManager.UpdateVirtualSwitchV3: invalid switch configuration.");
                return false;
            }

            // update switch bindings
            if (updateBindings)
            {
                // Every port from the original binding info is removed before anything is rebound.
                // This lets the external port and the internal ports be recreated from the new
                // binding data.
                if (!UnbindSwitchV3(network, ref errors))
                {
                    Tracer.TraceError("HyperVManager.UpdateVirtualSwitchV3: failed to unbind switch ports.");
                    return false;
                }
                // Bind any new external port (WiFi)
                if (bindingInfo != null && bindingInfo.ConnectionType == VPortConnectionType.External)
                {
                    if (!SetupVirtualSwitchV3(switchPath, network, false, ref errors))
                    {
                        Tracer.TraceError("HyperVManager.UpdateVirtualSwitchV3: failed to setup external port bindings.");
                        return false;
                    }
                }
            }

            // update virtual ports
            if (network.Ports == null)
            {
                // A switch with no port list counts as fully updated once extensions and bindings
                // are done.
                return true;
            }

            // The first failing port stops the loop. Ports already processed keep their changes,
            // and nothing is rolled back.
            foreach (VirtualSwitchPort port in network.Ports)
            {
                if (port == null)
                {
                    Tracer.TraceError("HyperVManager.UpdateVirtualSwitchV3: invalid port.");
                    return false;
                }
                // External ports are skipped here because they are handled by SetupVirtualSwitchV3
                // above. Ports marked Deleted are skipped because the unbind step or the caller
                // removes them.
                if (port.ConnectionType == VPortConnectionType.External || (port.Status & DeviceStatus.Deleted) == DeviceStatus.Deleted)
                {
                    continue;
                }
                // A port is recreated when it is new. An existing internal port is also recreated
                // when bindings are being updated, because UnbindSwitchV3 deleted it.
                if ((port.Status & DeviceStatus.Added) == DeviceStatus.Added ||
                    (updateBindings &&
                     ((port.ConnectionType == VPortConnectionType.Internal && (port.Status & DeviceStatus.Existing) == DeviceStatus.Existing))))
                {
                    // The same V2-namespace path as switchPath above is computed again for each
                    // added port.
                    string switchPathInV2 = VirtualNetwork.GetVirtualSwitchPathInV2NameSpace(network.Path);
                    // A VLAN ID of 0 means no VLAN. AddVirtualSwitchPortV3 applies a VLAN only
                    // when the value is greater than 0.
                    if (!AddVirtualSwitchPortV3(switchPathInV2, port, bindingInfo != null ? bindingInfo.VlanId : 0, ref errors))
                    {
                        return false;
                    }
                }

                else if ((port.Status & DeviceStatus.Existing) == DeviceStatus.Existing && (port.Status & DeviceStatus.Modified) == DeviceStatus.Modified)
                {
                    // Update port ACLs
                    if (!SetPortACLSettings(port, null, ref errors))
                    {
                        // clean up failed status records to be able to update AHs in case of user retry
                        if (port.AclSettingsData != null)
                        {
                            // Entries left in Unknown status by the failed ACL update are dropped.
                            // A retry then sends only entries with a known status.
                            port.AclSettingsData =
                                port.AclSettingsData.Where(a => !(a.Status == DeviceStatus.Unknown)).ToArray();
                        }
                        return false;
                    }

                    // update Vlan ID
                    if (!UpdatePortVlanId(port, bindingInfo != null ? bindingInfo.VlanId : 0, ref errors))
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Destroys Virtual Switch in Hyper v3 environment
        /// </summary>
        /// <param name="switchPath">Switch identifier (Global ID)</param>
        /// <param name="errors">In case of failure, determines reason of failure</param>
        /// <returns>true in case of Switch being destroyed; otherwise false.</returns>
        private bool DestroyEthernetVirtualSwitchV3(string switchPath, ref string errors)
        {
            // Returns false without setting errors when the path is empty or the switch management
            // service is not available.
            if (string.IsNullOrEmpty(switchPath) || this.SwitchManagementService == null) { return false; }
            bool returnValue;

            using (ManagementBaseObject inParams = this.SwitchManagementService.GetMethodParameters(destroySystemMethod))
            {
                inParams["AffectedSystem"] = switchPath;
                using (ManagementBaseObject outParams = this.SwitchManagementService.InvokeMethod(destroySystemMethod, inParams, null))
                {
                    // A Started return value means an asynchronous job was created, and the result
                    // comes from waiting on that job. Zero means the call completed synchronously.
                    // Any other code is logged and reported as failure.
                    if ((ReturnCode)(outParams[returnValueParam]) == ReturnCode.Started)
                    {
                        returnValue = JobCompleted(outParams, ref errors);
                    }
                    else if ((ReturnCode)outParams[returnValueParam] == ReturnCode.Completed)
                    {
                        returnValue = true;
                    }
                    else
                    {
                        returnValue = false;
                        Tracer.TraceError("HyperVManager.DestroyEthernetVirtualSwitchV3 failed, error code {0}", outParams[returnValueParam]);
                    }
                }
            }
            return returnValue;
        }

        /// <summary>
        /// Obtains external ethernet or Wi-Fi port object path by its element name
        /// </summary>
        private string GetExternalPortPathByName(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }

            // Backslashes are escaped before quotes. This keeps the backslash that escapes a quote
            // from being doubled again. For example, O'Brien becomes O\'Brien inside the WQL
            // literal.
            string escapedName = name.Replace("\\", "\\\\").Replace("'", "\\'");

            // Get Ethernet external port
            ObjectQuery ethPortQuery = new ObjectQuery(string.Format(CultureInfo.InvariantCulture, "SELECT * FROM Msvm_ExternalEthernetPort WHERE ElementName='{0}'", escapedName));
            using (ManagementObjectSearcher ethPortsSearcher = new ManagementObjectSearcher(this.Scope, ethPortQuery))
            {
                // Only the first match is used. Ethernet ports are searched before Wi-Fi ports, so
                // if both share a name, the Ethernet port wins.
                foreach (ManagementObject external in ethPortsSearcher.Get())
                {
                    using (external)
                    {
                        return external.Path.Path;
                    }
                }
            }

            // Get Wi-Fi port
            ObjectQuery wifPortQuery = new ObjectQuery(string.Format(CultureInfo.InvariantCulture, "SELECT * FROM Msvm_WiFiPort WHERE ElementName='{0}'", escapedName));
            using (ManagementObjectSearcher wifPortsSearcher = new ManagementObjectSearcher(this.Scope, wifPortQuery))
            {
                foreach (ManagementObject wifPort in wifPortsSearcher.Get())
                {
                    using (wifPort)
                    {
                        return wifPort.Path.Path;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Obtains virtual switch binding data
        /// </summary>
        private string GetVirtualSwitchSettingsPath(string switchPath)
        {
            if (string.IsNullOrEmpty(switchPath)) { return null; }

            using (ManagementObject vsw = new ManagementObject(switchPath))
            using (ManagementObjectCollection settings = vsw.GetRelated(virtualEthernetSwitchSettingData))
            {
                // Only the first related settings object is returned. A null result tells
                // AddVirtualSwitchPortV3 that the switch settings could not be found.
                foreach (ManagementObject setting in settings)
                {
                    using (setting)
                    {
                        return setting.Path.Path;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Obtains host management system object path
        /// </summary>
        private string GetHostPath()
        {
            // The resource requires to identify the caller switch management service
            using (ManagementObject hostingSystem = this.GetComputerSystem(GetNetBiosName()))
            {
                // Returns null when no computer system matches the NetBIOS name. The disposal
                // inside using accepts a null object.
                return hostingSystem!=null?hostingSystem.Path.Path:null;
            }
        }

        /// <summary>
        /// Unbinds virtual switch from existing bindings on the server.
        /// </summary>
        /// <param name="network">Switch for binding cleanup</param>
        /// <param name="errors">In case of failure, error details</param>
        /// <returns></returns>
        private bool UnbindSwitchV3(VirtualNetwork network, ref string errors)
        {
            if (network == null || this.SwitchManagementService == null) { return false; }

            string switchPath = VirtualNetwork.GetVirtualSwitchPathInV2NameSpace(network.Path);
            VirtualNetwork.VirtualNetworkBindingInfo bindingInfo;
            // Unbinding relies on the original binding info, not the new one. That is the set of
            // ports that actually exist on the server.
            if (string.IsNullOrEmpty(switchPath) || network == null || network.GetBindingInfo() == null || (bindingInfo = network.GetOriginalBindingInfo()) == null)
            {
                Tracer.TraceWarning("HyperVManager.UnbindSwitchV3: invalid switch configuration.");
                return false;
            }

            // cleanup internal port bindings
            if (bindingInfo.ConnectionType == VPortConnectionType.Internal || bindingInfo.ConnectionType== VPortConnectionType.External)
            {
                if (bindingInfo.InternalInterfaces != null && bindingInfo.InternalInterfaces.Length > 0)
                {
                    foreach (SwitchEthernetPort port in bindingInfo.InternalInterfaces)
                    {
                        // The first port that cannot be deleted stops the cleanup. Ports deleted
                        // before it stay deleted.
                        if (!DeleteVirtualSwitchPortV3(port.Id, ref errors))
                        {
                            return false;
                        }
                    }
                }
            }

            // cleanup external port binding
            if (bindingInfo.ConnectionType == VPortConnectionType.External)
            {
                // A missing external interface is skipped and is not treated as an error.
                if (bindingInfo.ExternalInterface != null && !DeleteVirtualSwitchPortV3(bindingInfo.ExternalInterface.Id, ref errors))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Deletes Virtual switch port under Hvper v3 environment.
        /// </summary>
        /// <param name="id">Port identifier (Global ID)</param>
        /// <param name="errors">In case of failure, determines reason of failure</param>
        /// <returns>true in case of port being deleted; otherwise false.</returns>
        private bool DeleteVirtualSwitchPortV3(string id, ref string errors)
        {
            // obtain port allocation settings
            string portAllocationSettings = GetPortAllocationSettings(id);
            // A null result means no allocation settings matched the port id, so there is nothing
            // to remove and the call reports failure.
            if (portAllocationSettings == null)
            {
                Tracer.TraceWarning("HyperVManager.DeleteVirtualSwitchPortV3: failed to obtain resource allocation for internal interface binding.");
                return false;
            }

            // Remove ethernet binding
            if (!RemoveResourceSettings(this.SwitchManagementService, portAllocationSettings, ref errors))
            {
                Tracer.TraceError("HyperVManager.DeleteVirtualSwitchPortV3: failed to delete switch port: {0}", errors);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Add virtual switch port on Hyper v3 environment
        /// </summary>
        /// <param name="switchPath">Switch identifier (Global ID) </param>
        /// <param name="port">Port data (VPort filed is ignored)</param>
        /// <param name="vlanId">Vlan ID for access port type</param>
        /// <param name="errors">In case of failure, determines reason of failure</param>
        /// <returns></returns>
        private bool AddVirtualSwitchPortV3(string switchPath, VirtualSwitchPort port, int vlanId, ref string errors)
        {
            if (port == null)
            {
                // RaiseException is given the ArgumentNullException for a null port. The code
                // after it assumes port is not null.
                ExceptionPolicy.RaiseException((new ArgumentNullException("port")));
            }

            string portAllocationSettings = null;
            string vsSettings = this.GetVirtualSwitchSettingsPath(switchPath);
            if (string.IsNullOrEmpty(vsSettings))
            {
                Tracer.TraceError("HyperVManager.AddVirtualSwitchPortV3: failed to obtain switch settings.");
                return false;
            }
            // Create new switch port
            if (!CreateEthernetSwitchPortResourceAllocationSettings(vsSettings, port.Name, GetHostPath(), ref portAllocationSettings, ref errors))
            {
                Tracer.TraceError("HyperVManager.AddVirtualSwitchPortV3: failed bind virtual switch to the internal port.");
                return false;
            }
            // Use port Id to update the object
            if (vlanId > 0 && !SetPortVlanId(portAllocationSettings, vlanId, ref errors))
            {
                return false;
            }
            // Update ACLs
            return !(port.AclSettingsData != null && port.AclSettingsData.Length > 0) || SetPortACLSettings(port, portAllocationSettings, ref errors);
        }

        /// <summary>
        /// Obtains port allocation settings object path
        /// </summary>
        private string GetPortAllocationSettings(string portId)
        {
            // Same escaping order as in GetExternalPortPathByName. portId must not be null,
            // because Replace is called on it directly.
            ObjectQuery query = new ObjectQuery(string.Format(CultureInfo.InvariantCulture, "SELECT * FROM {0} WHERE InstanceID='{1}'", ethernetPortAllocationSettingsDataClassName, portId.Replace("\\", "\\\\").Replace("'", "\\'")));
            using (ManagementObjectSearcher mos = new ManagementObjectSearcher(this.Scope, query))
            {
                foreach (ManagementObject mo in mos.Get())
                {
                    using (mo)
                    {
                        return mo.Path.Path;
                    }
                }
            }
            return null;
        }

        #endregion //Virtual Switch Management

        /// <summary>
        /// Obtains available (maximum) virtual CPU count for VM configuration 
        /// </summary>
        private void GetCPUCapabilities()
        {
            if (this.IsHyperV3())
            {
                GetCPUCapabilitiesV3();
                return;
            }

            try
            {
                // The indexer throws if this host URL is not in knownHosts. The catch below then
                // falls back to a single processor.
                HyperVHost host = knownHosts[this.hostUrl];
                // Hyper-V v2 support maximum 4 virtual processors per VM
                maxVirtualCPU = (ulong)Math.Min(host.LogicalCPUs, 4);
            }
            catch (Exception ex)
            {
                ExceptionPolicy.HandleException(ex);
                // fall back to a single virtual processor per VM
                maxVirtualCPU = 1;
            }
        }

        /// <summary>
        /// Obtains available (maximum) virtual CPU count for VM configuration under Hyper-V v3 environment
        /// </summary>
        private void GetCPUCapabilitiesV3()
        {
            // Uses the Increment/Maximum capability record. Its VirtualQuantity gives the largest
            // processor count a VM may get.
            using (ManagementObject capabilities = GetSettingDefineCapabilities(ResourceType.Processor, ValueRole.Increment, ValueRange.Maximum))
            {
                if (capabilities != null)
                {
                    maxVirtualCPU = Utils.GetPropertyValue<ulong>(capabilities, "VirtualQuantity");
                    maxCorePerNUMANode = Utils.GetPropertyValue<ulong>(capabilities, "MaxProcessorsPerNumaNode");
                    maxNodePerSocket = Utils.GetPropertyValue<ulong>(capabilities, "MaxNumaNodesPerSocket");
                    return;
                }
            }
            // treat it as Hyper V 2.0 based system
            maxVirtualCPU = 1;
            maxCorePerNUMANode = 1;
            maxNodePerSocket = 1;
        }

        private void GetMemoryCapabilities()
        {
            // A new MemoryLimits is created on every call. Any capability record that is missing
            // leaves its Min, Default or Max fields at their default values.
            memoryLimits = new MemoryLimits();
            // Three separate queries fill the Min, Default and Max sets. Each one is disposed
            // before the next runs.
            using (ManagementObject capabilities = GetSettingDefineCapabilities(ResourceType.Memory, ValueRole.Increment, ValueRange.Minimum))
            {
                if (capabilities != null)
                {
                    memoryLimits.VirtualQuantityMin = Utils.GetPropertyValue<ulong>(capabilities, "VirtualQuantity");
                    memoryLimits.LimitMin = Utils.GetPropertyValue<ulong>(capabilities, limitProperty);
                    memoryLimits.ReservationMin = Utils.GetPropertyValue<ulong>(capabilities, reservationProperty);
                    memoryLimits.TargetMemoryBufferMin = Utils.GetPropertyValue<uint>(capabilities, "TargetMemoryBuffer");
                    memoryLimits.WeightMin = Utils.GetPropertyValue<uint>(capabilities, "Weight");
                    memoryLimits.MaxMemoryBlocksPerNumaNodeMin = Utils.GetPropertyValue<ulong>(capabilities, "MaxMemoryBlocksPerNumaNode");
                }
            }
            using (ManagementObject capabilities = GetSettingDefineCapabilities(ResourceType.Memory, ValueRole.Default, ValueRange.Default))
            {
                if (capabilities != null)
                {
                    memoryLimits.VirtualQuantityDefault = Utils.GetPropertyValue<ulong>(capabilities, "VirtualQuantity");
                    memoryLimits.LimitDefault = Utils.GetPropertyValue<ulong>(capabilities, limitProperty);
                    memoryLimits.ReservationDefault = Utils.GetPropertyValue<ulong>(capabilities, reservationProperty);
                    memoryLimits.TargetMemoryBufferDefault = Utils.GetPropertyValue<uint>(capabilities, "TargetMemoryBuffer");
                    memoryLimits.WeightDefault = Utils.GetPropertyValue<uint>(capabilities, "Weight");
                    memoryLimits.MaxMemoryBlocksPerNumaNodeDefault = Utils.GetPropertyValue<ulong>(capabilities, "MaxMemoryBlocksPerNumaNode");
                }
            }
            using (ManagementObject capabilities = GetSettingDefineCapabilities(ResourceType.Memory, ValueRole.Increment, ValueRange.Maximum))
            {
                if (capabilities != null)
                {
                    memoryLimits.VirtualQuantityMax = Utils.GetPropertyValue<ulong>(capabilities, "VirtualQuantity");
                    memoryLimits.LimitMax = Utils.GetPropertyValue<ulong>(capabilities, limitProperty);
                    memoryLimits.ReservationMax = Utils.GetPropertyValue<ulong>(capabilities, reservationProperty);
                    memoryLimits.TargetMemoryBufferMax = Utils.GetPropertyValue<uint>(capabilities, "TargetMemoryBuffer");
                    memoryLimits.WeightMax = Utils.GetPropertyValue<uint>(capabilities, "Weight");
                    memoryLimits.MaxMemoryBlocksPerNumaNodeMax = Utils.GetPropertyValue<ulong>(capabilities, "MaxMemoryBlocksPerNumaNode");
                }
            }
        }

        private void CheckRemoteFx()
        {
            // remote fx (Synthetic3DDisplayController) can only be supported under hyper v3 environment
            if (!IsSP1OrHigher)
            {
                isRemoteFxAvailable = false;
                return;
            }

            try
            {
                ManagementObject gpuResource = GetResourceAllocationsettingDataDefault(ResourceType.GraphicsController, Synthetic3DDisplayController.GetResourceSubtype(), null);
                // RemoteFx counts as available when a default GPU allocation exists for the 3D
                // controller subtype. Any exception during the lookup makes it unavailable.
                isRemoteFxAvailable = gpuResource != null;
            }
            catch (Exception ex)
            {
                // we could not find specific GPU allocation settings
                ExceptionPolicy.HandleException(ex);
                isRemoteFxAvailable = false;
            }
        }

        #region Remote FX related methods

        /// <summary>
        /// Updates RemoteFx display adapter options for virtual machine.
        /// S3 Display adapter (Msvm_Synthetic3DDisplayController) must be configured with defaults when creating a new virtual machine
        /// in order to RemoteFx adapter (Msvm_Synthetic3DDisplayController) be fully configured.
        /// This method will ignore status of remote fx adapter to handle a case when 
        /// S3 display adapter is in deleted state and reset to defaults, thus virtual machine can't start without
        /// 5353 display adapter settings.
        /// </summary>
        /// <param name="managementService">Virtual machine management service</param>
        /// <param name="definedSystem"> Virtual machine object. </param>
        /// <param name="adapter">Virtual display adapter</param>
        /// <param name="errors">In case of failure returns failure reason</param>
        /// <returns>True in case of RemoteFx adapter being updated; otherwise returns false.</returns>
        private bool UpdateRemoteFxAdapter(ManagementObject definedSystem, ManagementObject managementService, Synthetic3DDisplayController adapter, ref string errors)
        {
            if (definedSystem == null || managementService == null || adapter == null)
            {
                return false;
            }

            // Existing adapters can be deleted or modified. A Deleted flag takes priority over a
            // Modified flag.
            if ((adapter.Status & DeviceStatus.Existing) == DeviceStatus.Existing)
            {
                if ((adapter.Status & DeviceStatus.Deleted) == DeviceStatus.Deleted)
                {
                    if (!DeleteRemoteFxAdapter(definedSystem, managementService, adapter, ref errors))
                    {
                        return false;
                    }
                }
                else if ((adapter.Status & DeviceStatus.Modified) == DeviceStatus.Modified)
                {
                    // Change existing VM Settings Data
                    if (!SetRemoteFxAdapter(definedSystem, managementService, adapter, ref errors))
                    {
                        return false;
                    }
                }
            }
            else if ((adapter.Status & DeviceStatus.Added) == DeviceStatus.Added)
            {
                // An adapter that was added and then deleted before being saved is skipped.
                // Nothing is created for it, and the method returns true.
                if (!((adapter.Status & DeviceStatus.Deleted) == DeviceStatus.Deleted))
                {
                    // Create new resource allocation of predefined type
                    if (!AddNewRemoteFxAdapter(definedSystem, managementService, adapter, ref errors))
                    {
                        return false;
                    }
                }
            }
            // Any other combination of status flags is a no-op that reports success.
            return true;
        }

        /// <summary>
        /// Adds RemoteFx display adapter.
        /// S3 Display adapter (Msvm_Synthetic3DDisplayController) must be configured with defaults when creating a new virtual machine
        /// in order to RemoteFx adapter (Msvm_Synthetic3DDisplayController) be fully configured.
        /// </summary>
        /// <param name="managementService">Virtual machine management service</param>
        /// <param name="definedSystem"> Virtual machine object. </param>
        /// <param name="adapter">Virtual display adapter</param>
        /// <param name="errors">In case of failure returns failure reason</param>
        /// <returns>True in case of RemoteFx adapter being added; otherwise returns false.</returns>
        private bool AddNewRemoteFxAdapter(ManagementObject definedSystem, ManagementObject managementService, Synthetic3DDisplayController adapter, ref string errors)
        {
            if (definedSystem == null || managementService == null || adapter == null)
            {
                return false;
            }

            // Obtain Synthetic Display Controller settings
            string vmId = definedSystem["Name"] as string;
            string controllerSettings;
            using (ManagementObject settings = GetAdapterSettings(vmId, resourceAllocationSettingData, SyntheticDisplayController.GetResourceSubtype()))
            {
                if (settings == null)
                {
                    Tracer.TraceError("HyperVManager.AddNewRemoteFxAdapter: failed to obtain Synthetic Display Controller settings.");
                    return false;
                }
                // Only the path is kept, because the settings object is disposed when this using
                // block ends. The path is used later to remove the synthetic controller.
                controllerSettings = settings.Path.Path;
            }

            using (ManagementObject defaults = GetResourceAllocationsettingDataDefault(ResourceType.GraphicsController, Synthetic3DDisplayController.GetResourceSubtype(), null))
            using (ManagementObject s3DisplayControllerSettings = GetAdapterSettings(vmId, resourceAllocationSettingData, S3DisplayController.GetResourceSubtype()))
            {
                if (defaults == null)
                {
                    Tracer.TraceError("HyperVManager.AddNewRemoteFxAdapter: invalid RemoteFx allocation settings defaults.");
                    return false;
                }
                string address;
                if (s3DisplayControllerSettings == null || (address = s3DisplayControllerSettings["Address"] as string) == null)
                {
                    Tracer.TraceError("HyperVManager.AddNewRemoteFxAdapter: failed to obtain S3 Dispay Controller settings.");
                    return false;
                }

                // These two adapter values are written onto a fresh defaults instance. That
                // instance is then serialized as the new resource definition.
                defaults["MaximumMonitors"] = adapter.MaximumMonitors;
                defaults["MaximumScreenResolution"] = adapter.MaximumScreenResolution;
                // Add RemoteFx Display Controller
                string[] inArgs = new string[] { defaults.GetText(TextFormat.CimDtd20) };
                // The RemoteFx controller is added before the synthetic controller is removed, so
                // the virtual machine never has neither display controller. If the add fails,
                // nothing has been removed and the VM is left as it was.
                string[] newResource = AddVirtualResource(managementService, definedSystem.Path.Path, inArgs, ref errors);
                if (newResource == null || newResource.Length != 1)
                {
                    Tracer.TraceError("HyperVManager.AddNewRemoteFxAdapter: failed to add RemoteFx Display Controller.");
                    return false;
                }
                
                // remove Synthetic Display Controller
                if (!RemoveVirtualResources(managementService, definedSystem.Path.Path, controllerSettings, ref errors))
                {
                    Tracer.TraceError("HyperVManager.AddNewRemoteFxAdapter: failed to remove Synthetic Display Controller.");
                    return false;
                }

                // Point S3 display controller address to the RemoteFx setup
                string[] addresses = address.Split(',');
                // Only the first comma-separated element of the S3 adapter Address is replaced
                // with "02C1"; every later element is kept in order. For example "XXXX,1,2"
                // becomes "02C1,1,2". When the first element already equals "02C1"
                // (case-insensitive), no modify call is made and the method returns true.
                if (addresses != null && addresses.Length > 0 && !string.Equals("02C1", addresses[0], StringComparison.OrdinalIgnoreCase))
                {
                    StringBuilder newAddresses = new StringBuilder("02C1");
                    for (int i = 1; i < addresses.Length; i++)
                    {
                        newAddresses.AppendFormat(",{0}", addresses[i]);
                    }
                    s3DisplayControllerSettings["Address"] = newAddresses.ToString();
                    inArgs = new string[] { s3DisplayControllerSettings.GetText(TextFormat.CimDtd20) };
                    return ModifySystemResources(managementService, definedSystem.Path.Path, inArgs, ref errors);
                }
            }
            return true;
        }

        /// <summary>
        /// Updates RemoteFx display adapter options for virtual machine.
        /// </summary>
        /// <param name="managementService">Virtual machine management service</param>
        /// <param name="definedSystem"> Virtual machine object. </param>
        /// <param name="adapter">Virtual display adapter</param>
        /// <param name="errors">In case of failure returns failure reason</param>
        /// <returns>True in case of RemoteFx adapter being updated; otherwise returns false.</returns>
        private bool SetRemoteFxAdapter(ManagementObject definedSystem, ManagementObject managementService, Synthetic3DDisplayController adapter, ref string errors)
        {
            if (definedSystem == null || managementService == null || adapter == null)
            {
                return false;
            }
            // Only MaximumMonitors and MaximumScreenResolution are changed. All other settings on
            // the existing RemoteFx record are written back unchanged.
            using (ManagementObject settings = GetRemoteFxAdapterSettings(definedSystem["Name"] as string))
            {
                if (settings == null)
                {
                    Tracer.TraceError("HyperVManager.SetRemoteFxAdapter: failed to find the adapter settings.");
                    return false;
                }
                settings["MaximumMonitors"] = adapter.MaximumMonitors;
                settings["MaximumScreenResolution"] = adapter.MaximumScreenResolution;
                string[] inArgs = new string[] { settings.GetText(TextFormat.CimDtd20) };
                return IsHyperV3() ? ModifyResourceSettings(managementService, inArgs, ref errors) : ModifySystemResources(managementService, definedSystem.Path.Path, inArgs, ref errors);
            }
        }

        /// <summary>
        /// Deletes RemoteFx display adapter for virtual machine.
        /// S3 Display adapter (Msvm_Synthetic3DDisplayController) must be configured with defaults in to return RemoteFx adapter
        /// (Msvm_Synthetic3DDisplayController) to default settings without deleting it.
        /// </summary>
        /// <param name="managementService">Virtual machine management service</param>
        /// <param name="definedSystem"> Virtual machine object. </param>
        /// <param name="adapter">Virtual display adapter</param>
        /// <param name="errors">In case of failure returns failure reason</param>
        /// <returns>True in case of RemoteFx adapter being deleted; otherwise returns false.</returns>
        private bool DeleteRemoteFxAdapter(ManagementObject definedSystem, ManagementObject managementService, Synthetic3DDisplayController adapter, ref string errors)
        {
            if (definedSystem == null || managementService == null || adapter == null)
            {
                return false;
            }

            string vmId = definedSystem["Name"] as string;
            string controllerSettings;
            using (ManagementObject settings = GetRemoteFxAdapterSettings(vmId))
            {
                if (settings == null)
                {
                    Tracer.TraceError("HyperVManager.DeleteRemoteFxAdapter: failed to find the adapter settings.");
                    return false;
                }
                // The path is captured before the settings object is disposed. The removal call
                // further down needs only this path.
                controllerSettings = settings.Path.Path;
            }
            if (string.IsNullOrEmpty(controllerSettings))
            {
                Tracer.TraceError("HyperVManager.DeleteRemoteFxAdapter: invalid path.");
                return false;
            }


            // 5353 (Microsoft Hyper-V Synthetic 3D Display Controller) only supports MaximumMonithors=1 and 
            // MaximumScreenResolution=Res19x12
            using (ManagementObject defaults = GetResourceAllocationsettingDataDefault(ResourceType.GraphicsController, SyntheticDisplayController.GetResourceSubtype(), null))
            using (ManagementObject s3DisplayControllerSettings = GetAdapterSettings(vmId, resourceAllocationSettingData, S3DisplayController.GetResourceSubtype()))
            {
                if (defaults == null)
                {
                    Tracer.TraceError("HyperVManager.DeleteRemoteFxAdapter: failed to obtain Synthetic Display Controller allocation settings defaults.");
                    return false;
                }
                string address;
                if (s3DisplayControllerSettings == null || (address = s3DisplayControllerSettings["Address"] as string) == null)
                {
                    Tracer.TraceError("HyperVManager.DeleteRemoteFxAdapter: failed to obtain S3 Dispay Controller settings.");
                    return false;
                }

                // add Synthetic Display Controller with defaults first
                string[] inArgs = new string[] { defaults.GetText(TextFormat.CimDtd20) };
                // The synthetic display controller is added with its defaults before RemoteFx is
                // removed, so a display controller is always present. This is the reverse of the
                // order used in AddNewRemoteFxAdapter.
                string[] newResource = AddVirtualResource(managementService, definedSystem.Path.Path, inArgs, ref errors);
                if (newResource == null || newResource.Length != 1)
                {
                    Tracer.TraceError("HyperVManager.DeleteRemoteFxAdapter: failed to add Synthetic Display Controller.");
                    return false;
                }
                // remove Remote FX
                if (!RemoveVirtualResources(managementService, definedSystem.Path.Path, controllerSettings, ref errors))
                {
                    Tracer.TraceError("HyperVManager.DeleteRemoteFxAdapter: failed to remove RemoteFx controller.");
                    return false;
                }

                // Client may happen to move away from defaults, e.g. configure synthetic user interface, then
                // remove RemoteFx
                string[] addresses = address.Split(',');
                // Mirrors the add path but writes "5353" into the first Address element and keeps
                // the rest. For example "02C1,1,2" becomes "5353,1,2". No modify call is made when
                // the first element already matches.
                if (addresses != null && addresses.Length > 0 && !string.Equals("5353", addresses[0], StringComparison.OrdinalIgnoreCase))
                {
                    StringBuilder newAddresses = new StringBuilder("5353");
                    for (int i = 1; i < addresses.Length; i++)
                    {
                        newAddresses.AppendFormat(",{0}", addresses[i]);
                    }
                    s3DisplayControllerSettings["Address"] = newAddresses.ToString();
                    inArgs = new string[] { s3DisplayControllerSettings.GetText(TextFormat.CimDtd20) };
                    return ModifySystemResources(managementService, definedSystem.Path.Path, inArgs, ref errors);
                }
            }
            return true;
        }

        /// <summary>
        /// Obtains Remote FX adapter specific settings (Msvm_Synthetic3DDisplayControllerSettingData)
        /// </summary>
        /// <param name="vmId">VM name (VM Cluster name based ID)</param>
        /// <returns>Remote FX settings object or null</returns>
        private ManagementObject GetRemoteFxAdapterSettings(string vmId)
        {
            // The search is limited to the 3D controller settings class, filtered by the RemoteFx
            // subtype.
            return GetAdapterSettings(vmId, "Msvm_Synthetic3DDisplayControllerSettingData", Synthetic3DDisplayController.GetResourceSubtype());
        }

        /// <summary>
        /// Obtains controller settings
        /// </summary>
        /// <param name="vmId">VM id</param>
        /// <param name="controllerSettingsDataClass">setting data wmi class name</param>
        /// <param name="subtype">controller subtype mathcing expected settings</param>
        /// <returns>resource settings</returns>
        private ManagementObject GetAdapterSettings(string vmId, string controllerSettingsDataClass, string subtype)
        {
            // An empty VM id returns null and no query is made.
            if (string.IsNullOrEmpty(vmId)) { return null; }
            
            using (ManagementObject settingsData = GetSystemSettingsData(vmId))
            using (ManagementObjectCollection remoteFxSettings = settingsData.GetRelated(controllerSettingsDataClass, "Msvm_VirtualSystemSettingDataComponent", null, null, "PartComponent", "GroupComponent", false, null))
            {
                foreach (ManagementObject settings in remoteFxSettings)
                {
                    // Could have simply used GetResourceSubtype, but under SP1 environment this property is null.
                    if (settings != null)
                    {
                        ushort resType = Utils.GetPropertyValue<ushort>(settings, "ResourceType");
                        // Only records whose ResourceType is 20 are compared by subtype. Other
                        // records are disposed and skipped.
                        if (resType == (ushort)ResourceType.GraphicsController)
                        {
                            string actualSubtype = Utils.GetPropertyValue<string>(settings, "ResourceSubtype");
                            if (string.Equals(actualSubtype, subtype, StringComparison.OrdinalIgnoreCase))
                            {
                                return settings;
                            }
                        }
                        // Records that do not match are disposed here because only the returned
                        // record leaves this method.
                        settings.Dispose();
                    }
                }
            }
            return null;
        }

        #endregion Remote display adapter configuration

        #region Remote Migration Settings

        /// <summary>
        /// Sets Windows 2012 migration networks along with subnet configuration
        /// </summary>
        /// <param name="settings">Migration Networks Configuration</param>
        /// <param name="method">Client provides method name</param>
        /// <param name="errors">In case of migration failure, has a failure reason</param>
        /// <returns>true on migration networks being set; otherwise false</returns>
        private bool SetSettings(MigrationNetworkSetting[] settings, string method, ref string errors)
        {
            if (string.IsNullOrEmpty(method))
            {
                // A missing method name is raised as an ArgumentNullException before any WMI call
                // is made.
                ExceptionPolicy.RaiseException((new ArgumentNullException("method")));
            }

            if (settings == null || settings.Length == 0)
            {
                // An empty or null settings array counts as success and MigrationService is never
                // called.
                return true;
            }

            bool returnValue;

            using (ManagementBaseObject inParams = MigrationService.GetMethodParameters(method))
            using (ManagementClass classInstance = new ManagementClass(this.Scope, new ManagementPath("Msvm_VirtualSystemMigrationNetworkSettingData"), null))
            {
                string[] inSettings = new string[settings.Length];
                for (int i = 0; i < settings.Length; i++)
                {
                    // Entries without a path create new setting instances. Entries with a path
                    // load and overwrite the existing instance. This lets one call mix new and
                    // changed networks.
                    using (ManagementObject obj = string.IsNullOrEmpty(settings[i].Path) ? classInstance.CreateInstance() : new ManagementObject(settings[i].Path))
                    {
                        obj[metricProperty] = settings[i].Metric;
                        obj[subnetNumberProperty] = settings[i].SubnetNumber;
                        obj[prefixLengthProperty] = settings[i].PrefixLength;
                        obj[tagsProperty] = settings[i].Tags;
                        // Each entry is serialized as CIM DTD 2.0 text, which is how the method
                        // parameter takes embedded instances.
                        inSettings[i] = obj.GetText(TextFormat.CimDtd20);
                    }
                }
                inParams[networkSettingsParam] = inSettings;
                using (ManagementBaseObject outParams = MigrationService.InvokeMethod(method, inParams, null))
                {
                    // Started means an asynchronous job was created and the job result decides
                    // success. Zero means synchronous success, and any other value is logged as a
                    // failure.
                    if ((ReturnCode)(outParams[returnValueParam]) == ReturnCode.Started)
                    {
                        returnValue = JobCompleted(outParams, ref errors);
                    }
                    else if ((ReturnCode)outParams[returnValueParam] == ReturnCode.Completed)
                    {
                        returnValue = true;
                    }
                    else
                    {
                        returnValue = false;
                        Tracer.TraceError("HyperVManager.SetSettings failed, error code {0}", outParams[returnValueParam]);
                    }
                }
            }
            return returnValue;
        }

        /// <summary>
        /// Removes Windows 2012 migration settings
        /// </summary>
        /// <param name="settings">Migration Networks Configuration</param>
        /// <param name="errors">In case of migration failure, has a failure reason</param>
        /// <returns>true on migration networks configuration being removed; otherwise false</returns>
        private bool RemoveSettings(MigrationNetworkSetting[] settings, ref string errors)
        {
            // Nothing to remove counts as success and the migration service is not called.
            if (settings == null || settings.Length == 0)
            {
                return true;
            }
            bool returnValue;
            using (ManagementBaseObject inParams = MigrationService.GetMethodParameters(removeNetworkSettingsMethod))
            {
                string[] inSettings = new string[settings.Length];
                for (int i = 0; i < settings.Length; i++)
                {
                    // Only the object paths are passed. Entries with a null Path are sent as null
                    // elements.
                    inSettings[i] = settings[i].Path;
                }
                inParams[networkSettingsParam] = inSettings;
                using (ManagementBaseObject outParams = MigrationService.InvokeMethod(removeNetworkSettingsMethod, inParams, null))
                {
                    if ((ReturnCode)(outParams[returnValueParam]) == ReturnCode.Started)
                    {
                        returnValue = JobCompleted(outParams, ref errors);
                    }
                    else if ((ReturnCode)outParams[returnValueParam] == ReturnCode.Completed)
                    {
                        returnValue = true;
                    }
                    else
                    {
                        returnValue = false;
                        Tracer.TraceError("HyperVManager.RemoveSetting failed, error code {0}", outParams[returnValueParam]);
                    }
                }
            }
            return returnValue;
        }

        /// <summary>
        /// Adds replication authorization entry for Hyper-V replica
        /// </summary>
        /// <param name="setting">Replication authorization setting</param>
        /// <param name="method">method name</param>
        /// <param name="errors">In case of failure, failure reason</param>
        /// <returns></returns>
        private bool SetReplicationAuthorizationEntry(ReplicationAuthorizationSetting setting, string method, ref string errors)
        {
            // Returns false without setting errors when the setting or the method name is missing.
            if (setting == null || string.IsNullOrEmpty(method)) { return false; }
            bool returnValue;
            using (ManagementBaseObject inParams = ReplicationService.GetMethodParameters(method))
            using (ManagementClass classInstance = new ManagementClass(this.Scope, new ManagementPath(HyperVManager.replicationAuthorizationSettingsData), null))
            {
                // An empty path creates a new authorization entry. An existing path loads that
                // entry so the same method can update it.
                using (ManagementObject obj = string.IsNullOrEmpty(setting.Path) ? classInstance.CreateInstance() : new ManagementObject(setting.Path))
                {
                    obj["AllowedPrimaryHostSystem"] = setting.AllowedPrimaryServer;
                    obj[HyperVManager.replicaStorageLocationProperty] = setting.ReplicaStorageLocation;
                    obj[HyperVManager.recoveryTagProperty] = setting.RecoveryTag;
                    inParams[authorizationEntryParam] = obj.GetText(TextFormat.CimDtd20);

                    using (ManagementBaseObject outParams = ReplicationService.InvokeMethod(method, inParams, null))
                    {
                        if ((ReturnCode)(outParams[returnValueParam]) == ReturnCode.Started)
                        {
                            returnValue = JobCompleted(outParams, ref errors);
                        }
                        else if ((ReturnCode)outParams[returnValueParam] == ReturnCode.Completed)
                        {
                            returnValue = true;
                        }
                        else
                        {
                            returnValue = false;
                            Tracer.TraceError("HyperVManager.SetReplicationAuthorizationEntry failed, error code {0}", outParams[returnValueParam]);
                        }
                    }
                }
            }
            return returnValue;
        }

        #endregion

        #endregion //Public Methods
    }
}
