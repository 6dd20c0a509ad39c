//----------------------------------------------------------------
// File:    HyperVManager.cs
// Contents: Application that manages virtual machines on Hyper-V.
//----------------------------------------------------------------
#region Usings

using System;
using System.IO;
using System.Linq;
using System.Management;
using System.ServiceProcess;
using LanreNo.Diagnostic;

#endregion Usings

#pragma warning disable 1591

namespace LanreNo.Commander.ManagementObjectModel
{
    public sealed partial class HyperVManager : IDisposable
    {
        #region Virtual Switch
        /// <summary>
        /// Binds the ethernet port at portPath through the service's bind method and treats the
        /// call as synchronous: only a Completed return code counts as success, so a Started code
        /// is a failure here. On failure the service's error description is appended to errors,
        /// which callers build up across several steps. Nothing is called when the service or the
        /// port path is missing.
        /// </summary>
        private bool BindExternalEthernetPort(
            ManagementObject managementService,
            string portPath,
            ref string errors)
        {
            if (managementService == null || String.IsNullOrEmpty(portPath))
            {
                return false;
            }

            using (ManagementBaseObject parameters =
                managementService.GetMethodParameters(bindExternalEthernetPortMethod))
            {
                parameters["ExternalEthernetPort"] = portPath;

                using (ManagementBaseObject outParams = managementService.InvokeMethod(
                        bindExternalEthernetPortMethod, parameters, null))
                {
                    // Unboxing to uint needs the property to hold a boxed uint exactly, or the
                    // cast throws. Any code other than Completed fails, including Started.
                    if ((uint)outParams[returnValueParam] != (uint)ReturnCode.Completed)
                    {
                        Tracer.TraceError(
                            "HyperVManager.BindExternalEthernetPort: failed to bind external port, result code = {0}",
                            outParams[returnValueParam]);
                        errors += Utils.GetPropertyValue<string>(outParams, errorDescription);
                        return false;
                    }

                    return true;
                }
            }
        }

        /// <summary>
        /// Creates a port on the switch at switchPath and returns the WMI path of the new port. It
        /// returns null on missing input or on any return code other than Completed. The Name is a
        /// fresh GUID, so each call gets its own name. portName becomes the FriendlyName:
        /// BindSwitch passes the switch name plus a suffix, so a switch "Lab" yields "Lab" followed
        /// by internalPortNameSuffix.
        /// </summary>
        private string CreateSwitchPort(
            ManagementObject managementService,
            string switchPath,
            string portName)
        {
            if (managementService == null || String.IsNullOrEmpty(portName) || String.IsNullOrEmpty(switchPath))
            {
                return null;
            }

            using (ManagementBaseObject parameters = managementService.GetMethodParameters(createSwitchPortMethod))
            {
                parameters["VirtualSwitch"] = switchPath;
                // Generate GUID for the new port name to comply with the rules outlined here: 
                // http://msdn.microsoft.com/en-us/library/hh850258(v=vs.85).aspx .
                parameters["Name"] = Guid.NewGuid().ToString();
                parameters["FriendlyName"] = portName;

                using (ManagementBaseObject outParams = managementService.InvokeMethod(createSwitchPortMethod, parameters, null))
                {
                    if ((uint)outParams[returnValueParam] != (uint)ReturnCode.Completed)
                    {
                        Tracer.TraceError(
                            "HyperVManager.CreateSwitchPort: failed to create internal port, result code = {0}",
                            outParams[returnValueParam]);

                        return null;
                    }

                    // "as string" gives null when the output is missing or is not a string, and
                    // callers treat null the same as failure.
                    return outParams["CreatedSwitchPort"] as string;
                }
            }
        }

