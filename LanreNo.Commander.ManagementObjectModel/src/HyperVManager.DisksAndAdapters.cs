/*
 * Applies pending changes to the disks and network adapters of a Hyper-V virtual system through
 * WMI, and reads switch-port details back into model objects. UpdateNetworkAdapters reads each
 * adapter's status flags and routes it to an add, update or delete method. Each of those hands off
 * to a V3 variant when IsHyperV3() is true, which works through
 * Msvm_VirtualSystemManagementService resource-settings calls; otherwise it uses the older
 * virtual-resource calls plus switch ports from Msvm_VirtualSwitchManagementService. Every change
 * is sent as the CimDtd20 text of a ManagementObject. On success, the new WMI path is written back
 * into the DiskDrive or NetworkAdapter and the status is reset, so the caller's model stays in
 * step with the host.
 */
using System;
using System.Management;
using System.ServiceProcess;
using System.Collections.Generic;
using System.DirectoryServices;
using LanreNo.Diagnostic;
using System.Xml.Serialization;
using LanreNo.Diagnostic.ExceptionHandling;
using System.Diagnostics;
using System.Security.Principal;

namespace LanreNo.Commander.ManagementObjectModel
{
	/// <summary>
	/// This class provides methods to manage Hyper-V management services, resources and features
	/// through WMI management objects
	/// </summary>
	public sealed partial class HyperVManager : IDisposable
	{
        /// <summary>
        /// Brings one existing drive and its storage extent in line with the DiskDrive model, and
        /// returns false on any failed step. It reads the drive's current HostResource and
        /// AddressOnParent from WMI and picks one of three paths. The first removes the drive and
        /// re-adds it. The second removes the extent when Connection is empty. The third creates a
        /// new extent or modifies the existing one.
        /// </summary>
        private bool UpdateDiskV3(ManagementObject definedSystem, DiskDrive disk, ref string errors)
        {
            // Without a drive path there is no existing WMI object to compare with, so nothing can
            // be updated.
            if (disk == null || String.IsNullOrEmpty(disk.Path))
            {
                Tracer.TraceError("HyperVManager.UpdateDiskV3: invalid path");
                return false;
            }


            // Only the extent create and modify branches assign this, so it is the return value
            // for those two paths; every other path returns directly.
            bool success = false;
            using (var vsms = GetManagementService("Msvm_VirtualSystemManagementService", Scope))
            {
                //
                // get the calculated path
                //
                using (var existingDisk = new ManagementObject(disk.Path))
                {
                    // Only the first HostResource entry is compared; a null or empty array counts
                    // as no host resource.
                    string[] exHostResource = Utils.GetPropertyValue<string[]>(existingDisk, hostResourceProperty);

                    string existingDiskHostResource = (exHostResource != null && exHostResource.Length > 0) ? exHostResource[0] : null;
                    string currentAddress = Utils.GetPropertyValue<string>(existingDisk, "AddressOnParent");

                    // The drive is rebuilt when it is a physical guest disk, when WMI already
                    // reports a HostResource for the drive itself, or when the requested address
                    // differs from AddressOnParent (compared case-insensitively). For example, if
                    // AddressOnParent is "0" and disk.Address is "1", the drive is removed and
                    // re-added at the new slot.
                    if ((disk.IsPhysicalDisk && disk is GuestHardDiskDrive)
                        || (!String.IsNullOrEmpty(existingDiskHostResource) || !String.Equals(disk.Address, currentAddress, StringComparison.OrdinalIgnoreCase)))
                    { // For V3, adding a differential disk requires adding a new disk drive resource and seetin the appropriate parent i dthe .vhdx file
                        //
                        // readd the disk and extend path 
                        //
                        if (!String.IsNullOrEmpty(disk.ExtentPath))
                        {
                            // The extent goes first, because a new extent takes the drive as its
                            // Parent (see below); the drive is removed only after the extent is
                            // gone.
                            if (!RemoveResourceSettings(disk.ExtentPath, ref errors))
                            {
                                Tracer.TraceError("HyperVManager.UpdateDiskV3: failed to remove storage extent.");

                                return false;
                            }
                        }

                        // From here on the old drive has been removed. AddNewDiskV3 must succeed
                        // or the virtual system is left without this drive.
                        if (!RemoveResourceSettings(disk.Path, ref errors))
                        {
                            Tracer.TraceError("HyperVManager.UpdateDiskV3: failed to remove disk object.");

                            return false;
                        }

                        // AddNewDiskV3 rebuilds the drive and its extent from the model, so its
                        // result stands for the whole update.
                        return AddNewDiskV3(definedSystem, disk, ref errors);
                    }

                    // An empty Connection means the model wants no media attached, so only the
                    // extent is touched and the drive itself stays.
                    if (String.IsNullOrEmpty(disk.Connection))
                    { // remove the extent
                        if (String.IsNullOrEmpty(disk.ExtentPath))
                        {
                            // already removed
                            return true;
                        }
                        else
                        {
                            // remove
                            return RemoveResourceSettings(disk.ExtentPath, ref errors);
                        }
                    }
                    else
                    { // modify or add the extent
                        // This is null for plain DiskDrive models, and then the pool and IOPS
                        // settings below are skipped.
                        GuestHardDiskDrive guestDisk = disk as GuestHardDiskDrive;

                        if (String.IsNullOrEmpty(disk.ExtentPath))
                        { // create a new extent
                            // The default HardDiskImage settings of the extent subtype are the
                            // template; subtype-specific defaults come from WMI rather than from
                            // this code.
                            using (ManagementObject resourceSettingData = GetResourceAllocationsettingDataDefault(Scope, ResourceType.HardDiskImage, disk.ExtentResourceSubtypeV2, null))
                            {
                                if (resourceSettingData == null)
                                {
                                    Tracer.TraceError("HyperVManager.UpdateDiskV3: failed to obtain resource allocation settings for disk.");
                                    // ErrorNoDefaultSettingsFormat is formatted with the subtype,
                                    // so the caller's error text names the subtype that had no
                                    // defaults.
                                    errors = string.Format(AssemblyResources.Resource.ErrorNoDefaultSettingsFormat, disk.ExtentResourceSubtypeV2);

                                    return false;
                                }

                                // Parent ties the new extent to this drive, and HostResource holds
                                // the single connection value taken from the model.
                                resourceSettingData["Parent"] = disk.Path;
                                resourceSettingData[hostResourceProperty] = new string[] { disk.Connection };

                                if (guestDisk != null)
                                {
                                    // On this create path the pool, IOPS and
                                    // persistent-reservation values are written with no
                                    // functionality-level check, unlike the modify path below.
                                    resourceSettingData[poolIDProperty] = guestDisk.PoolID;
                                    resourceSettingData[IOPSLimitProperty] = guestDisk.IOPSLimit;
                                    resourceSettingData[IOPSReservationProperty] = guestDisk.IOPSReservation;
                                    resourceSettingData[persistentReservationsSupportedProperty] = guestDisk.PersistentReservationsSupported;
                                }

                                // AddResourceSettings takes an array of embedded-instance strings;
                                // here it holds exactly one.
                                string[] resourceSettings = new string[] { resourceSettingData.GetText(TextFormat.CimDtd20) };
                                string createdExtentPath = AddResourceSettings(vsms, definedSystem.Path.Path, resourceSettings, resourceSettingData.ClassPath.RelativePath, ref success, ref errors);

                                // Both a success flag and a non-empty created path are required
                                // before the extent counts as added.
                                if (!success || String.IsNullOrEmpty(createdExtentPath))
                                {
                                    Tracer.TraceError("HyperVManager.UpdateDiskV3: failed to add disk resource.");

                                    return false;
                                }

                                // The new extent path is stored so that a later update takes the
                                // modify branch instead of creating a second extent.
                                disk.ExtentPath = createdExtentPath;
                            }
                        }
                        else
                        { // just modify the pool ID for the extent
                            // The existing extent is loaded by its path, and only the fields that
                            // can change are overwritten before it is written back.
                            using (ManagementObject extent = new ManagementObject(disk.ExtentPath))
                            {
                                extent[hostResourceProperty] = new string[] { disk.Connection };

                                if (guestDisk != null)
                                {
                                    extent[poolIDProperty] = guestDisk.PoolID;

                                    // IOPS and persistent-reservation properties are written only
                                    // when the host's functionality level is at least HV20012R2;
                                    // on older levels only PoolID is updated.
                                    if (FunctionalityLevel.Level >= HyperVVersion.HV20012R2)
                                    {
                                        extent[IOPSLimitProperty] = guestDisk.IOPSLimit;
                                        extent[IOPSReservationProperty] = guestDisk.IOPSReservation;
                                        extent[persistentReservationsSupportedProperty] = guestDisk.PersistentReservationsSupported;
                                    }
                                }

                                string[] resourceSettings = new string[] { extent.GetText(TextFormat.CimDtd20) };
                                // The result of ModifyResourceSettings becomes the method's return
                                // value through success.
                                success = ModifyResourceSettings(vsms, resourceSettings, ref errors);
                                if (!success)
                                {
                                    Tracer.TraceError("HyperVManager.UpdateDiskV3: failed to update extent settings.");
                                }
                            }
                        }
                    }
                }
            }

            return success;
        }

