/*
 * Resolves compatibility conflicts found when importing a virtual machine, manages virtual Fibre
 * Channel adapters and their pool links, and creates, changes and deletes resource pools, all
 * through WMI calls against this.Scope. Most operations follow one pattern: get a service method's
 * input parameters, fill them with objects or their CIM DTD 2.0 XML text, invoke the method, then
 * treat Started as an asynchronous job that JobCompleted waits for, Completed as success, and any
 * other code as a traced failure. A Fibre Channel adapter is two records: port setting data
 * holding the WWN values, and allocation setting data whose Parent is the port settings path and
 * whose PoolID names the switch pool. The port record must therefore exist before its allocation
 * record is made. Static helpers order pool hierarchies and convert namespace paths and action
 * values between two formats.
 */
#region Imports

using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.ComponentModel;
using System.Management;
using System.Management.Instrumentation;
using LanreNo.Commander.ManagementObjectModel.AssemblyResources;
using LanreNo.Diagnostic;
using LanreNo.Diagnostic.ExceptionHandling;




using ExceptionPolicy = LanreNo.Diagnostic.ExceptionHandling.ExceptionPolicy;

#endregion

namespace LanreNo.Commander.ManagementObjectModel
{
    /// <summary>
    /// An exposed class that provides live data as well as access to live data related to environment HyperV.
    /// </summary>
    public sealed partial class HyperVManager : IDisposable 
    {
        /// <summary>
        /// Handles a snapshot conflict in two steps. When the conflict's proposed value is a
        /// non-empty folder, snapshot definitions in that folder are imported into the planned
        /// system. Then, only if the import succeeded or was skipped, the snapshot named by
        /// conflict.Source is destroyed. Returns false on invalid input or on any failed step, and
        /// errors may carry job or resource text for the caller.
        /// </summary>
        static bool FixupSnapshotError(HyperVManager manager, CompatibilityConflict conflict, PlannedSystem context, out string errors)
        {
            // The as cast yields null when context is not a VMImportContext; that null is still
            // passed to GetPlannedSystem below.
            VMImportContext importContext = context as VMImportContext;

            errors = string.Empty;

            // Only conflicts in the Snapshots category that name a source snapshot are handled
            // here; anything else fails before any WMI call is made.
            if (manager == null || conflict == null || conflict.Category != CompatibilityCategory.Snapshots || context == null || string.IsNullOrEmpty(conflict.Source))
            {
                Tracer.TraceError("HyperVManager.FixupSnapshotError: invalid compatibility entity.");
                return false;
            }

            bool success = true;
            // The proposed value is the snapshot folder; a non-string or empty value skips the
            // import step and goes straight to destroying the snapshot.
            string value = conflict.ProposedValue as string;

            using (ManagementObject vsms = manager.GetManagementService(@"Msvm_VirtualSystemManagementService", manager.Scope))
            {
                // Move existing snapshots in files to the new location
                if (!string.IsNullOrEmpty(value))
                {
                    using (ManagementObject plannedSystem = manager.GetPlannedSystem(importContext))
                    {
                        using (ManagementBaseObject inParams = vsms.GetMethodParameters(importSnapshotDefinitionsMethod))
                        {
                            // The parameter object is already open at this point, and the using
                            // blocks dispose it on this early return.
                            if (plannedSystem == null)
                            {
                                Tracer.TraceError("HyperVManager.FixupSnapshotError: failed to obtain planned system.");
                                return false;
                            }

                            inParams["PlannedSystem"] = plannedSystem;
                            inParams["SnapshotFolder"] = value;

                            using (ManagementBaseObject outParams = vsms.InvokeMethod(importSnapshotDefinitionsMethod, inParams, null))
                            {
                                // Started means the service queued a job whose outcome
                                // JobCompleted reports, filling errors on failure. Completed
                                // leaves success at true. Any other code is a failure. For
                                // example, a return of Started whose job then fails sets success
                                // to false, which also skips the destroy step below.
                                if ((ReturnCode)outParams[returnValueParam] == ReturnCode.Started)
                                {
                                    success = manager.JobCompleted(outParams, ref errors);
                                }
                                else if ((ReturnCode)outParams[returnValueParam] != ReturnCode.Completed)
                                {
                                    success = false;
                                    Tracer.TraceError("HyperVManager.FixupSnapshotError failed, error code {0}", outParams[returnValueParam]);
                                }
                            }
                        }
                    }
                }

                // Destroy all broken snapshots
                if (success)
                {
                    // The destroy call goes to the snapshot service, not the virtual system
                    // management service used for the import.
                    using (ManagementObject virMgmtSnapshotService = manager.GetManagementService(snapshotServiceClassName, manager.Scope))
                    {
                        using (ManagementBaseObject inParams = virMgmtSnapshotService.GetMethodParameters(destroySnapshotMethod))
                        {
                            // AffectedSnapshot takes the conflict's source path as it stands.
                            inParams["AffectedSnapshot"] = conflict.Source;

                            using (ManagementBaseObject outParams = virMgmtSnapshotService.InvokeMethod(destroySnapshotMethod, inParams, null))
                            {
                                if ((ReturnCode)outParams[returnValueParam] == ReturnCode.Started)
                                {
                                    success = manager.JobCompleted(outParams, ref errors);
                                }
                                else if ((ReturnCode)outParams[returnValueParam] != ReturnCode.Completed)
                                {
                                    success = false;
                                    // InvalidState is the one failure code that gets a user-facing
                                    // message; other codes leave errors as they were and are only
                                    // traced.
                                    if (ReturnCode.InvalidState == (ReturnCode)outParams[returnValueParam])
                                    {
                                        errors = AssemblyResources.Resource.ErrorInvalidStateToDelete;
                                    }
                                    Tracer.TraceError("HyperVManager.FixupSnapshotError failed, error code {0}", outParams[returnValueParam]);
                                }
                            }
                        }
                    }
                }
            }

            return success;
        }

