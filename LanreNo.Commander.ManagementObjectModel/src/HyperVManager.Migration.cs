/*
 * Manages migration and replication configuration on a Hyper-V host through WMI classes reached
 * via this manager's Scope. Setting writers create a new settings-class instance, copy hashtable
 * entries into it, serialize it as CIM DTD 2.0 text and pass it to a service method. A Started
 * return is treated as an asynchronous job to await through JobCompleted, and a Completed return
 * counts as immediate success. Readers run WQL SELECT queries and map each returned object to a
 * model marked DeviceStatus.Existing with its WMI path, which the network-setting writer later
 * uses to choose between removal, update and creation. MigrateSystem runs a multi-phase flow from
 * this manager as source to the target manager held by the MigrationContext, and records
 * compatibility conflicts back into the context for the GetPlanned readers and
 * ClearMigrationErrorState.
 */
namespace LanreNo.Commander.ManagementObjectModel
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.ComponentModel;
    using System.IO;
    using System.Linq;
    using System.Management;
    using LanreNo.Diagnostic;
    using LanreNo.Diagnostic.ExceptionHandling;

    /// <summary>
    /// Represents a management object model for the HyperV management API.
    /// </summary>
    public sealed partial class HyperVManager : IDisposable
    {
        #region VirtualizationEnviroment
        /// <summary>
        /// Writes the given property name/value pairs to the migration service. It builds a fresh
        /// Msvm_VirtualSystemMigrationServiceSettingData instance, so only the keys present in the
        /// hashtable are set on it. Returns true when the service call completes at once or its job
        /// completes, and false with error taken from the method output otherwise.
        /// </summary>
        public bool SetMigrationServiceSetting(Hashtable settings, out string error)
        {
            // error starts as an empty string so that the validation failure below returns false
            // with empty text rather than an unassigned value.
            error = string.Empty;
            // Validate the input
            if (settings == null || settings.Count == 0)
            {
                // A null or empty hashtable is rejected before any WMI call is made; callers must
                // rely on the false result because error stays empty here.
                Tracer.TraceError("HyperVManager.SetMigrationServiceSetting: invalid properties to set.");
                return false;
            }

            bool success = false;

            // Fill in the input parameters
            using (ManagementBaseObject inParams = MigrationService.GetMethodParameters(HyperVManager.modifyServiceSettingsMethod))
            {
                // Get the management object 
                using (ManagementClass migrationServiceClass = new ManagementClass(
                    this.Scope, new ManagementPath("Msvm_VirtualSystemMigrationServiceSettingData"), null))
                {
                    // The instance is created on the client and only serialized; it is never put
                    // to the repository, so its values reach the host solely through the
                    // ServiceSettingData argument of the method call.
                    using (ManagementObject serviceSettings = migrationServiceClass.CreateInstance())
                    {
                        // Copy the properties to the new object
                        foreach (string key in settings.Keys)
                        {
                            // Keys are used directly as WMI property names and values are assigned
                            // as they are; iteration order does not matter because each assignment
                            // is independent of the others.
                            serviceSettings[key] = settings[key];
                        }

                        // Serialize the management object
                        inParams["ServiceSettingData"] = serviceSettings.GetText(TextFormat.CimDtd20);

                        // Invoke the method
                        using (ManagementBaseObject outParams = MigrationService.InvokeMethod(HyperVManager.modifyServiceSettingsMethod, inParams, null))
                        {
                            // The return value is read and cast again on each comparison. Started
                            // means the host queued an asynchronous job, and JobCompleted waits
                            // for that job and reports its error text through error.
                            if ((HyperVManager.ReturnCode)outParams[HyperVManager.returnValueParam] == ReturnCode.Started)
                            {
                                success = JobCompleted(outParams, ref error);
                            }
                            else if ((HyperVManager.ReturnCode)outParams[HyperVManager.returnValueParam] == ReturnCode.Completed)
                            {
                                success = true;
                            }
                            else
                            {
                                success = false;
                                // The error description output may be absent, in which case the
                                // as-cast leaves error null rather than empty.
                                error = outParams[HyperVManager.errorDescription] as string;
                                Tracer.TraceError("HyperVManager.SetMigrationServiceSetting failed, error code {0}", outParams[HyperVManager.returnValueParam]);
                            }
                        }
                    }
                }
            }
            return success;
        }

        /// <summary>
        /// Enumerates every migration network setting on the host and maps each one to a
        /// MigrationNetworkSetting tagged Existing with its WMI path; that path and status are what
        /// SetMigrationNetworkSettings later uses to route edits. A null scope yields an empty
        /// read-only list instead of a query.
        /// </summary>
        public ReadOnlyCollection<MigrationNetworkSetting> GetMigrationNetworkSettings()
        {
            List<MigrationNetworkSetting> settings = new List<MigrationNetworkSetting>();

            if (this.Scope == null)
            {
                Tracer.TraceError("HyperVManager.GetMigrationNetworkSettings: invalid scope.");
                return settings.AsReadOnly();
            }

            string wmiQuery = "SELECT * FROM Msvm_VirtualSystemMigrationNetworkSettingData";
            ObjectQuery query = new ObjectQuery(wmiQuery);
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(this.Scope, query))
            {
                foreach (ManagementObject obj in searcher.Get())
                {
                    // Each enumerated object is disposed right after its properties are copied, so
                    // the returned models hold only plain values and the path string, never live
                    // WMI objects.
                    using (obj)
                    {
                        // Status is set to Existing alone; callers add Modified or Deleted flags
                        // to it so that SetMigrationNetworkSettings can sort the entries into its
                        // three passes.
                        settings.Add(new MigrationNetworkSetting 
                        {
                            SubnetNumber = Utils.GetPropertyValue<string>(obj, HyperVManager.subnetNumberProperty),
                            PrefixLength = Utils.GetPropertyValue<byte>(obj, HyperVManager.prefixLengthProperty),
                            Metric = Utils.GetPropertyValue<int>(obj, HyperVManager.metricProperty),
                            Tags = Utils.GetPropertyValue<string[]>(obj, HyperVManager.tagsProperty),
                            Path = obj.Path.Path,
                            Status = DeviceStatus.Existing
                        });
                    }
                }
            }

            return settings.AsReadOnly();
        }

        /// <summary>
        /// Applies a client-edited list of migration networks in three passes: remove entries
        /// flagged Deleted and Existing that have a path, update entries flagged Modified and
        /// Existing that have a path, then create entries flagged Added, not Deleted and without a
        /// path. The first failing pass ends the method, so earlier passes stay applied while later
        /// ones are skipped.
        /// </summary>
        public bool SetMigrationNetworkSettings(ReadOnlyCollection<MigrationNetworkSetting> settings, out string errors)
        {
            errors = string.Empty;

            // A null or empty list is treated as a failure, not as a no-op, and errors stays
            // empty.
            if (settings == null || settings.Count == 0)
            {
                Tracer.TraceError("HyperVManager.SetMigrationNetworkSettings: invalid settings.");
                return false;
            }

            // Remove deleted settings
            IEnumerable<MigrationNetworkSetting> networkSettings = settings.Where(setting =>
            {
                // Example: a setting read by GetMigrationNetworkSettings carries Existing and a
                // path; if the user deletes it, it becomes Existing|Deleted and is removed here.
                // An entry that was Added and then Deleted never reaches the host, because it has
                // no path and the create filter excludes Deleted.
                return ((setting.Status & DeviceStatus.Deleted) == DeviceStatus.Deleted) &&
                       ((setting.Status & DeviceStatus.Existing) == DeviceStatus.Existing) &&
                       (!string.IsNullOrEmpty(setting.Path));
            });
            // The Where query is deferred, so Any and ToArray each evaluate the predicate over
            // settings again; this only reads the entries and does not change them.
            if (networkSettings.Any())
            {
                if (!this.RemoveSettings(networkSettings.ToArray(), ref errors))
                {
                    return false;
                }
            }

            // Update existing settings
            networkSettings = settings.Where(setting =>
            {
                // Only entries that already exist on the host, proven by a non-empty path, can be
                // updated; Modified alone is not enough.
                return ((setting.Status & DeviceStatus.Modified) == DeviceStatus.Modified) &&
                       ((setting.Status & DeviceStatus.Existing) == DeviceStatus.Existing) &&
                       (!string.IsNullOrEmpty(setting.Path));
            });
            if (networkSettings.Any())
            {
                if (!this.SetSettings(networkSettings.ToArray(), HyperVManager.updateNetworkSettingsMethod, ref errors))
                {
                    return false;
                }
            }

            // Create new settings
            networkSettings = settings.Where(setting =>
            {
                // New entries are recognised by the absence of a path, since only objects read
                // from the host are given one.
                return ((setting.Status & DeviceStatus.Added) == DeviceStatus.Added) &&
                       ((setting.Status & DeviceStatus.Deleted) != DeviceStatus.Deleted) &&
                       string.IsNullOrEmpty(setting.Path);
            });
            if (networkSettings.Any())
            {
                // Updates and creations share SetSettings and differ only in the service method
                // name passed to it.
                if (!this.SetSettings(networkSettings.ToArray(), HyperVManager.addNetworkSettingsMethod, ref errors))
                {
                    return false;
                }
            }

            // true is also returned when no entry matched any filter, so a list of unchanged
            // entries succeeds without any WMI call.
            return true;
        }

        /// <summary>
        /// Clears the error state information after migration
        /// </summary>
        /// <param name="migrationContext">Migration context</param>
        /// <returns>true if success; otherwise false</returns>
        public bool ClearMigrationErrorState(MigrationContext migrationContext, out string errors)
        {
            errors = string.Empty;

            // ExceptionPolicy.RaiseException reports a null context as an ArgumentNullException.
            if (migrationContext == null)
            {
                ExceptionPolicy.RaiseException(new ArgumentNullException("migrationContext"));
            }

            // Both parts are needed: the planned VM lives on the target host, and its id may fall
            // back to the source VM's id.
            if (migrationContext.TargetManager == null || migrationContext.Source == null)
            {
                Tracer.TraceError("HyperVManager.ClearMigrationState: invalid migration context.");
                return false;
            }

            // Delete planned VM if the migration process created it.
            string plannedSystemId = migrationContext.PlannedSystemId;
            // Without a recorded planned id the source id is tried, because MigrateSystem assigns
            // Source.Id to PlannedSystemId once a planned VM exists on the target.
            if (string.IsNullOrEmpty(plannedSystemId))
            {
                plannedSystemId = migrationContext.Source.Id;
            }
            // A null result means there is nothing to delete; the context is still reset below.
            ManagementObject destinationPlannedVM = migrationContext.TargetManager.GetPlannedSystem(plannedSystemId);
            if (destinationPlannedVM != null)
            {
                // DestroyVirtualSystemV3 may fill errors itself; the generic resource message is
                // used only when it reports failure without any text.
                if (!migrationContext.TargetManager.DestroyVirtualSystemV3(destinationPlannedVM, out errors))
                {
                    if (string.IsNullOrEmpty(errors))
                    {
                        errors = LanreNo.Commander.ManagementObjectModel.AssemblyResources.Resource.ErrorFailedToDeletePlannedVM;
                    }

                    // On failure the context keeps its planned id and conflicts, so the cleanup
                    // can be attempted again.
                    return false;
                }
            }
            // Clear the id of the planned VM. 
            migrationContext.PlannedSystemId = null;

            // Clear the conflicts
            migrationContext.Conflicts = null;

            // After success PlannedSystemId and Conflicts are both null, so a later MigrateSystem
            // call takes the branch that creates a new planned VM.
            return true;
        }

        /// <summary>
        /// Verifies if a migration context is related to a saved VM
        /// </summary>
        /// <param name="context">Migration context</param>
        /// <returns>true if the migration context is related to a saved VM; otherwise false.</returns>
        public bool HasSavedStateInConflicts(MigrationContext context)
        {
            // A context with no conflicts has nothing to inspect and answers false.
            if (context == null || context.Conflicts == null || context.Conflicts.Length == 0)
                return false;

            // For each conflict that is outside the SavedState category and not yet fixed, the WMI
            // object named by its Source path is loaded, its related system settings are found,
            // and the first one whose IsSaved is true ends the search with true.
            foreach (CompatibilityConflict conflict in context.Conflicts)
            {
                if ((conflict.Category != CompatibilityCategory.SavedState) && (!conflict.IsFixed))
                {
                    using (ManagementObject errorSource = new ManagementObject(conflict.Source))
                    {
                        // Both objects sit in using blocks, so they are disposed on the early
                        // return as well.
                        using (ManagementObject settings = GetRelatedSystemSettings(errorSource))
                        {
                            if (Utils.GetPropertyValue<bool>(settings, "IsSaved"))
                                return true;
                        }
                    }
                }
            }

            // false also results when every conflict is in the SavedState category or already
            // fixed.
            return false;
        }

        /// <summary>
        /// Migrate a virtual system from one V3 hyper-v host to other V3 hyper-v host according with the input parameters.
        /// </summary>
        /// <param name="migrationContext">Migration data</param>
        /// <returns>True if successful, false otherwise.</returns>
        public bool MigrateSystem(MigrationContext migrationContext, out string errors)
        {
            errors = string.Empty;

            // A missing context, source or source id is reported through
            // ExceptionPolicy.RaiseException with an ArgumentException.
            if (migrationContext == null || migrationContext.Source == null || string.IsNullOrEmpty(migrationContext.Source.Id))
            {
                ExceptionPolicy.RaiseException(
                    new ArgumentException("Invalid migration context", "migrationContext"));
            }

            // The context must also implement IBackgroundJobTracker; otherwise this cast throws
            // InvalidCastException out of the method, since it runs before the try block.
            IBackgroundJobTracker jobTracker = (IBackgroundJobTracker)migrationContext;
            // A new BackgroundJob is created on every call and bound to the tracker's worker; the
            // status texts and progress reports below are made against this job.
            jobTracker.BackgroundJob = new BackgroundJob(null) { Worker = jobTracker.Worker };

            // These four WMI objects are owned by this method and released in the finally block on
            // every exit path, so whatever is assigned to them must not be disposed elsewhere.
            ManagementObject migrationSettings = null;
            ManagementObject sourceComputerSystem = null;
            ManagementObject migrationData = null;
            ManagementObject[] resourceAllocation = null;

            try
            {
                // The source is always this manager's host; only the target side goes through
                // migrationContext.TargetManager.
                sourceComputerSystem = this.GetComputerSystem(migrationContext.Source.Id);

                // Cross-hardware migration between V3 and V2 is not supportd, 
                // This code is only for cross-hardware migration for V3 to V3
                if (migrationContext.MigrationType == MigrationType.Storage)
                {
                    // Storage migration stays on this host, so its settings come from this manager
                    // and no target manager, planned VM or destination host name is involved.
                    migrationSettings = this.GetMigrationSettings(migrationContext.MigrationType);
                    if (migrationSettings == null)
                    {
                        Tracer.TraceError("HyperVManager.MigrateSystem: failed to obtain migration settings data for migration type {0}", migrationContext.MigrationType);
                        errors = LanreNo.Commander.ManagementObjectModel.AssemblyResources.Resource.ErrorMigrationTypeIsNotSupported;
                        return false;
                    }

                    // UpdateSettingsAndResourcesForMigrationItems fills migrationData and
                    // resourceAllocation from the context; both are out parameters and end up in
                    // the finally cleanup.
                    if (!this.UpdateSettingsAndResourcesForMigrationItems(
                        migrationContext,
                        out migrationData,
                        out resourceAllocation))
                    {
                        Tracer.TraceError("HyperVManager.MigrateSystem: failed to update migration settings data.");
                        return false;
                    }

                    jobTracker.BackgroundJob.Status = LanreNo.Commander.ManagementObjectModel.AssemblyResources.Resource.MigratingVirtualMachine;
                    // The status text is set before reporting so the report carries it; a false
                    // report stops the method with false.
                    if (!ReportBackgroundJobProgress(jobTracker.BackgroundJob, 0))
                    {
                        return false;
                    }

                    // A single non-check call performs the storage move; the null host name and
                    // null conflicts list leave compatibility collection out, while the job
                    // receives progress.
                    return this.MigrateVirtualSystemToHost(
                        false,
                        sourceComputerSystem,
                        null,
                        migrationSettings,
                        migrationData,
                        resourceAllocation,
                        null,
                        jobTracker.BackgroundJob,
                        ref errors);
                }

                // Every other route needs a target manager and a VirtualSystem or
                // VirtualSystemAndStorage migration type.
                if ((migrationContext.MigrationType != MigrationType.VirtualSystem && migrationContext.MigrationType != MigrationType.VirtualSystemAndStorage) ||
                    migrationContext.TargetManager == null)
                {
                    ExceptionPolicy.RaiseException(new ArgumentException("Invalid migration type.", "migrationContext"));
                }

                // With no planned id known, a leftover planned VM on the target under the source
                // id is destroyed first, so the planned VM created below starts fresh.
                if (string.IsNullOrEmpty(migrationContext.PlannedSystemId))
                {
                    ManagementObject destinationPlannedSystem = migrationContext.TargetManager.GetPlannedSystem(migrationContext.Source.Id);
                    if (destinationPlannedSystem != null &&
                        !migrationContext.TargetManager.DestroyVirtualSystemV3(destinationPlannedSystem, out errors))
                    {
                        // errors (if any) are already filled by DestroyVirtualSystem                        
                        return false;
                    }
                }

                // Migration settings now come from the target manager instead of this one, and the
                // finally block still disposes them.
                migrationSettings = migrationContext.TargetManager.GetMigrationSettings(migrationContext.MigrationType);
                if (migrationSettings == null)
                {
                    Tracer.TraceError("HyperVManager.MigrateSystem: failed to obtain migration settings data for migration type {0} on target host.", migrationContext.MigrationType);
                    errors = LanreNo.Commander.ManagementObjectModel.AssemblyResources.Resource.ErrorMigrationTypeIsNotSupported;
                    return false;
                }

                // Inbound migration must be enabled on the target host; otherwise the method fails
                // with a resource message before any migration call is made.
                if (!migrationContext.TargetManager.IsInboundMigrationEnabled())
                {
                    Tracer.TraceError("HyperVManager.MigrateSystem: inbound migration is not enabled.");
                    errors = LanreNo.Commander.ManagementObjectModel.AssemblyResources.Resource.ErrorMigrationIsNotEnabled;
                    return false;
                }

                // The destination address list is copied from the target service's listener
                // addresses, so the source is directed to the addresses the target listens on.
                migrationSettings["DestinationIPAddressList"] =
                    migrationContext.TargetManager.MigrationService["MigrationServiceListenerIPAddressList"];

                // We create the planned VM if it is not already planned. 
                // Planned VM Settings and Planned VM Resources must be specified too (used when the planned VM is created, ignored by the later migration).
                bool migrationSetToPlanned = false;
                // A planned VM is reached in one of two ways: one already named by PlannedSystemId
                // is fixed up and its settings reused, or else a first migration call with
                // MigrationType set to PlannedVirtualSystem creates it from the source settings.
                // migrationSetToPlanned decides whether migrationData is passed to the final
                // migration call.
                if (!string.IsNullOrEmpty(migrationContext.PlannedSystemId))
                {
                    // VM is planned already, we have to validate it and complete other settings.
                    jobTracker.BackgroundJob.Status = LanreNo.Commander.ManagementObjectModel.AssemblyResources.Resource.ValidatingMigrationConfiguration;
                    if (!ReportBackgroundJobProgress(jobTracker.BackgroundJob, 0))
                    {
                        return false;
                    }

                    // Failures of the fixup and of the settings retrieval are only traced as
                    // warnings; the migration goes on with whatever migrationData and
                    // resourceAllocation were produced.
                    if (!this.FixupPlannedVM(migrationContext))
                    {
                        Tracer.TraceWarning("HyperVManager.MigrateSystem: failed to fixup planned VM.");
                    }

                    if (!this.GetSettingsAndResourcesFromPlannedVM(migrationContext, out migrationData, out resourceAllocation))
                    {
                        Tracer.TraceWarning("HyperVManager.MigrateSystem: failed to obtain settings and resources for planned VM.");
                    }
                    migrationSetToPlanned = true;
                }
                else
                {
                    // We don't have a planned VM, so we attempt to differ it by enabling a special migration type. 
                    // Migration should set up the planned system using both the Source Computer System Settings 
                    // and the Resource Allocation Setting Data.
                    jobTracker.BackgroundJob.Status = LanreNo.Commander.ManagementObjectModel.AssemblyResources.Resource.CreatingPannedSystemForMigration;
                    if (!ReportBackgroundJobProgress(jobTracker.BackgroundJob, 0))
                    {
                        return false;
                    }

                    // The source settings and resources gathered here define the planned VM that
                    // the next call creates on the target.
                    if (!this.UpdateSettingsAndResourcesForMigrationItems(
                        migrationContext,
                        out migrationData,
                        out resourceAllocation))
                    {
                        Tracer.TraceError("HyperVManager.MigrateSystem: failed to update migration settings data.");
                        return false;
                    }

                    // planned VM settings
                    migrationSettings["MigrationType"] = MigrationType.PlannedVirtualSystem;

                    // This call creates the planned VM on the target; it passes no resource
                    // allocation, conflicts list or job, so it reports no progress and collects no
                    // conflicts.
                    if (!this.MigrateVirtualSystemToHost(
                        false,
                        sourceComputerSystem,
                        migrationContext.TargetManager.GetFullDNSName(),
                        migrationSettings,
                        migrationData,
                        null,
                        null,
                        null,
                        ref errors))
                    {
                        Tracer.TraceError("HyperVManager.MigrateSystem: failed to create planned VM.");
                        return false;
                    }
                }

                // Cancel operation
                if (jobTracker.BackgroundJob.WasCancelRequested)
                {
                    // Cancellation is checked once, after the planned VM exists; that planned VM
                    // stays on the target and can be removed with ClearMigrationErrorState.
                    return false;
                }

                // At this point we have a planned VM, so we update the settings to realize migration.
                migrationContext.PlannedSystemId = migrationContext.Source.Id;
                // The type switches back from PlannedVirtualSystem to the requested type. Because
                // the planned id was just set to the source id, the destination planned system id
                // sent to the host is the source VM's id.
                migrationSettings["MigrationType"] = migrationContext.MigrationType;
                if (!string.IsNullOrEmpty(migrationContext.PlannedSystemId))
                {
                    migrationSetToPlanned = true;
                    migrationSettings["DestinationPlannedVirtualSystemId"] = migrationContext.PlannedSystemId;
                }

                // We'll use this list to collect the compatibility conflicts.
                List<CompatibilityConflict> conflicts = new List<CompatibilityConflict>();

                // Check migration compatibility
                jobTracker.BackgroundJob.Status = LanreNo.Commander.ManagementObjectModel.AssemblyResources.Resource.ValidatingMigrationConfiguration;
                if (!ReportBackgroundJobProgress(jobTracker.BackgroundJob, 0))
                {
                    return false;
                }

                // The first call, with its check flag true, only tests compatibility and collects
                // any conflicts into the list; its result gates the real migration below.
                bool result = MigrateVirtualSystemToHost(
                    true,
                    sourceComputerSystem,
                    migrationContext.TargetManager.GetFullDNSName(),
                    migrationSettings,
                    migrationData,
                    resourceAllocation,
                    conflicts,
                    null,
                    ref errors);

                jobTracker.BackgroundJob.Status = LanreNo.Commander.ManagementObjectModel.AssemblyResources.Resource.MigratingVirtualMachine;
                if (!ReportBackgroundJobProgress(jobTracker.BackgroundJob, 0))
                {
                    return false;
                }

                // Try migration if not conflicts was detected
                if (!result ||
                    !this.MigrateVirtualSystemToHost(
                    false,
                    sourceComputerSystem,
                    migrationContext.TargetManager.GetFullDNSName(),
                    migrationSettings,
                    migrationSetToPlanned ? null : migrationData,
                    resourceAllocation,
                    conflicts,
                    jobTracker.BackgroundJob,
                    ref errors))
                {
                    // report only conflicts
                    Tracer.TraceInformation("HyperVManager.MigrateSystem: compatibility errors detected.");
                    // Conflicts are stored on the context whether the check or the migration
                    // failed, so callers can read them with HasSavedStateInConflicts and the
                    // GetPlanned methods; the list may be empty when the failure had another
                    // cause.
                    migrationContext.Conflicts = conflicts.ToArray();
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                // HandleException decides whether the exception is rethrown; otherwise its message
                // becomes errors and the method falls through to return false.
                if (ExceptionPolicy.HandleException(ex))
                {
                    throw;
                }

                errors = ex.Message;
            }
            finally
            {
                // Each owned WMI object is disposed and its reference cleared; the resource
                // allocation array is walked so that every non-null element is disposed on its
                // own.
                if (migrationSettings != null)
                {
                    migrationSettings.Dispose();
                    migrationSettings = null;
                }

                if (sourceComputerSystem != null)
                {
                    sourceComputerSystem.Dispose();
                    sourceComputerSystem = null;
                }

                if (migrationData != null)
                {
                    migrationData.Dispose();
                    migrationData = null;
                }

                if (resourceAllocation != null)
                {
                    for (int i = 0; i < resourceAllocation.Length; i++)
                    {
                        if (resourceAllocation[i] != null)
                        {
                            resourceAllocation[i].Dispose();
                            resourceAllocation[i] = null;
                        }
                    }

                    resourceAllocation = null;
                }
            }

            // Reached only when the catch block did not rethrow.
            return false;
        }

        /// <summary>
        /// Lists every physical GPU the host exposes through Msvm_Physical3dGraphicsProcessor,
        /// copying memory sizes, driver strings and the virtualization flag into models. Driver
        /// date and install time are converted from CIM datetime strings by DateTimeFromCIMString,
        /// and each model keeps its WMI path for SaveGPUSettings.
        /// </summary>
        public ReadOnlyCollection<Physical3DGraphicsProcessor> GetGPUs()
        {
            List<Physical3DGraphicsProcessor> gpus = new List<Physical3DGraphicsProcessor>();
            string wmiQuery = "SELECT * FROM Msvm_Physical3dGraphicsProcessor";
            ObjectQuery query = new ObjectQuery(wmiQuery);
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(this.Scope, query))
            {
                foreach (ManagementObject obj in searcher.Get())
                {
                    // Each object is disposed after its values are copied, so the models hold no
                    // live WMI references.
                    using (obj)
                    {
                        gpus.Add(new Physical3DGraphicsProcessor
                        {
                            Id = Utils.GetPropertyValue<string>(obj, "InstanceID"),
                            Name = Utils.GetPropertyValue<string>(obj, "Name"),
                            AvailableVideoMemory = Utils.GetPropertyValue<ulong>(obj, "AvailableVideoMemory"),
                            DedicatedSystemMemory = Utils.GetPropertyValue<ulong>(obj, "DedicatedSystemMemory"),
                            DedicatedVideoMemory = Utils.GetPropertyValue<ulong>(obj, "DedicatedVideoMemory"),
                            SharedSystemMemory = Utils.GetPropertyValue<ulong>(obj, "SharedSystemMemory"),
                            TotalVideoMemory = Utils.GetPropertyValue<ulong>(obj, "TotalVideoMemory"),
                            EnabledForVirtualization = Utils.GetPropertyValue<bool>(obj, "EnabledForVirtualization"),
                            DirectXVersion = Utils.GetPropertyValue<string>(obj, "DirectXVersion"),
                            DriverProvider = Utils.GetPropertyValue<string>(obj, "DriverProvider"),
                            PixelShaderVersion = Utils.GetPropertyValue<string>(obj, "PixelShaderVersion"),
                            DriverVersion = Utils.GetPropertyValue<string>(obj, "DriverVersion"),
                            DriverDate = DateTimeFromCIMString(Utils.GetPropertyValue<string>(obj, "DriverDate")),
                            DriverInstalled = DateTimeFromCIMString(Utils.GetPropertyValue<string>(obj, "DriverInstalled")),
                            Path = obj.Path.Path
                        });
                    }
                }
            }

            return gpus.AsReadOnly();
        }

        /// <summary>
        /// Sends each GPU's EnabledForVirtualization flag to the synthetic 3D service by calling
        /// the enable method for true and the disable method for false, with the GPU's WMI path as
        /// argument. Null entries and entries without a path are skipped with a trace, and the loop
        /// stops at the first failed call, leaving the GPUs handled before it changed.
        /// </summary>
        public bool SaveGPUSettings(IEnumerable<Physical3DGraphicsProcessor> gpus, out string error)
        {
            error = string.Empty;
            // Starts true so that an empty or entirely invalid sequence reports success.
            bool isJobDone = true;
            using (ManagementObject virtualizationService = GetManagementService("Msvm_Synthetic3DService", this.Scope))
            {
                foreach (var gpu in gpus)
                {
                    if (gpu == null || string.IsNullOrEmpty(gpu.Path))
                    {
                        Tracer.TraceError("HyperVManager.SaveGPUSettings: invalid gpu entry.");
                        continue;
                    }

                    // Every valid GPU gets a call, whether or not its flag actually changed.
                    string methodName = gpu.EnabledForVirtualization ? enableGPUForVirtualizationMethod : disableGPUForVirtualizationMethod;
                    using (ManagementBaseObject inParams = virtualizationService.GetMethodParameters(methodName))
                    {
                        inParams["PhysicalGPU"] = gpu.Path;

                        // Invoke the method
                        using (ManagementBaseObject outParams = virtualizationService.InvokeMethod(methodName, inParams, null))
                        {
                            // Started means an asynchronous job; JobCompleted waits for it and
                            // fills error when it fails.
                            if ((HyperVManager.ReturnCode)outParams[HyperVManager.returnValueParam] == ReturnCode.Started)
                            {
                                isJobDone = JobCompleted(outParams, ref error);
                            }
                            else if ((HyperVManager.ReturnCode)outParams[HyperVManager.returnValueParam] == ReturnCode.Completed)
                            {
                                isJobDone = true;
                            }
                            else
                            {
                                isJobDone = false;
                                error = outParams[HyperVManager.errorDescription] as string;
                                Tracer.TraceError("HyperVManager.SaveGPUSettings failed, error code {0}", outParams[HyperVManager.returnValueParam]);
                            }
                        }
                    }

                    // isJobDone holds only the latest GPU's outcome, so breaking here is what
                    // turns one failure into an overall false result.
                    if (!isJobDone)
                    {
                        break;
                    }
                }
            }

            return isJobDone;
        }

        /// <summary>
        /// Get the memory settings to be planned by a particular compatibility issue
        /// </summary>
        /// <param name="conflict">The conflict to be fixed on the planned VM</param>
        /// <returns>Memory settings to be planned</returns>
        public Memory GetPlannedMemory(CompatibilityConflict conflict)
        {
            // An invalid conflict yields a default Memory here, while the other GetPlanned methods
            // return null in that case.
            Memory memory = new Memory();
            if (conflict == null || conflict.Source == null)
            {
                Tracer.TraceError("HyperVManager.GetPlannedMemory: invalid error source.");
                return memory;
            }

            // CompatibilityError.Source must return the Resource Allocation Settings for memory               
            using (ManagementObject errorSource = new ManagementObject(conflict.Source))
            {
                // All seven values come from the one settings object named by the conflict's
                // Source path, which is disposed once they are copied.
                memory.DynamicMemoryEnabled = Utils.GetPropertyValue<bool>(errorSource, "DynamicMemoryEnabled");
                memory.Limit = Utils.GetPropertyValue<ulong>(errorSource, HyperVManager.limitProperty);
                memory.TargetMemoryBuffer = Utils.GetPropertyValue<uint>(errorSource, "TargetMemoryBuffer");
                memory.Weight = Utils.GetPropertyValue<uint>(errorSource, "Weight");
                memory.Reservation = Utils.GetPropertyValue<ulong>(errorSource, HyperVManager.reservationProperty);
                memory.VirtualQuantity = Utils.GetPropertyValue<ulong>(errorSource, "VirtualQuantity");
                memory.MaxMemoryBlocksPerNumaNode = Utils.GetPropertyValue<ulong>(errorSource, "MaxMemoryBlocksPerNumaNode");
            }
            return memory;
        }

        /// <summary>
        /// Get the CPU settings to be planned by a particular compatibility issue
        /// </summary>
        /// <param name="conflict">The conflict to be fixed on the planned VM</param>
        /// <returns>CPU settings to be planned</returns>
        public CPU GetPlannedCPU(CompatibilityConflict conflict)
        {
            // A null conflict or source path yields null after a trace.
            if (conflict == null || conflict.Source == null)
            {
                Tracer.TraceError("HyperVManager.GetPlannedCPU: invalid error source.");
                return null;
            }

            // CompatibilityError.Source must return the Resource Allocation Settings for CPU
            using (ManagementObject errorSource = new ManagementObject(conflict.Source))
            {
                // The core fields are read with direct casts, so VirtualQuantity, Limit,
                // Reservation, Weight and LimitCPUID must hold exactly ulong, uint or bool values,
                // and a null value throws on unboxing. The feature and NUMA fields go through
                // Utils.GetPropertyValue instead.
                return new CPU((ulong)errorSource["VirtualQuantity"], GetTotalPhysicalCores())
                {
                    Limit = (ulong)errorSource[HyperVManager.limitProperty],
                    Reservation = (ulong)errorSource[HyperVManager.reservationProperty],
                    Weight = (uint)errorSource["Weight"],
                    LimitCPUID = (bool)errorSource["LimitCPUID"],
                    LimitProcessorFeatures = Utils.GetPropertyValue<bool>(errorSource, "LimitProcessorFeatures"),
                    MaxCorePerNUMANode = Utils.GetPropertyValue<ulong>(errorSource, "MaxProcessorsPerNumaNode"),
                    MaxNodePerSocket = Utils.GetPropertyValue<ulong>(errorSource, "MaxNumaNodesPerSocket")
                };
            }
        }

        /// <summary>
        /// Get the network adapter settings to be planned by a particular compatibility issue
        /// </summary>
        /// <param name="conflict">The conflict to be fixed on the planned VM</param>
        /// <returns>Network adapter settings to be planned</returns>
        public NetworkAdapter GetPlannedAdapter(CompatibilityConflict conflict)
        {
            if (conflict == null || conflict.Source == null)
            {
                Tracer.TraceError("HyperVManager.GetPlannedAdapter: invalid error source.");
                return null;
            }

            NetworkAdapter adapter = null;

            // CompatibilityError.Source must return the Resource Allocation Settings for the adapter
            using (ManagementObject errorSource = new ManagementObject(conflict.Source))
            {
                // The Parent path decides the adapter kind: a path containing the emulated
                // Ethernet port settings name gives a legacy adapter, and anything else, including
                // a missing parent, gives a GuestNetworkAdapter.
                string path = Utils.GetPropertyValue<string>(errorSource, "Parent");

                if (path == null || !path.Contains(HyperVManager.emulatedEthernetPortSettingDataName))
                {
                    adapter = new GuestNetworkAdapter();
                }
                else
                {
                    adapter = new GuestLegacyNetworkAdapter();
                }
                // The adapter's Path is the parent path rather than the conflict source path, and
                // it may be null.
                adapter.Path = path;
                adapter.PoolID = Utils.GetPropertyValue<string>(errorSource, HyperVManager.poolIDProperty);

                string[] hostResources = Utils.GetPropertyValue<string[]>(errorSource, HyperVManager.hostResourceProperty);
                // Only the first host resource is used: its object is loaded to read the switch
                // port's ElementName as HostResource, and its path is kept as
                // VirtualSwitchPortPath.
                if (hostResources != null && hostResources.Length > 0 && !string.IsNullOrEmpty(hostResources[0]))
                {
                    using (ManagementObject virtualSwitchPort = new ManagementObject(hostResources[0]))
                    {
                        adapter.HostResource = Utils.GetPropertyValue<string>(virtualSwitchPort, "ElementName");
                    }
                    adapter.VirtualSwitchPortPath = hostResources[0];
                }
                else
                {
                    // With no usable host resource, both switch fields are cleared so the adapter
                    // reads as unconnected.
                    adapter.HostResource = null;
                    adapter.VirtualSwitchPortPath = null;
                }
            }

            return adapter;
        }

        /// <summary>
        /// Get the hyper-v disks settings to be planned by a particular compatibility issue
        /// </summary>
        /// <param name="conflict">The conflict to be fixed on the planned VM</param>
        /// <returns>Hyper-v disk settings to be planned</returns>
        public DiskDrive GetPlannedDisk(CompatibilityConflict conflict)
        {
            if (conflict == null || conflict.Source == null)
            {
                Tracer.TraceError("HyperVManager.GetPlannedDisk: invalid error source.");
                return null;
            }

            GuestHardDiskDrive disk = new GuestHardDiskDrive();

            // CompatibilityError.Source must return the Resource Allocation Settings for the disk
            using (ManagementObject errorSource = new ManagementObject(conflict.Source))
            {
                string path = Utils.GetPropertyValue<string>(errorSource, "Parent");
                // Path holds the parent path, while ExtentPath below holds the conflict's own
                // source path.
                disk.Path = path;

                disk.ExtentPath = conflict.Source;
                disk.PoolID = Utils.GetPropertyValue<string>(errorSource, HyperVManager.poolIDProperty);

                string[] hostResources = Utils.GetPropertyValue<string[]>(errorSource, HyperVManager.hostResourceProperty);
                // Connection is the first host resource entry, or null when there are none.
                disk.Connection = (hostResources != null && hostResources.Length > 0) ? hostResources[0] : null;
            }

            return disk;
        }

        /// <summary>
        /// Get the fibre channel adapter settings to be planned by a particular compatibility issue
        /// </summary>
        /// <param name="conflict">The conflict to be fixed on the planned VM</param>
        /// <returns>Fibre channel adapter settings to be planned</returns>
        public FcAdapter GetPlannedFcAdapter(CompatibilityConflict conflict)
        {
            if (conflict == null || conflict.Source == null)
            {
                Tracer.TraceError("HyperVManager.GetPlannedFcAdapter: invalid error source.");
                return null;
            }

            FcAdapter fcAdapter = new FcAdapter();

            // CompatibilityError.Source must return the Resource Allocation Settings for the fcAdapter
            using (ManagementObject errorSource = new ManagementObject(conflict.Source))
            {
                // Path is the source object's own path, and the switch name is read from its pool
                // id property.
                fcAdapter.Path = errorSource.Path.Path;
                fcAdapter.FcSwitchName = Utils.GetPropertyValue<string>(errorSource, HyperVManager.poolIDProperty);
            }

            return fcAdapter;
        }

        #endregion
        #region Replication V2
        /// <summary>
        /// load replication setting
        /// </summary>
        /// <param name="settings">Hashtable of settings to retrieve</param>
        /// <returns>True if successful, false otherwise.</returns>
        public bool GetReplicationServiceSetting(Hashtable settings)
        {
            // Fills the caller's hashtable in place: each existing key is looked up as a property
            // of the first Msvm_ReplicationServiceSettingData instance, and that value overwrites
            // the entry. Returns true after the first instance, and false when the scope or
            // hashtable is unusable or the query returns no instance.
            if (this.Scope == null)
            {
                Tracer.TraceError("HyperVManager.GetReplicationServiceSetting: invalid scope.");
                return false;
            }

            if (settings == null || settings.Count == 0)
            {
                Tracer.TraceError("HyperVManager.GetReplicationServiceSetting: invalid properties to obtain.");
                return false;
            }

            string wmiQuery = "SELECT * FROM Msvm_ReplicationServiceSettingData";
            ObjectQuery query = new ObjectQuery(wmiQuery);
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(this.Scope, query))
            {
                foreach (ManagementObject obj in searcher.Get())
                {
                    using (obj)
                    {
                        // The keys are copied to an array first, because assigning through
                        // settings[key] while enumerating settings.Keys would change the hashtable
                        // under its own enumerator.
                        string[] keys = new string[settings.Count];
                        settings.Keys.CopyTo(keys, 0);
                        foreach (string key in keys)
                        {
                            settings[key] = obj[key];
                        }
                        // Only one instance is read; returning inside the using block still
                        // disposes it.
                        return true;
                    }
                }
            }
            return false;
        }

		        /// <summary>
        /// Set replication service settings.
        /// </summary>
        /// <param name="settings">Hashtable of settings to set</param>   
        /// <param name="error">out parameter, to return the error message, if some error</param>
        /// <returns>True if successfull, false otherwise.</returns>
        public bool SetReplicationServiceSetting(Hashtable settings, out string error)
        {
            // error starts empty, so the validation failure below returns false with empty text.
            error = string.Empty;
             
            // Validate the input
            if (settings == null || settings.Count == 0)
            {
                Tracer.TraceError("HyperVManager.SetReplicationServiceSetting: invalid properties to set.");
                return false;
            }

            bool success = false;

            // Fill in the input parameters
            using (ManagementBaseObject inParams = this.ReplicationService.GetMethodParameters(HyperVManager.modifyServiceSettingsMethod))
            {
                // Get the management object 
                using (ManagementClass replicationServiceClass = new ManagementClass(this.Scope, new ManagementPath(HyperVManager.replicationServiceSettingsData), null))
                {
                    // Follows the same create, copy and serialize pattern as
                    // SetMigrationServiceSetting, but uses the replication service's setting-data
                    // class and parameter name.
                    using (ManagementObject serviceSettings = replicationServiceClass.CreateInstance())
                    {
                        // Copy the properties to the new object
                        foreach (string key in settings.Keys)
                        {
                            serviceSettings[key] = settings[key];
                        }

                        // Serialize the management object
                        inParams[HyperVManager.settingDataParam] = serviceSettings.GetText(TextFormat.CimDtd20);

                        // Invoke the method
                        using (ManagementBaseObject outParams = this.ReplicationService.InvokeMethod(HyperVManager.modifyServiceSettingsMethod, inParams, null))
                        {
                            // Started means an asynchronous job whose result JobCompleted returns;
                            // Completed means the change was applied at once.
                            if ((HyperVManager.ReturnCode)outParams[HyperVManager.returnValueParam] == ReturnCode.Started)
                            {
                                success = JobCompleted(outParams, ref error);
                            }
                            else if ((HyperVManager.ReturnCode)outParams[HyperVManager.returnValueParam] == ReturnCode.Completed)
                            {
                                success = true;
                            }
                            else
                            {
                                success = false;
                                // The error description may be absent, leaving error null.
                                error = outParams[HyperVManager.errorDescription] as string;
                                Tracer.TraceError("HyperVManager.SetReplicationServiceSetting failed, error code {0}", outParams[HyperVManager.returnValueParam]);
                            }
                        }
                    }
                }
            }
            return success;
        }

        /// <summary>
        /// Return the collection of ReplicationAuthorizationSetting objects which defines the replication authorize entries.
        /// </summary>
        /// <returns>A sequence of ReplicationAuthorizationSetting objects</returns>
        public ReadOnlyCollection<ReplicationAuthorizationSetting> GetReplicationAuthorizationSettings()
        {
            // Returns each replication authorization entry on the host as a model marked Existing
            // with its WMI path; a null scope gives an empty list.
            List<ReplicationAuthorizationSetting> settings = new List<ReplicationAuthorizationSetting>();

            if (this.Scope == null)
            {
                Tracer.TraceError("HyperVManager.GetReplicationAuthorizationSettings: invalid scope.");
                return settings.AsReadOnly();
            }

            string wmiQuery = "SELECT * FROM Msvm_ReplicationAuthorizationSettingData";
            ObjectQuery query = new ObjectQuery(wmiQuery);
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(this.Scope, query))
            {
                foreach (ManagementObject obj in searcher.Get())
                {
                    using (obj)
                    {
                        // AllowedPrimaryServer is filled from the AllowedPrimaryHostSystem
                        // property, and the path and Existing status let later edits find the
                        // entry on the host.
                        settings.Add(new ReplicationAuthorizationSetting
                        {
                            AllowedPrimaryServer = Utils.GetPropertyValue<string>(obj, "AllowedPrimaryHostSystem"),
                            RecoveryTag = Utils.GetPropertyValue<string>(obj, HyperVManager.recoveryTagProperty),
                            ReplicaStorageLocation = Utils.GetPropertyValue<string>(obj, HyperVManager.replicaStorageLocationProperty),
                            Path = obj.Path.Path,
                            Status = DeviceStatus.Existing
                        });
                    }
                }
            }

            return settings.AsReadOnly();
        }

        #region Helpers

        /// <summary>
        /// Returns true if this host machine is allowed to have a replica from one server, false otherwise.
        /// </summary>
        public bool IsHostAllowed(ReadOnlyCollection<ReplicationAuthorizationSetting> authorizationSettings)
        {
            // This host needs both a fully qualified DNS name and a NetBIOS name; if either is
            // null or empty, the host is reported as not allowed without looking at the settings.
            string thisHostDNSname = GetFullDNSName();
            string thisHostNetbios = GetNetBiosName();
            if (string.IsNullOrEmpty(thisHostDNSname) ||string.IsNullOrEmpty(thisHostNetbios))
            {
                return false;
            }
            // The matching itself is done by the three-argument overload, which receives both
            // names and the settings.
            return IsHostAllowed(thisHostDNSname,thisHostNetbios,authorizationSettings);
        }
        #endregion
        #endregion
    }
}