        /// <summary>
        /// Rebuilds a drive resource when its WMI ResourceSubType no longer matches the model.
        /// Physical guest disks are also rebuilt when their backing HostResource differs. Returns
        /// true when nothing needed changing or the rebuild succeeded.
        /// </summary>
        private bool UpdateVirtualDiskResourceSubtype(ManagementObject definedSystem, ManagementObject managementService, DiskDrive disk, ref string errors)
        {
            if (definedSystem == null
                || managementService == null
                || disk == null)
            {
                // With any of the three required objects missing, the method reports failure
                // without touching WMI.
                return false;
            }

            bool recreateDiskResource = false;
            using (var existingDisk = new ManagementObject(Scope, new ManagementPath(disk.Path), null))
            {
                // ResourceSubType is read straight from the indexer; a non-string value becomes
                // null and is handled as empty below.
                string diskResourceSubtype = existingDisk["ResourceSubType"] as String;

                //
                // if the resource subtypes don't match, the disk drive resource needs to be recreated
                //
                if (String.IsNullOrEmpty(diskResourceSubtype))
                { // don't know what to recreate but don't abort either
                    // Without the current subtype there is nothing to compare against, so the
                    // method returns false.
                    Tracer.TraceError("HyperVManager.UpdateVirtualDiskResourceSubtype: unexpected resource subtye.");

                    return false;
                }

                // The comparison ignores case, so subtypes that differ only in letter case do not
                // trigger a rebuild.
                recreateDiskResource = !String.Equals(disk.ResourceSubtype, diskResourceSubtype, StringComparison.OrdinalIgnoreCase);
                if (!recreateDiskResource && disk.IsPhysicalDisk && disk is GuestHardDiskDrive)
                {
                    // For physical guest disks only the first HostResource entry is compared with
                    // disk.HostResource. A null or empty array always forces a rebuild.
                    string[] exVhds = (string[])existingDisk[hostResourceProperty];
                    if (exVhds == null
                        || exVhds.Length == 0
                        || !String.Equals(exVhds[0], disk.HostResource, StringComparison.OrdinalIgnoreCase))
                    {
                        recreateDiskResource = true;
                    }
                }
            }

            if (!recreateDiskResource)
            { // nothing to do, return success
                // A matching subtype and matching backing resource leave the drive untouched, and
                // this counts as success.
                return true;
            }

            //
            // reation of the resource is requested, remove the existing resource and recreate it with required settings
            //

            if (!RemoveVirtualResources(managementService, definedSystem.Path.Path, disk.Path, ref errors))
            {
                // Nothing has been added yet at this point, so a failed removal leaves the old
                // drive in place.
                Tracer.TraceError("HyperVManager.UpdateVirtualDiskResourceSubtype: failed to remove virtual resource.");

                return false;
            }
            //
            // get the add resource settings and set the properties that need to be changed
            //
            using (ManagementObject resourceSettingsData = GetResourceAllocationsettingDataDefault(disk))
            {
                if (resourceSettingsData == null)
                {
                    Tracer.TraceError("HyperVManager.UpdateVirtualDiskResourceSubtype: failed to obtain resource allocation settings for drive.");

                    // The old drive was already removed, so on this return the virtual system no
                    // longer has the drive.
                    return false;
                }

                // Parent is taken from the owning controller's path, so the drive is re-created on
                // the same controller.
                resourceSettingsData["Parent"] = disk.Owner.Path;

                resourceSettingsData["address"] = disk.Address;

                if (disk.IsPhysicalDisk && disk is GuestHardDiskDrive
                    && !String.IsNullOrEmpty(disk.HostResource))
                {
                    // Only physical guest disks that name a HostResource get it written; other
                    // drives keep the template's default.
                    resourceSettingsData[hostResourceProperty] = new string[] { disk.HostResource };
                }

                string[] resourceSettings = new string[] { resourceSettingsData.GetText(TextFormat.CimDtd20) };

                string[] newDisk = AddVirtualResource(managementService, definedSystem.Path.Path, resourceSettings, ref errors);
                // Exactly one created path is accepted. The assignment inside the condition stores
                // it in disk.Path, so later calls work on the new resource.
                if (newDisk == null || newDisk.Length != 1 || (disk.Path = newDisk[0]) == null)
                {
                    Tracer.TraceError("HyperVManager.UpdateVirtualDiskResourceSubtype: failed to add drive resource.");

                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Applies each adapter's pending change in array order and stops at the first failure.
        /// Changes already applied to earlier adapters stay in place. Returns false for a null or
        /// empty array.
        /// </summary>
        private bool UpdateNetworkAdapters(ManagementObject definedSystem, ManagementObject managementService, NetworkAdapter[] adapters, ref string errors)
        {
            if (definedSystem == null
                || managementService == null
                || adapters == null
                || adapters.Length == 0)
            {
                return false;
            }

            foreach (NetworkAdapter adapter in adapters)
            {
                // Existing marks an adapter that is already on the host; it must have a WMI path
                // before it can be changed or removed.
                if ((adapter.Status & DeviceStatus.Existing) == DeviceStatus.Existing)
                {
                    if (String.IsNullOrEmpty(adapter.Path))
                    {
                        return false;
                    }

                    // Deleted takes priority over Modified, so an adapter flagged with both is
                    // only removed.
                    if ((adapter.Status & DeviceStatus.Deleted) == DeviceStatus.Deleted)
                    { // previously existing adapter is requested to be removed
                        if (!DeleteAdapter(definedSystem, managementService, adapter, ref errors))
                        {
                            return false;
                        }
                    }
                    else if ((adapter.Status & DeviceStatus.Modified) == DeviceStatus.Modified)
                    { // might been just renamed, re-configured or both
                        if (!UpdateAdapter(definedSystem, managementService, adapter, ref errors))
                        {
                            return false;
                        }
                    }
                    // else nothing changed
                }
                else if ((adapter.Status & DeviceStatus.Added) == DeviceStatus.Added
                    && (adapter.Status & DeviceStatus.Deleted) != DeviceStatus.Deleted)
                {
                    if (!AddNewAdapter(definedSystem, managementService, adapter, ref errors))
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Adds one adapter to the virtual system and, on success, stores its new WMI path and sets
        /// its status to Existing alone. On Hyper-V 3 hosts the work goes to AddNewAdapterV3 before
        /// any argument checks here.
        /// </summary>
        private bool AddNewAdapter(ManagementObject definedSystem, ManagementObject managementService, NetworkAdapter adapter, ref string errors)
        {
            if (IsHyperV3())
            {
                return AddNewAdapterV3(definedSystem, adapter, ref errors);
            }

            if (managementService == null
                || definedSystem == null
                || adapter == null)
            {
                return false;
            }

            using (ManagementObject resourceSettingsData = GetResourceAllocationsettingDataDefault(adapter))
            {
                if (resourceSettingsData == null)
                {
                    Tracer.TraceError("HyperVManager.AddNewAdapter: failed to obtain resource allocation settings.");

                    return false;
                }

                // A failed switch port creation does not abort the add. The adapter is created
                // without a connection, and the port path is cleared so no stale value is written.
                if (!String.IsNullOrEmpty(adapter.VirtualSwitchName)
                    && !CreateNewVirtualSwitchPort(definedSystem, adapter, ref errors))
                {
                    Tracer.TraceError("HyperVManager.AddNewAdapter: failed to create a virtual switch port.");

                    adapter.VirtualSwitchPortPath = null;
                }

                // This stays null when an exception is handled below without being rethrown, so
                // that case falls into the failure branch further down.
                string[] newAdaptors = null;

                try
                {
                    resourceSettingsData["ElementName"] = adapter.Name;
                    resourceSettingsData[staticMacAddressProperty] = adapter.IsStaticMacAddress;
                    resourceSettingsData["Address"] = adapter.Address;

                    if (!String.IsNullOrEmpty(adapter.VirtualSwitchPortPath))
                    {
                        resourceSettingsData["Connection"] = new string[] { adapter.VirtualSwitchPortPath };
                    }
                    if (adapter is GuestNetworkAdapter)
                    { // Guest adapters need to identify the management system, host adapter are identified automatically
                        // The doubled braces in the format string give a brace-wrapped GUID, for
                        // example {0b1c...}; each add produces a new identifier.
                        resourceSettingsData["VirtualSystemIdentifiers"] = new string[] { String.Format("{{{0}}}", Guid.NewGuid()) };
                    }

                    string[] resourceSettings = new string[] { resourceSettingsData.GetText(TextFormat.CimDtd20) };
                    newAdaptors = AddVirtualResource(managementService, definedSystem.Path.Path, resourceSettings, ref errors);
                }
                catch (Exception ex)
                {
                    // ExceptionPolicy.HandleException decides whether to rethrow; when it returns
                    // false, the exception is absorbed and the add is reported as failed below.
                    if (ExceptionPolicy.HandleException(ex))
                    {
                        throw;
                    }
                }

                // Exactly one new resource path is expected, and the assignment in the condition
                // stores it in adapter.Path.
                if (newAdaptors == null || newAdaptors.Length != 1 || (adapter.Path = newAdaptors[0]) == null)
                {
                    Tracer.TraceError("HyperVManager.AddNewAdapter: failed to add adapter resource.");

                    // remove the virtual switch port if there was one.
                    DeleteVirtualNICSwitchPort(adapter, ref errors);

                    return false;
                }
            }

            // Assigning Existing replaces every other flag, so Added is cleared and a later pass
            // does not add the adapter again.
            adapter.Status = DeviceStatus.Existing;

            return true;
        }

        /// <summary>
        /// Adds an adapter on Hyper-V 3 hosts in three WMI steps: the port resource, its Ethernet
        /// allocation settings, and its features. When a later step fails, the resource created in
        /// the first step is removed, so a failed add leaves no partial adapter.
        /// </summary>
        private bool AddNewAdapterV3(ManagementObject definedSystem, NetworkAdapter adapter, ref string errors)
        {
            if (definedSystem == null
                || adapter == null)
            {
                return false;
            }
            using (ManagementObject vsms = GetManagementService("Msvm_VirtualSystemManagementService", Scope))
            {
                using (ManagementObject resourceSettingsData = GetResourceAllocationsettingDataDefault(Scope, adapter.ResourceType, adapter.ResourceSubtypeV2, adapter.OtherResourceType))
                {
                    resourceSettingsData["ElementName"] = adapter.Name;
                    // ClusterMonitored is written only on functionality level HV20012R2 or later.
                    if (FunctionalityLevel.Level >= HyperVVersion.HV20012R2)
                    { // Cluster Monitored does not apply to older hyper-V
                        resourceSettingsData[clusterMonitoredProperty] = adapter.IsClusterMonitored;
                    }
                    resourceSettingsData[staticMacAddressProperty] = adapter.IsStaticMacAddress;
                    resourceSettingsData["Address"] = adapter.Address;
                    if (adapter is GuestNetworkAdapter)
                    { // Guest adapters need to identify the management system, host adapter are identified automatically
                        resourceSettingsData["VirtualSystemIdentifiers"] = new string[] { String.Format("{{{0}}}", Guid.NewGuid()) };
                    }

                    string[] resourceSettings = new string[] { resourceSettingsData.GetText(TextFormat.CimDtd20) };

                    bool success = false;

                    // AddResourceSettings reports success through the ref flag and returns the
                    // created resource path; both are checked before the next step.
                    string createdResourcePath = AddResourceSettings(vsms, definedSystem.Path.Path, resourceSettings, resourceSettingsData.ClassPath.RelativePath, ref success, ref errors);

                    if (!success || String.IsNullOrEmpty(createdResourcePath))
                    {
                        Tracer.TraceError("HyperVManager.AddNewAdapterV3: failed to add adapter resource.");

                        // The path may be empty here; the removal is a best-effort cleanup and its
                        // result is ignored.
                        RemoveResourceSettings(createdResourcePath, ref errors);

                        return false;
                    }

                    // The allocation settings data connects the new port to a switch. Its path is
                    // needed next to apply the adapter's features.
                    string createdSettingsDataPath = CreateEthernetPortResourceAllocationSettings(vsms, createdResourcePath, definedSystem, adapter, ref errors);

                    if (String.IsNullOrEmpty(createdSettingsDataPath))
                    {
                        Tracer.TraceError("HyperVManager.AddNewAdapterV3: failed to add adapter allocation settings resources.");

                        // remove the adapter and the virtual switch port if there was one.
                        RemoveResourceSettings(createdResourcePath, ref errors);

                        return false;
                    }

                    // The features are applied to the allocation settings path, not to the adapter
                    // resource path.
                    if (!SetAdapterFeatures(vsms, createdSettingsDataPath, adapter, ref errors))
                    {
                        Tracer.TraceError("HyperVManager.AddNewAdapterV3: failed to add adapter features.");

                        // remove the adapter
                        RemoveResourceSettings(createdResourcePath, ref errors);

                        return false;
                    }

                    // The path is recorded only after all three steps succeed, so a failed add
                    // leaves adapter.Path as it was.
                    adapter.Path = createdResourcePath;
                }
            }

            adapter.Status = DeviceStatus.Existing;

            return true;
        }

        /// <summary>
        /// Writes an existing adapter's changed switch connection and MAC settings back to the
        /// host. On Hyper-V 3 hosts the work goes to UpdateAdapterV3. On success the status becomes
        /// Existing; a failure is traced together with the collected errors.
        /// </summary>
        private bool UpdateAdapter(ManagementObject definedSystem, ManagementObject managementService, NetworkAdapter adapter, ref string errors)
        {
            if (IsHyperV3())
            {
                return UpdateAdapterV3(definedSystem, adapter, ref errors);
            }

            if (managementService == null
                || definedSystem == null
                || adapter == null)
            {
                return false;
            }

            bool success = false;
            using (ManagementObject networkAdapter = new ManagementObject(Scope, new ManagementPath(adapter.Path), null))
            {
                // check the previous switch name before any new changes are made
                string prevSwitchName = GetAdapterSwitchNameByPort(adapter);

                string deletePath = null;

                // check if the host adapter was reassigned, if yes, the port object needs to be removed
                if (!String.Equals(prevSwitchName, adapter.VirtualSwitchName, StringComparison.OrdinalIgnoreCase)
                    && !String.IsNullOrEmpty(adapter.VirtualSwitchPortPath))
                {
                    deletePath = adapter.VirtualSwitchPortPath;
                    adapter.VirtualSwitchPortPath = null;
                }

                if (String.IsNullOrEmpty(adapter.VirtualSwitchPortPath))
                { // not switch port was set for the adapter, assign one
                    // With no switch name the adapter stays unconnected. A failed port creation is
                    // traced but not treated as fatal.
                    if (!String.IsNullOrEmpty(adapter.VirtualSwitchName)
                        && !CreateNewVirtualSwitchPort(definedSystem, adapter, ref errors))
                    {
                        Tracer.TraceError("HyperVManager.UpdateAdapter: failed to create a virtual switch port.");

                        adapter.VirtualSwitchPortPath = null;
                    }
                }
                else
                {
                    // Updated if the Switchport is connected
                    if (!AdjustGuestVirtualPortSettings(adapter, adapter.VirtualSwitchPortPath))
                    {
                        Tracer.TraceError("HyperVManager.UpdateAdapter: failed to update virtual switch port.");

                        return false;
                    }
                }

                // MAC settings are sent only when the address changed. A dynamic MAC is written as
                // an empty Address rather than the model's value.
                if (adapter.WasAddressChanged)
                {
                    networkAdapter[staticMacAddressProperty] = adapter.IsStaticMacAddress;
                    if (adapter.IsStaticMacAddress)
                    {
                        networkAdapter["Address"] = adapter.Address;
                    }
                    else
                    {
                        networkAdapter["Address"] = String.Empty;
                    }
                }

                if (!String.IsNullOrEmpty(adapter.VirtualSwitchPortPath))
                {
                    networkAdapter["Connection"] = new string[] { adapter.VirtualSwitchPortPath };
                }
                else
                {
                    //Host network adapter is not assigned to a Virtual Switch
                    networkAdapter["Connection"] = new string[] { "" };
                }

                string[] resourceSettings = new string[] { networkAdapter.GetText(TextFormat.CimDtd20) };

                success = ModifySystemResources(managementService, definedSystem.Path.Path, resourceSettings, ref errors);

                // The old port is deleted only after the adapter has been modified to point
                // elsewhere. A failed deletion is traced and does not change the result.
                if (!String.IsNullOrEmpty(deletePath)
                    && !DeleteVirtualNICSwitchPort(deletePath, ref errors))
                {
                    Tracer.TraceError("HyperVManager.UpdateAdapter: failed to delete a virtual switch port.");
                }
            }

            if (success)
            {
                adapter.Status = DeviceStatus.Existing;
            }
            else
            {
                Tracer.TraceError("HyperVManager.UpdateAdapter: failed to update adapter, errors: {0}.", errors);
            }

            return success;
        }

        /// <summary>
        /// Updates an adapter on Hyper-V 3 hosts in up to three ModifyResourceSettings calls. The
        /// first is for the adapter resource, the next for its Ethernet allocation settings (switch
        /// and enabled state), and the last applies its features. Each failure returns false
        /// straight away, and earlier writes stay applied.
        /// </summary>
        private bool UpdateAdapterV3(ManagementObject definedSystem, NetworkAdapter adapter, ref string errors)
        {
            if (definedSystem == null
                || adapter == null
                || String.IsNullOrEmpty(adapter.Path))
            {
                return false;
            }
            using (ManagementObject vsms = GetManagementService("Msvm_VirtualSystemManagementService", Scope))
            {
                using (ManagementObject networkAdapter = new ManagementObject(adapter.Path))
                {
                    if (FunctionalityLevel.Level >= HyperVVersion.HV20012R2)
                    { // Cluster Monitored does not apply to older hyper-V
                        networkAdapter[clusterMonitoredProperty] = adapter.IsClusterMonitored;
                    }

                    // The MAC is handled as on older hosts: the static flag is always written when
                    // the address changed, and a dynamic MAC clears Address to an empty string.
                    if (adapter.WasAddressChanged)
                    {
                        networkAdapter[staticMacAddressProperty] = adapter.IsStaticMacAddress;
                        if (adapter.IsStaticMacAddress)
                        {
                            networkAdapter["Address"] = adapter.Address;
                        }
                        else
                        {
                            networkAdapter["Address"] = String.Empty;
                        }
                    }

                    string[] resourceSettings = new string[] { networkAdapter.GetText(TextFormat.CimDtd20) };

                    if (!ModifyResourceSettings(vsms, resourceSettings, ref errors))
                    {
                        Tracer.TraceError("HyperVManager.UpdateAdapterV3: failed to update adapter settings.");

                        return false;
                    }

                    ManagementObject networkAdapterAllocation = null;

                    // This returns the allocation settings path and may also return the allocation
                    // object itself through the out parameter; only the path is required to
                    // continue.
                    string settingsDataPath = GetEthernetPortResourceAllocationSettings(vsms, definedSystem, adapter, ref errors, out networkAdapterAllocation);

                    if (String.IsNullOrEmpty(settingsDataPath))
                    {
                        Tracer.TraceError("HyperVManager.UpdateAdapterV3: failed to obtain adapter allocation settings resources.");

                        return false;
                    }

                    // The allocation object is modified only when one was returned; otherwise only
                    // the features step runs on the returned path.
                    if (networkAdapterAllocation != null )
                    { // Modify the host resource setting data
                        using (networkAdapterAllocation)
                        {
                            if (!String.IsNullOrEmpty( adapter.HostResource))
                            {
                                // The model's HostResource is translated into a switch reference
                                // by FindVirtualSwitchV3 before it is written.
                                string vSwitch = FindVirtualSwitchV3(adapter.HostResource);
                                networkAdapterAllocation[hostResourceProperty] = new string[] { vSwitch };
                            }
                            else
                            {
                                // An array holding a single null entry is written when no host
                                // resource is given.
                                networkAdapterAllocation[hostResourceProperty] = new string[] { null };
                            }

                            // The port is enabled only when a switch name is set; an empty
                            // VirtualSwitchName disables it.
                            networkAdapterAllocation["EnabledState"] = String.IsNullOrEmpty(adapter.VirtualSwitchName) ? EnabledState.Disabled : EnabledState.Enabled;

                            resourceSettings = new string[] { networkAdapterAllocation.GetText(TextFormat.CimDtd20) };
                            if (!ModifyResourceSettings(vsms, resourceSettings, ref errors))
                            {
                                Tracer.TraceError("HyperVManager.UpdateAdapterV3: failed to update adapter resource allocation settings.");

                                return false;
                            }
                        }
                    }

                    if (!SetAdapterFeatures(vsms, settingsDataPath, adapter, ref errors))
                    {
                        Tracer.TraceError("HyperVManager.UpdateAdapterV3: failed to set adapter features.");

                        return false;
                    }
                }
            }

            adapter.Status = DeviceStatus.Existing;

            return true;
        }

        /// <summary>
        /// Removes an adapter from the virtual system and clears the Existing flag on success. The
        /// Deleted flag is kept, so a later UpdateNetworkAdapters pass skips the adapter. On
        /// Hyper-V 3 hosts the work goes to DeleteAdapterV3.
        /// </summary>
        private bool DeleteAdapter(ManagementObject definedSystem, ManagementObject managementService, NetworkAdapter adapter, ref string errors)
        {
            if (IsHyperV3())
            {
                return DeleteAdapterV3(definedSystem, adapter, ref errors);
            }

            if (managementService == null
                || definedSystem == null
                || adapter == null)
            {
                return false;
            }

            // The switch port is removed first. Its failure is only traced, and the adapter
            // removal still goes ahead.
            if (!String.IsNullOrEmpty(adapter.VirtualSwitchPortPath)
                && !DeleteVirtualNICSwitchPort(adapter, ref errors))
            {
                Tracer.TraceError("HyperVManager.DeleteAdapter: failed to delete virtual switch port: '{0}'", errors);
            }

            bool success = RemoveVirtualResources(managementService, definedSystem.Path.Path, adapter.Path, ref errors);

            if (success)
            {
                // Only the Existing bit is cleared, so the adapter goes from Existing|Deleted to
                // Deleted.
                adapter.Status &= ~DeviceStatus.Existing;
            }

            return success;
        }

        /// <summary>
        /// Removes the adapter resource by its path through RemoveResourceSettings, and on success
        /// clears the Existing flag the same way as DeleteAdapter.
        /// </summary>
        private bool DeleteAdapterV3(ManagementObject definedSystem, NetworkAdapter adapter, ref string errors)
        {
            bool success = RemoveResourceSettings(adapter.Path, ref errors);

            if (success)
            {
                adapter.Status &= ~DeviceStatus.Existing;
            }

            return success;
        }

        /// <summary>
        /// Returns the ElementName of the first Msvm_VirtualSwitch related to the adapter's port.
        /// Returns null when there is no port path, when no switch is related, or when an exception
        /// is absorbed by the exception policy.
        /// </summary>
        private string GetAdapterSwitchNameByPort(NetworkAdapter adapter)
        {
            if (adapter == null || String.IsNullOrEmpty(adapter.VirtualSwitchPortPath))
            {
                return null;
            }

            string vSwitchName = null;

            try
            {
                using (ManagementObject port = new ManagementObject(Scope, new ManagementPath(adapter.VirtualSwitchPortPath), null))
                {
                    using (var vSwitchCollection = port.GetRelated("Msvm_VirtualSwitch"))
                    {
                        foreach (ManagementObject vSwitch in vSwitchCollection)
                        {
                            using (vSwitch)
                            {
                                vSwitchName = vSwitch["ElementName"] as String;

                                // Only the first related switch is read; the break leaves the loop
                                // after one object.
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (ExceptionPolicy.HandleException(ex))
                {
                    throw;
                }
            }

            return vSwitchName;
        }

        /// <summary>
        /// Creates a port named with a new GUID on the adapter's named switch. If that succeeds and
        /// the guest port settings can be applied, the port path is stored in the adapter. Returns
        /// false when the adapter already has a port path.
        /// </summary>
        private bool CreateNewVirtualSwitchPort(ManagementObject definedSystem, NetworkAdapter adapter, ref string errors)
        {
            if (!String.IsNullOrEmpty(adapter.VirtualSwitchPortPath))
            {
                return false;
            }

            //
            // obtain switch path
            //
            string switchPath = FindVirtualSwitch(adapter.VirtualSwitchName);
            // A switch name that cannot be resolved to a path stops the method before any WMI
            // method call is made.
            if (String.IsNullOrEmpty(switchPath))
            {
                Tracer.TraceError("HyperVManager.CreateNewVirtualSwitchPort: failed to locate switch '{0}'", Convert.ToString(adapter.VirtualSwitchName));

                return false;
            }

            bool success = false;

            using (var managementService = GetManagementService("Msvm_VirtualSwitchManagementService"))
            {
                if (managementService == null)
                {
                    Tracer.TraceError("HyperVManager.CreateNewVirtualSwitchPort: failed to obtain Msvm_VirtualSwitchManagementService");

                    return false;
                }

                using (ManagementBaseObject inArgs = managementService.GetMethodParameters(createSwitchPortMethod))
                {
                    inArgs["VirtualSwitch"] = switchPath;

                    string portName = Guid.NewGuid().ToString();

                    // Name is the plain GUID and FriendlyName is the same GUID with "_port"
                    // appended.
                    inArgs["FriendlyName"] = portName + "_port"; // "port" is an arbitrary string
                    inArgs["Name"] = portName;

                    using (ManagementBaseObject result = managementService.InvokeMethod(createSwitchPortMethod, inArgs, null))
                    {
                        // A Started return code means a job is running, and JobCompleted waits for
                        // its outcome; Completed means the port already exists. Any other code is
                        // traced as failure.
                        if ((ReturnCode)result["ReturnValue"] == ReturnCode.Started)
                        {
                            success = JobCompleted(result, ref errors);
                        }
                        else if ((ReturnCode)result["ReturnValue"] == ReturnCode.Completed)
                        {
                            success = true;
                        }
                        else
                        {
                            success = false;
                            Tracer.TraceError("HyperVManager.CreateNewVirtualSwitchPort failed, error code {0}", result["ReturnValue"]);
                        }
                        //
                        // the path is stored in the CreatedSwitchPort out argument - this parameter is found only in link object (reference)
                        //
                        if (success)
                        {
                            string resultPath = result["CreatedSwitchPort"].ToString();
                            // The assignment makes success depend on adjusting the port settings
                            // too, and the port path is stored only when that also succeeds.
                            if (success = AdjustGuestVirtualPortSettings(adapter, resultPath))
                            {
                                adapter.VirtualSwitchPortPath = resultPath;
                            }
                        }
                    }
                }
            }

            return success;
        }

        /// <summary>
        /// Builds a VirtualSwitchPort from a WMI port object, using ElementName as Name and Name as
        /// Id. Endpoint details come from GetPortEndpoints and the port map, and the status is set
        /// to Existing.
        /// </summary>
        private VirtualSwitchPort GetPortSettings(string switchId, ManagementObject portObj, Dictionary<string, PortConnection> portMap)
        {
            VirtualSwitchPort port = new VirtualSwitchPort()
            {
                Name = portObj["ElementName"] as String,
                Id = portObj["Name"] as String,
                SwitchId = switchId,
                Path = portObj.Path.Path,
            };

            GetPortEndpoints(portObj, port, portMap);

            port.Status = DeviceStatus.Existing;

            return port;
        }

        /// <summary>
        /// Fills port.AclSettingsData from the ACL setting objects related to the port's allocation
        /// settings data. The array is set to empty first, so it is never left null after valid
        /// arguments, even when no ACLs exist.
        /// </summary>
        private void GetPortAclSettings(ManagementObject portAllocationSettingsData, VirtualSwitchPort port)
        {
            if (port == null || portAllocationSettingsData == null)
            {
                Tracer.TraceError("HyperVManager.GetPortAclSettings: invalid parameters.");

                return;
            }

            port.AclSettingsData = new PortAclSettingsData[0];

            // External ports and ports with no connection keep the empty ACL array and skip the
            // WMI query.
            if (port.ConnectionType == VPortConnectionType.External
                || port.ConnectionType == VPortConnectionType.None)
            {
                return;
            }

            List<PortAclSettingsData> aclSettingsDataList = null;
            using (var aclSettingDataCollection = portAllocationSettingsData.GetRelated(ethernetSwitchPortAclSettingDataClassName))
            {
                aclSettingsDataList = new List<PortAclSettingsData>();
                foreach (ManagementObject portAclSettingObj in aclSettingDataCollection)
                {
                    using (portAclSettingObj)
                    {
                        PortAclSettingsData portAclSetting = new PortAclSettingsData()
                        {
                            Path = portAclSettingObj.Path.Path,
                            Name = Utils.GetPropertyValue<string>(portAclSettingObj, "Name"),
                            AclType = Utils.GetPropertyValue<AclType>(portAclSettingObj, aclTypeProperty),
                            Action = Utils.GetPropertyValue<AclAction>(portAclSettingObj, aclActionProperty),
                            Applicability = Utils.GetPropertyValue<AclApplicability>(portAclSettingObj, aclApplicabilityProperty),
                            Direction = Utils.GetPropertyValue<AclDirection>(portAclSettingObj, aclDirectionProperty),
                            LocalAddress = Utils.GetPropertyValue<string>(portAclSettingObj, aclLocalAddressProperty),
                            LocalAddressPrefixLength = Utils.GetPropertyValue<ushort>(portAclSettingObj, aclLocalAddressPrefixLengthProperty),
                            RemoteAddress = Utils.GetPropertyValue<string>(portAclSettingObj, aclRemoteAddressProperty),
                            RemoteAddressPrefixLength = Utils.GetPropertyValue<ushort>(portAclSettingObj, aclRemoteAddressPrefixLengthProperty),
                        };

                        // Each ACL read from WMI is marked Existing, so later change tracking can
                        // tell it apart from newly added entries.
                        portAclSetting.Status = DeviceStatus.Existing;

                        aclSettingsDataList.Add(portAclSetting);
                    }
                }
            }

            if (aclSettingsDataList != null
                && aclSettingsDataList.Count > 0)
            {
                port.AclSettingsData = aclSettingsDataList.ToArray();
            }
        }

        /// <summary>
        /// Sets port.VLanId from the related VLAN setting objects. Access mode gives AccessVlanId
        /// and any other mode gives 0. With several objects the last one wins, and with none VLanId
        /// is left unchanged.
        /// </summary>
        private void GetPortVlanSettings(ManagementObject portAllocationSettingsData, VirtualSwitchPort port)
        {
            if (port == null || portAllocationSettingsData == null)
            {
                Tracer.TraceError("HyperVManager.GetPortVlanSettings: invalid parameters.");

                return;
            }

            using (var settingDataCollection = portAllocationSettingsData.GetRelated(ethernetPortSwitchPortVlanSettingDataClassName))
            {
                foreach (ManagementObject vlanSettingsData in settingDataCollection)
                {
                    using (vlanSettingsData)
                    {
                        if (Utils.GetPropertyValue<int>(vlanSettingsData, "OperationMode") == (int)VlanOperationMode.Access)
                        {
                            port.VLanId = Utils.GetPropertyValue<ushort>(vlanSettingsData, "AccessVlanId");
                        }
                        else
                        {
                            port.VLanId = 0;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Finds the Msvm_EthernetPortAllocationSettingData that belongs to a port and returns the
        /// first match, or null. The caller owns the returned object and must dispose it.
        /// </summary>
        private ManagementObject GetPortAllocationSettingsData(VirtualSwitchPort port)
        {
            if (port == null)
            {
                return null;
            }

            //
            // select the derived object Msvm_EthernetPortAllocationSettingData using the InstanceID
            //
            string wmiQuery;

            if (port.ConnectionType == VPortConnectionType.External || port.ConnectionType == VPortConnectionType.Internal )
            {
                // Backslashes and single quotes are escaped for the WQL string literal. For
                // example, an Id of a\b'c becomes a\\b\'c.
                wmiQuery = String.Format("SELECT * FROM Msvm_EthernetPortAllocationSettingData WHERE InstanceID='{0}'", port.Id.Replace(@"\", @"\\").Replace("'", @"\'"));
            }
            else   // Wi-Fi, Bluetooth, other adapters without single Port
            {
                // Ports other than External and Internal are found by a prefix match on
                // SettingDataInstanceID. Without that ID there is nothing to search for.
                if (String.IsNullOrEmpty(port.SettingDataInstanceID))
                {
                    return null;
                }

                wmiQuery = String.Format("SELECT * FROM Msvm_EthernetPortAllocationSettingData WHERE InstanceID LIKE '{0}%'", port.SettingDataInstanceID.Replace(@"\", @"\\").Replace("'", @"\'"));
            }

            ObjectQuery q = null;

            try
            {
                q = new ObjectQuery(wmiQuery);

                using (ManagementObjectSearcher s = new ManagementObjectSearcher(Scope, q))
                {
                    foreach (ManagementObject mo in s.Get())
                    {
                        // The first result is returned from inside the loop; the searcher is
                        // disposed, but the returned object is not.
                        return mo;
                    }
                }
            }
            catch (Exception ex)
            {
                if (ExceptionPolicy.HandleException(ex))
                {
                    throw;
                }
            }

            return null;
        }

        /// <summary>
        /// Copies connection details from the port map entry for this port's path, checks whether
        /// an Msvm_EthernetSwitchPort is attached, and finally lets GetWiFiPort add its details.
        /// When the map has no entry for the port, the port is left unchanged.
        /// </summary>
        private void GetPortEndpointsV3(ManagementObject portObject, VirtualSwitchPort port, Dictionary<string, PortConnection> portMap)
        {
            if (port == null
                || portObject == null)
            {
                Tracer.TraceError("HyperVManager.GetPortEndpointsV3: invalid parameters.");

                return;
            }

            PortConnection pc;
            // Both a missing key and a null entry end the method before any WMI query is made.
            if (portMap == null
                || !portMap.ContainsKey(port.Path)
                || (pc = portMap[port.Path]) == null)
            {
                return;
            }
            // get the Ethernet switch port that is attached to the virtual port (Msvm_EthernetSwitchPort)
            using (var switchPortCol = portObject.GetRelated("Msvm_EthernetSwitchPort"))
            {
                foreach (ManagementObject switchPort in switchPortCol)
                {
                    using (switchPort)
                    {
                        // Each related switch port marks the port as connected and overwrites its
                        // Name, so with several switch ports the last name wins.
                        port.IsConnected = true;
                        port.Name = Utils.GetPropertyValue<string>(switchPort, "ElementName");
                    }
                }
            }
            port.SettingDataInstanceID = pc.SettingDataInstanceID;
            port.ConnectionType = pc.ConnectionType;
            port.ConnectionEndPoint = pc.ConnectionEndPoint;
            port.MAC = pc.Address;
            
            // GetWiFiPort runs after the connection fields are copied, so it sees the
            // ConnectionType taken from the map.
            GetWiFiPort(portObject, port);
        }
    }
}