        /// <summary>
        /// Connects the switch port at switchPortPath to the LAN endpoint related to the ethernet
        /// port at ethernetPortPath. Only the first related Msvm_SwitchLANEndpoint is used, because
        /// the loop returns on its first item whatever the outcome. An ethernet port with no
        /// related endpoint falls through to false. Because errors is an out parameter, it starts
        /// empty on every call and holds only this call's error text.
        /// </summary>
        private bool ConnectPort(
            ManagementObject managementService,
            string switchPath,
            string ethernetPortPath,
            string switchPortPath,
            out string errors)
        {
            errors = String.Empty;

            if (managementService == null || String.IsNullOrEmpty(switchPath) ||
                String.IsNullOrEmpty(ethernetPortPath) || String.IsNullOrEmpty(switchPortPath))
            {
                return false;
            }

            using (ManagementObject port = new ManagementObject(ethernetPortPath))
            {
                using (ManagementObjectCollection endpoints = port.GetRelated("Msvm_SwitchLANEndpoint"))
                {
                    foreach (ManagementObject endpoint in endpoints)
                    {
                        // The using block disposes each enumerated object, including when the
                        // method returns from inside the loop.
                        using (endpoint)
                        {
                            if (endpoint == null)
                            {
                                return false;
                            }

                            using (ManagementBaseObject parameters =
                                managementService.GetMethodParameters(connectSwitchPortMethod))
                            {
                                parameters["SwitchPort"] = switchPortPath;
                                // The method expects a reference, so the endpoint is passed by its
                                // full WMI path string rather than as an object.
                                parameters["LANEndpoint"] = endpoint.Path.Path;
                                using (ManagementBaseObject outParams = managementService.InvokeMethod(
                                        connectSwitchPortMethod, parameters, null))
                                {
                                    // Synchronous like the other port helpers: a Started code is
                                    // reported as a failure.
                                    if ((uint)outParams[returnValueParam] != (uint)ReturnCode.Completed)
                                    {
                                        errors += Utils.GetPropertyValue<string>(outParams, errorDescription);
                                        Tracer.TraceError(
                                            "HyperVManager.ConnectPort: failed to connect port, result code = {0}",
                                            outParams[returnValueParam]);

                                        return false;
                                    }

                                    return true;
                                }
                            }
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Sets the access VLAN on the Msvm_VLANEndpointSettingData reached from a switch port,
        /// going through the Msvm_VLANEndpoint that GetEndPoint finds for the port. Only the first
        /// settings object is written, and Put commits it. Returns false when there is no endpoint
        /// or no settings object. BindSwitch uses this overload; the overload that takes an
        /// allocation settings path serves AddHostPort and UpdatePortVlanId.
        /// </summary>
        private bool SetPortVlanId(ManagementObject managementService, string portPath, UInt16 vlanId)
        {
            if (managementService == null || String.IsNullOrEmpty(portPath))
            {
                return false;
            }

            using (ManagementObject port = new ManagementObject(Scope, new ManagementPath(portPath), null))
            {
                using (ManagementObject endPoint = GetEndPoint(port, "Msvm_VLANEndpoint"))
                {
                    if (endPoint != null)
                    {
                        using (ManagementObjectCollection settings = endPoint.GetRelated("Msvm_VLANEndpointSettingData"))
                        {
                            foreach (ManagementObject setting in settings)
                            {
                                using (setting)
                                {
                                    // vlanId is a UInt16, so it fits 0 to 65535, and BindSwitch
                                    // calls this only with a positive value.
                                    setting["AccessVLAN"] = vlanId;
                                    // Put commits the changed property to WMI; without it only the
                                    // local copy would change.
                                    setting.Put();
                                    return true;
                                }
                            }
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Turns a failed job's raw errors into one readable message. It opens the job named by
        /// jobParams["Job"] and asks it for its errors with GetErrorEx. It then sends those errors
        /// to the virtual system service's format method, which may itself run as a job. errors is
        /// replaced, not appended, and only when formatting finishes.
        /// </summary>
        private void FormatErrors(ManagementBaseObject jobParams, ref string errors)
        {
            string ignoredJobErrors = String.Empty;
            bool completed = false;
            // The empty catch below swallows any exception from the job lookup or the formatting.
            // In that case errors keeps whatever the caller already had.
            try
            {
                using (ManagementObject job = new ManagementObject(
                    Scope, 
                    new ManagementPath(jobParams["Job"] as string), 
                    null))
                {
                    using (ManagementBaseObject getParams = job.InvokeMethod("GetErrorEx", null, null))
                    {
                        // A null array means the job reported nothing, so no formatting happens
                        // and errors is left unchanged.
                        string[] jobErrors = getParams["Errors"] as string[];
                        if (jobErrors != null)
                        {
                            using (ManagementBaseObject parameters = VirtualSystemService.GetMethodParameters(formatErrorMethod))
                            {
                                parameters["Errors"] = jobErrors;
                                using (ManagementBaseObject outParams = VirtualSystemService.InvokeMethod(
                                            formatErrorMethod, 
                                            parameters, 
                                            null))
                                {
                                    // The job errors filled in by JobCompleted are discarded; only
                                    // the formatted message matters here.
                                    if ((ReturnCode)outParams[returnValueParam] == ReturnCode.Started)
                                    {
                                        completed = JobCompleted(outParams, ref ignoredJobErrors);
                                    }
                                    else if ((ReturnCode)outParams[returnValueParam] == ReturnCode.Completed)
                                    {
                                        completed = true;
                                    }
                                    else
                                    {
                                        completed = false;
                                    }

                                    if(completed)
                                    {
                                        // This overwrites earlier text, such as what JobCompleted
                                        // wrote into the caller's errors. A missing ErrorMessage
                                        // leaves errors null.
                                        errors = outParams["ErrorMessage"] as string;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Calls the service's setup method once, passing the external and internal switch port
        /// paths, the external ethernet port and the internal port name and friendly name. Both
        /// success codes are accepted. Completed succeeds at once. Started hands the job to
        /// JobCompleted, and if the job fails, FormatErrors replaces errors with a formatted
        /// message. Any other code appends the error description and fails.
        /// </summary>
        private bool SetupSwitch(
            ManagementObject managementService,
            string externalPortPath,
            string internalPortPath,
            string externalInterfacePath,
            string ethernetPortName,
            string ethernetPortFriendlyName,
            ref string errors)
        {
            if (managementService == null || String.IsNullOrEmpty(internalPortPath) ||
                String.IsNullOrEmpty(externalPortPath) || String.IsNullOrEmpty(externalInterfacePath) ||
                String.IsNullOrEmpty(ethernetPortFriendlyName) || String.IsNullOrEmpty(ethernetPortName))
            {
                return false;
            }

            bool setupSucceeded = false;
            using (ManagementBaseObject parameters = managementService.GetMethodParameters(setupSwitchMethod))
            {
                parameters["ExternalSwitchPort"] = externalPortPath;
                parameters["ExternalEthernetPort"] = externalInterfacePath;
                parameters["InternalSwitchPort"] = internalPortPath;
                parameters["internalEthernetPortName"] = ethernetPortName;
                parameters["InternalEthernetPortFriendlyName"] = ethernetPortFriendlyName;

                using (ManagementBaseObject outParams = managementService.InvokeMethod(
                            setupSwitchMethod, 
                            parameters, 
                            null))
                {
                    if ((ReturnCode)outParams[returnValueParam] == ReturnCode.Started)
                    {
                        // The assignment inside the condition stores the job result in
                        // setupSucceeded and branches on it in one step.
                        if (!(setupSucceeded = JobCompleted(outParams, ref errors)))
                        {
                            FormatErrors(outParams, ref errors);
                        }
                    }
                    else if ((ReturnCode)outParams[returnValueParam] == ReturnCode.Completed)
                    {
                        setupSucceeded = true;
                    }
                    else
                    {
                        setupSucceeded = false;
                        // A missing description gives null, and appending null to a string adds
                        // nothing.
                        errors += outParams[errorDescription] as string;
                        Tracer.TraceError(
                            "HyperVManager.SetupSwitch, error code {0}",
                            errors);
                    }
                }
            }
            return setupSucceeded;
        }

        /// <summary>
        /// Deletes the switch at switchPath, treating the call as synchronous: only Completed
        /// succeeds. On failure it appends the service's error description or, if that is empty,
        /// the numeric return code. Some text is therefore always added to errors on failure. When
        /// there is no description, a code of 5 appends "5".
        /// </summary>
        private bool DeleteSwitch(ManagementObject managementService, string switchPath, ref string errors)
        {
            if (managementService == null || String.IsNullOrEmpty(switchPath))
            {
                return false;
            }

            using (ManagementBaseObject parameters = managementService.GetMethodParameters(deleteSwitchMethod))
            {
                parameters["VirtualSwitch"] = switchPath;

                using (ManagementBaseObject outParams = managementService.InvokeMethod(deleteSwitchMethod, parameters, null))
                {
                    if ((uint)outParams[returnValueParam] != (uint)ReturnCode.Completed)
                    {
                        string switchErrors = Utils.GetPropertyValue<string>(outParams, errorDescription);

                        if (!String.IsNullOrEmpty(switchErrors))
                        {
                            errors += switchErrors;
                        }
                        else
                        {
                            // Concatenating the boxed return code uses its ToString, so the raw
                            // number becomes the error text.
                            errors += outParams[returnValueParam];
                        }
                        
                        Tracer.TraceError(
                            "HyperVManager.DeleteSwitch: failed to delete switch, result code = {0}",
                            outParams[returnValueParam]);

                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Detaches the ethernet ports that SetupSwitch attached, using the same Started/Completed
        /// handling. The external port is always passed. internalPortPath is optional: it is empty
        /// for an external binding without a host connection.
        /// </summary>
        private bool TeardownSwitch(
            ManagementObject managementService, 
            string externalPortPath, 
            string internalPortPath,
            ref string errors)
        {
            if (managementService == null || String.IsNullOrEmpty(externalPortPath) )
            {
                return false;
            }
            bool tearDownSucceeded = false;
            using (ManagementBaseObject parameters = managementService.GetMethodParameters(teardownSwitchMethod))
            {
                parameters["ExternalEthernetPort"] = externalPortPath;

                // Leaving InternalEthernetPort unset lets the method tear down switches that have
                // no host-side port.
                if(!String.IsNullOrEmpty(internalPortPath))
                {
                    parameters["InternalEthernetPort"] = internalPortPath;
                }

                using (ManagementBaseObject outParams = managementService.InvokeMethod(teardownSwitchMethod, parameters, null))
                {
                    if ((ReturnCode)outParams[returnValueParam] == ReturnCode.Started)
                    {
                        if (!(tearDownSucceeded = JobCompleted(outParams, ref errors)))
                        {
                            FormatErrors(outParams, ref errors);
                        }
                    }
                    else if ((ReturnCode)outParams[returnValueParam] == ReturnCode.Completed)
                    {
                        tearDownSucceeded = true;
                    }
                    else
                    {
                        tearDownSucceeded = false;
                        errors += outParams[errorDescription] as string;
                        Tracer.TraceError(
                            "HyperVManager.TeardownSwitch, error code {0}",
                            errors);
                    }
                }
            }
            return tearDownSucceeded;
        }

        /// <summary>
        /// Removes the ports described by an older-style binding. Only the first internal interface
        /// is used. For an internal binding it deletes the host's internal ethernet port and then
        /// that port's switch port. For an external binding it tears the switch down, then deletes
        /// the external switch port and the internal one if present. Any other connection type does
        /// nothing and returns true. errors builds up across the steps.
        /// </summary>
        private bool UnbindSwitch(ManagementObject managementService, VirtualNetwork.VirtualNetworkBindingInfo bindingInfo, ref string errors)
        {
            if (managementService == null || bindingInfo == null)
            {
                return false;
            }

            // A null or empty InternalInterfaces array yields null, which each branch checks
            // before use.
            SwitchEthernetPort internalInterface =
                bindingInfo.InternalInterfaces == null || bindingInfo.InternalInterfaces.Length == 0
                    ? null
                    : bindingInfo.InternalInterfaces[0];

            if (bindingInfo.ConnectionType == VPortConnectionType.Internal)
            {
                if (internalInterface == null)
                {
                    Tracer.TraceWarning(
                        "HyperVManager.UnbindSwitch: failed to obtain internal interface binding.");
                    return false;
                }

                // Order matters here: the switch port is deleted only after the internal ethernet
                // port is gone. Short-circuiting skips the second delete when the first one fails.
                if (!DeleteInternalEthernetPort(managementService, internalInterface.Path, ref errors) ||
                    !DeleteVirtualSwitchPort(managementService, internalInterface.SwitchPortPath, ref errors))
                {
                    Tracer.TraceError("HyperVManager.UnbindSwitch: failed to delete switch port(s): {0}", 
                        errors);
                    return false;
                }
            }
            else if (bindingInfo.ConnectionType == VPortConnectionType.External)
            {
                if (bindingInfo.ExternalInterface == null)
                {
                    Tracer.TraceError(
                        "HyperVManager.UnbindSwitch: failed to obtain external interface binding.");
                    return false;
                }

                // When host connection is allowed an internal interface is required, since its
                // path is passed to the teardown and its switch port is deleted afterwards.
                if (bindingInfo.AllowHostConnection && internalInterface == null)
                {
                    Tracer.TraceError(
                        "HyperVManager.UnbindSwitch: failed to obtain internal interface binding.");
                    return false;
                }

                // Steps run in order and stop at the first failure: teardown first, then the
                // external switch port, then the internal switch port when one exists.
                if (!TeardownSwitch(managementService, bindingInfo.ExternalInterface.Path, internalInterface == null ? null : internalInterface.Path, ref errors) ||
                    !DeleteVirtualSwitchPort(managementService, bindingInfo.ExternalInterface.SwitchPortPath, ref errors) || 
                    (internalInterface != null && !DeleteVirtualSwitchPort(managementService, internalInterface.SwitchPortPath, ref errors)))
                {
                    Tracer.TraceError("HyperVManager.UnbindSwitch: failed to delete switch port(s): {0}",
                        errors);
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Creates the ports for an older-style binding on the switch at switchPath, naming them
        /// after switchName. Internal: creates a host internal port and a switch port, connects
        /// them, then sets the VLAN if VlanId is positive. External with a host connection: creates
        /// internal and external switch ports, passes both to SetupSwitch, then may set the VLAN.
        /// External without a host connection: creates one external switch port, binds the ethernet
        /// port and connects it. Any other connection type returns true unchanged.
        /// </summary>
        private bool BindSwitch(
            ManagementObject managementService,
            string switchPath,
            string switchName,
            VirtualNetwork.VirtualNetworkBindingInfo bindingInfo,
            ref string errors)
        {
            if (managementService == null || bindingInfo == null || string.IsNullOrEmpty(switchPath) || string.IsNullOrEmpty(switchName))
            {
                return false;
            }

            bool bindSucceeded = true;
            if (bindingInfo.ConnectionType == VPortConnectionType.Internal)
            {
                string internalPort = CreateInternalPort(managementService, switchName);
                string internalSwitchPort = CreateSwitchPort(managementService, switchPath, switchName + internalPortNameSuffix);

                // ConnectPort runs only if both create calls returned paths. Its out parameter
                // replaces errors with ConnectPort's own result.
                if (String.IsNullOrEmpty(internalPort) || String.IsNullOrEmpty(internalSwitchPort) ||
                    !ConnectPort(managementService, switchPath, internalPort, internalSwitchPort, out errors))
                {
                    bindSucceeded = false;
                }
                else if (bindingInfo.VlanId > 0)
                {
                    // The VLAN goes on the switch port, not on the internal ethernet port. A
                    // VlanId of 0 means no VLAN is set.
                    bindSucceeded = SetPortVlanId(managementService, internalSwitchPort, bindingInfo.VlanId);
                }
                if (!bindSucceeded)
                {
                    Tracer.TraceError(
                        "HyperVManager.BindSwitch: failed to connect the internal port.");
                }
            }
            else if (bindingInfo.ConnectionType == VPortConnectionType.External)
            {
                if (bindingInfo.AllowHostConnection)
                {
                    // Without an external interface path there is nothing to set up, so the method
                    // fails before creating any ports.
                    if (bindingInfo.ExternalInterface == null || String.IsNullOrEmpty(bindingInfo.ExternalInterface.Path))
                    {
                        return false;
                    }
                    string internalSwitchPort = CreateSwitchPort(managementService, switchPath,switchName + internalPortNameSuffix);
                    string externalSwitchPort = CreateSwitchPort(managementService, switchPath, switchName + externalPortNameSuffix);
                    if (String.IsNullOrEmpty(internalSwitchPort) || String.IsNullOrEmpty(externalSwitchPort))
                    {
                        return false;
                    }
                    // The GUID stored in friendlyName goes to SetupSwitch's ethernetPortName, and
                    // switchName becomes its friendly name.
                    string friendlyName = Guid.NewGuid().ToString();
                    bindSucceeded = SetupSwitch(managementService, externalSwitchPort, internalSwitchPort, bindingInfo.ExternalInterface.Path, friendlyName, switchName, ref errors);
                    if (!bindSucceeded)
                    {
                        Tracer.TraceError(
                            "HyperVManager.BindSwitch: SetupSwitch failed");
                    }
                    // The VLAN is set only after setup succeeds, and its result then replaces
                    // bindSucceeded.
                    if (bindSucceeded && bindingInfo.VlanId > 0)
                    {
                        bindSucceeded = SetPortVlanId(managementService, internalSwitchPort, bindingInfo.VlanId);
                    }
                }
                else
                {
                    string externalSwitchPort = CreateSwitchPort(managementService, switchPath, switchName + externalPortNameSuffix);
                    // Order is: create the switch port, bind the ethernet port, then connect them.
                    // Short-circuiting stops at the first failure.
                    if (String.IsNullOrEmpty(externalSwitchPort) ||
                        !BindExternalEthernetPort(managementService, bindingInfo.ExternalInterface.Path, ref errors) ||
                        !ConnectPort(managementService, switchPath, bindingInfo.ExternalInterface.Path, externalSwitchPort, out errors))
                    {
                        bindSucceeded = false;
                        Tracer.TraceError("HyperVManager.BindSwitch: ConnectPort failed.");
                    }
                }
            }

            return bindSucceeded;
        }

        /// <summary>
        /// Deletes an existing virtual network. On Hyper-V 3 the switch is destroyed in one call
        /// through its path in the V2 namespace. Older systems first unbind using
        /// GetOriginalBindingInfo, then delete the switch through
        /// Msvm_VirtualSwitchManagementService. errors starts empty and collects text from each
        /// step.
        /// </summary>
        private bool DeleteVirtualNetwork(VirtualNetwork network, out string errors)
        {
            errors = string.Empty;
            // Status is a set of flags, so this test accepts Existing combined with other flags,
            // such as Existing together with Modified.
            if (network == null || (network.Status & DeviceStatus.Existing) != DeviceStatus.Existing)
            {
                Tracer.TraceError(
                    "HyperVManager.DeleteVirtualNetwork: invalid network descriptor.");
                return false;
            }

            if (IsHyperV3())
            {
                // Delete the ethernet switch settings data.
                return DestroyEthernetVirtualSwitchV3(VirtualNetwork.GetVirtualSwitchPathInV2NameSpace(network.Path), ref errors);
            }

            VirtualNetwork.VirtualNetworkBindingInfo bindingInfo = network.GetOriginalBindingInfo();
            if (bindingInfo == null)
            {
                Tracer.TraceError(
                    "HyperVManager.DeleteVirtualNetwork: failed to obtain the original binding.");
                return false;
            }

            using (ManagementObject service = GetManagementService("Msvm_VirtualSwitchManagementService"))
            {
                if (service == null)
                {
                    Tracer.TraceError(
                        "HyperVManager.DeleteVirtualNetwork: failed to obtain Msvm_VirtualSwitchManagementService");
                    return false;
                }

                // Unbinding comes first so the ports attached to the switch are removed before the
                // switch itself is deleted.
                if (!UnbindSwitch(service, bindingInfo, ref errors))
                {
                    Tracer.TraceError(
                        "HyperVManager.DeleteVirtualNetwork: failed to unbind using original binding information.");
                    return false;
                }

                if (!DeleteSwitch(service, network.Path, ref errors))
                {
                    Tracer.TraceError(
                        "HyperVManager.DeleteVirtualNetwork: failed to delete virtual switch.");
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Only deletes switch ports; it never adds any. It acts on non-external ports in
        /// network.Ports that carry both the Existing and Deleted flags. On Hyper-V 3 each is
        /// removed by Id with DeleteVirtualSwitchPortV3. On older systems internal ports count as
        /// deleted without any call, and other ports are deleted through the switch management
        /// service. It stops at the first failure or null port. A null Ports list returns true.
        /// </summary>
        private bool UpdateVirtualNetworkPorts(VirtualNetwork network, out string errors)
        {
            errors = string.Empty;
            if (network == null || (network.Status & DeviceStatus.Existing) != DeviceStatus.Existing)
            {
                Tracer.TraceError(
                    "HyperVManager.UpdateVirtualNetworkPorts: invalid network descriptor.");
                return false;
            }

            if (network.Ports == null)
            {
                return true;
            }

            VirtualNetwork.VirtualNetworkBindingInfo bindingInfo = network.GetBindingInfo();

            bool isV3 = IsHyperV3();
            // No service is fetched on V3. A using block with a null resource is allowed and
            // disposes nothing.
            using (ManagementObject service = isV3 ? null : GetManagementService("Msvm_VirtualSwitchManagementService"))
            {
                if (!isV3 && service == null)
                {
                    Tracer.TraceError(
                        "HyperVManager.UpdateVirtualNetworkPorts: failed to obtain Msvm_VirtualSwitchManagementService");
                    return false;
                }

                foreach (VirtualSwitchPort port in network.Ports)
                {
                    if (port == null)
                    {
                        Tracer.TraceError(
                            "HyperVManager.UpdateVirtualNetworkPorts: invalid port.");
                        return false;
                    }

                    // A port flagged Existing and Deleted is removed. A port flagged only Deleted,
                    // or any external port, is skipped.
                    if (port.ConnectionType != VPortConnectionType.External && (port.Status & DeviceStatus.Existing) == DeviceStatus.Existing &&
                        (port.Status & DeviceStatus.Deleted) == DeviceStatus.Deleted)
                    {
                        bool deleted;
                        if (port.ConnectionType == VPortConnectionType.Internal)
                        {
                            deleted = isV3 ? DeleteVirtualSwitchPortV3(port.Id, ref errors) : true;
                        }
                        else
                        {
                            deleted = isV3 ? DeleteVirtualSwitchPortV3(port.Id, ref errors) :
                                DeleteVirtualSwitchPort(service, port.Path, ref errors);
                        }
                        if (!deleted)
                        {
                            return false;
                        }
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Finds the port's allocation settings with GetPortAllocationSettingsData, then hands its
        /// path to the path-based SetPortVlanId. Returns false when the port has no such settings.
        /// </summary>
        private bool UpdatePortVlanId(VirtualSwitchPort port, int vlanId, ref string errors)
        {
            using (ManagementObject portSettingData = GetPortAllocationSettingsData(port))
            {
                if (portSettingData == null)
                {
                    return false;
                }
                return SetPortVlanId(portSettingData.Path.Path, vlanId, ref errors);
            }
        }

        /// <summary>
        /// Applies or clears the access VLAN on a port's allocation settings.
        /// GetSwitchFeatureSettingsObject returns the VLAN feature object, and isNew reports
        /// whether it was just created. For a positive vlanId, access mode and the id are written,
        /// then SetFeatureSettings adds or modifies the object according to isNew. For zero or
        /// less, a new object needs no removal and an existing one is deleted. Example: vlanId 0 on
        /// a port that had VLAN 10 deletes the setting.
        /// </summary>
        private bool SetPortVlanId(string portAllocationSettingsData, int vlanId, ref string errors)
        {
            bool isNew;

            using (ManagementObject portDataInstance = new ManagementObject(portAllocationSettingsData))
            using (ManagementObject vlanSettings =
                GetSwitchFeatureSettingsObject(
                    portDataInstance,
                    ethernetPortSwitchPortVlanSettingDataClassName,
                    "Ethernet Switch Port VLAN Settings",
                    out isNew))
            {
                if (vlanId > 0)
                {
                                                                                // Access
                    vlanSettings["OperationMode"] = (int)VlanOperationMode.Access;
                    vlanSettings["AccessVlanId"] = vlanId;
                    return SetFeatureSettings(SwitchManagementService, portAllocationSettingsData, vlanSettings, isNew, ref errors);
                }
                // isNew short-circuits, so DeleteFeatureSettings runs only on settings that
                // already existed.
                return isNew || DeleteFeatureSettings(SwitchManagementService, vlanSettings, ref errors);
            }
        }

        /// <summary>
        /// Adds a port to the switch settings at settingsPath, linked to hostPath. It then applies
        /// the VLAN to the newly created allocation settings when vlanId is positive.
        /// </summary>
        private bool AddHostPort(
           string settingsPath,
            string name,
            string hostPath,
            int vlanId,
            ref string errors)
        {
            // The create call fills this through ref; it stays null unless the create succeeds.
            string newPortAllocationSettingsPath = null;

            if (!CreateEthernetSwitchPortResourceAllocationSettings(
                    settingsPath, 
                    name, 
                    hostPath, 
                    ref newPortAllocationSettingsPath, 
                    ref errors))
            {
                Tracer.TraceError(
                    "HyperVManager.AddHostPort: failed to create internal port allocation settings.");
                return false;
            }
            if (vlanId > 0 && !SetPortVlanId(newPortAllocationSettingsPath, vlanId, ref errors))
            {
                Tracer.TraceError(
                    "HyperVManager.AddHostPort: failed to set port VLandId.");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Brings a port's ACL entries in line with their recorded status. A non-empty
        /// newPortAllocationSettingsPath marks the port as new: Existing entries are added and
        /// deletions are skipped. Otherwise the port's current settings are edited: Deleted entries
        /// are removed and marked Unknown, and Added entries are created and marked Existing.
        /// Internal ports go through the switch management service, others through the virtual
        /// system management service. Any other status or failed call returns false, and earlier
        /// entries stay changed.
        /// </summary>
        private bool SetPortACLSettings(
            VirtualSwitchPort port,
            string newPortAllocationSettingsPath,
            ref string errors)
        {
            if (port == null)
            {
                return false;
            }

            bool isNew = !String.IsNullOrEmpty(newPortAllocationSettingsPath);

            using (ManagementObject virtualSystemManagementService = port.ConnectionType == VPortConnectionType.Internal ? 
                null : 
                GetManagementService("Msvm_VirtualSystemManagementService", Scope))
            using (ManagementObject portDataInstance = 
                isNew ?
                    new ManagementObject(newPortAllocationSettingsPath) :
                    GetPortAllocationSettingsData(port))
            {
                if(portDataInstance == null)
                {
                    return false;
                }

                // Entries are handled in ascending order of their Status enum value.
                foreach (PortAclSettingsData aclData in port.AclSettingsData.OrderBy(a => a.Status))
                {
                    DeviceStatus aclStatus = aclData.Status;
                    // On a new port nothing is in place yet, so an entry already recorded as
                    // Existing must be created there too.
                    if(isNew && aclData.Status == DeviceStatus.Existing)
                    {
                        aclStatus = DeviceStatus.Added;
                    }

                    // Skipped entries: Existing ones are already in place, Unknown is the mark
                    // given to entries deleted below, and deletions on a new port have nothing to
                    // remove.
                    if(aclStatus == DeviceStatus.Existing ||
                        aclStatus == DeviceStatus.Unknown ||
                        (isNew && (aclStatus & DeviceStatus.Deleted) == DeviceStatus.Deleted))
                    {
                        continue;
                    }

                    if((aclStatus & DeviceStatus.Deleted) == DeviceStatus.Deleted)
                    {
                        using (ManagementObject setting = new ManagementObject(aclData.Path))
                        {
                            if (!DeleteFeatureSettings(virtualSystemManagementService ?? SwitchManagementService, setting, ref errors))
                            {
                                return false;
                            }
                            aclData.Status = DeviceStatus.Unknown;
                        }
                        continue;
                    }

                    // Any entry that reaches this point without the Added flag ends the method
                    // with false.
                    if((aclStatus & DeviceStatus.Added) != DeviceStatus.Added)
                    {
                        return false;
                    }

                    // Ethernet Switch Port ACL Settings.

                    using (ManagementObject aclSetting = GetNewSwitchFeatureSettingsObject(
                            portDataInstance,
                            ethernetSwitchPortAclSettingDataClassName,
                            "Ethernet Switch Port ACL Settings"))
                    {
                        if (aclSetting == null)
                        {
                            return false;
                        }

                        aclSetting["Name"] = aclData.Name;
                        aclSetting[aclTypeProperty] = (ushort)aclData.AclType;
                        aclSetting[aclActionProperty] = (ushort)aclData.Action;
                        aclSetting[aclApplicabilityProperty] = (ushort)aclData.Applicability;
                        aclSetting[aclDirectionProperty] = (ushort)aclData.Direction;

                        // Local applicability stores the local address and prefix length; every
                        // other applicability stores the remote pair.
                        if (aclData.Applicability == AclApplicability.Local)
                        {
                            aclSetting[aclLocalAddressProperty] = aclData.LocalAddress;
                            aclSetting[aclLocalAddressPrefixLengthProperty] = aclData.LocalAddressPrefixLength;
                        }
                        else
                        {
                            aclSetting[aclRemoteAddressProperty] = aclData.RemoteAddress;
                            aclSetting[aclRemoteAddressPrefixLengthProperty] = aclData.RemoteAddressPrefixLength;
                        }

                        // Always passed as new, because each ACL entry is added as a fresh feature
                        // setting on the port.
                        if (!SetFeatureSettings(
                                virtualSystemManagementService ?? SwitchManagementService,
                                portDataInstance.Path.Path,
                                aclSetting,
                                true,
                                ref errors))
                        {
                            return false;
                        }
                    }

                    // Marking the entry Existing after success means a repeat call skips it.
                    aclData.Status = DeviceStatus.Existing;
                }
            }

            return true;
        }

        /// <summary>
        /// Applies edits to an existing network. It first writes the name: on Hyper-V 3 through
        /// UpdateVirtualSwitchNameAndNotes, otherwise through ElementName and Put. It then compares
        /// the original and new bindings with IsSameBinding. Hyper-V 3 always continues into
        /// UpdateVirtualSwitchV3, passing whether the binding really changed. Older systems stop if
        /// nothing changed, otherwise they unbind the original binding and bind the new one.
        /// </summary>
        private bool SetupVirtualNetwork(VirtualNetwork network, out string errors)
        {
            errors = string.Empty;
            if (network == null || (network.Status & DeviceStatus.Existing) != DeviceStatus.Existing)
            {
                Tracer.TraceError(
                    "HyperVManager.SetupVirtualNetwork: invalid network descriptor.");
                return false;
            }

            bool isV3 = IsHyperV3();

            using (ManagementObject networkObject = new ManagementObject(Scope, new ManagementPath(network.Path), null))
            {
                if (networkObject == null)
                {
                    Tracer.TraceError(
                        "HyperVManager.SetupVirtualNetwork: failed to create switch managed object.");
                    return false;
                }

                if (isV3)
                {
                    UpdateVirtualSwitchNameAndNotes(network);
                }
                else
                {
                    networkObject["ElementName"] = network.Name;
                    networkObject.Put();
                }
            }

            VirtualNetwork.VirtualNetworkBindingInfo originalBindingInfo =
                null;
            VirtualNetwork.VirtualNetworkBindingInfo newBindingInfo = null;

            // A change flagged by HasBindingChanged is dropped when IsSameBinding finds the
            // bindings equal. When no change is flagged, newBindingInfo stays null and is passed
            // as null to UpdateVirtualSwitchV3.
            bool hasBindingChanged = network.HasBindingChanged;
            if (hasBindingChanged)
            {
                originalBindingInfo = network.GetOriginalBindingInfo();
                newBindingInfo = network.GetBindingInfo();
                if (originalBindingInfo == null)
                {
                    Tracer.TraceError(
                        "HyperVManager.SetupVirtualNetwork: failed to obtain original binding.");
                    return false;
                }

                if (originalBindingInfo.IsSameBinding(newBindingInfo, isV3))
                {
                    hasBindingChanged = false;
                }
            }

            if (isV3)
            {
                return UpdateVirtualSwitchV3(network, newBindingInfo, hasBindingChanged, ref errors);
            }

            if (!hasBindingChanged)
            {
                Tracer.TraceVerbose(
                            "HyperVManager.SetupVirtualNetwork: no binding changes were detected.");
                return true;
            }

            using (ManagementObject service = GetManagementService("Msvm_VirtualSwitchManagementService"))
            {
                if (service == null)
                {
                    Tracer.TraceError(
                        "HyperVManager.SetupVirtualNetwork: failed to obtain Msvm_VirtualSwitchManagementService");
                    return false;
                }

                // Unbinding runs before binding, so if the new binding fails the original one has
                // already been removed.
                if (!UnbindSwitch(service, originalBindingInfo, ref errors))
                {
                    Tracer.TraceError(
                        "HyperVManager.SetupVirtualNetwork: failed to unbind using original binding information.");
                    return false;
                }

                if (!BindSwitch(service, network.Path, network.Name, newBindingInfo, ref errors))
                {
                    Tracer.TraceError(
                            "HyperVManager.SetupVirtualNetwork: failed to re-bind using new binding information.");
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Pushes the enabled state of each extension flagged Modified and stops at the first
        /// failure. A null network or extension list counts as nothing to do.
        /// </summary>
        private bool UpdateExtensions(VirtualNetwork network, ref string errors)
        {
            if (network == null || network.Extensions == null)
            {
                return true;
            }

            foreach (VirtualSwitchExtension extension in network.Extensions)
            {
                if ((extension.Status & DeviceStatus.Modified) == DeviceStatus.Modified)
                {
                    if (!UpdateExtensionEnabledState(extension, ref errors))
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Requests the extension's EnabledState through the state-change method on its WMI object.
        /// It succeeds on an immediate Completed, or on a Started job that JobCompleted reports as
        /// completed. On any other code, error is overwritten, not appended, with the error
        /// description.
        /// </summary>
        private bool UpdateExtensionEnabledState(VirtualSwitchExtension extension, ref string error)
        {
            if (extension == null || string.IsNullOrEmpty(extension.Path))
            {
                return false;
            }

            bool completed = false;
            using (ManagementObject managementObject =
                        new ManagementObject(Scope, new ManagementPath(extension.Path), null))
            {
                using (ManagementBaseObject parameters = managementObject.GetMethodParameters(requestStateChangeMethod))
                {
                    parameters["RequestedState"] = extension.EnabledState;

                    using (ManagementBaseObject outParams = managementObject.InvokeMethod(requestStateChangeMethod, parameters, null))
                    {
                        if ((ReturnCode)outParams[returnValueParam] == ReturnCode.Started)
                        {
                            completed = JobCompleted(outParams, ref error);
                        }
                        else if ((ReturnCode)outParams[returnValueParam] == ReturnCode.Completed)
                        {
                            completed = true;
                        }
                        else
                        {
                            completed = false;
                            error = outParams[errorDescription] as string;
                            Tracer.TraceError(
                                "HyperVManager.UpdateExtensionEnabledState failed, error code {0}",
                                outParams[returnValueParam]);
                        }
                    }
                }
            }

            return completed;
        }

        /// <summary>
        /// Defines a new Ethernet switch and returns its path, or null on failure. A settings
        /// instance of the switch settings class is filled with the name, notes and IOV preference,
        /// then serialised to CIM-DTD 2.0 text. That text is passed as the system settings to the
        /// define method. The path comes from ResultingSystem after a Completed code or a
        /// successful Started job.
        /// </summary>
        private string CreateEthernetVirtualSwitch(VirtualNetwork network, ref string errors)
        {
            if (network == null || SwitchManagementService == null)
            {
                return null;
            }

            string createdSwitch = null;

            using (ManagementBaseObject parameters =
                SwitchManagementService.GetMethodParameters(defineSystemMethod))
            {
                // No resource settings or reference configuration are passed, so the switch is
                // defined without ports.
                parameters[resourceSettingsParam] = null;
                parameters["ReferenceConfiguration"] = null;

                using (ManagementClass vssdClass =
                    new ManagementClass(Scope, new ManagementPath(virtualEthernetSwitchSettingData), null))
                {
                    using (ManagementObject vssdInstance = vssdClass.CreateInstance())
                    {
                        vssdInstance["ElementName"] = network.Name;
                        // The notes property takes an array, so the single string is wrapped in a
                        // one-element array.
                        vssdInstance[propertyNotes] = new[] { network.Notes };
                        vssdInstance[IOVPreferredProperty] = network.IOVPreferred;

                        // The define method receives the instance as text, so the local instance
                        // can be disposed right after serialisation.
                        parameters["Systemsettings"] = vssdInstance.GetText(TextFormat.CimDtd20);
                    }
                }

                using (ManagementBaseObject outParams = SwitchManagementService.InvokeMethod(defineSystemMethod, parameters, null))
                {
                    bool completed;

                    if ((ReturnCode)outParams[returnValueParam] == ReturnCode.Started)
                    {
                        completed = JobCompleted(outParams, ref errors);
                    }
                    else if ((ReturnCode)outParams[returnValueParam] == ReturnCode.Completed)
                    {
                        completed = true;
                    }
                    else
                    {
                        completed = false;
                        Tracer.TraceError(
                            "HyperVManager.CreateEthernetVirtualSwitch failed, error code {0}",
                            outParams[returnValueParam]);
                    }

                    if (completed)
                    {
                        createdSwitch = outParams["ResultingSystem"] as string;
                    }
                }
            }

            return createdSwitch;
        }

        /// <summary>
        /// Adds ports to a Hyper-V 3 switch. It resolves the switch's settings path and looks up
        /// the external port's path by the interface's name. It then creates an external port
        /// allocation named after the network name plus externalPortNameSuffix. When requested and
        /// allowed, it adds a host port with the binding's VLAN. A binding without an external
        /// interface fails at once. It stops at the first failure, and earlier steps stay in
        /// effect.
        /// </summary>
        private bool SetupVirtualSwitchV3(string switchPath, VirtualNetwork network, bool createDefaultHostBindings, ref string errors)
        {
            VirtualNetwork.VirtualNetworkBindingInfo bindingInfo;
            if (string.IsNullOrEmpty(switchPath) || network == null ||
                (bindingInfo = network.GetBindingInfo()) == null || bindingInfo.ExternalInterface == null)
            {
                return false;
            }

            string switchSettingsPath = GetVirtualSwitchSettingsPath(switchPath);
            if (String.IsNullOrEmpty(switchSettingsPath))
            {
                Tracer.TraceError(
                    "HyperVManager.SetupVirtualSwitchV3: failed to obtain switch settings.");
                return false;
            }

            // Value must hold the interface name as a string; anything else becomes null and fails
            // the lookup.
            string externalInterface = GetExternalPortPathByName(bindingInfo.ExternalInterface.Value as string);

            if (string.IsNullOrEmpty(externalInterface))
            {
                Tracer.TraceError(
                    "HyperVManager.SetupVirtualSwitchV3: failed to obtain external port.");
                return false;
            }

            string newPortAllocationSettingsPath = null;

            bool portCreated = CreateEthernetSwitchPortResourceAllocationSettings(
                switchSettingsPath, 
                network.Name + externalPortNameSuffix, 
                externalInterface, 
                ref newPortAllocationSettingsPath, 
                ref errors);

            if(!portCreated)
            {
                Tracer.TraceError(
                    "HyperVManager.SetupVirtualSwitchV3: failed to create external port allocation settings.");

                return false;
            }

            // Both conditions must hold: callers can skip host port creation even when the binding
            // allows a host connection.
            if (createDefaultHostBindings && bindingInfo.AllowHostConnection)
            {
                string hostSystemPath = GetHostPath();

                if (string.IsNullOrEmpty(hostSystemPath))
                {
                    Tracer.TraceError(
                        "HyperVManager.SetupVirtualSwitchV3: failed to obtain host computer system path.");

                    return false;
                }

                if (!AddHostPort(switchSettingsPath, network.Name, hostSystemPath, bindingInfo.VlanId, ref errors))
                {
                    Tracer.TraceError(
                        "HyperVManager.SetupVirtualSwitchV3: failed to create internal port.");

                    return false;
                }
            }

            return true;
        }

        #endregion Virtual Switch
    }
}
