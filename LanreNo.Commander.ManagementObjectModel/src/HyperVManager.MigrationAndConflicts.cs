/*
 * Drives Hyper-V virtual machine migration through WMI: it builds the new system and disk settings
 * for a move, invokes the migration or compatibility-check method, and collects the reported
 * incompatibilities. Job errors come back as CIM XML strings, which ParseError reads and
 * CategorizeConflict tags with a category and a fixup delegate. GetConflicts merges them into the
 * caller's list by category and source. FixupPlannedVM later runs each conflict's delegate against
 * the target manager to repair the planned VM. Each fixup edits one WMI object named by the
 * conflict's Source and writes it back through the management service.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Management;
using LanreNo.Diagnostic;
using LanreNo.Diagnostic.ExceptionHandling;

namespace LanreNo.Commander.ManagementObjectModel
{
    public sealed partial class HyperVManager : IDisposable
    {
        /// <summary>
        /// Converts a replication-statistics CIM XML document into a ReplicationStatisticsInstance,
        /// returning null for null or empty input.
        /// </summary>
        private static ReplicationStatisticsInstance GetReplicationStatisticsInstance(string xml)
        {
            if (String.IsNullOrEmpty(xml))
                return null;

            ReplicationStatisticsInstance statistics = null;

            // Any parse or conversion failure discards the partly filled object, so callers get
            // either a fully read instance or null.
            try
            {
                statistics = new ReplicationStatisticsInstance();
                var doc = new System.Xml.XmlDocument();
                // With no resolver the document cannot pull in external DTDs or entities while
                // loading.
                doc.XmlResolver = null;
                doc.LoadXml(xml);

                statistics.StartStatisticTime = DateTimeFromCIMString(GetCimXmlProperty<string>(doc, "StartStatisticTime"));
                statistics.EndStatisticTime = DateTimeFromCIMString(GetCimXmlProperty<string>(doc, "EndStatisticTime"));
                statistics.ApplicationConsistentSnapshotErrorCount = GetCimXmlProperty<int>(doc, "ApplicationConsistentSnapshotErrorCount");
                statistics.NetworkErrorCount = GetCimXmlProperty<int>(doc, "NetworkErrorCount");
                statistics.ReplicationSuccessCount = GetCimXmlProperty<int>(doc, "ReplicationSuccessCount");
                statistics.ReplicationErrorCount = GetCimXmlProperty<int>(doc, "ReplicationErrorCount");
                statistics.ReplicationMissCount = GetCimXmlProperty<int>(doc, "ReplicationMissCount");
                // The latency is held as whole seconds, so a stored value of 90 becomes a TimeSpan
                // of 1 minute 30 seconds.
                statistics.ReplicationLatency = TimeSpan.FromSeconds(GetCimXmlProperty<int>(doc, "ReplicationLatency"));
                statistics.ReplicationSize = GetCimXmlProperty<double>(doc, "ReplicationSize");
                // The CIM property read here is LastTestFailoverTime, stored under the
                // LastPreflightReplicaTime name.
                statistics.LastPreflightReplicaTime = DateTimeFromCIMString(GetCimXmlProperty<string>(doc, "LastTestFailoverTime"));
                statistics.MonitoringIntervalReplicationHealth = GetCimXmlProperty<ReplicationHealth>(doc, "ReplicationHealth");
            }
            catch (Exception ex)
            {
                // Set before handling the exception so that null is returned even if the policy
                // call does not rethrow.
                statistics = null;
                Diagnostic.ExceptionHandling.ExceptionPolicy.HandleException(ex);
            }

            return statistics;
        }

        /// <summary>
        /// Walks from the migration service to its capabilities and then to their settings objects,
        /// returning the first settings object whose MigrationType matches, or null if none does.
        /// </summary>
        private ManagementObject GetMigrationSettings(MigrationType migrationType)
        {
            using (var migrationTypes = this.MigrationService.GetRelated(null, "Msvm_ElementCapabilities", null, null, "Capabilities", null, false, null))
                foreach (ManagementObject capabilityTypeObject in migrationTypes)
                {
                    // Each capability object is disposed when its block ends, including when a
                    // match returns out of the inner loop.
                    using (capabilityTypeObject)
                    {
                        using (var findMigrationTypeObject = capabilityTypeObject.GetRelated(null, "Msvm_SettingsDefineCapabilities", null, null, "PartComponent", null, false, null))
                            foreach (ManagementObject migrationTypeObject in findMigrationTypeObject)
                            {
                                // The matching object is returned undisposed, so the caller owns
                                // it and must dispose it.
                                if (Utils.GetPropertyValue<MigrationType>(migrationTypeObject, "MigrationType") == migrationType)
                                    return migrationTypeObject;

                                // Non-matching candidates are released at once so that only the
                                // returned object stays alive.
                                migrationTypeObject.Dispose();
                            }
                    }
                }

            return null;
        }

        /// <summary>
        /// Prepares settings for a move within the source machine: the source VM's settings are
        /// re-read and then changed in place for each item being moved.
        /// </summary>
        private bool UpdateSettingsAndResourcesForMigrationItems(MigrationContext migrationContext, out ManagementObject newSystemSettings, out ManagementObject[] newResourceSettings)
        {
            newSystemSettings = null;
            newResourceSettings = null;

            // A missing context or source VM yields false with both outputs left null.
            if (migrationContext == null || migrationContext.Source == null)
                return false;

            // Make a clone of source settings
            newSystemSettings = this.GetSystemSettingsDataV3(migrationContext.Source.Id);

            // The result and the resource array come entirely from UpdateMigratedSettingsData,
            // which edits newSystemSettings directly.
            return UpdateMigratedSettingsData(migrationContext.ItemsToMove, newSystemSettings, out newResourceSettings);
        }

        /// <summary>
        /// Gets the planned vm settings and its virtual hard disk resources.
        /// </summary>
        /// <returns>True if the planned vm settings were obtained. </returns>
        private bool GetSettingsAndResourcesFromPlannedVM(MigrationContext migrationContext, out ManagementObject newSystemSettings, out ManagementObject[] newResourceSettings)
        {
            // Both outputs are cleared first so that every early false return leaves them null.
            newSystemSettings = null;
            newResourceSettings = null;

            // All three values are needed: the planned system id and the target manager locate the
            // planned VM, which exists only on the destination host.
            if (migrationContext == null || String.IsNullOrEmpty(migrationContext.PlannedSystemId) || migrationContext.TargetManager == null)
                return false;

            // Use the planned vm settings instead of modify source settings.
            newSystemSettings = migrationContext.TargetManager.GetSystemSettingsDataV3(migrationContext.PlannedSystemId, "Microsoft:Hyper-V:System:Planned");

            // Only virtual hard disk images are kept; other storage allocation entries on the
            // planned VM are left out of the resource list.
            var newVhdResources = new List<ManagementObject>();

            using (var resourceCollection = newSystemSettings.GetRelated(HyperVManager.storageAllocationSettingData))
                foreach (ManagementObject resourceObject in resourceCollection)
                {
                    if (Utils.GetPropertyValue<ResourceType>(
                        resourceObject, "ResourceType") == ResourceType.HardDiskImage
                        && String.Equals(Utils.GetPropertyValue<string>(resourceObject, "ResourceSubType"), "Microsoft:Hyper-V:Virtual Hard Disk", StringComparison.OrdinalIgnoreCase))
                    {
                        // Collected objects are handed to the caller in the output array and are
                        // not disposed here.
                        newVhdResources.Add(resourceObject);
                    }
                }

            // No matching disks gives a null array rather than an empty one, yet the method still
            // reports success.
            if (newVhdResources.Count == 0)
                newResourceSettings = null;
            else
                newResourceSettings = newVhdResources.ToArray();

            return true;
        }

        /// <summary>
        /// Applies each migration item to the new settings: disk items become new storage settings
        /// with a relocated path, and configuration, swap-file and snapshot items set folder roots
        /// on newSystemSettings.
        /// </summary>
        private bool UpdateMigratedSettingsData(
            MigrationItem[] items,
            ManagementObject newSystemSettings,
            out ManagementObject[] newResourceSettings)
        {
            newResourceSettings = null;

            // With no items there is nothing to change; the output stays null and the call still
            // counts as successful.
            if (items == null || items.Length == 0) return true;
            var newVHDs = new List<ManagementObject>();

            foreach (var item in items)
            {
                // Null items, unusable disk items and deleted disks are skipped rather than
                // failing the whole set, so the returned array can be shorter than the item list.
                if (item == null)
                {
                    Tracer.TraceError("HyperVManager.UpdateMigratedSettingsDatafailed: invalid migration item.");
                    continue;
                }

                // A continue inside this switch moves to the next item of the foreach loop, not to
                // the next case.
                switch (item.Type)
                {
                    case MigrationItemType.VHD:
                        var diskItem = item.SourceObject as GuestHardDiskDrive;
                        if (diskItem == null || String.IsNullOrEmpty(diskItem.Path))
                        {
                            Tracer.TraceError("HyperVManager.UpdateMigratedSettingsDatafailed: invalid disk item.");
                            continue;
                        }

                        // DeviceStatus is a flag set, so a disk marked Deleted together with other
                        // flags is still skipped.
                        if ((diskItem.Status & DeviceStatus.Deleted) == DeviceStatus.Deleted)
                        {
                            Tracer.TraceVerbose("HyperVManager.UpdateMigratedSettingsDatafailed: skipping deleted disk item.");
                            continue;
                        }

                        // Build new Hosting resource settings for each VHD file item                        
                        var diskSettings = new ManagementObject(diskItem.Path);                       
                        // Only the file name is taken from the disk's current connection path; the
                        // folder comes from the item's NewPath.
                        var filename = new System.IO.FileInfo(diskItem.Connection).Name; 
                        var newPath = item.NewPath;

                        // Example: NewPath "D:\VMs" and connection "C:\Old\disk.vhdx" give
                        // "D:\VMs\disk.vhdx"; an empty NewPath leaves just "disk.vhdx".
                        if (String.IsNullOrEmpty(newPath))
                            newPath = filename;
                        else
                        {
                            if (!newPath.EndsWith("\\"))
                                newPath += "\\";
                            newPath += filename;
                        }
                        // The host resource is a string array even though it holds one path.
                        diskSettings[hostResourceProperty] = new String[] { newPath };
                        diskSettings[poolIDProperty] = diskItem.PoolID;
                        newVHDs.Add(diskSettings);
                        break;

                    case MigrationItemType.Configuration:
                        // The folder properties are assigned on newSystemSettings itself, so the
                        // caller's object is changed; a repeated item type overwrites the earlier
                        // value.
                        newSystemSettings["ConfigurationDataRoot"] = item.NewPath;
                        break;

                    case MigrationItemType.SecondLevelPage:
                        newSystemSettings["SwapFileDataRoot"] = item.NewPath;
                        break;

                    case MigrationItemType.Snapshots:
                        newSystemSettings["SnapshotDataRoot"] = item.NewPath;
                        break;

                    // Item types not handled above are ignored.
                    default:
                        continue;
                }
            }

            // update resources settings
            newResourceSettings = newVHDs.ToArray();

            return true;
        }

        /// <summary>
        /// Attempts to migrate the specified computer system to a target host.
        /// </summary>
        /// <param name="performTest">A value that indicates whether to perform only compatibility checking or perform live migration.</param>
        /// <param name="computerSystem">The VM system settings data object.  Value must not be 'null'.</param>
        /// <param name="destinationHost">The FQDN or IP address of the destination server.  Value must not be 'null'.</param>
        /// <param name="migrationSettingsData">The migration job settings object.  Value must not be 'null'.</param>
        /// <param name="newSystemSettings">The new VM settings data object.</param>
        /// <param name="newResourceSettings">The new resource settings</param>
        /// <param name="conflicts">Compatibility report</param>
        /// <param name="errors">A string that names the error, if any.  The value is not valid if MigrateVirtualSystemToHost returns 'true'. </param>
        /// <returns>'true' if the operation was successful; otherwise, 'false'.</returns>
        private bool MigrateVirtualSystemToHost(
            bool performTest,
            ManagementObject computerSystem,
            string destinationHost,
            ManagementObject migrationSettingsData,
            ManagementObject newSystemSettings,
            ManagementObject[] newResourceSettings,
            List<CompatibilityConflict> conflicts,
            BackgroundJob job,
            ref string errors)
        {
            // Calls either the compatibility-check method or the real migration method with the
            // same parameters, waits for any job it starts, and on failure can collect the
            // reported conflicts.
            bool success = false;
            string methodName = performTest ? HyperVManager.checkVirtualSystemIsMigratableMethod : HyperVManager.migrateVirtualSystemToHostMethod;
            using (var inParams = this.MigrationService.GetMethodParameters(methodName))
            {
                inParams["ComputerSystem"] = computerSystem.Path.ToString();
                // Settings objects are sent as CIM DTD 2.0 text, the embedded-instance form these
                // method parameters take.
                inParams["MigrationSettingData"] = migrationSettingsData.GetText(TextFormat.CimDtd20);
                inParams["DestinationHost"] = destinationHost;

                // fixed up resource settings
                string[] newResourcesRawData = null;
                // Each resource setting is serialised in order; with no resources the parameter is
                // set explicitly to null.
                if (newResourceSettings != null)
                {
                    newResourcesRawData = new String[newResourceSettings.Length];
                    for (int index = 0; index < newResourcesRawData.Length; index++)
                        newResourcesRawData[index] = newResourceSettings[index].GetText(TextFormat.CimDtd20);
                }
                inParams["NewResourceSettingData"] = newResourcesRawData;
                // The system settings parameter is only set when new settings were supplied.
                if (newSystemSettings != null)
                    inParams["NewSystemSettingData"] = newSystemSettings.GetText(TextFormat.CimDtd20);

                // Invoke migration method
                using (var outParams = this.MigrationService.InvokeMethod(methodName, inParams, null))
                {

                    // Started means an asynchronous job: with a BackgroundJob the out-parameters
                    // are attached to it and completion is tracked through it; otherwise
                    // JobCompleted waits and fills errors.
                    if ((ReturnCode)outParams[HyperVManager.returnValueParam] == ReturnCode.Started)
                        if (job != null)
                        {
                            job.OutParams = outParams;
                            success = JobCompleted(job);
                        }
                        else
                            success = JobCompleted(outParams, ref errors);
                    else if ((ReturnCode)outParams[HyperVManager.returnValueParam] == ReturnCode.Completed)
                        success = true;
                    else
                    {
                        success = false;
                        // A return code other than Started or Completed is a synchronous failure,
                        // and the service's error description is copied to errors.
                        errors = Utils.GetPropertyValue<string>(outParams, HyperVManager.errorDescription);
                        Tracer.TraceError("HyperVManager.MigrateVirtualSystemToHost failed, error code {0}", outParams[HyperVManager.returnValueParam]);
                    }

                    // Conflicts are only gathered after a failure and read from the job named in
                    // the out-parameters; when there is no job path GetConflicts returns false and
                    // only a trace is written.
                    if (!success && conflicts != null && !GetConflicts((outParams["Job"] as string), conflicts))
                        Tracer.TraceError("HyperVManager.MigrateVirtualSystemToHost failed to obtain migration errors.");
                }
            }

            return success;
        }

        /// <summary>
        /// Reads the error list of a finished WMI job and merges the parsed conflicts into the
        /// caller's list, returning false for a missing path or list, a failed GetErrorEx call, or
        /// any exception.
        /// </summary>
        private bool GetConflicts(string jobPath, List<CompatibilityConflict> conflicts)
        {
            if (String.IsNullOrEmpty(jobPath) || conflicts == null)
                return false;

            try
            {
                using (var job = new ManagementObject(jobPath))
                using (var outParams = job.InvokeMethod("GetErrorEx", null, null))
                {
                    // Only a Completed return code means the error list can be read.
                    if ((HyperVManager.ReturnCode)outParams[HyperVManager.returnValueParam] != ReturnCode.Completed)
                        return false;

                    var errors = outParams["Errors"] as string[];
                    // An empty or missing error list is a successful read that adds nothing.
                    if (errors == null || errors.Length == 0)
                        return true;

                    CompatibilityConflict row;
                    foreach (var result in errors)
                    {
                        // Errors that cannot be parsed, or that have an id CategorizeConflict does
                        // not handle, are skipped with a trace.
                        var conflict = ParseError(result);
                        if (conflict == null)
                        {
                            Tracer.TraceError("HyperVManager.GetConflicts: failed to parse error");
                            continue;
                        }

                        // Conflicts with the same category and source (compared ignoring case) are
                        // merged: an existing row with message "A" plus a new one with "B" becomes
                        // one row reading "A B".
                        if ((row = conflicts.Find(
                            delegate(CompatibilityConflict c)
                            {
                                return c.Category == conflict.Category
                                    && String.Equals(c.Source, conflict.Source, StringComparison.OrdinalIgnoreCase);
                            })) != null)
                        {
                            if (!String.IsNullOrEmpty(row.Message)) row.Message += " ";
                            row.Message += conflict.Message;                            
                        }
                        else
                            conflicts.Add(conflict);
                    }

                    return true;
                }
            }
            catch
            {
            }

            return false;
        }


        /// <summary>
        /// Runs every conflict's fixup delegate against the target host's planned VM after first
        /// trying to clear saved state; returns true only if each conflict had a delegate and each
        /// one succeeded.
        /// </summary>
        private bool FixupPlannedVM(MigrationContext migrationContext)
        {
            // A fixup needs a planned VM id, a target manager and at least one conflict; anything
            // else is rejected with false.
            if (migrationContext == null || String.IsNullOrEmpty(migrationContext.PlannedSystemId) || migrationContext.Conflicts == null || migrationContext.Conflicts.Length == 0 || migrationContext.TargetManager == null)
            {
                Tracer.TraceError("HyperVManager.FixupPlannedVM: invalid migration context for fixup");
                return false;
            }

            string errStr;

            // Clearing saved state comes before the per-conflict fixups, and its failure is only
            // traced and does not stop them.
            if (!migrationContext.TargetManager.DeleteSavedStateFromConflicts(migrationContext))
                Tracer.TraceError("HyperVManager.FixupPlannedVM: failed to clear saved state.");

            bool success = false;

            // Here success is set to true when a fixup is missing or fails, and the negated value
            // is returned, so one failure makes the method return false while the remaining
            // conflicts are still attempted.
            foreach (var conflict in migrationContext.Conflicts)
            {
                if (conflict.FixUpMethod == null || !conflict.FixUpMethod(migrationContext.TargetManager, conflict, migrationContext, out errStr))
                {
                    Tracer.TraceError("HyperVManager.FixupPlannedVM: fixup failed for conflict with ID {0}", conflict.Id);
                    success = true;
                }
            }

            return !success;
        }

        /// <summary>
        /// Reads a CIM error XML string into a CompatibilityConflict, returning null for empty
        /// input, parse failures and error ids that have no category.
        /// </summary>
        private static CompatibilityConflict ParseError(string xml)
        {
            if (String.IsNullOrEmpty(xml))
                return null;

            CompatibilityConflict conflict = null;

            try
            {
                conflict = new CompatibilityConflict();
                var doc = new System.Xml.XmlDocument();
                doc.XmlResolver = null;
                doc.LoadXml(xml);

                // Message contains the oringal source eg., 
                // [WMI Msvm - 24Nov2010 01:56:16 UTC] i:Memory:b22e496c-74e9-441b-bb75-186478a8144b> Failed to clone 'Memory' for 'VM based': Out of memory (0x80041002).                
                conflict.Id = GetCimXmlProperty<CompatibilityErrorId>(doc, "MessageID");
                // The message is kept as it stands, including any source prefix the service puts
                // in front of the text.
                conflict.Message = GetCimXmlProperty<string>(doc, "Message");
                conflict.Source = GetCimXmlProperty<string>(doc, "ErrorSource");

                // A conflict that cannot be categorised has no fixup, so it is dropped here rather
                // than returned half set up.
                if (!CategorizeConflict(conflict))
                    conflict = null;
            }
            catch (Exception ex)
            {
                Diagnostic.ExceptionHandling.ExceptionPolicy.HandleException(ex);
                conflict = null;
            }

            return conflict;
        }

        /// <summary>
        /// Maps an error id to a conflict category and the matching fixup delegate; returns false
        /// for null and for ids not listed.
        /// </summary>
        private static bool CategorizeConflict(CompatibilityConflict conflict)
        {
            if (conflict == null)
                return false;

            switch (conflict.Id)
            {
                case CompatibilityErrorId.InvalidVirtualNetworkSwitchName:
                case CompatibilityErrorId.VirtualSwitchNotFound:
                case CompatibilityErrorId.NetworkSettingInvalid:
                case CompatibilityErrorId.EthernetWiFiPoolNotFound:
                    // need to pass pool id and use alt switch names
                    conflict.Category = CompatibilityCategory.Network;
                    // Every Network conflict is later repaired by FixupNetworkError, which
                    // requires a NetworkAdapter proposed value.
                    conflict.FixUpMethod = FixupNetworkError;
                    return true;

                case CompatibilityErrorId.MemoryPoolIdInvalid:
                case CompatibilityErrorId.DynamicMemoryRangeOutOfRange:
                case CompatibilityErrorId.WeightRangeOutOfRange:
                case CompatibilityErrorId.MemSizeMultipleOf256:
                case CompatibilityErrorId.ReservationRangeOutOfRange:
                case CompatibilityErrorId.PageFileRangeOutOfRange:
                case CompatibilityErrorId.TargetMemoryBufferRangeOutOfRange:
                    conflict.Category = CompatibilityCategory.Memory;
                    // FixupMemoryError requires a Memory proposed value on conflicts of this
                    // category.
                    conflict.FixUpMethod = FixupMemoryError;
                    return true;

                case CompatibilityErrorId.ProcessorVirtualQuantityOutOfRange:
                case CompatibilityErrorId.ProcessorPoolIdInvalid:
                    // need to pass pool id and use limits
                    conflict.Category = CompatibilityCategory.Processor;
                    // FixupProcessorError requires a CPU proposed value.
                    conflict.FixUpMethod = FixupProcessorError;
                    return true;

                case CompatibilityErrorId.VDevInvalidPoolId:
                case CompatibilityErrorId.VirtualDiskResourceIsMissing:
                case CompatibilityErrorId.PassThroughDiskNotFound:
                case CompatibilityErrorId.StoragePoolAbsolutePathRequired:
                case CompatibilityErrorId.SnapshotVDevInvalidPath:
                case CompatibilityErrorId.SnapshotVDevMissingInvalid:
                    // need to pass pool id and host resource
                    conflict.Category = CompatibilityCategory.Storage;
                    // FixupStorageError requires a GuestHardDiskDrive proposed value and may
                    // delete the disk instead of updating it.
                    conflict.FixUpMethod = FixupStorageError;
                    return true;

                case CompatibilityErrorId.SynthFcAdapterCreationFailed:
                case CompatibilityErrorId.SynthFcAdapterDeviceNameMissingOrInvalid:
                    // need to check pool id and map to vSan
                    conflict.Category = CompatibilityCategory.SynthFc;
                    // FixupSynthFcError requires an FcAdapter proposed value.
                    conflict.FixUpMethod = FixupSynthFcError;
                    return true;

                case CompatibilityErrorId.SavedStateFileVersionIsIncompatible:
                case CompatibilityErrorId.SavedStateNotFound:
                case CompatibilityErrorId.SavedStateIsCorrupted:
                case CompatibilityErrorId.VmFailedTopologyInit:
                case CompatibilityErrorId.SavedStateIsInaccessible:
                case CompatibilityErrorId.SnapshotStateInvalid:
                case CompatibilityErrorId.SnapshotMissing:
                    // may have to delete saved state object and sub files
                    conflict.Category = CompatibilityCategory.SavedState;
                    // FixupSavedStateError needs the planned-system context rather than a proposed
                    // value.
                    conflict.FixUpMethod = FixupSavedStateError;
                    return true;

                case CompatibilityErrorId.RemoteFxIncompatible:
                    // need to check adapters and remove
                    conflict.Category = CompatibilityCategory.RemoteFx;
                    // FixupRemoteFxError removes the resource named by the conflict source.
                    conflict.FixUpMethod = FixupRemoteFxError;
                    return true;

                case CompatibilityErrorId.SnapshotErrorGenerall:
                    // need to delete snapshots and their parents
                    conflict.Category = CompatibilityCategory.Snapshots;
                    // Assigns the Snapshots category and the FixupSnapshotError delegate.
                    conflict.FixUpMethod = FixupSnapshotError;
                    return true;
            }

            // Any id not listed, including unknown values, falls through to false.
            return false;
        }

        /// <summary>
        /// Returns true only when the migration service setting call succeeds and reports that
        /// inbound migrations are allowed.
        /// </summary>
        private bool IsInboundMigrationEnabled()
        {
            var properties = new Hashtable();
            // The entry is seeded with false, so if the setting call leaves it as seeded the
            // result is false.
            properties.Add(AllowInboundVirtualSystemMigrationProperty, false);
            if (!this.GetMigrationServiceSetting(properties) || !(bool)properties[AllowInboundVirtualSystemMigrationProperty])
                return false;

            return true;
        }

        /// <summary>
        /// Points a network adapter's settings at the proposed pool and switch, and enables or
        /// disables its connection, then writes the settings back.
        /// </summary>
        private static bool FixupNetworkError(HyperVManager manager, CompatibilityConflict conflict, PlannedSystem context, out string errors)
        {
            errors = String.Empty;

            NetworkAdapter newValue;
            // The proposed value must be a NetworkAdapter; any other type or a null value fails
            // the fixup.
            if (manager == null || conflict == null || conflict.Category != CompatibilityCategory.Network || (newValue = conflict.ProposedValue as NetworkAdapter) == null)
            {
                Tracer.TraceError("HyperVManager.FixupNetworkError: invalid compatibility entity.");
                return false;
            }

            using (var manSvc = manager.GetManagementService("Msvm_VirtualSystemManagementService", manager.Scope))
            using (var diskObject = new ManagementObject(conflict.Source))
            {
                // A null pool id is written as an empty string.
                diskObject[HyperVManager.poolIDProperty] = newValue.PoolID ?? String.Empty;
                if (!String.IsNullOrEmpty(newValue.HostResource))
                {
                    // The switch named in the proposed value is looked up on this manager's host
                    // and its result becomes the adapter's host resource.
                    var hostResource = manager.FindVirtualSwitchV3(newValue.HostResource);
                    diskObject[HyperVManager.hostResourceProperty] = new string[] { hostResource };
                }
                else
                    diskObject[HyperVManager.hostResourceProperty] = new string[1];

                // The connection is disabled when no switch name is proposed and enabled
                // otherwise.
                diskObject["EnabledState"] = String.IsNullOrEmpty(newValue.VirtualSwitchName) ? EnabledState.Disabled : EnabledState.Enabled;

                var diskResourceSettingData = new string[] { diskObject.GetText(TextFormat.CimDtd20) };
                if (!manager.ModifyResourceSettings(manSvc, diskResourceSettingData, ref errors))
                {
                    Tracer.TraceError("HyperVManager.FixupNetworkError: failed to update adapter resource allocation settings.");
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Writes the proposed memory settings to the memory object named by the conflict source
        /// and, with dynamic memory on, also turns off virtual NUMA for the VM.
        /// </summary>
        private static bool FixupMemoryError(HyperVManager manager, CompatibilityConflict conflict, PlannedSystem context, out string errors)
        {
            errors = String.Empty;

            Memory newValue;
            if (manager == null || conflict == null || conflict.Category != CompatibilityCategory.Memory || (newValue = conflict.ProposedValue as Memory) == null)
            {
                Tracer.TraceError("HyperVManager.FixupMemoryError: invalid compatibility entity.");
                return false;
            }

            using (var manSvc = manager.GetManagementService("Msvm_VirtualSystemManagementService", manager.Scope))
            using (var memoryObject = new ManagementObject(conflict.Source))
            {
                // Only the enabled flag and quantity are written when dynamic memory is off; the
                // dynamic-only properties keep their current values.
                memoryObject["DynamicMemoryEnabled"] = newValue.DynamicMemoryEnabled;
                memoryObject["VirtualQuantity"] = newValue.VirtualQuantity;
                if (newValue.DynamicMemoryEnabled)
                {
                    memoryObject[HyperVManager.limitProperty] = newValue.Limit;
                    memoryObject["Weight"] = newValue.Weight;
                    memoryObject["TargetMemoryBuffer"] = newValue.TargetMemoryBuffer;
                    // A reservation of zero or less leaves the existing reservation unchanged.
                    if (newValue.Reservation > 0)
                        memoryObject[HyperVManager.reservationProperty] = newValue.Reservation;

                    memoryObject["MaxMemoryBlocksPerNumaNode"] = newValue.MaxMemoryBlocksPerNumaNode;
                }

                var resourceSettingData = new string[] { memoryObject.GetText(TextFormat.CimDtd20) };
                if (!manager.ModifyResourceSettings(manSvc, resourceSettingData, ref errors))
                {
                    Tracer.TraceError("HyperVManager.FixupMemoryError: failed to update settings.");
                    return false;
                }

                // This step runs after the memory settings have been saved, and its result becomes
                // the method's result.
                if (newValue.DynamicMemoryEnabled)
                {
                    // GetRelated System Settings
                    using (var parentSystemSettings = HyperVManager.GetRelatedSystemSettings(memoryObject))
                    {
                        // Virtual NUMA is switched off on the owning system settings, found
                        // through the memory object, whenever dynamic memory is enabled.
                        parentSystemSettings["VirtualNumaEnabled"] = false;
                        return manager.ModifySystemSettingsV3(parentSystemSettings, ref errors);
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Copies every proposed processor value, including count, limits, weight, NUMA topology
        /// and pool, onto the processor settings object and writes it back in one call.
        /// </summary>
        private static bool FixupProcessorError(HyperVManager manager, CompatibilityConflict conflict, PlannedSystem context, out string errors)
        {
            errors = String.Empty;

            CPU newValue;
            if (manager == null || conflict == null || conflict.Category != CompatibilityCategory.Processor || (newValue = conflict.ProposedValue as CPU) == null)
            {
                Tracer.TraceError("HyperVManager.FixupProcessorError: invalid compatibility entity.");
                return false;
            }

            using (var manSvc = manager.GetManagementService("Msvm_VirtualSystemManagementService", manager.Scope))
            using (var processorObject = new ManagementObject(conflict.Source))
            {
                processorObject["VirtualQuantity"] = newValue.LogicalProcessors;
                processorObject[HyperVManager.limitProperty] = newValue.Limit;
                processorObject[HyperVManager.reservationProperty] = newValue.Reservation;
                processorObject["Weight"] = newValue.Weight;
                processorObject["LimitCPUID"] = newValue.LimitCPUID;
                processorObject["LimitProcessorFeatures"] = newValue.LimitProcessorFeatures;
                processorObject["MaxProcessorsPerNumaNode"] = newValue.MaxCorePerNUMANode;
                processorObject["MaxNumaNodesPerSocket"] = newValue.MaxNodePerSocket;
                // A null pool id is written as an empty string.
                processorObject[HyperVManager.poolIDProperty] = (newValue.PoolID ?? String.Empty);

                var processorResourceSettingData = new string[] { processorObject.GetText(TextFormat.CimDtd20) };
                if (!manager.ModifyResourceSettings(manSvc, processorResourceSettingData, ref errors))
                {
                    Tracer.TraceError("HyperVManager.FixupProcessorError: failed to update settings.");
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Repairs a disk conflict either by deleting the disk, when the proposed value is marked
        /// Deleted, or by pointing the disk at the proposed file and pool.
        /// </summary>
        private static bool FixupStorageError(HyperVManager manager, CompatibilityConflict conflict, PlannedSystem context, out string errors)
        {
            errors = String.Empty;

            GuestHardDiskDrive newValue;
            if (manager == null || conflict == null || conflict.Category != CompatibilityCategory.Storage || (newValue = conflict.ProposedValue as GuestHardDiskDrive) == null)
            {
                Tracer.TraceError("HyperVManager.FixupStorageError: invalid compatibility entity.");
                return false;
            }

            // The delete path does not open the conflict source object at all.
            if ((newValue.Status & DeviceStatus.Deleted) == DeviceStatus.Deleted)
                return manager.DeleteDiskV3(newValue, ref errors);

            using (var manSvc = manager.GetManagementService("Msvm_VirtualSystemManagementService", manager.Scope))
            using (var diskObject = new ManagementObject(conflict.Source))
            {
                // The proposed Connection becomes the single host resource path.
                diskObject[HyperVManager.hostResourceProperty] = new String[] { newValue.Connection };
                diskObject[HyperVManager.poolIDProperty] = (newValue.PoolID ?? String.Empty);

                var diskResourceSettingData = new string[] { diskObject.GetText(TextFormat.CimDtd20) };
                if (!manager.ModifyResourceSettings(manSvc, diskResourceSettingData, ref errors))
                {
                    Tracer.TraceError("HyperVManager.FixupStorageError: failed to update settings.");
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Repairs a virtual Fibre Channel adapter by removing it when marked Deleted, or by
        /// assigning the proposed switch name as its pool id.
        /// </summary>
        private static bool FixupSynthFcError(HyperVManager manager, CompatibilityConflict conflict, PlannedSystem context, out string errors)
        {
            errors = String.Empty;

            FcAdapter newValue;
            if (manager == null || conflict == null || conflict.Category != CompatibilityCategory.SynthFc || (newValue = conflict.ProposedValue as FcAdapter) == null)
            {
                Tracer.TraceError("HyperVManager.FixupSynthFcError: invalid compatibility entity.");
                return false;
            }

            if ((newValue.Status & DeviceStatus.Deleted) == DeviceStatus.Deleted)
                return manager.RemoveResourceSettings(newValue.Path, ref errors);

            using (var manSvc = manager.GetManagementService("Msvm_VirtualSystemManagementService", manager.Scope))
            using (var systemResourceObject = new ManagementObject(conflict.Source))
            {
                systemResourceObject[HyperVManager.poolIDProperty] = newValue.FcSwitchName;
                var adapterResourceSettingData = new string[] { systemResourceObject.GetText(TextFormat.CimDtd20) };
                if (!manager.ModifyResourceSettings(manSvc, adapterResourceSettingData, ref errors))
                {
                    Tracer.TraceError("HyperVManager.FixupSynthFcError: failed to update adapter resource allocation settings.");
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Turns the planned VM off and, if its settings are in a saved state, clears that state
        /// through the snapshot service.
        /// </summary>
        private static bool FixupSavedStateError(HyperVManager manager, CompatibilityConflict conflict, PlannedSystem context, out string errors)
        {
            errors = String.Empty;

            // The context supplies the planned VM id, so it is required here, unlike in most other
            // fixups.
            if (manager == null || conflict == null
                || conflict.Category != CompatibilityCategory.SavedState
                || context == null)
            {
                Tracer.TraceError("HyperVManager.FixupSavedStateError: invalid compatibility entity.");
                return false;
            }

            var success = false;

            // need to get planned system state on target and transition to off
            using (var computerSystem = manager.GetPlannedSystem(context.PlannedSystemId))
            using (var inParams = computerSystem.GetMethodParameters(HyperVManager.requestStateChangeMethod))
            {
                // Requesting Off is needed before saved state can be cleared.
                inParams["RequestedState"] = GuestState.Off;
                using (var outParams = computerSystem.InvokeMethod(HyperVManager.requestStateChangeMethod, inParams, null))
                {
                    if ((HyperVManager.ReturnCode)outParams[HyperVManager.returnValueParam] == HyperVManager.ReturnCode.Started)
                        success = manager.JobCompleted(outParams, ref errors);
                    else if ((HyperVManager.ReturnCode)outParams[HyperVManager.returnValueParam] == HyperVManager.ReturnCode.Completed)
                        success = true;
                    else
                    {
                        // An unexpected return code from the state change is only traced verbosely
                        // and treated as success, so the saved-state step still runs.
                        Tracer.TraceVerbose("HyperVManager.FixupSavedStateError failed to change VM state, error code {0}", outParams[HyperVManager.returnValueParam]);
                        success = true;
                    }
                }
            }

            // Only a failed wait on the state-change job stops the fixup here.
            if (!success)
                return false;

            using (var computerSystemSettings = new ManagementObject(conflict.Source))
            {
                // The conflict source must name a virtual system settings object; any other class
                // fails the fixup.
                if (computerSystemSettings.Path == null || !String.Equals(computerSystemSettings.Path.ClassName, "Msvm_VirtualSystemSettingData", StringComparison.OrdinalIgnoreCase))
                {
                    Tracer.TraceError("HyperVManager.FixupSavedStateError: unexpected class.");
                    return false;
                }

                bool isSaved = Utils.GetPropertyValue<bool>(computerSystemSettings, "IsSaved");
                // Settings that are not saved need nothing cleared, which counts as success.
                if (!isSaved)
                    return true;

                // need to partially delete saved state
                using (var snapshotService = manager.GetManagementService(HyperVManager.snapshotServiceClassName, manager.Scope))
                using (var inParams = snapshotService.GetMethodParameters(HyperVManager.clearSnapshotStateMethod))
                {
                    // The settings object itself is passed as the snapshot parameter, not its path
                    // text.
                    inParams[HyperVManager.snapshotSettingDataProperty] = computerSystemSettings;
                    using (var outParams = snapshotService.InvokeMethod(HyperVManager.clearSnapshotStateMethod, inParams, null))
                    {

                        // The same return-code handling as the state change is used, except that
                        // an unexpected code here fails the fixup.
                        if ((HyperVManager.ReturnCode)outParams[HyperVManager.returnValueParam] == HyperVManager.ReturnCode.Started)
                            success = manager.JobCompleted(outParams, ref errors);
                        else if ((HyperVManager.ReturnCode)outParams[HyperVManager.returnValueParam] == HyperVManager.ReturnCode.Completed)
                            success = true;
                        else
                        {
                            success = false;
                            Tracer.TraceError("HyperVManager.FixupSavedStateError failed, error code {0}", outParams[HyperVManager.returnValueParam]);
                        }
                    }
                }
            }

            return success;
        }

        /// <summary>
        /// Fixes a RemoteFX incompatibility by removing the resource named by the conflict source;
        /// the context must still be present even though it is not used.
        /// </summary>
        private static bool FixupRemoteFxError(HyperVManager manager, CompatibilityConflict conflict, PlannedSystem context, out string errors)
        {
            errors = String.Empty;

            if (manager == null || conflict == null
                || conflict.Category != CompatibilityCategory.RemoteFx
                || context == null || String.IsNullOrEmpty(conflict.Source))
            {
                Tracer.TraceError("HyperVManager.FixupRemoteFxError: invalid compatibility entity.");
                return false;
            }

            return manager.RemoveResourceSettings(conflict.Source, ref errors);
        }

    }
}
