/*
 * Reads and changes Hyper-V virtual switches, switch ports and adapter port settings through WMI,
 * as part of HyperVManager. On the reading side, GetVirtualNetworksV3 builds one VirtualNetwork
 * per Msvm_VirtualEthernetSwitch and fills in its switch settings. It can also scan every Ethernet
 * port allocation on the host, keep the ones tied to that switch and turn each into a
 * VirtualSwitchPort through GetPortSettingsV3. A dictionary keyed by WMI object path carries
 * PortConnection records from the step that finds internal and external connections to the code
 * that copies them onto ports. On the changing side, management service methods set feature
 * settings, VLAN data and switch names; a Started return code hands the outcome to JobCompleted
 * and Completed counts as success. Exceptions are passed to ExceptionPolicy, which decides whether
 * they are rethrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using LanreNo.Diagnostic;
using LanreNo.Diagnostic.ExceptionHandling;

namespace LanreNo.Commander.ManagementObjectModel
{
    public sealed partial class HyperVManager
    {
        #region private methods

        /// <summary>
        /// Prepares a value for a single-quoted WQL string literal by putting a backslash before
        /// each backslash and each single quote; null passes through as null. Backslashes are
        /// doubled first so that the backslashes added before quotes are not doubled again: the
        /// input a'b\c becomes a\'b\\c, while the opposite order would give a\\'b\\c and end the
        /// literal early.
        /// </summary>
        private static string EscapeWqlLiteral(string value)
        {
            if (value == null)
            {
                return null;
            }

            return value.Replace("\\", "\\\\").Replace("'", "\\'");
        }

        /// <summary>
        /// Fills the connection details of one switch port from three sources tried in order. The
        /// first is a switch LAN endpoint linked to an external or internal Ethernet port. The
        /// second is a WiFi port, tried only when IsHyperV3 is true. The third is the
        /// PortConnection that portMap holds for port.Path. Whenever the port has a switch LAN
        /// endpoint, the method returns after examining it, matched or not.
        /// </summary>
        private void GetPortEndpoints(ManagementObject portObject, VirtualSwitchPort port, Dictionary<string, PortConnection> portMap)
        {
            if (port == null || portObject == null)
            {
                // Bad arguments are only traced; the port is left as it was.
                Tracer.TraceError("HyperVManager.GetVirtualPortSwitchEndpoints: invalid parameters.");
                return;
            }

            #region internal or external port

            // external (aka physical in UI) or miniport endpoint
            using (var vsLanEndpoints = portObject.GetRelated("Msvm_SwitchLANEndpoint"))
            {
                // Only the first switch LAN endpoint is examined, and the method returns before
                // any second one is enumerated. So the WiFi and portMap steps run only for a port
                // with no switch LAN endpoint at all.
                foreach (ManagementObject vSwitchLanEndpoint in vsLanEndpoints)
                {
                    using (vSwitchLanEndpoint)
                    {
                        // External is checked before internal. On a match GetEthernetPort already
                        // sets the connection type, endpoint name, path and MAC, so an external
                        // port needs nothing more.
                        if (GetEthernetPort(vSwitchLanEndpoint, externalEthernetPortName, port))
                        {
                            return;
                        }

                        // An internal port also carries a VLAN: AccessVLAN of the first
                        // Msvm_VLANEndpoint is copied into port.VLanId. Without such an endpoint
                        // GetEndPoint returns null and GetVLANId leaves the id unchanged.
                        if (GetEthernetPort(vSwitchLanEndpoint, internalEthernetPortName, port))
                        {
                            using (var endPoint = GetEndPoint(portObject, "Msvm_VLANEndpoint"))
                            {
                                GetVLANId(endPoint, port);
                            }
                            return;
                        }
                    }
                    return;
                }
            }

            // The && keeps GetWiFiPort and its WMI query from running on hosts where IsHyperV3 is
            // false.
            if (IsHyperV3() && GetWiFiPort(portObject, port))
            {
                // external adapter
                return;
            }

            #endregion

            #region virtual machine port connect to internal or external hyper-v port

            // get guest port endpoint
            if (portMap == null || !portMap.ContainsKey(port.Path))
            {
                // Without a map entry the port keeps whatever earlier steps left on it.
                return;
            }

            // The remaining ports are guest ports. Their connection data comes from the
            // PortConnection recorded under this port's path, not from the port object itself.
            var connection = portMap[port.Path];
            if (connection == null)
            {
                return;
            }

            using (ManagementObject vmLanEndpoint = GetEndPoint(portObject, "Msvm_VmLANEndpoint"))
            {
                // IsConnected and MAC are set only when a Msvm_VmLANEndpoint is related. Otherwise
                // those two fields stay as they were, while the connection fields below are still
                // copied.
                if (vmLanEndpoint != null)
                {
                    // test  the port is connected
                    port.IsConnected = true;
                    port.MAC = Utils.GetPropertyValue<string>(vmLanEndpoint, "MACAddress");
                }
            }

            // These three fields are copied from the map entry whether or not a VM LAN endpoint
            // was found.
            port.SettingDataInstanceID = connection.SettingDataInstanceID;
            port.ConnectionType = connection.ConnectionType;
            port.ConnectionEndPoint = connection.ConnectionEndPoint;

            #endregion			
        }

        /// <summary>
        /// Looks for a WiFi connection behind the switch port whose Name equals port.Id, following
        /// Msvm_EthernetSwitchPort to Msvm_LANEndpoint to Msvm_WiFiEndpoint to Msvm_WiFiPort. True
        /// comes back only once a WiFi port is reached. The first WiFi endpoint already marks the
        /// port as a connected external WiFi connection with its MAC, so a false result can still
        /// leave those fields set.
        /// </summary>
        private bool GetWiFiPort(ManagementObject portObject, VirtualSwitchPort port)
        {

            // check WiFi port
            try
            {
                // port.Id goes inside a quoted WQL literal and so passes through EscapeWqlLiteral;
                // string.Format renders a null Id as an empty literal.
                var query = new ObjectQuery(string.Format("SELECT * FROM Msvm_EthernetSwitchPort WHERE NAME='{0}'", EscapeWqlLiteral(port.Id)));
                using (var searcher = new ManagementObjectSearcher(Scope, query))
                {
                    foreach (ManagementObject parentEthernetPort in searcher.Get())
                    {
                        using (var lanEndpoints = parentEthernetPort.GetRelated("Msvm_LANEndpoint"))
                        {
                            foreach (ManagementObject lanEndpoint in lanEndpoints)
                            {
                                using (lanEndpoint)
                                {
                                    using (var wifiEndpoints = lanEndpoint.GetRelated("Msvm_WiFiEndpoint"))
                                    {
                                        foreach (ManagementObject wifiEndpoint in wifiEndpoints)
                                        {
                                            using (wifiEndpoint)
                                            {
                                                // These values are written before the WiFi port is
                                                // looked up, so they remain even when the search
                                                // below ends with false.
                                                port.IsConnected = true;
                                                port.IsWiFiConnection = true;
                                                port.ConnectionType = VPortConnectionType.External;
                                                port.MAC = Utils.GetPropertyValue<string>(wifiEndpoint, "MACAddress");
                                                using (var relatedWifiPorts = wifiEndpoint.GetRelated("Msvm_WiFiPort"))
                                                {
                                                    foreach (ManagementObject wifiPort in relatedWifiPorts)
                                                    {
                                                        port.ConnectionEndPoint = Utils.GetPropertyValue<string>(wifiPort, "Name");
                                                        port.ConnectionEndPointPath = wifiPort.Path.Path;
                                                        // The first related Msvm_WiFiPort supplies the
                                                        // endpoint name and path and ends the search with
                                                        // true.
                                                        return true;
                                                    }
                                                }

                                                // A WiFi endpoint with no related WiFi port ends the
                                                // search at once with false; later endpoints are not
                                                // tried.
                                                return false;
                                            }

                                        }
                                    }
                                }
                            }
                        }
                        // Only the first matching Msvm_EthernetSwitchPort is walked; reaching this
                        // point means none of its LAN endpoints led to a WiFi endpoint.
                        break;
                    }
                }
            }
            catch (Exception e)
            {
                // When ExceptionPolicy.HandleException returns true, the original exception is
                // rethrown; when it returns false, execution falls through to return false.
                if (ExceptionPolicy.HandleException(e)) throw;
            }
            return false;
        }

        /// <summary>
        /// Returns the first object related to portObject through className, or null when
        /// portObject is null or nothing is related. The returned object outlives the collection's
        /// using block, and the callers here wrap it in their own using.
        /// </summary>
        private static ManagementObject GetEndPoint(ManagementObject portObject,
                                                     string className)
        {
            if (portObject == null)
            {
                return null;
            }

            using (var vlanEndpoints = portObject.GetRelated(className))
            {
                foreach (ManagementObject vlanEndpoint in vlanEndpoints)
                {
                    return vlanEndpoint;
                }
            }

            return null;
        }

        /// <summary>
        /// Copies the first object related to the LAN endpoint through className onto port and
        /// returns true. False means a bad argument or no related object, and the port is then
        /// untouched. className also picks the connection type: the internal port class name,
        /// compared without regard to case, gives Internal, and any other class gives External.
        /// </summary>
        private static bool GetEthernetPort(ManagementObject vSwitchLANEndPoint,
                                            string className,
                                            VirtualSwitchPort port)
        {
            if (vSwitchLANEndPoint == null || string.IsNullOrEmpty(className) || port == null)
            {
                return false;
            }

            using (var ethernetPorts = vSwitchLANEndPoint.GetRelated(className))
            {
                foreach (ManagementObject ethernetPort in ethernetPorts)
                {
                    using (ethernetPort)
                    {
                        if (string.Equals(internalEthernetPortName, className, System.StringComparison.InvariantCultureIgnoreCase))
                        {
                            port.ConnectionType = VPortConnectionType.Internal;
                        }
                        else
                        {
                            port.ConnectionType = VPortConnectionType.External;
                        }
                        // The display name is preferred; Name is the fallback when ElementName is
                        // null or empty, and a non-string value reads as null through the as cast.
                        port.ConnectionEndPoint = ethernetPort["ElementName"] as string;
                        if (string.IsNullOrEmpty(port.ConnectionEndPoint))
                        {
                            port.ConnectionEndPoint = ethernetPort["Name"] as string;
                        }
                        port.ConnectionEndPointPath = ethernetPort.Path.Path;
                        // The MAC comes from PermanentAddress, or else from the first
                        // NetworkAddresses entry. For example, an empty PermanentAddress with two
                        // network addresses uses the first of them. When both are missing,
                        // port.MAC keeps its earlier value instead of being cleared.
                        var macAddress = Utils.GetPropertyValue<string>(ethernetPort, "PermanentAddress");
                        if (string.IsNullOrEmpty(macAddress))
                        {
                            var addresses = Utils.GetPropertyValue<string[]>(ethernetPort, "NetworkAddresses");
                            if (addresses != null && addresses.Length > 0)
                            {
                                macAddress = addresses[0];
                            }
                        }
                        if (!string.IsNullOrEmpty(macAddress))
                        {
                            port.MAC = macAddress;
                        }
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Copies AccessVLAN of the first Msvm_VLANEndpointSettingData related to the endpoint into
        /// port.VLanId and returns true. It returns false when an argument is null or no setting
        /// data exists.
        /// </summary>
        private static bool GetVLANId(ManagementObject vLANEndPoint,
                                          VirtualSwitchPort port)
        {
            if (vLANEndPoint == null || port == null)
            {
                return false;
            }

            using (var vlanEndpointSettingData = vLANEndPoint.GetRelated("Msvm_VLANEndpointSettingData"))
            {
                foreach (ManagementObject vLANEndpointSettingData in vlanEndpointSettingData)
                {
                    using (vLANEndpointSettingData)
                    {
                        // This is an unboxing cast, so the property must arrive boxed as exactly a
                        // 16-bit unsigned value; a null or differently typed value throws here.
                        port.VLanId = (ushort)vLANEndpointSettingData["AccessVLAN"];
                        return true;
                    }
                }
            }

            return false;
        }

        #endregion

        /// <summary>
        /// Adjust adapter settings to guest virtual port
        /// </summary>
        private bool AdjustGuestVirtualPortSettings(NetworkAdapter adapter,
                                                    string portPath)
        {
            // Returns false only for a null adapter or an empty path. After that the result is
            // true even if writing AllowMacSpoofing failed, and exceptions from the VLAN step are
            // not caught here and reach the caller.
            if (adapter == null || string.IsNullOrEmpty(portPath))
            {
                return false;
            }

            using (var vmPortObj = new ManagementObject(Scope, new ManagementPath(portPath), null))
            {
                // update virtual port settings
                try
                {
                    // A failed write of AllowMacSpoofing is only reported to ExceptionPolicy. Its
                    // return value is ignored, so nothing is rethrown and the VLAN step still
                    // runs.
                    vmPortObj["AllowMacSpoofing"] = adapter.AllowMacSpoofing;
                    vmPortObj.Put();
                }
                catch (Exception ex)
                {
                    ExceptionPolicy.HandleException(ex);
                }

                // update VLAN endpoint settings
                using (var vlanEndpoints = vmPortObj.GetRelated("Msvm_VLANEndpoint"))
                {
                    // Only the first VLAN endpoint and its first setting data are changed:
                    // AccessVLAN gets adapter.VLanId and is saved with Put. A port with no VLAN
                    // endpoint gets no VLAN write, and the method still returns true.
                    foreach (ManagementObject endPoint in vlanEndpoints)
                    {
                        using (var settings = endPoint.GetRelated("Msvm_VLANEndpointSettingData"))
                        {
                            foreach (ManagementObject setting in settings)
                            {
                                setting["AccessVLAN"] = adapter.VLanId;
                                setting.Put();
                                setting.Dispose();
                                break;
                            }
                        }

                        endPoint.Dispose();
                        break;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Deletes Virtual NIC Switch Port
        /// </summary>
        private bool DeleteVirtualNICSwitchPort(NetworkAdapter adapter,
                                                ref string errors)
        {
            // A null adapter is the one case reported as failure before any WMI call.
            if (adapter == null)
            {
                return false;
            }
            // On success the stored path is cleared. A repeated call then passes an empty path,
            // which the overload treats as already deleted and answers with true.
            var retValue = DeleteVirtualNICSwitchPort(adapter.VirtualSwitchPortPath, ref errors);
            if (retValue)
            {
                adapter.VirtualSwitchPortPath = null;
            }
            return retValue;
        }

        /// <summary>
        /// Deletes Virtual NIC Switch Port
        /// </summary>
        private bool DeleteVirtualNICSwitchPort(string path,
                                                ref string errors)
        {
            // An empty path counts as nothing to delete: a warning is traced and true is returned,
            // so adapters that never got a port go through without error.
            if (string.IsNullOrEmpty(path))
            {
                Tracer.TraceWarning("HyperVManager.DeleteVirtualNICSwitchPort: invalid port path");
                return true;
            }

            var retValue = false;

            try
            {
                // Msvm_VirtualSwitchManagementService is fetched for this call and disposed
                // afterward; a missing service is a traced failure.
                using (var switchManagementService = GetManagementService("Msvm_VirtualSwitchManagementService"))
                {
                    if (switchManagementService == null)
                    {
                        Tracer.TraceError("HyperVManager.DeleteVirtualNICSwitchPort: failed to obtain Msvm_VirtualSwitchManagementService");
                        return false;
                    }

                    // The method name and the SwitchPort parameter match those used by
                    // DeleteVirtualSwitchPort; this overload differs in how it gets the service
                    // and how it handles errors.
                    using (var methodParams = switchManagementService.GetMethodParameters(deleteSwitchPortMethod))
                    {
                        methodParams["SwitchPort"] = path;

                        using (var outParams = switchManagementService.InvokeMethod(deleteSwitchPortMethod, methodParams, null))
                        {
                            // With Started the work runs as a job, and the result is whatever
                            // JobCompleted reports for the output parameters, with its messages
                            // added to errors. Completed means the work is already done. Any other
                            // code is traced as a failure but not added to errors.
                            if ((ReturnCode)outParams[returnValueParam] == ReturnCode.Started)
                            {
                                retValue = JobCompleted(outParams, ref errors);
                            }
                            else if ((ReturnCode)outParams[returnValueParam] == ReturnCode.Completed)
                            {
                                retValue = true;
                            }
                            else
                            {
                                retValue = false;
                                Tracer.TraceError("HyperVManager.DeleteVirtualNICSwitchPort failed, error code {0}", outParams[returnValueParam]);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // ExceptionPolicy chooses between rethrowing and returning false.
                if (ExceptionPolicy.HandleException(ex)) throw;
                retValue = false;
            }

            return retValue;
        }

        /// <summary>
        /// Removes Resources Settings possibly the only children of the 
        /// specified resource allocation object.
        /// </summary>
        private bool RemoveResourceSettings(string path, ref string errors)
        {
            // The service is fetched for this call alone and disposed once the overload returns.
            // If it cannot be obtained, the overload receives null and fails, unless the path is
            // empty.
            using (var managementService = GetManagementService("Msvm_VirtualSystemManagementService", Scope))
            {
                return RemoveResourceSettings(managementService, path, ref errors);
            }
        }

        /// <summary>
        /// Removes Resources Settings possibly the only children of the 
        /// specified resource allocation object.
        /// </summary>
        private bool RemoveResourceSettings(ManagementObject managementService, 
                                            string path, 
                                            ref string errors)
        {
            // The path check comes first, so an empty path returns true even when
            // managementService is null; only a real path with no service fails.
            if (string.IsNullOrEmpty(path))
            {
                Tracer.TraceWarning("HyperVManager.RemoveResourceSettings: invalid resource path.");
                return true;
            }

            if (managementService == null)
            {
                Tracer.TraceError("HyperVManager.RemoveResourceSettings: invalid management service object.");
                return false;
            }

            var retValue = false;

            try
            {
                using (var methodParams = managementService.GetMethodParameters(removeResourceSettingsMethod))
                {
                    // The method takes an array of setting paths; here it holds exactly this one
                    // path.
                    methodParams[resourceSettingsParam] = new[] { path };

                    using (var outParams = managementService.InvokeMethod(removeResourceSettingsMethod, methodParams, null))
                    {
                        // Same return-code handling as the port deletion: Started defers to
                        // JobCompleted, Completed is success, and anything else is traced as
                        // failure.
                        if ((ReturnCode)outParams[returnValueParam] == ReturnCode.Started)
                        {
                            retValue = JobCompleted(outParams, ref errors);
                        }
                        else if ((ReturnCode)outParams[returnValueParam] == ReturnCode.Completed)
                        {
                            retValue = true;
                        }
                        else
                        {
                            retValue = false;
                            Tracer.TraceError("HyperVManager.RemoveResourceSettings failed, error code {0}", outParams[returnValueParam]);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (ExceptionPolicy.HandleException(ex)) throw;
                retValue = false;
            }

            return retValue;
        }

        /// <summary>
        /// Deletes a switch port through the caller's management service. Unlike
        /// DeleteVirtualNICSwitchPort, it treats an empty path as failure and has no exception
        /// handling, so WMI errors reach the caller. It also appends the numeric return code to
        /// errors when the call neither completes nor starts a job.
        /// </summary>
        private bool DeleteVirtualSwitchPort(ManagementObject managementService,
                                             string portPath,
                                             ref string errors)
        {
            if (managementService == null || string.IsNullOrEmpty(portPath))
            {
                return false;
            }

            bool result = false;

            using (var methodParams = managementService.GetMethodParameters(deleteSwitchPortMethod))
            {
                methodParams["SwitchPort"] = portPath;

                using (var outParams = managementService.InvokeMethod(deleteSwitchPortMethod, methodParams, null))
                {
                    if ((ReturnCode)outParams[returnValueParam] == ReturnCode.Started)
                    {
                        result = JobCompleted(outParams, ref errors);
                    }
                    else if ((ReturnCode)outParams[returnValueParam] == ReturnCode.Completed)
                    {
                        result = true;
                    }
                    else
                    {
                        result = false;
                        // The boxed return code is joined as text; when errors is null, the result
                        // is just that code.
                        errors += outParams[returnValueParam];
                        Tracer.TraceError("HyperVManager.DeleteVirtualSwitchPort failed, error code {0}", outParams[returnValueParam]);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Deletes an internal Ethernet port through the given service. Only return value 0 counts
        /// as success; any other value is a failure that adds the output's error description to
        /// errors, and no job is followed here.
        /// </summary>
        private bool DeleteInternalEthernetPort(ManagementObject managementService,
                                                string portPath,
                                                ref string errors)
        {
            if (managementService == null || string.IsNullOrEmpty(portPath))
            {
                return false;
            }

            bool result = false;

            using (var methodParams = managementService.GetMethodParameters(deleteInternalEthernetPortMethod))
            {
                methodParams["InternalEthernetPort"] = portPath;

                using (var outParams = managementService.InvokeMethod(deleteInternalEthernetPortMethod, methodParams, null))
                {
                    // The return value must arrive boxed as UInt32 for this unboxing cast. The
                    // description is read with as string, so a missing or non-string value adds
                    // nothing to errors.
                    if ((UInt32)outParams[returnValueParam] != 0)
                    {
                        errors += outParams[errorDescription] as string;
                        Tracer.TraceError("HyperVManager.DeleteInternalEthernetPort: failed to delete port, result code = {0}", outParams[returnValueParam]);
                        return false;
                    }
                    result = true;
                }
            }

            return result;
        }

        /// <summary>
        /// Returns the WMI path of the first Msvm_VirtualSwitch whose ElementName equals
        /// switchName, or null for an empty name or no match. When two switches share a name, the
        /// first one the query yields wins.
        /// </summary>
        private string FindVirtualSwitch(string switchName)
        {
            if (string.IsNullOrEmpty(switchName))
            {
                return null;
            }

            var query = new ObjectQuery(string.Format("select * from Msvm_VirtualSwitch where ElementName = '{0}'", EscapeWqlLiteral(switchName)));
            string retValue = null;

            using (var searcher = new ManagementObjectSearcher(Scope, query))
            {
                foreach (ManagementObject vSwitch in searcher.Get())
                {
                    retValue = vSwitch.Path.Path;
                    vSwitch.Dispose();
                    break;
                }
            }

            return retValue;
        }

        /// <summary>
        /// Resolves a switch given either as a full WMI instance path or as a display name into the
        /// path of a Msvm_VirtualEthernetSwitch, or null.
        /// </summary>
        private string FindVirtualSwitchV3(string switchName)
        {
            if (string.IsNullOrEmpty(switchName))
            {
                return null;
            }

            try
            {
                // A string that parses as an instance path is returned unchanged, without checking
                // that the switch exists. A parse failure is ignored and the value is then treated
                // as a name.
                try
                {
                    var path = new ManagementPath(switchName);
                    if (path.IsInstance)
                    {
                        return switchName;
                    }
                }
                catch { }

                // The name lookup returns the first match's path. Exceptions from the query go to
                // ExceptionPolicy, and when they are not rethrown the result is null.
                var query = new ObjectQuery(string.Format("select * from Msvm_VirtualEthernetSwitch where ElementName = '{0}'", EscapeWqlLiteral(switchName)));
                using (var searcher = new ManagementObjectSearcher(Scope, query))
                {
                    foreach (ManagementObject vSwitch in searcher.Get())
                    {
                        using (vSwitch)
                        {
                            return vSwitch.Path.Path;
                        }                        
                    }
                }
            }
            catch (Exception ex)
            {
                if (ExceptionPolicy.HandleException(ex)) throw;
            }

            return null;
        }

        /// <summary>
        /// Applies the adapter's offload, security, bandwidth and VLAN values to the port feature
        /// settings under the resource allocation at resourceAllocationsPath. Each group is fetched
        /// with GetSwitchFeatureSettingsObject, whose isNewFeatureSettings output is passed on to
        /// SetFeatureSettings when the group is saved. Groups are applied in that order, and the
        /// first failure returns false, leaving the groups already saved in place.
        /// </summary>
        private bool SetAdapterFeatures(ManagementObject managementService, 
                                        string resourceAllocationsPath, 
                                        NetworkAdapter adapter,
                                        ref string errors)
        {
            //Set extended port settings
            if (managementService == null || 
                adapter == null || 
                string.IsNullOrEmpty(resourceAllocationsPath))            
            {
                return false;
            }

            // setup network port in allocations
            using (var resAllocSettingsObject = new ManagementObject(resourceAllocationsPath))
            {                    
                #region Hardware Ack settings

                // One flag is reused for all four groups; each GetSwitchFeatureSettingsObject call
                // overwrites it before its group reads it.
                bool isNewFeatureSettings;
                using (var hardwareAckSettings = GetSwitchFeatureSettingsObject(resAllocSettingsObject,
                                                                       "Msvm_EthernetSwitchPortOffloadSettingData",
                                                                       "Ethernet Switch Port Offload Settings",
                                                                       out isNewFeatureSettings))
                {
                    if (hardwareAckSettings == null)
                    {
                        return false;
                    }

                    hardwareAckSettings[ipSecOffloadLimitProperty] = adapter.IPSecOffloadLimit;
                    hardwareAckSettings[vmQOffloadWeightProperty] = adapter.VMQOffloadWeight;
                    hardwareAckSettings[ioVOffloadWeightProperty] = adapter.IOVOffloadWeight;
                    if (!SetFeatureSettings(managementService,
                                       resourceAllocationsPath,
                                       hardwareAckSettings,
                                       isNewFeatureSettings,
                                       ref errors))
                    {
                        return false;
                    }
                }

                #endregion

                #region port security settings

                using (var portSecuritySettings = GetSwitchFeatureSettingsObject(resAllocSettingsObject,
                                                                       "Msvm_EthernetSwitchPortSecuritySettingData",
                                                                       "Ethernet Switch Port Security Settings",
                                                                       out isNewFeatureSettings))
                {
                    if (portSecuritySettings == null)
                    {
                        return false;
                    }

                    portSecuritySettings[enableDhcpGuardProperty] = adapter.EnableDhcpGuard;
                    portSecuritySettings[enableRouterGuardProperty] = adapter.EnableRouterGuard;
                    portSecuritySettings[monitorModeProperty] = adapter.MonitorMode;
                    portSecuritySettings[allowTeamingProperty] = adapter.AllowTeaming;
                    // AllowMacSpoofing is written here as part of the security feature, the same
                    // property AdjustGuestVirtualPortSettings sets directly on a port object.
                    portSecuritySettings["AllowMacSpoofing"] = adapter.AllowMacSpoofing;
                    if (!SetFeatureSettings(managementService,
                                       resourceAllocationsPath,
                                       portSecuritySettings,
                                       isNewFeatureSettings,
                                       ref errors))
                    {
                        return false;
                    }
                }

                #endregion

                #region bandwidth settings

                using (var bandwidthSettings = GetSwitchFeatureSettingsObject(resAllocSettingsObject,
                                                                       "Msvm_EthernetSwitchPortBandwidthSettingData",
                                                                       "Ethernet Switch Port Bandwidth Settings",
                                                                       out isNewFeatureSettings))
                {
                    bandwidthSettings[limitProperty] = adapter.BandwidthLimit;
                    bandwidthSettings[reservationProperty] = adapter.BandwidthReservation;
                    if (!SetFeatureSettings(managementService,
                                       resourceAllocationsPath,
                                       bandwidthSettings,
                                       isNewFeatureSettings,
                                       ref errors))
                    {
                        return false;
                    }
                }

                #endregion

                #region VLAN settings

                using (var vlanSettings = GetSwitchFeatureSettingsObject(resAllocSettingsObject,
                                                                       ethernetPortSwitchPortVlanSettingDataClassName,
                                                                       "Ethernet Switch Port VLAN Settings",
                                                                       out isNewFeatureSettings))
                {
                    // A positive VLanId puts the port in access mode on that VLAN; for example, 10
                    // writes OperationMode Access and AccessVlanId 10. Zero means no VLAN: an
                    // existing VLAN feature is deleted, while a newly made one is never saved.
                    if (adapter.VLanId > 0)
                    {
                        vlanSettings["OperationMode"] = (int)VlanOperationMode.Access;
                        vlanSettings["AccessVlanId"] = adapter.VLanId;
                        if (!SetFeatureSettings(managementService,
                                                resourceAllocationsPath,
                                                vlanSettings,
                                                isNewFeatureSettings,
                                                ref errors))
                        {
                            return false;
                        }
                    }
                    else if (!isNewFeatureSettings &&
                             !DeleteFeatureSettings(managementService, vlanSettings, ref errors))
                    {
                        return false;
                    }
                }

                #endregion

            }

            return true;
        }

        /// <summary>
        /// Builds one VirtualNetwork per Msvm_VirtualEthernetSwitch on the host, in query order,
        /// and returns an empty list when there are none. Name, Path, Id and Description come from
        /// ElementName, the object path, Name and Description. Ports are loaded only when
        /// getPortsData is true, and each network added is marked Existing.
        /// </summary>
        private IEnumerable<VirtualNetwork> GetVirtualNetworksV3(bool getPortsData)
        {
            var networks = new List<VirtualNetwork>();
            var query = new ObjectQuery("SELECT * FROM Msvm_VirtualEthernetSwitch");

            using (var searcher = new ManagementObjectSearcher(Scope, query))
            {
                foreach (ManagementObject vSwitch in searcher.Get())
                {
                    using (vSwitch)
                    {
                        var network = new VirtualNetwork(this)
                        {
                            Name = vSwitch["ElementName"] as string,
                            Path = vSwitch.Path.Path,
                            Id = vSwitch["Name"] as string,
                            Description = vSwitch["Description"] as string
                        };
                        // Switch settings are read before ports, and a settings miss does not keep
                        // the network out of the list.
                        GetVirtualSwitchSettingsV3(network);
                        if (getPortsData)
                        {
                            GetVirtualNetworkPortsV3(network);
                        }

                        // network successfully read
                        network.Status = DeviceStatus.Existing;
                        networks.Add(network);
                    }
                }
            }

            return networks;
        }

        /// <summary>
        /// Loads the ports of one switch by scanning every Ethernet port allocation on the host,
        /// not only those of this switch. An allocation whose first HostResource is some other
        /// object is a candidate internal or external connection of this switch and goes into
        /// portMap. An allocation whose HostResource is this switch is kept only when its Parent is
        /// already a key in portMap.
        /// </summary>
        private bool GetVirtualNetworkPortsV3(VirtualNetwork network)
        {
            if (network == null || string.IsNullOrEmpty(network.Path))
            {
                return false;
            }

            // Status is captured before ports are added and written back at the end, so loading
            // ports leaves it as it was on entry.
            var networkStatus = network.Status;

            // portMap starts with what BuildPortMapV3 returns and grows during the scan; its keys
            // are WMI object paths.
            var portMap = BuildPortMapV3();

            var portQuery = new ObjectQuery("SELECT * FROM Msvm_EthernetPortAllocationSettingData");
            using (var searcher = new ManagementObjectSearcher(Scope, portQuery))
            {
                foreach (ManagementObject portObj in searcher.Get())
                {
                    using (portObj)
                    {
                        // Only the first HostResource entry is used; an allocation without any is
                        // skipped.
                        var hostResourceSetting = Utils.GetPropertyValue<string[]>(portObj, hostResourceProperty);
                        if (hostResourceSetting == null || hostResourceSetting.Length == 0)
                        {
                            // discard this port
                            continue;
                        }

                        if (!string.Equals(hostResourceSetting[0], network.Path, System.StringComparison.OrdinalIgnoreCase))
                        {
                            // new connection
                            var connection = GetExternalOrInternalPortConnection(portObj, hostResourceSetting[0], network.Id);
                            // just external or internal port				
                            if (connection == null)
                            {
                                continue;
                            }
                            // The connection is keyed by this allocation's own path, the same
                            // value GetPortSettingsV3 uses as port.Path when the allocation has no
                            // Parent.
                            portMap[portObj.Path.Path] = connection;
                        }
                        else
                        {
                            // discard ports whose parent is not known
                            var parent = Utils.GetPropertyValue<string>(portObj, "Parent");
                            // The map is filled during this same scan, so a port whose Parent is
                            // added by this loop is kept only if that entry came earlier in the
                            // query results.
                            if (parent == null || !portMap.ContainsKey(parent))
                            {
                                continue;
                            }
                        }

                        // add port or update an existing port
                        network.AddPort(GetPortSettingsV3(portObj, network.Id, portMap));
                    }
                }
            }

            network.Status = networkStatus;
            return true;
        }

        /// <summary>
        /// Returns a PortConnection for an allocation that belongs to the switch with Id switchId,
        /// or null. Membership means a related switch settings object whose InstanceID contains
        /// switchId, compared without regard to case; an InstanceID of Microsoft: followed by the
        /// switch Id matches. The first matching settings object decides, and any exception,
        /// including the one a null switchId raises in IndexOf, is swallowed and gives null.
        /// </summary>
        private PortConnection GetExternalOrInternalPortConnection(ManagementObject portObj, 
                                                                   string hostResourcePath,
                                                                   string switchId)
        {
            try
            {
                // look for the switch the port belongs to
                using (var relatedSwitchSettings = portObj.GetRelated(virtualEthernetSwitchSettingData))
                {
                    foreach (ManagementBaseObject virtualSwitchSettings in relatedSwitchSettings)
                    {
                        using (virtualSwitchSettings)
                        {
                            var instanceID = Utils.GetPropertyValue<string>(virtualSwitchSettings, "InstanceID");
                            if (instanceID != null && instanceID.IndexOf(switchId, 0, StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                // the port is assigned to the current hyper-v switch
                                return GetPortConnection(portObj, hostResourcePath);
                            }
                        }
                    }
                }
            }
            catch { }

            return null;
        }

        /// <summary>
        /// Classifies an allocation by the class of its host resource. A Msvm_ComputerSystem host
        /// means an internal connection, whose address and name come from the internal Ethernet
        /// port reached through the switch port and LAN endpoints. A WiFi port path or the external
        /// Ethernet port class means an external connection read straight from that object. Any
        /// other host resource gives null, and the caller then skips the allocation.
        /// </summary>
        private PortConnection GetPortConnection(ManagementObject portObj, string hostResourcePath)
        {
            var hostResource = new ManagementPath(hostResourcePath);
            PortConnection connection = null;
            if (string.Equals(hostResource.ClassName, "Msvm_ComputerSystem", StringComparison.OrdinalIgnoreCase))
            {
                connection = new PortConnection { ConnectionType = VPortConnectionType.Internal };
                // The internal connection exists before the walk, so if no internal Ethernet port
                // is reached it comes back with only its type set.
                using (var relatedPorts = portObj.GetRelated("Msvm_EthernetSwitchPort"))
                {
                    foreach (ManagementObject relatedEPort in relatedPorts)
                    {
                        using (relatedEPort)
                        {
                            using (var relatedEndPoints = relatedEPort.GetRelated("Msvm_LANEndpoint"))
                            {
                                foreach (ManagementObject relatedEndPoint in relatedEndPoints)
                                {
                                    using (relatedEndPoint)
                                    {
                                        using (var relatedEndPoints1 = relatedEndPoint.GetRelated("Msvm_LANEndpoint"))
                                        {
                                            foreach (ManagementObject relatedEndPoint1 in relatedEndPoints1)
                                            {
                                                using (var relatedPorts1 = relatedEndPoint1.GetRelated(internalEthernetPortName))
                                                {
                                                    foreach (ManagementObject relatedEthernetPort in relatedPorts1)
                                                    {
                                                        using (relatedEthernetPort)
                                                        {
                                                            // UpdateConnection sets the address and a name, then
                                                            // the name is replaced by the port's SystemName. The
                                                            // break keeps only the first internal port for each
                                                            // inner endpoint.
                                                            UpdateConnection(relatedEthernetPort, connection);
                                                            // and get system name
                                                            connection.ConnectionEndPoint = Utils.GetPropertyValue<string>(relatedEthernetPort, "SystemName");
                                                            break;
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                                // Only the first LAN endpoint of each switch port is followed.
                                // Further switch ports are still visited, and a later match
                                // overwrites the earlier values.
                                break;
                            }
                        }
                    }
                }
            }
            else if (hostResourcePath != null && hostResourcePath.IndexOf("Msvm_WiFiPort") >= 0 ||
                     string.Equals(hostResource.ClassName, externalEthernetPortName, StringComparison.OrdinalIgnoreCase))
            {
                // Because && binds tighter than ||, this branch runs for a non-null path
                // containing Msvm_WiFiPort, matched case-sensitively, or for a host of the
                // external Ethernet port class.
                connection = new PortConnection {ConnectionType = VPortConnectionType.External};
                using (var ep = new ManagementObject(hostResource))
                {
                    // The host resource object itself supplies the address and name.
                    UpdateConnection(ep, connection);
                }
            }

            return connection;
        }

        /// <summary>
        /// Copies an address and a display name from a port object onto connection. The address
        /// comes from PermanentAddress, or else the first NetworkAddresses entry, and is
        /// overwritten even when both are missing, which leaves it null. The name prefers
        /// ElementName and falls back to Name.
        /// </summary>
        private void UpdateConnection(ManagementObject portObj, PortConnection connection)
        {
            if (portObj == null || connection == null)
            {
                return;
            }

            var MAC = Utils.GetPropertyValue<string>(portObj, "PermanentAddress");
            if (string.IsNullOrEmpty(MAC))
            {
                var addresses = Utils.GetPropertyValue<string[]>(portObj, "NetworkAddresses");
                if (addresses != null && addresses.Length > 0)
                {
                    MAC = addresses[0];
                }
            }
            connection.Address = MAC;

            connection.ConnectionEndPoint = portObj["ElementName"] as string;
            if (string.IsNullOrEmpty(connection.ConnectionEndPoint))
            {
                connection.ConnectionEndPoint = portObj["Name"] as string;
            }
        }

        /// <summary>
        /// Reads switch-wide settings from the first switch setting data whose InstanceID starts
        /// with Microsoft: followed by the switch Id; through the LIKE pattern, Id abc matches
        /// Microsoft:abc and anything after it. Returns false when the network, its Id or Scope is
        /// missing or nothing matches, leaving the network's fields unchanged.
        /// </summary>
        private bool GetVirtualSwitchSettingsV3(VirtualNetwork network)
        {
            if (network == null || string.IsNullOrEmpty(network.Id) || Scope == null)
            {
                return false;
            }

            var settingsQuery = new ObjectQuery(string.Format("SELECT * FROM {0} WHERE instanceId Like 'Microsoft:{1}%'",
                                   virtualEthernetSwitchSettingData, EscapeWqlLiteral(network.Id)));
            using (var searcher = new ManagementObjectSearcher(Scope, settingsQuery))
            {
                foreach (ManagementObject network3Data in searcher.Get())
                {
                    using (network3Data)
                    {
                        network.IOVPreferred = Utils.GetPropertyValue<bool>(network3Data, IOVPreferredProperty);
                        network.BandwidthReservationMode = Utils.GetPropertyValue<Int32>(network3Data, "BandwidthReservationMode");
                        // Notes is an array in WMI; only its first entry is kept, and a null or
                        // empty array leaves network.Notes unchanged.
                        var notesValue = Utils.GetPropertyValue<string[]>(network3Data, propertyNotes);
                        if (notesValue != null && notesValue.Length > 0)
                        {
                            network.Notes = notesValue[0];
                        }                        

                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Writes the network's Name and Notes into the switch settings found through
        /// Msvm_SettingsDefineState and submits them with modifySystemSettingsMethod on
        /// SwitchManagementService. The result is that of the last settings object submitted, or
        /// false when none is related. Job messages collected in errors are dropped.
        /// </summary>
        private bool UpdateVirtualSwitchNameAndNotes(VirtualNetwork network)
        {
            if (network == null)
            {
                return false;
            }

            var result = false;
            var errors = string.Empty;

            using (var vSwitch = new ManagementObject(Scope, new ManagementPath(network.Path), null))
            {
                using (var vSwitchSettings = vSwitch.GetRelated(virtualEthernetSwitchSettingData, 
                                                                "Msvm_SettingsDefineState", 
                                                                null, null, null, null, false, null))
                {
                    foreach (ManagementBaseObject vSettings in vSwitchSettings)
                    {
                        using (vSettings)
                        {
                            using (var methodParams = SwitchManagementService.GetMethodParameters(modifySystemSettingsMethod))
                            {
                                vSettings["ElementName"] = network.Name;
                                // Notes is written as a one-element array, matching how
                                // GetVirtualSwitchSettingsV3 reads only the first entry.
                                vSettings[propertyNotes] = new[] { network.Notes };

                                // The edited settings travel as text in WMI DTD 2.0 format inside
                                // the method call; the settings object itself is never saved with
                                // Put.
                                methodParams["SystemSettings"] = vSettings.GetText(TextFormat.WmiDtd20);

                                // modify the virtual system
                                using (var outParams = SwitchManagementService.InvokeMethod(modifySystemSettingsMethod,
                                                                           methodParams,
                                                                           null))
                                {
                                    // Started defers to JobCompleted, Completed is success, and
                                    // any other code is traced as failure.
                                    if ((ReturnCode)outParams[returnValueParam] == ReturnCode.Started)
                                    {
                                        result = JobCompleted(outParams, ref errors);
                                    }
                                    else if ((ReturnCode)outParams[returnValueParam] == ReturnCode.Completed)
                                    {
                                        result = true;
                                    }
                                    else
                                    {
                                        result = false;
                                        Tracer.TraceError("UpdateVirtualSwitchNameAndNotes.ModifySystemSettings failed, error code {0}", outParams[returnValueParam]);
                                    }
                                }
                            }
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Turns one allocation into a VirtualSwitchPort tagged with switchId, or returns null for
        /// null input. Path is the allocation's Parent when set, otherwise its own object path,
        /// which lines it up with the path keys stored in portMap. Endpoint, ACL and VLAN data are
        /// filled in that order before the port is marked Existing.
        /// </summary>
        private VirtualSwitchPort GetPortSettingsV3(ManagementObject portObj, 
                                                    string switchId, 
                                                    Dictionary<string, PortConnection> portMap)
        {
            if (portObj == null)
            {
                return null;
            }

            var port = new VirtualSwitchPort
            {
                Name = portObj["ElementName"] as string,
                Id = portObj["InstanceID"] as string,
                SwitchId = switchId,
                Path = Utils.GetPropertyValue<string>(portObj, "Parent")
            };
            if (port.Path == null)
            {
                port.Path = portObj.Path.Path;
            }

            GetPortEndpointsV3(portObj, port, portMap);
            GetPortAclSettings(portObj, port);
            GetPortVlanSettings(portObj, port);

            port.Status = DeviceStatus.Existing;

            return port;
        }

        #region port settings support methods

        /// <summary>
        /// Returns the path of the adapter's Ethernet port allocation. It reuses an existing
        /// allocation when GetAdapterAllocationSettings finds one and creates one otherwise. Only
        /// on reuse is the found object handed out through existingAllocationSettingsObj, and it is
        /// not disposed here. A null system, adapter or service, or an empty adapter.Path, returns
        /// null.
        /// </summary>
        private string GetEthernetPortResourceAllocationSettings(ManagementObject managementService, 
                                                                 ManagementObject definedSystem, 
                                                                 NetworkAdapter adapter,
                                                                 ref string errors, 
                                                                 out ManagementObject existingAllocationSettingsObj)
        {
            // The out value is cleared first, so every path that does not reuse an allocation
            // leaves it null.
            existingAllocationSettingsObj = null;

            if (definedSystem == null || 
                adapter == null ||
                string.IsNullOrEmpty(adapter.Path) ||
                managementService == null)
            {
                return null;
            }

            // get synthetic network adapter object
            var existingSettingsObj = GetAdapterAllocationSettings(adapter);
            if (existingSettingsObj != null)
            {
                existingAllocationSettingsObj = existingSettingsObj;
                return existingSettingsObj.Path.Path;
            }
            // Creation receives adapter.Path, the defined system, the adapter and errors; the path
            // it returns is this method's result.
            return CreateEthernetPortResourceAllocationSettings(managementService, adapter.Path, definedSystem, adapter, ref errors);
        }

        #endregion
    }
}