        /// <summary>
        /// Returns the first MsVM_VirtualSystemSettingData instance related to the given object, or
        /// null when there is none. The collection is disposed on return, but the returned object
        /// is not, so the caller owns it.
        /// </summary>
        static ManagementObject GetRelatedSystemSettings(ManagementObject conflict)
        {
            using (ManagementObjectCollection settingsCollection = conflict.GetRelated("MsVM_VirtualSystemSettingData"))
            {
                foreach (ManagementObject obj in settingsCollection)
                {
                    return obj;
                }
            }

            return null;
        }

        /// <summary>
        /// Walks the context's conflicts and clears saved state on the virtual system behind each
        /// matching conflict, stopping at the first failure. The filter picks conflicts that are
        /// not fixed and whose category is not SavedState. Returns false for a null context or an
        /// empty conflict list, and true once every match is processed. The error text from each
        /// deletion is dropped.
        /// </summary>
        bool DeleteSavedStateFromConflicts(MigrationContext context)
        {
            if (context == null || context.Conflicts == null || context.Conflicts.Length == 0)
            {
                return false;
            }

            foreach (CompatibilityConflict conflict in context.Conflicts)
            {
                if (conflict.Category != CompatibilityCategory.SavedState && !conflict.IsFixed)
                {
                    using (ManagementObject conflictOb = new ManagementObject(conflict.Source))
                    {
                        // GetRelatedSystemSettings may return null; the using statement accepts
                        // null, but the property read that follows needs an object.
                        using (ManagementObject settingsOb = GetRelatedSystemSettings(conflictOb))
                        {
                            // IsSaved is checked here as well as inside DeleteSavedState, so an
                            // unsaved system makes no call at all.
                            if (settingsOb.GetPropertyValue<bool>("IsSaved"))
                            {
                                string errors;
                                if (!this.DeleteSavedState(settingsOb, out errors))
                                {
                                    return false;
                                }
                            }
                        }
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Clears the saved state of one virtual system through the snapshot service's clear-state
        /// method. The object must be an Msvm_VirtualSystemSettingData instance, compared without
        /// case. An object with IsSaved false returns true at once with no WMI call. On failure
        /// errors can hold job text, and the return code is traced.
        /// </summary>
        bool DeleteSavedState(ManagementObject settingsObj, out string errors)
        {
            errors = string.Empty;
            // A settings object with no path, or one of another class, is rejected before any
            // service call.
            if (settingsObj.Path == null || !string.Equals(settingsObj.Path.ClassName, "Msvm_VirtualSystemSettingData", StringComparison.OrdinalIgnoreCase))
            {
                Tracer.TraceError("HyperVManager.FixupSavedStateError: unexpected class.");
                return false;
            }

            bool saved = settingsObj.GetPropertyValue<bool>("IsSaved");
            if (!saved)
            {
                return true;
            }

            // Destroy saved state...
            bool success;
            using (ManagementObject snapshotService = this.GetManagementService(snapshotServiceClassName, this.Scope))
            {
                using (ManagementBaseObject inParams = snapshotService.GetMethodParameters(HyperVManager.clearSnapshotStateMethod))
                {
                    inParams[HyperVManager.snapshotSettingDataProperty] = settingsObj;

                    using (ManagementBaseObject outParams = snapshotService.InvokeMethod(HyperVManager.clearSnapshotStateMethod, inParams, null))
                    {
                        // Started waits on the job; Completed succeeds at once; any other code
                        // fails and is traced under the FixupSavedStateError name.
                        if ((ReturnCode)outParams[HyperVManager.returnValueParam] == ReturnCode.Started)
                        {
                            success = this.JobCompleted(outParams, ref errors);
                        }
                        else if ((ReturnCode)outParams[HyperVManager.returnValueParam] == ReturnCode.Completed)
                        {
                            success = true;
                        }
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
        /// Reports progress to the job's worker and tells the caller whether to keep going. Values
        /// above 100 are capped, so 150 is sent as 100, while values below zero pass through
        /// unchanged. Returns false when there is no job or worker, or when cancellation was
        /// requested after the report is sent.
        /// </summary>
        static bool ReportBackgroundJobProgress(BackgroundJob job, int progress)
        {
            if (job == null || job.Worker == null)
            {
                return false;
            }

            job.Worker.ReportProgress(Math.Min(100, progress));
            if (job.WasCancelRequested)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Fills an FcAdapter from an existing port setting object: the four WWN values, its WMI
        /// path, and the switch pool name read from the allocation setting record whose Parent is
        /// that path. It then marks the adapter Existing. Returns false only for null arguments.
        /// </summary>
        bool InitializeFcAdapter(FcAdapter adapter, ManagementObject portSetting)
        {
            if (adapter == null || portSetting == null)
            {
                return false;
            }

            adapter.VirtualPortWWNN  = portSetting.GetPropertyValue<string>(virtualPortWWNNProperty);
            adapter.VirtualPortWWPN  = portSetting.GetPropertyValue<string>(virtualPortWWPNProperty);
            adapter.SecondaryWWNN    = portSetting.GetPropertyValue<string>(secondaryWWNNProperty);
            adapter.SecondaryWWPN    = portSetting.GetPropertyValue<string>(secondaryWWPNProperty);
            adapter.Path             = portSetting.Path.Path;

            // resolve existing pool id;
            string queryString       = string.Format("SELECT * FROM {0} WHERE Parent='{1}'", fcPortAllocationSettingsDataName, adapter.Path.Replace("\\", "\\\\").Replace("'", "\\'"));
            ObjectQuery query        = new ObjectQuery(queryString);
            using(ManagementObjectSearcher searcher = new ManagementObjectSearcher(this.Scope, query))
            {
                // Each match overwrites FcSwitchName, so with several matches the last one wins;
                // with none, FcSwitchName keeps its previous value.
                foreach (ManagementObject setting in searcher.Get())
                {
                    using (setting)
                    {
                        adapter.FcSwitchName = setting.GetPropertyValue<string>(poolIDProperty);
                    }
                }
            }

            adapter.Status           = DeviceStatus.Existing;

            return true;
        }

        /// <summary>
        /// Adds a new Fibre Channel adapter to a virtual system. The port settings are built from
        /// the default resource allocation template and added first, and their new path is stored
        /// in adapter.Path. Then an allocation setting record linking that port to a pool is
        /// created. If the second step fails, the port just added is removed again so no half-made
        /// adapter is left. On success the adapter is marked Existing.
        /// </summary>
        bool AddFcAdapter(ManagementObject managementService, ManagementObject computerSystem, FcAdapter adapter, ref string errors)
        {
            if (managementService == null || computerSystem == null || adapter == null)
            {
                return false;
            }

            string settingPath, allocationPath;
            using (ManagementObject settings = GetResourceAllocationsettingDataDefault(this.Scope, adapter.ResourceType, adapter.ResourceSubtypeV2, adapter.OtherResourceType))
            {
                InitializeFcPortSettings(settings, adapter);
                settings["ElementName"] = "Fibre Channel Adapter";

                // AddResourceSettings takes each setting as CIM DTD 2.0 XML text, one string per
                // resource.
                string[] massiveXmlSettings = new string[] { settings.GetText(TextFormat.CimDtd20) };

                bool success = false;
                settingPath = AddResourceSettings(managementService, computerSystem.Path.Path, massiveXmlSettings, settings.ClassPath.RelativePath, ref success, ref errors);
                if (!success || string.IsNullOrEmpty(settingPath))
                {
                    Tracer.TraceError("HyperVManager.AddFcAdapter: failed to add adapter resource.");
                    return false;
                }

                // adapter.Path must be set before the allocation step: it is the Parent of the
                // allocation record and the path DeleteFcAdapter removes during rollback.
                adapter.Path = settingPath;

                allocationPath = CreateFcPortResourceAllocationSettings(managementService, settingPath, computerSystem.Path.Path, adapter, ref errors);
                if (string.IsNullOrEmpty(allocationPath))
                {
                    Tracer.TraceError("HyperVManager.AddFcAdapter: failed to add adapter allocation settings resources.");
                    DeleteFcAdapter(managementService, computerSystem, adapter, ref errors);
                    return false;
                }
            }
            adapter.Status = DeviceStatus.Existing;
            return true;
        }

        /// <summary>
        /// Writes an adapter's current values to its existing records. The port settings at
        /// adapter.Path are reloaded, given the adapter's WWN values and saved. The allocation
        /// record is then found, or created if missing. An existing record gets its PoolID set to
        /// FcSwitchName and is saved. A newly created one already carries FcSwitchName, so it needs
        /// no second write. Any failed step returns false and leaves Status as it was.
        /// </summary>
        bool UpdateFcAdapter(ManagementObject managementService, ManagementObject computerSystem, FcAdapter adapter, ref string errors)
        {
            if (managementService == null || computerSystem == null || adapter == null)
            {
                return false;
            }

            ManagementObject allocationSettings = null;
            string allocationPath;

            using (ManagementObject settings = new ManagementObject(adapter.Path))
            {
                InitializeFcPortSettings(settings, adapter);

                string[] massiveXmlSettings = new string[] { settings.GetText(TextFormat.CimDtd20) };

                if (!ModifyResourceSettings(managementService, massiveXmlSettings, ref errors))
                {
                    Tracer.TraceError("HyperVManager.UpdateFcAdapter: failed to update fc port settings.");
                    return false;
                }

                // allocationSettings is non-null only when an existing record was found; the
                // method then hands ownership of it to this code, which disposes it below.
                allocationPath = GetFcPortResourceAllocationSettings(managementService, computerSystem, adapter, ref errors, out allocationSettings);
                if (string.IsNullOrEmpty(allocationPath))
                {
                    Tracer.TraceError("HyperVManager.UpdateFcAdapter: failed to obtain adapter allocation settings resources.");
                    return false; 
                }

                if (allocationSettings != null)
                {
                    using (allocationSettings)
                    {
                        allocationSettings[poolIDProperty] = adapter.FcSwitchName;

                        massiveXmlSettings = new string[] { allocationSettings.GetText(TextFormat.CimDtd20) };

                        if (!ModifyResourceSettings(managementService, massiveXmlSettings, ref errors))
                        {
                            Tracer.TraceError("HyperVManager.UpdateFcAdapter: failed to update adapter resource allocation settings.");
                            return false;
                        }
                    }
                }
            }
            adapter.Status = DeviceStatus.Existing;

            return true;
        }

        /// <summary>
        /// Removes the adapter's port settings by path. On success it clears only the Existing
        /// flag, keeping any other status bits, so Existing|Modified would become Modified. Returns
        /// false for a null adapter or a failed removal.
        /// </summary>
        bool DeleteFcAdapter(ManagementObject managementService, ManagementObject computerSystem, FcAdapter adapter, ref string errors)
        {
            if (adapter == null)
                return false;
            bool result = RemoveResourceSettings(adapter.Path, ref errors);
            if (result)
                adapter.Status &= ~DeviceStatus.Existing;

            return result;
        }

        /// <summary>
        /// Copies the adapter's node and port WWNs, primary and secondary, onto a settings object.
        /// Nothing is sent to WMI; callers serialize and submit the object afterwards. Null
        /// arguments are ignored.
        /// </summary>
        void InitializeFcPortSettings(ManagementObject settings, FcAdapter adapter)
        {
            if (settings == null || adapter == null)
            {
                return;
            }

            settings[virtualPortWWNNProperty] = adapter.VirtualPortWWNN;
            settings[virtualPortWWPNProperty] = adapter.VirtualPortWWPN;
            settings[secondaryWWNNProperty] = adapter.SecondaryWWNN;
            settings[secondaryWWPNProperty] = adapter.SecondaryWWPN;
        }

        /// <summary>
        /// Creates the allocation record that ties a port to a pool and returns its new path, or
        /// null on failure. The pool is looked up by FcSwitchName when one is set; otherwise the
        /// primordial Fibre Channel pool is used. The pool's own allocation template is filled with
        /// Parent set to the port settings path and PoolID set to the switch name, then added under
        /// definedSystemPath.
        /// </summary>
        string CreateFcPortResourceAllocationSettings(ManagementObject managementService, string portSettingsPath, string definedSystemPath, FcAdapter adapter, ref string errors)
        {
            if (managementService == null || adapter == null)
            {
                return null;
            }

            ManagementObject poolObj;
            if (!string.IsNullOrEmpty(adapter.FcSwitchName))
            {
                poolObj = this.GetPoolObjectById(adapter.FcSwitchName);
            }
            else
            {
                poolObj = GetPrimordialPool(ResourceType.FibreChannelConnection);
            }

            // The using statement accepts a null pool, so a missing pool still reaches the null
            // check and returns null without a dispose error.
            using (poolObj)
            {
                if (poolObj == null)
                    return null;

                ManagementObject allocationSetting;

                using (allocationSetting = this.GetPoolResourceAllocationsettingData(poolObj))
                {
                    allocationSetting["ElementName"] = "Fibre Channel Adapter";
                    allocationSetting["Parent"] = portSettingsPath;
                    // When no switch name is set, the primordial pool was chosen above, and PoolID
                    // is written as that null or empty name.
                    allocationSetting[poolIDProperty] = adapter.FcSwitchName;

                    string[] massiveXmlSettings = new string[] { allocationSetting.GetText(TextFormat.CimDtd20) };

                    bool success = false; 
                    string settingPath =  AddResourceSettings(managementService, definedSystemPath, massiveXmlSettings, allocationSetting.ClassPath.RelativePath, ref success, ref errors);
                    return success ? settingPath : null;
                }
            }
        }

        /// <summary>
        /// Returns the path of the adapter's allocation record, reusing one that exists or creating
        /// it otherwise. When one exists it is also handed back through
        /// existingAllocationSettingsObj, which the caller must dispose. When one is created the
        /// out value stays null. Null arguments or an adapter without a path give null.
        /// </summary>
        string GetFcPortResourceAllocationSettings(ManagementObject managementService, ManagementObject definedSystem, FcAdapter adapter, ref string errors, out ManagementObject existingAllocationSettingsObj)
        {
            existingAllocationSettingsObj = null;

            if (definedSystem == null || adapter == null || string.IsNullOrEmpty(adapter.Path) || managementService == null)
            {
                return null;
            }

            ManagementObject allocationSettings;
            if ((allocationSettings = this.GetFcPortAllocationSettings(adapter)) != null)
            {
                existingAllocationSettingsObj = allocationSettings;

                return allocationSettings.Path.Path;
            }

            return CreateFcPortResourceAllocationSettings(managementService, adapter.Path, definedSystem.Path.Path, adapter, ref errors);
        }

        /// <summary>
        /// Finds the first allocation record whose Parent equals the adapter's path, with the same
        /// WQL escaping used in InitializeFcAdapter. Returns null when none exists. The returned
        /// object is not disposed here, so the caller owns it.
        /// </summary>
        ManagementObject GetFcPortAllocationSettings(FcAdapter adapter)
        {
            if (adapter == null)
            {
                return null;
            }

            string queryString = string.Format("SELECT * FROM {0} WHERE Parent='{1}'", fcPortAllocationSettingsDataName, adapter.Path.Replace("\\", "\\\\").Replace("'", "\\'"));
            ObjectQuery query = new ObjectQuery(queryString);

            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(this.Scope, query))
            {
                foreach (ManagementObject setting in searcher.Get())
                {
                    return setting;
                }
            }

            return null;
        }

        /// <summary>
        /// Creates a resource pool through the pool configuration service and, on success, stores
        /// the new pool's path in pool.Path. The pool settings carry the name as Notes, PoolID,
        /// type and subtype. The parent is pool.Parent, or the primordial pool of the same type
        /// when no parent is set. A successful return without a pool path still counts as failure.
        /// </summary>
        bool CreateResourcePool<T>(T pool, ref string errors) where T : ResourcePool
        {
            bool isSuccessful;
            using (ManagementBaseObject inputParams = this.ResourcePoolConfigurationService.GetMethodParameters(createPoolMethod))
            {
                using (ManagementClass poolSettingClass = new ManagementClass(this.Scope, new ManagementPath("Msvm_ResourcePoolSettingData"), null))
                {
                    using (ManagementObject poolSetting = poolSettingClass.CreateInstance())
                    {
                        poolSetting[propertyNotes] = pool.Name;
                        poolSetting[poolIDProperty] = pool.PoolID;
                        poolSetting["ResourceType"] = (int)pool.ResourceType;
                        poolSetting["ResourceSubType"] = pool.ResourceSubtype;

                        inputParams[poolSettingsParam] = poolSetting.GetText(TextFormat.CimDtd20);
                    }
                }

                ManagementObject allocationSetting = null;
                // For Fibre Channel pools on a non-server host, the allocation settings come from
                // the default capabilities setting rather than from a fresh instance filled with
                // the pool's values, so the pool's ID, name and host resources are not set on it.
                if (pool.ResourceType == ResourceType.FibreChannelConnection && !IsServer)
                {
                    allocationSetting = this.GetSettingDefineCapabilities(ResourceType.FibreChannelConnection, ValueRole.Default, ValueRange.Default); 
                }
                else
                {
                    using (ManagementClass allocationSettingClass = new ManagementClass(this.Scope, new ManagementPath(pool.ResourceAllocationSettingDataClass), null))
                    {
                        allocationSetting = allocationSettingClass.CreateInstance();
                        SetPoolAllocationSettings(allocationSetting, pool);
                    }
                }
                using (allocationSetting)
                {
                    inputParams["AllocationSettings"] = new string[] { allocationSetting.GetText(TextFormat.CimDtd20) };
                }

                // When the primordial pool cannot be found, GetPrimordialPoolPath yields null and
                // the array holds that null.
                inputParams["ParentPools"] = new string[] { string.IsNullOrEmpty(pool.Parent) ? GetPrimordialPoolPath(pool.ResourceType) : pool.Parent };

                using (ManagementBaseObject outputParams = ResourcePoolConfigurationService.InvokeMethod(createPoolMethod, inputParams, null))
                {
                    if ((ReturnCode)outputParams[returnValueParam] == ReturnCode.Started)
                    {
                        isSuccessful = this.JobCompleted(outputParams, ref errors);
                    }
                    else if ((ReturnCode)outputParams[returnValueParam] == ReturnCode.Completed)
                    {
                        isSuccessful = true;
                    }
                    else
                    {
                        isSuccessful = false;
                        Tracer.TraceError("HyperVManager.CreateResourcePool failed, error code {0}", outputParams[returnValueParam]);
                    }

                    if (isSuccessful)
                    {
                        // populate path to the created pool
                        string poolPath = outputParams["Pool"] as string;
                        if (string.IsNullOrEmpty(poolPath))
                        {
                            isSuccessful = false;
                            Tracer.TraceError("HyperVManager.CreateResourcePool: failed to obtain the resulting pool path");
                        }
                        else
                        {
                            pool.Path = poolPath;
                        }
                    }
                }
            }

            return isSuccessful;
        }

        /// <summary>
        /// Applies a pool change in two calls: settings first, then allocations. A failure in the
        /// settings call skips the allocation call. A failure in the second call leaves the first
        /// one already applied.
        /// </summary>
        bool ModifyResourcePool<T>(T pool, ref string errors) where T : ResourcePool
        {
            if (!this.ModifyPoolSettings(pool, ref errors))
            {
                return false;
            }

            return this.ModifyPoolAllocations(pool, ref errors);
        }

        /// <summary>
        /// Updates only the pool's name, sent as Notes, and its PoolID on the pool at pool.Path.
        /// Type and subtype are not sent here, since they are supplied by ModifyPoolAllocations.
        /// </summary>
        bool ModifyPoolSettings<T>(T pool, ref string errors) where T : ResourcePool
        {
            bool isSuccessful;
            using (ManagementBaseObject inputParams = this.ResourcePoolConfigurationService.GetMethodParameters(modifyPoolSettingsMethod))
            {
                inputParams["ChildPool"] = pool.Path;
                using (ManagementClass poolSettingClass = new ManagementClass(this.Scope, new ManagementPath("Msvm_ResourcePoolSettingData"), null))
                {
                    using (ManagementObject poolSetting = poolSettingClass.CreateInstance())
                    {
                        poolSetting[propertyNotes] = pool.Name;
                        poolSetting[poolIDProperty] = pool.PoolID;

                        inputParams[poolSettingsParam] = poolSetting.GetText(TextFormat.CimDtd20);
                    }
                }

                using (ManagementBaseObject outputParams = ResourcePoolConfigurationService.InvokeMethod(modifyPoolSettingsMethod, inputParams, null))
                {
                    if ((ReturnCode)outputParams[returnValueParam] == ReturnCode.Started)
                    {
                        isSuccessful = this.JobCompleted(outputParams, ref errors);
                    }
                    else if ((ReturnCode)outputParams[returnValueParam] == ReturnCode.Completed)
                    {
                        isSuccessful = true;
                    }
                    else
                    {
                        isSuccessful = false;
                        Tracer.TraceError("HyperVManager.ModifyPoolSettings failed, error code {0}", outputParams[returnValueParam]);
                    }
                }
            }

            return isSuccessful;
        }

        /// <summary>
        /// Sends new allocation settings and the parent pool for the pool at pool.Path. When
        /// pool.AllocationSettings holds a path, that existing record is loaded and overwritten
        /// with the pool's values; otherwise a new instance of the pool's allocation class is
        /// filled. The same Fibre Channel non-server exception as in CreateResourcePool applies.
        /// </summary>
        bool ModifyPoolAllocations<T>(T pool, ref string errors) where T : ResourcePool
        {
            bool isSuccessful;
            using (ManagementBaseObject inputParams = this.ResourcePoolConfigurationService.GetMethodParameters(modifyPoolResourcesMethod))
            {
                inputParams["ChildPool"] = pool.Path;

                ManagementObject allocationSetting = null;
                if (pool.ResourceType == ResourceType.FibreChannelConnection && !IsServer)
                {
                    allocationSetting = this.GetSettingDefineCapabilities(ResourceType.FibreChannelConnection, ValueRole.Default, ValueRange.Default); 
                }
                else
                {
                    using (ManagementClass allocationSettingClass = new ManagementClass(this.Scope, new ManagementPath(pool.ResourceAllocationSettingDataClass), null))
                    {
                        allocationSetting = string.IsNullOrEmpty(pool.AllocationSettings) ? allocationSettingClass.CreateInstance() : new ManagementObject(pool.AllocationSettings);
                        SetPoolAllocationSettings(allocationSetting, pool);
                    }
                }
                using (allocationSetting)
                {
                    inputParams["AllocationSettings"] = new string[] { allocationSetting.GetText(TextFormat.CimDtd20) };
                }

                // As on creation, a pool with no Parent is placed under the primordial pool of its
                // type.
                inputParams["ParentPools"] = new string[] { string.IsNullOrEmpty(pool.Parent) ? GetPrimordialPoolPath(pool.ResourceType) : pool.Parent };

                using (ManagementBaseObject outputParams = ResourcePoolConfigurationService.InvokeMethod(modifyPoolResourcesMethod, inputParams, null))
                {
                    if ((ReturnCode)outputParams[returnValueParam] == ReturnCode.Started)
                    {
                        isSuccessful = this.JobCompleted(outputParams, ref errors);
                    }
                    else if ((ReturnCode)outputParams[returnValueParam] == ReturnCode.Completed)
                    {
                        isSuccessful = true;
                    }
                    else
                    {
                        isSuccessful = false;
                        Tracer.TraceError("HyperVManager.ModifyPoolAllocations failed, error code {0}", outputParams[returnValueParam]);
                    }
                }
            }

            return isSuccessful;
        }

        /// <summary>
        /// Deletes the pool at pool.Path through the pool configuration service, following the
        /// usual Started, Completed or traced-failure handling. The pool object itself is not
        /// changed.
        /// </summary>
        bool DeleteResourcePool<T>(T pool, ref string errors) where T : ResourcePool
        {
            bool isSuccessful;
            using (ManagementBaseObject inputParams = this.ResourcePoolConfigurationService.GetMethodParameters(deletePoolMethod))
            {
                inputParams["Pool"] = pool.Path;

                using (ManagementBaseObject outputParams = this.ResourcePoolConfigurationService.InvokeMethod(deletePoolMethod, inputParams, null))
                {
                    if ((ReturnCode)outputParams[returnValueParam] == ReturnCode.Started)
                    {
                        isSuccessful = this.JobCompleted(outputParams, ref errors);
                    }
                    else if ((ReturnCode)outputParams[returnValueParam] == ReturnCode.Completed)
                    {
                        isSuccessful = true;
                    }
                    else
                    {
                        isSuccessful = false;
                        Tracer.TraceError("HyperVManager.DeleteResourcePool failed, error code {0}", outputParams[returnValueParam]);
                    }
                }
            }

            return isSuccessful;
        }

        /// <summary>
        /// Returns the path of the first primordial pool for the resource type, or null when none
        /// is found. The type is matched by its integer value, formatted with the invariant
        /// culture, and the pool object is disposed before returning.
        /// </summary>
        string GetPrimordialPoolPath(ResourceType resourceType)
        {
            ObjectQuery poolQuery = new ObjectQuery(string.Format(CultureInfo.InvariantCulture,
                "SELECT * FROM Msvm_ResourcePool WHERE ResourceType='{0}' AND Primordial='True'", (int)resourceType));
            using (ManagementObjectSearcher poolSearcher = new ManagementObjectSearcher(this.Scope, poolQuery))
            {
                foreach (ManagementObject pool in poolSearcher.Get())
                {
                    using (pool)
                    {
                        return pool.Path.Path;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Same query as GetPrimordialPoolPath, but returns the live pool object, which the caller
        /// must dispose.
        /// </summary>
        ManagementObject GetPrimordialPool(ResourceType resourceType)
        {
            ObjectQuery poolQuery = new ObjectQuery(string.Format(CultureInfo.InvariantCulture,
                "SELECT * FROM Msvm_ResourcePool WHERE ResourceType='{0}' AND Primordial='True'", (int)resourceType));
            using (ManagementObjectSearcher poolSearcher = new ManagementObjectSearcher(this.Scope, poolQuery))
            {
                foreach (ManagementObject pool in poolSearcher.Get())
                {
                    return pool;
                }
            }

            return null;
        }

        /// <summary>
        /// Returns the pool with its chain of ancestors, root first. It follows Parent paths
        /// through pools, matching Path without case, and stops at the first parent it cannot find.
        /// For example, C with parent B, whose parent is A, gives A, B, C. A pool without a parent
        /// gives just itself; null arguments give null.
        /// </summary>
        static IEnumerable<T> GetParentsAndPool<T>(IEnumerable<T> pools, T pool) where T : ResourcePool
        {
            if (pools == null || pool == null)
            {
                return null;
            }

            if (string.IsNullOrEmpty(pool.Parent))
            {
                return new T[] {pool};
            }

            List<T> collection = new List<T>();
            string parentPath = pool.Parent;
            while (!String.IsNullOrEmpty(parentPath))
            {
                T currentNode = pools.FirstOrDefault(p => string.Equals(p.Path, parentPath, StringComparison.OrdinalIgnoreCase));
                if (currentNode == null)
                    break;
                // Inserting at the front builds the list from the root down while the walk climbs
                // from the pool up.
                collection.Insert(0, currentNode);
                parentPath = currentNode.Parent;
            }

            collection.Add(pool);
            return collection;
        }

        /// <summary>
        /// Returns the pool's whole subtree with descendants before their parents, depth first in
        /// child order. For example, P with children X and Y, where X has child Z, gives Z, X, Y,
        /// P. A child path not present in pools is reported through ExceptionPolicy.RaiseException.
        /// Null arguments give null.
        /// </summary>
        static IEnumerable<T> GetChildrenAndPool<T>(IEnumerable<T> pools, T pool) where T : ResourcePool
        {
            if (pools == null || pool == null)
            {
                return null;
            }

            if (pool.Children == null || pool.Children.Length == 0)
            {
                return new T[] {pool};
            }

            List<T> collection = new List<T>();
            foreach (string child in pool.Children)
            {
                T currentNode = pools.FirstOrDefault(p => string.Equals(p.Path, child, StringComparison.OrdinalIgnoreCase));
                if (currentNode == null)
                {
                    ExceptionPolicy.RaiseException(new InvalidOperationException("Invalid pools collection"));
                }

                collection.AddRange(GetChildrenAndPool(pools, currentNode));
            }

            collection.Add(pool);
            return collection;
        }

        /// <summary>
        /// Points each child listed in pool.Children back at pool.Path by calling SetParentQuick on
        /// the matching entry in pools. Children not found in pools are skipped, and null arguments
        /// or a null child list do nothing.
        /// </summary>
        static void UpdateChildren<T>(IEnumerable<T> pools, T pool) where T : ResourcePool
        {
            if (pools == null || pool == null || pool.Children == null)
            {
                return;
            }

            foreach (string child in pool.Children)
            {
                T currentNode = pools.FirstOrDefault(p => string.Equals(p.Path, child, StringComparison.OrdinalIgnoreCase));
                if (currentNode != null)
                {
                    currentNode.SetParentQuick(pool.Path);
                }
            }
        }

        /// <summary>
        /// Copies the pool's ID, name, type, subtype and host resources onto an allocation setting
        /// object. This is used both when creating a pool and when changing its allocations.
        /// </summary>
        static void SetPoolAllocationSettings<T>(ManagementObject allocationSetting, T pool) where T : ResourcePool
        {
            allocationSetting[poolIDProperty] = pool.PoolID;
            allocationSetting["ElementName"] = pool.Name;
            allocationSetting["ResourceType"] = (int)pool.ResourceType;
            allocationSetting["ResourceSubType"] = pool.ResourceSubtype;
            // CFR 279202
            // NULL for empty arrays. It causes problems when deserializing PoolResource objects
            allocationSetting[hostResourceProperty] = (pool.Resources == null) ? new string[] { } : pool.Resources;
        }

        /// <summary>
        /// Moves a WMI path from the \root\virtualization namespace into \root\virtualization\v2.
        /// For example, \\HOST\root\virtualization:Msvm_X becomes
        /// \\HOST\root\virtualization\v2:Msvm_X. Empty paths, paths already in v2, and paths
        /// outside that namespace are returned as they are. The match is case-sensitive, and
        /// Replace rewrites every occurrence.
        /// </summary>
        static string PathInV2NameSpace(string path)
        {
            if (string.IsNullOrEmpty(path) 
                || path.IndexOf("\\root\\virtualization\\v2") >= 0 
                || path.IndexOf("\\root\\virtualization") < 0 )
            {
                return path;
            }
        
            return path.Replace("\\root\\virtualization","\\root\\virtualization\\v2");
        }

        /// <summary>
        /// True when VersionInfo is at least 6.2. CompareTo returns zero or less when the 6.2 value
        /// is not greater than VersionInfo.
        /// </summary>
        bool IsHyperV3()
        {
            return new PlatformVersionInfo(6, 2).CompareTo(VersionInfo) <= 0;
        }

        /// <summary>
        /// Fills the values of the given hashtable's keys from the first
        /// Msvm_VirtualSystemManagementServiceSettingData instance in scope, using each key as a
        /// property name. Returns true once one instance is read. It returns false for a null or
        /// empty table, and when no instance exists, in which case the table is left unchanged.
        /// </summary>
        bool GetManagementServiceSetting(Hashtable settings, ManagementScope scope)
        {
            if (settings == null || settings.Count == 0)
            {
                Tracer.TraceError("HyperVManager.GetManagementServiceSetting: invalid properties to obtain.");
                return false;
            }

            ObjectQuery query = new ObjectQuery("SELECT * FROM Msvm_VirtualSystemManagementServiceSettingData");
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query))
            {
                foreach (ManagementObject setting in searcher.Get())
                {
                    using (setting)
                    {
                        // The keys are copied to an array first, because setting a value through
                        // the Hashtable indexer while enumerating Keys would invalidate the
                        // enumerator.
                        string[] keys = new string[settings.Count];
                        settings.Keys.CopyTo(keys, 0);
                        foreach(string key in keys)
                        {
                            settings[key] = setting[key];
                        }

                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Shifts an action value down by 2 when it is 2 or more, so 3 becomes 1; values below 2
        /// pass through unchanged, so 1 stays 1.
        /// </summary>
        static int ConvertToLegacyAction(int action)
        {
            return action >= 2 ? action - 2 : action;
        }

        /// <summary>
        /// Reads an action from an enum or int property value and shifts it up by 2, so 1 becomes
        /// 3. A null value, or one of any other type, counts as 0 and gives 2. For any int of 0 or
        /// more, ConvertToLegacyAction reverses this.
        /// </summary>
        static int ConvertFromLegacyAction(object actionProperty)
        {
            int action = 0;
            Type type = null;
            if (actionProperty != null)
            {
                type = actionProperty.GetType();
                if (type != null && type.IsEnum)
                {
                    action = (int)Convert.ChangeType(actionProperty, typeof(int), CultureInfo.InvariantCulture);
                }
                else if(type != null && type == typeof(int))
                {
                    action = (int) actionProperty;
                }
            }

            return action + 2;
        }

    }
}
