/*
 * Helper members of HyperVManager that query Hyper-V through WMI and turn the results into model
 * objects or status values. Lookups build WQL with values passed through EscapeWqlValue, run them
 * against Scope and take the first match. Those that return a ManagementObject leave disposing it
 * to the caller. Asynchronous WMI methods are followed through BackgroundJob and JobCompleted,
 * which polls the job once a second, reports progress to a worker, can request termination on
 * cancel, and collects error text and affected elements. Version checks through IsHyperV3 and
 * FunctionalityLevel choose between older and newer class, property and subtype names. Other
 * helpers build import locations, create placeholder VHDX disks, and convert CIM interval and
 * datetime strings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using LanreNo.Diagnostic;
using LanreNo.Diagnostic.ExceptionHandling;

namespace LanreNo.Commander.ManagementObjectModel
{
    public sealed partial class HyperVManager : IDisposable
    {
        /// <summary>
        /// Returns only the WMI path string of the first Msvm_ComputerSystem whose Name equals
        /// container.Id, or null when there is no match. The matched object is disposed here
        /// because only its path is kept.
        /// </summary>
        private string GetInstancePath(ManagementPropertyContainer container)
        {
            if (container == null)
            {
                return null;
            }
            string path = null;
            // A null Id is escaped to null, which string.Format writes as an empty string, so the
            // query becomes Name='' and normally yields null.
            var query = new ObjectQuery(string.Format("SELECT * FROM Msvm_ComputerSystem WHERE Name='{0}'", EscapeWqlValue(container.Id)));
            using (var searcher = new ManagementObjectSearcher(Scope, query))
            {
                foreach (ManagementObject element in searcher.Get())
                {
                    path = element.Path.Path;
                    element.Dispose();
                    break;
                }
            }
            return path;
        }

        private ManagementObject GetSystemSettingsData(string guestId)
        {
            // On Hyper-V 3 the lookup moves to the realized settings keyed by ConfigurationID; the
            // older path filters on systemName and SettingType = 3.
            if (IsHyperV3())
            {
                return GetSystemSettingsDataV3(guestId);
            }
            if (string.IsNullOrEmpty(guestId))
            {
                return null;
            }
            var query = new ObjectQuery(string.Format("SELECT * FROM MsVM_VirtualSystemSettingData WHERE systemName='{0}' AND SettingType = 3", EscapeWqlValue(guestId)));
            using (var searcher = new ManagementObjectSearcher(Scope, query))
            {
                foreach (ManagementObject element in searcher.Get())
                {
                    // Returning from inside the foreach disposes the searcher but not the returned
                    // element, so the caller owns it and must dispose it.
                    return element;
                }
            }
            return null;
        }

        private ManagementObject GetSystemSettingsDataV3(string guestId)
        {
            return GetSystemSettingsDataV3(guestId, "Microsoft:Hyper-V:System:Realized");
        }

        /// <summary>
        /// Selects the settings whose ConfigurationID is the guest id and whose VirtualSystemType
        /// is the given type, for example the realized type used by the one-argument overload. Both
        /// values are escaped because either may contain quotes or backslashes.
        /// </summary>
        private ManagementObject GetSystemSettingsDataV3(string guestId, string virtualSystemType)
        {
            if (string.IsNullOrEmpty(guestId))
            {
                return null;
            }

            var query = new ObjectQuery(string.Format(
                "SELECT * FROM MsVM_VirtualSystemSettingData WHERE ConfigurationID='{0}' AND VirtualSystemType='{1}'",
                EscapeWqlValue(guestId), EscapeWqlValue(virtualSystemType)));
            using (var searcher = new ManagementObjectSearcher(Scope, query))
            {
                foreach (ManagementObject element in searcher.Get())
                {
                    return element;
                }
            }

            return null;
        }

        /// <summary>
        /// Takes the scope as a parameter so the same lookup can run against a scope other than
        /// Scope; the overload further down passes Scope.
        /// </summary>
        private ManagementObject GetComputerSystem(string guestId, ManagementScope scope)
        {
            if (string.IsNullOrEmpty(guestId))
            {
                return null;
            }

            var query = new ObjectQuery(string.Format("SELECT * FROM Msvm_ComputerSystem WHERE Name='{0}'", EscapeWqlValue(guestId)));
            using (var searcher = new ManagementObjectSearcher(scope, query))
            {
                foreach (ManagementObject element in searcher.Get())
                {
                    return element;
                }
            }

            return null;
        }

        private ManagementObject GetPlannedSystem(string guestId)
        {
            if (string.IsNullOrEmpty(guestId))
            {
                return null;
            }

            // Planned systems are a separate class from realized computer systems, so a guest that
            // exists only as an import plan is found here and not by GetComputerSystem.
            var query = new ObjectQuery(string.Format("SELECT * FROM Msvm_PlannedComputerSystem WHERE Name='{0}'", EscapeWqlValue(guestId)));
            using (var searcher = new ManagementObjectSearcher(Scope, query))
            {
                foreach (ManagementObject element in searcher.Get())
                {
                    return element;
                }
            }
            return null;
        }
        /// <summary>
        /// Resolves the planned system for an import, preferring PlannedSystemId and falling back
        /// to DefinitionId.
        /// </summary>
        private ManagementObject GetPlannedSystem(VMImportContext context)
        {
            if (context == null)
            {
                return null;
            }
            string id = context.PlannedSystemId;
            if (string.IsNullOrEmpty(id))
            {
                id = context.DefinitionId;
            }
            if (!string.IsNullOrEmpty(id))
            {
                ManagementObject plannedObj = GetPlannedSystem(id);
                // Once a lookup through DefinitionId succeeds, that id is stored in
                // PlannedSystemId so later calls use it directly. An id already set there is never
                // overwritten.
                if (plannedObj != null && string.IsNullOrEmpty(context.PlannedSystemId))
                {
                    context.PlannedSystemId = id;
                }
                return plannedObj;
            }
            return null;
        }

        /// <summary>
        /// Returns the first item of the requested type; a null array or no matching item is passed
        /// to ExceptionPolicy as an ArgumentOutOfRangeException.
        /// </summary>
        private static MigrationItem GetItemType(MigrationItem[] items, MigrationItemType type)
        {
            MigrationItem itemType = null;
            if (items == null || ((itemType = items.FirstOrDefault(i => i.Type == type)) == null))
            {
                ExceptionPolicy.RaiseException(new ArgumentOutOfRangeException("Invalid item type", "type"));
            }
            return itemType;
        }


        /// <summary>
        /// Writes the new paths of the configuration, snapshot and second-level-paging items into
        /// the matching *DataRoot properties of the settings object. The VHD item has no case in
        /// the switch and is ignored here.
        /// </summary>
        private static void UpdateConfigurationLocations(MigrationItem[] items, ManagementObject settings)
        {
            // Exactly four items are required, matching the array built by
            // GetLocationsForInPlaceRegistration.
            if (items == null || items.Length != 4)
            {
                ExceptionPolicy.RaiseException(new ArgumentException("Invalid import settings", "context"));
            }
            foreach (MigrationItem item in items)
            {
                switch (item.Type)
                {
                    case MigrationItemType.Configuration:
                        settings["ConfigurationDataRoot"] = item.NewPath;
                        break;
                    case MigrationItemType.Snapshots:
                        settings["SnapshotDataRoot"] = item.NewPath;
                        break;
                    case MigrationItemType.SecondLevelPage:
                        settings["SwapFileDataRoot"] = item.NewPath;
                        break;
                }
            }
        }

        /// <summary>
        /// For in-place registration nothing moves, so each item gets the same old and new path.
        /// Configuration, snapshots and paging all point at context.Location, and the VHD item
        /// points at its "Virtual Hard Disks" subfolder.
        /// </summary>
        private static MigrationItem[] GetLocationsForInPlaceRegistration(VMImportContext context)
        {
            if (context == null || string.IsNullOrEmpty(context.Location))
            {
                return null;
            }
            var items = new MigrationItem[4];
            items[0] = new MigrationItem { Type = MigrationItemType.Configuration, Path = context.Location, NewPath = context.Location };
            items[1] = new MigrationItem { Type = MigrationItemType.Snapshots, Path = context.Location, NewPath = context.Location };
            items[2] = new MigrationItem { Type = MigrationItemType.SecondLevelPage, Path = context.Location, NewPath = context.Location };
            string vhdLoc = context.Location;
            // Adding the separator only when it is missing keeps both forms consistent: "D:\VMs\a"
            // and "D:\VMs\a\" both become "D:\VMs\a\Virtual Hard Disks".
            if (!vhdLoc.EndsWith(@"\"))
            {
                vhdLoc += @"\";
            }
            vhdLoc += @"Virtual Hard Disks";
            items[3] = new MigrationItem { Type = MigrationItemType.VHD, Path = vhdLoc, NewPath = vhdLoc };
            return items;

        }

        /// <summary>
        /// Produces newVHDPath by creating a dynamic VHDX under a random temporary name, copying it
        /// to the target path and deleting the temporary file. On success the mapping originalVHD
        /// -&gt; newVHDPath is recorded in context.DiskMap. Returns false with text in errors when
        /// creation or copying fails.
        /// </summary>
        private bool CreateTemporaryVHD(VMImportContext context, string targetDirectory, string newVHDPath, string originalVHD, ref string errors)
        {
            if (context == null)
            {
                ExceptionPolicy.RaiseException(new ArgumentNullException("context"));
            }
            if (string.IsNullOrEmpty(originalVHD))
            {
                ExceptionPolicy.RaiseException(new ArgumentException("Invalid disk path", originalVHD));
            }
            if (string.IsNullOrEmpty(newVHDPath))
            {
                ExceptionPolicy.RaiseException(new ArgumentException("Invalid new disk path", newVHDPath));
            }
            // Each original disk may be processed only once per import context; a second call for
            // the same path is treated as an invalid operation.
            if (context.DiskMap.ContainsKey(originalVHD))
            {
                ExceptionPolicy.RaiseException(new InvalidOperationException("Disk already processed."));
            }
            // When the original disk file does not exist, the method reports success without
            // creating anything and without adding a DiskMap entry.
            if (!FileExists(originalVHD))
            {
                return true;
            }

            // No separator is inserted, so targetDirectory must already end with one or the random
            // file name is glued onto the last folder name.
            string tempVHDPath = targetDirectory + Path.GetRandomFileName() + ".vhdx";
            var operationContext = new VirtualDiskOperationContext
            {
                Action = VirtualDiskOperation.Create,
                Path = tempVHDPath,
                Manager = this,
                Type = VirtualDiskType.Dynamic,
                Format = VirtualDiskFormat.VHDX,
                MaxSize = 3 * 1024 * 1024
            };
            if (!CreateVirtualDiskV3(operationContext))
            {
                // Error text from the background job wins; the generic "failed to create disk"
                // message is used only when the job gave none.
                if (operationContext.BackgroundJob != null)
                {
                    errors = operationContext.BackgroundJob.Errors;
                }
                if (string.IsNullOrEmpty(errors))
                {
                    errors = string.Format(AssemblyResources.Resource.ErrorFailedToCreateDiskFormat, newVHDPath);
                }
                return false;
            }


            bool retVal;

            // The disk map entry is written only after the copy succeeds. Any copy failure yields
            // the generic message, with the "already exists" text appended for
            // FileSystemErrors.AlreadyExists.
            FileSystemErrors copyError = CopyFile(tempVHDPath, newVHDPath, false);
            if (copyError != FileSystemErrors.None)
            {
                errors = string.Format(AssemblyResources.Resource.ErrorFailedToCreateDiskFormat, newVHDPath);
                if (copyError == FileSystemErrors.AlreadyExists)
                {
                    errors += " " + AssemblyResources.Resource.ErrorFileAlreadyExists;
                }
                retVal = false;
            }
            else
            {
                context.DiskMap[originalVHD] = newVHDPath;
                retVal = true;
            }

            // The temporary file is deleted whether or not the copy worked. A delete failure does
            // not change the result because the target disk already exists.
            try
            {
                DeleteFile(tempVHDPath);
            }
            catch (Exception exc)
            {
                //VHD created so the error can be igored but its better that it appears in the log.
                ExceptionPolicy.HandleException(exc);
            }
            return retVal;
        }

        private ManagementObject GetComputerSystem(string guestId)
        {
            return GetComputerSystem(guestId, Scope);
        }

        /// <summary>
        /// Finds the failover replication settings of a guest. From 2012 R2 on they hang off the
        /// primary or extended replication relationship; earlier versions relate them directly to
        /// the computer system and support no extended replication.
        /// </summary>
        private ManagementObject GetFailoverReplicationSettingData(string guestId, bool isExtended)
        {
            using (var computerSystem = GetComputerSystem(guestId))
            {
                if (computerSystem == null)
                {
                    return null;
                }
                ManagementObjectCollection relatedInstances;
                // GetReplicationRelationship is given the isExtended flag and may return null, in
                // which case there is nothing to look up.
                if (FunctionalityLevel.Level >= HyperVVersion.HV20012R2)
                {
                    using (var replicationService = GetReplicationRelationship(computerSystem, isExtended))
                    {
                        if (replicationService == null)
                        {
                            return null;
                        }
                        relatedInstances = replicationService.GetRelated(failoverReplicationSettingDataClass);
                    }
                }
                else
                {
                    if (isExtended)
                    {
                        ExceptionPolicy.RaiseException(new InvalidOperationException("Extended replication is not supported"));
                    }
                    relatedInstances = computerSystem.GetRelated(failoverReplicationSettingDataClass);
                }
                // The related collection is disposed on every exit path; only the first related
                // object survives and is returned for the caller to dispose.
                using (relatedInstances)
                {
                    if (relatedInstances == null)
                    {
                        return null;
                    }
                    foreach (ManagementObject relatedObject in relatedInstances)
                    {
                        return relatedObject;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Lists the virtual hard disk images attached to the settings of the given system type.
        /// Each entry carries the allocation path, the first host resource as Connection, the pool
        /// id and, on request, the root of a differencing chain.
        /// </summary>
        private GuestHardDiskDrive[] GetVMDiskImages(string virtualSystemId, bool extractRootForDiff, string virtualSystemType)
        {
            var retVal = new List<GuestHardDiskDrive>();
            try
            {
                using (ManagementObject systemSettings = GetSystemSettingsDataV3(virtualSystemId, virtualSystemType))
                using (ManagementObjectCollection disks = systemSettings.GetRelated(storageAllocationSettingData))
                {
                    foreach (ManagementObject disk in disks)
                    {
                        using (disk)
                        {
                            ResourceType type = Utils.GetPropertyValue<ResourceType>(disk, "ResourceType");
                            // Only hard disk images with the Hyper-V virtual hard disk subtype are
                            // kept; other storage allocations such as ISO images are skipped.
                            if (type != ResourceType.HardDiskImage) continue;
                            string subType = Utils.GetPropertyValue<string>(disk, "ResourceSubType");
                            if (!string.Equals(subType, "Microsoft:Hyper-V:Virtual Hard Disk", StringComparison.OrdinalIgnoreCase))
                            {
                                continue;
                            }
                            var hostResource = Utils.GetPropertyValue<string[]>(disk, hostResourceProperty);
                            string connection = hostResource != null && hostResource.Length > 0
                                ? hostResource[0]
                                : null;
                            string rootPath = null;
                            if (extractRootForDiff)
                            {
                                // Resolving the root path follows a differencing disk back to its
                                // base, which costs an extra lookup and is only done when the
                                // caller asks for it.
                                rootPath = GetRootVHDPath(connection);
                            }
                            var diskDevice = new GuestHardDiskDrive
                            {
                                Path = disk.Path.Path,
                                Connection = connection,
                                RootPath = rootPath,
                                PoolID = Utils.GetPropertyValue<string>(disk, poolIDProperty)
                            };

                            diskDevice.Status = DeviceStatus.Existing;
                            retVal.Add(diskDevice);
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                // ExceptionPolicy decides whether an error propagates. When it does not, the disks
                // collected before the failure are still returned.
                if (ExceptionPolicy.HandleException(exc))
                {
                    throw;
                }
            }

            return retVal.ToArray();
        }

        /// <summary>
        /// Returns the ConfigurationID of every settings instance of the given type that belongs to
        /// the system, for example one per snapshot. Each element is disposed right after its id is
        /// read.
        /// </summary>
        private string[] GetSnapshotIds(string systemId, string snapshotType)
        {
            var query = new ObjectQuery(string.Format("SELECT * FROM MsVM_VirtualSystemSettingData WHERE VirtualSystemIdentifier='{0}' AND VirtualSystemType='{1}'", EscapeWqlValue(systemId), EscapeWqlValue(snapshotType)));
            var retVal = new List<string>();
            using (var searcher = new ManagementObjectSearcher(Scope, query))
            {
                foreach (ManagementObject element in searcher.Get())
                {
                    using (element)
                    {
                        retVal.Add(Utils.GetPropertyValue<string>(element, "ConfigurationID"));
                    }
                }
            }
            return retVal.ToArray();
        }

        /// <summary>
        /// Returns the first instance of relatedClassName associated with the guest's computer
        /// system, or null when the guest or the device is missing. The VM object is disposed, the
        /// device is not.
        /// </summary>
        private ManagementObject GetSystemDevice(string guestId, string relatedClassName)
        {

            using (ManagementObject vm = GetVM(guestId))
            {
                if (vm == null)
                {
                    Tracer.TraceError("Failed to obtain vm with id {0}", guestId);
                    return null;
                }
                using (ManagementObjectCollection resources = vm.GetRelated(relatedClassName))
                {
                    foreach (ManagementObject queryObj in resources)
                    {
                        return queryObj;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Same as the id-based overload, but the caller supplies and keeps ownership of the VM
        /// object.
        /// </summary>
        private ManagementObject GetSystemDevice(ManagementObject vm, string relatedClassName)
        {
            using (ManagementObjectCollection resources = vm.GetRelated(relatedClassName))
            {
                foreach (ManagementObject queryObj in resources)
                {
                    return queryObj;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the first instance of a singleton-style service class in the scope, such as a
        /// management service used to invoke methods.
        /// </summary>
        private ManagementObject GetManagementService(string className, ManagementScope scope)
        {
            ManagementObject managementObj = null;
            using (var managementClass = new ManagementClass(scope, new ManagementPath(className), null))
            {
                foreach (ManagementObject managementService in managementClass.GetInstances())
                {
                    managementObj = managementService;
                    break;
                }
            }
            return managementObj;
        }

        private ManagementObject GetManagementService(string className)
        {
            return GetManagementService(className, Scope);
        }

        /// <summary>
        /// Runs the same Msvm_ComputerSystem query as GetComputerSystem against Scope.
        /// </summary>
        private ManagementObject GetVM(string id)
        {
            var query = new ObjectQuery(string.Format("SELECT * FROM Msvm_ComputerSystem WHERE Name='{0}'", EscapeWqlValue(id)));
            using (var searcher = new ManagementObjectSearcher(Scope, query))
            {
                foreach (ManagementObject element in searcher.Get())
                {
                    return element;
                }
            }

            return null;
        }

        /// <summary>
        /// Wraps the output of a virtual disk method in a BackgroundJob on the context so the
        /// caller can read errors from it later. Started means an asynchronous job that must be
        /// waited on, Completed means it finished synchronously, and any other return code is a
        /// failure whose description is stored in the job.
        /// </summary>
        private bool ProcessVirtualDiskJob(ManagementBaseObject outParams, VirtualDiskOperationContext context)
        {
            if (outParams == null || context == null)
            {
                return false;
            }
            context.BackgroundJob = new BackgroundJob(outParams) { Worker = context.Worker };
            if ((ReturnCode)outParams[returnValueParam] == ReturnCode.Started)
            {
                return JobCompleted(context.BackgroundJob);
            }
            if ((ReturnCode)outParams[returnValueParam] == ReturnCode.Completed)
            {
                return true;
            }
            context.BackgroundJob.Errors = Utils.GetPropertyValue<string>(outParams, errorDescription);
            Tracer.TraceError("HyperVManager.ProcessVirtualDiskJob failed, error code {0}", outParams[returnValueParam]);
            return false;
        }

        /// <summary>
        /// The JobCompleted overloads add default error text, error code and affected-element
        /// arguments until the full version builds a BackgroundJob and waits on it.
        /// </summary>
        private bool JobCompleted(ManagementBaseObject outParams)
        {
            string errors = string.Empty;
            return JobCompleted(outParams, ref errors);
        }

        private bool JobCompleted(ManagementBaseObject outParams, ref string errors)
        {
            ushort errorCode = 0;
            return JobCompleted(outParams, ref errors, out errorCode);
        }

        private bool JobCompleted(ManagementBaseObject outParams, ref string errors, out ushort errorCode)
        {
            return JobCompleted(outParams, ref errors, out errorCode, null);
        }

        private bool JobCompleted(ManagementBaseObject outParams, ref string errors, out ushort errorCode, List<ManagementObject> affectedElements)
        {
            errorCode = 0;
            // Affected elements are collected only when the caller passes a list, and because the
            // same list is handed to the job, the caller sees them added to that list.
            var backgroundJob = new BackgroundJob(outParams) { GetAffectedElements = affectedElements != null, AffectedElements = affectedElements };
            bool retVal = JobCompleted(backgroundJob);
            if (!string.IsNullOrEmpty(backgroundJob.Errors))
            {
                // Errors are appended, not assigned, so text already in errors from earlier steps
                // is kept.
                errors += backgroundJob.Errors;
            }
            errorCode = backgroundJob.ErrorCode;
            return retVal;
        }

        /// <summary>
        /// Blocks the calling thread until the WMI job leaves Starting or Running, polling the job
        /// once per second, and returns true only when it ends in Completed.
        /// </summary>
        private bool JobCompleted(BackgroundJob backgroundJob)
        {
            if (backgroundJob == null)
            {
                Tracer.TraceError("HyperVManager.JobCompleted: invalid jobState");
                return false;
            }

            // The job path comes from the "Job" out-parameter, so this must only be called for
            // methods that returned Started.
            var jobPath = (string)backgroundJob.OutParams["Job"];
            using (var job = new ManagementObject(new ManagementPath(jobPath), null))
            {
                job.Get();
                while ((JobState)job[jobStateProperty] == JobState.Starting ||
                        (JobState)job[jobStateProperty] == JobState.Running)
                {
                    // When a cancel has been requested and termination is not yet pending, a
                    // termination request is sent; in that iteration no progress is reported.
                    if (backgroundJob.WasCancelRequested && !backgroundJob.PendingTermination)
                    {
                        RequestJobTermination(job);
                    }
                    else
                    {
                        backgroundJob.PercentComplete = (ushort)job["PercentComplete"];
                        if (backgroundJob.Worker != null)
                        {
                            backgroundJob.Worker.ReportProgress(backgroundJob.PercentComplete);
                        }
                    }
                    // job.Get() refreshes the cached properties, without which the loop would keep
                    // seeing the first state it read.
                    System.Threading.Thread.Sleep(1000);
                    job.Get();
                }

                // Progress is set to 100 when the job ends, whether it succeeded or failed.
                backgroundJob.PercentComplete = 100;

                bool retVal = true;
                // Any final state other than Completed, including terminated after a cancel,
                // counts as failure and records the job's error code and description.
                if ((JobState)job[jobStateProperty] != JobState.Completed)
                {
                    backgroundJob.ErrorCode = (ushort)job["ErrorCode"];
                    var jobErrorDescription = job[errorDescription] as string;
                    Tracer.TraceError("HyperVManager.JobCompleted failed, error code: {0}, description: {1}", backgroundJob.ErrorCode, jobErrorDescription);
                    backgroundJob.Errors += jobErrorDescription;
                    retVal = false;
                }

                if (backgroundJob.GetAffectedElements)
                {
                    if (backgroundJob.AffectedElements == null)
                    {
                        backgroundJob.AffectedElements = new List<ManagementObject>();
                    }
                    // Collects the objects linked to the job through Msvm_AffectedJobElement, for
                    // example a newly created resource, into the job's list; they are not disposed
                    // here.
                    using (var elements = job.GetRelated(null, "Msvm_AffectedJobElement", null, null, null, null, false, null))
                    {
                        foreach (ManagementObject element in elements)
                        {
                            backgroundJob.AffectedElements.Add(element);
                        }
                    }
                }
                return retVal;
            }
        }
        /// <summary>
        /// Asks the job to change state through its RequestStateChange method. Started and
        /// Completed both mean the request was accepted.
        /// </summary>
        private bool RequestJobTermination(ManagementObject job)
        {
            if (job == null)
            {
                return false;
            }
            bool retVal = false;
            try
            {
                using (var inParams = job.GetMethodParameters(requestStateChangeMethod))
                {
                    inParams["RequestedState"] = 4;

                    using (var outParams = job.InvokeMethod(requestStateChangeMethod, inParams, null))
                    {
                        var result = (ReturnCode)outParams[returnValueParam];
                        if (result != ReturnCode.Started && result != ReturnCode.Completed)
                        {
                            Tracer.TraceError("HyperVManager.RequestJobTermination failed, error code: {0}", result);
                            retVal = false;
                        }
                        else
                        {
                            retVal = true;
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                // ExceptionPolicy decides whether the exception is rethrown; otherwise the request
                // counts as failed.
                if (ExceptionPolicy.HandleException(exc))
                {
                    throw;
                }
                retVal = false;
            }
            return retVal;
        }

        /// <summary>
        /// Converts a CIM interval string to seconds from the day, hour, minute and second fields;
        /// null or strings under 14 characters give 0 and unparsable fields count as 0.
        /// </summary>
        private long SecondsFromCIMDateTime(object cimDateTime)
        {
            if (cimDateTime == null)
            {
                return 0;
            }
            string dateTimeStr = Convert.ToString(cimDateTime);
            if (dateTimeStr.Length < 14)
            {
                return 0;
            }
            //format is yyyymmddhhmmss.xxxxxx+-YYY
            // just consider days hours minutes seconds
            if (!int.TryParse(dateTimeStr.Substring(6, 2), out int days))
            {
                days = 0;
            }
            if (!int.TryParse(dateTimeStr.Substring(8, 2), out int hours))
            {
                hours = 0;
            }
            if (!int.TryParse(dateTimeStr.Substring(10, 2), out int minutes))
            {
                minutes = 0;
            }
            if (!int.TryParse(dateTimeStr.Substring(12, 2), out int seconds))
            {
                seconds = 0;
            }
            var dateTimeSpan = new TimeSpan(days, hours, minutes, seconds);
            return (long)(dateTimeSpan.TotalSeconds);
        }

        /// <summary>
        /// Builds the interval string read by SecondsFromCIMDateTime: 93784 seconds becomes
        /// "00000001020304.000000:000", with the day count in the two positions that method reads.
        /// </summary>
        public string CIMDateTimeFromSeconds(long seconds)
        {
            var timeSpan = TimeSpan.FromSeconds(seconds);
            return string.Format("000000{0:00}{1:00}{2:00}{3:00}.000000:000", timeSpan.Days, timeSpan.Hours, timeSpan.Minutes, timeSpan.Seconds);
        }

        /// <summary>
        /// Returns the default DateTime for null or input shorter than 14 characters. A field that
        /// does not parse becomes 0, and a zero year, month or day makes the DateTime constructor
        /// throw. The trailing UTC offset in minutes is subtracted, so the result is UTC.
        /// </summary>
        private static DateTime DateTimeFromCIMDateTime(object cimDateTime)
        {
            if (cimDateTime == null)
            {
                return new DateTime();
            }
            string dateTimeStr = Convert.ToString(cimDateTime);
            if (dateTimeStr.Length < 14)
            {
                return new DateTime();
            }
            //format is yyyymmddhhmmss.xxxxxx+-YYY
            if (!int.TryParse(dateTimeStr.Substring(0, 4), out int year))
            {
                year = 0;
            }
            if (!int.TryParse(dateTimeStr.Substring(4, 2), out int month))
            {
                month = 0;
            }
            if (!int.TryParse(dateTimeStr.Substring(6, 2), out int day))
            {
                day = 0;
            }
            if (!int.TryParse(dateTimeStr.Substring(8, 2), out int hours))
            {
                hours = 0;
            }
            if (!int.TryParse(dateTimeStr.Substring(10, 2), out int minutes))
            {
                minutes = 0;
            }
            if (!int.TryParse(dateTimeStr.Substring(12, 2), out int seconds))
            {
                seconds = 0;
            }
            // Positions 21-24 hold the sign and three-digit offset; int.TryParse accepts the sign,
            // so "+060" gives 60 and "-300" gives -300. A shorter string is treated as offset 0.
            if (dateTimeStr.Length < 25 || !int.TryParse(dateTimeStr.Substring(21, 4), out int offsetMinutes))
            {
                offsetMinutes = 0;
            }
            return new DateTime(year, month, day, hours, minutes, seconds, DateTimeKind.Utc).AddMinutes(-offsetMinutes);
        }

        /// <summary>
        /// Null or empty input gives the default DateTime; anything else is parsed by
        /// ManagementDateTimeConverter as a DMTF datetime string.
        /// </summary>
        private static DateTime DateTimeFromCIMString(string time)
        {
            if (string.IsNullOrEmpty(time))
            {
                return new DateTime();
            }
            return ManagementDateTimeConverter.ToDateTime(time);
        }

        /// <summary>
        /// Reads the core count from the cached entry for the current host URL and returns 0 when
        /// that host has not been registered in knownHosts.
        /// </summary>
        private ulong GetTotalPhysicalCores()
        {
            HyperVHost host;
            if (!knownHosts.TryGetValue(hostUrl, out host))
            {
                return 0;
            }
            return host.LogicalCPUs;
        }

        /// <summary>
        /// Creates an IDE or SCSI controller model when the subtype matches that controller's
        /// subtype, compared case-insensitively. Any other subtype returns null and no properties
        /// are set.
        /// </summary>
        private static Controller InitializeController(string resourceType, string path, string instanceId, string name, string address)
        {
            Controller retVal = null;
            if (string.Equals(resourceType, GuestIDEController.GetResourceSubtype(), StringComparison.OrdinalIgnoreCase))
            {
                retVal = new GuestIDEController();
            }
            if (string.Equals(resourceType, GuestSCSIController.GetResourceSubtype(), StringComparison.OrdinalIgnoreCase))
            {
                retVal = new GuestSCSIController();
            }
            if (retVal != null)
            {
                retVal.Path = path;
                retVal.Name = name;
                retVal.InstanceId = instanceId;
                retVal.Address = address;
                retVal.Status = DeviceStatus.Existing;
            }
            return retVal;
        }

        /// <summary>
        /// Builds a hard disk or DVD drive model from a drive settings object, fills its identity,
        /// address and backing media, and adds it to the controller. Returns false only for a
        /// resource type that is neither.
        /// </summary>
        private bool AddDrive2Controller(Controller controller, ManagementObject diskObj)
        {
            if (controller == null)
            {
                ExceptionPolicy.RaiseException(new ArgumentNullException("controller"));
            }
            if (diskObj == null)
            {
                ExceptionPolicy.RaiseException(new ArgumentNullException("diskObj"));
            }
            bool isHyperV3 = IsHyperV3();
            var resourceType = Utils.GetPropertyValue<ResourceType>(diskObj, "ResourceType");
            DiskDrive retVal;
            // The hard disk drive resource type differs between Hyper-V versions, so the value
            // expected depends on IsHyperV3; the DVD type is the same in both.
            if ((!isHyperV3 && resourceType == ResourceType.Disk) ||
                (isHyperV3 && resourceType == ResourceType.DiskDriveV3))
            {
                retVal = new GuestHardDiskDrive();
            }
            else if (resourceType == ResourceType.DVDDrive)
            {
                retVal = new GuestDVDDrive();
            }
            else
            {
                Tracer.TraceError("HyperVManager.AddDrive2Controller: unknown resource type {0}", resourceType);
                return false;
            }
            retVal.Path = diskObj.Path.Path;
            retVal.Name = diskObj["ElementName"] as string;
            // The address on the controller is read from AddressOnParent on Hyper-V 3 and from
            // Address on older versions.
            retVal.Address = isHyperV3 ? Utils.GetPropertyValue<string>(diskObj, "AddressOnParent") : diskObj["Address"] as string;
            retVal.InstanceId = diskObj["InstanceId"] as string;
            var subType = Utils.GetPropertyValue<string>(diskObj, "ResourceSubType");
            // Physical pass-through disks carry different subtype strings per version. They have
            // no attached virtual disk file, so the host disk path is read from the first host
            // resource instead.
            if ((isHyperV3 && string.Equals(subType, "Microsoft:Hyper-V:Physical Disk Drive", StringComparison.OrdinalIgnoreCase)) ||
                (!isHyperV3 && string.Equals(subType, "Microsoft Physical Disk Drive", StringComparison.OrdinalIgnoreCase)))
            {
                retVal.IsPhysicalDisk = true;

                var hostResource = Utils.GetPropertyValue<string[]>(diskObj, hostResourceProperty);
                if (hostResource != null && hostResource.Length > 0)
                {
                    // Binding the host resource path to a ManagementObject in Scope gives the full
                    // WMI path stored in HostResource.
                    using (var diskRes = new ManagementObject(Scope, new ManagementPath(hostResource[0]), null))
                    {
                        retVal.HostResource = diskRes.Path.Path;
                    }
                }

            }
            else
            {
                //Si se trata de un disco virtual, se accede al path al Msvm_StorageAllocationSettingData
                //y se actualiza el path del mismo
                string instancePath;
                string resourceAllocation;
                if (isHyperV3)
                {
                    // On Hyper-V 3 the drive path is converted with PathInV2NameSpace and the
                    // storage allocation class is queried; older versions use the resource
                    // allocation class with the path as it is.
                    instancePath = PathInV2NameSpace(diskObj.Path.Path);
                    resourceAllocation = storageAllocationSettingData;
                }
                else
                {
                    instancePath = diskObj.Path.Path;
                    resourceAllocation = resourceAllocationSettingData;
                }
                // Backslashes in the WMI path are doubled so the path survives as a WQL string
                // literal in the PARENT comparison.
                var query = new ObjectQuery(string.Format("SELECT * FROM {0} WHERE PARENT='{1}'", resourceAllocation, instancePath.Replace(@"\", @"\\")));
                const string HostResourceProperty = "Connection";
                using (var queryCollection = new ManagementObjectSearcher(Scope, query))
                {
                    foreach (ManagementObject queryObj in queryCollection.Get())
                    {
                        retVal.ExtentInstanceId = queryObj["InstanceId"] as string;
                        // The host resource property name is the hostResourceProperty field on
                        // Hyper-V 3 and the literal "Connection" on older versions.
                        string[] hostResource;
                        if (isHyperV3)
                        {
                            hostResource = Utils.GetPropertyValue<string[]>(queryObj, hostResourceProperty);
                        }
                        else
                        {
                            hostResource = Utils.GetPropertyValue<string[]>(queryObj, HostResourceProperty);
                        }
                        retVal.Connection = hostResource != null && hostResource.Length > 0
                                                    ? hostResource[0]
                                                    : null;
                        var hardDisk = retVal as GuestHardDiskDrive;
                        if (isHyperV3 && hardDisk != null)
                        {

                            hardDisk.PoolID = Utils.GetPropertyValue<string>(queryObj, poolIDProperty);
                            // Persistent reservations and IOPS limits are only read at the 2012 R2
                            // level or later.
                            if (FunctionalityLevel.Level >= HyperVVersion.HV20012R2)
                            {
                                hardDisk.PersistentReservationsSupported = Utils.GetPropertyValue<bool>(queryObj, persistentReservationsSupportedProperty);
                                hardDisk.IOPSLimit = Utils.GetPropertyValue<ulong>(queryObj, IOPSLimitProperty);
                                hardDisk.IOPSReservation = Utils.GetPropertyValue<ulong>(queryObj, IOPSReservationProperty);
                            }
                        }

                        // A DVD drive whose connection starts with "IDE" points at a host optical
                        // drive, so it is marked physical and mapped to the host disk through the
                        // host cache.
                        if (retVal is GuestDVDDrive && retVal.Connection != null && retVal.Connection.StartsWith("IDE", StringComparison.OrdinalIgnoreCase))
                        {
                            retVal.HostResource = GetHostDiskForConnection(retVal.Connection);
                            retVal.IsPhysicalDisk = true;
                        }

                        // Only the first allocation attached to the drive is used; the loop stops
                        // after it and disposes that object.
                        retVal.ExtentPath = queryObj.Path.Path;
                        queryObj.Dispose();
                        break;
                    }
                }
            }

            // The drive is added even when no allocation was found, in which case the connection
            // and extent fields stay unset.
            controller.AddDisk(retVal);
            retVal.Status = DeviceStatus.Existing;
            return true;
        }

        /// <summary>
        /// Looks up a host DVD disk for a device connection through the cached host entry; an empty
        /// connection or an unknown host gives an empty string.
        /// </summary>
        private string GetHostDiskForConnection(string connection)
        {
            if (string.IsNullOrEmpty(connection))
            {
                return string.Empty;
            }
            HyperVHost host;
            if (!knownHosts.TryGetValue(hostUrl, out host))
            {
                return string.Empty;
            }
            return host.GetDVDDiskFromDeviceId(connection);
        }

        /// <summary>
        /// Makes a value safe to place inside single quotes in WQL. Backslashes are doubled before
        /// quotes are escaped, because doing it the other way round would double the escape
        /// backslash too: "a'b" becomes "a\'b" and "C:\x" becomes "C:\\x".
        /// </summary>
        private static string EscapeWqlValue(object value)
        {
            if (value == null)
            {
                return null;
            }
            return value.ToString().Replace(@"\", @"\\").Replace("'", @"\'");
        }
    }
}
