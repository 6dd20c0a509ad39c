/*
 * Imports Hyper-V virtual machines through WMI and reads or changes RemoteFX, resource pool and
 * Fibre Channel settings. The older path takes default import setting data for a folder, edits it,
 * and passes it back as CIM XML in a second call. The planned-system path runs in steps that share
 * one VMImportContext: the definition is imported as a planned system, its disk and configuration
 * paths are retargeted, it is validated and its conflicts fixed, and then disks are copied and the
 * system is realized. PlannedSystemId, Conflicts and DiskMap on the context carry state between
 * these steps. Most WMI calls may return Started, which hands the outcome to JobCompleted, or
 * Completed, which counts as success at once.
 */
namespace LanreNo.Commander.ManagementObjectModel
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Linq;
    using System.Management;
    using System.DirectoryServices;
    using LanreNo.Diagnostic.ExceptionHandling;
    using LanreNo.Commander.ManagementObjectModel.AssemblyResources;
    using System.IO;
    using LanreNo.Diagnostic;

    /// <summary>
    /// Prove that Management classes are called from at most one thread
    /// at any given time. Concurrent calls on different threads must be 
    /// protected by locking the context.
    /// </summary>
    public sealed partial class HyperVManager : IDisposable
    {
        /// <summary>
        /// Imports virtual machine into the Hyper-V
        /// </summary>
        /// <param name="context"></param>
        /// <returns></returns>
        public bool ImportVM(VMImportContext context)
        {
            // A null context or an empty Location is reported through
            // ExceptionPolicy.RaiseException before Location is read.
            if (context == null || string.IsNullOrEmpty(context.Location))
            {
                ExceptionPolicy.RaiseException(new ArgumentException("Invalid context", "context"));
            }

            // Trailing backslashes are removed, so "D:\Export\VM1\\" becomes "D:\Export\VM1". The
            // same trimmed folder is passed to both WMI calls.
            string directory = context.Location.TrimEnd(new char[] { '\\' });
            // errors stays empty unless a job or a return code reports a failure. Every return
            // after the argument check copies it into context.Errors.
            string errors = string.Empty;
            bool success = false;
            // The setting data taken from the first call's results is disposed in its own using
            // block, after that results object has been released.
            ManagementBaseObject importSettingData = null;

            // obtain default import data
            ManagementBaseObject getParameters = VirtualSystemService.GetMethodParameters(getVirtualSystemImportSettingDataMethod);
            using (getParameters)
            {
                getParameters["ImportDirectory"] = directory;
                using (ManagementBaseObject results = VirtualSystemService.InvokeMethod(getVirtualSystemImportSettingDataMethod, getParameters, null))
                {
                    // Started means the service created a job, and JobCompleted decides success
                    // from it. JobCompleted may also append text to errors.
                    if ((ReturnCode)results[returnValueParam] == ReturnCode.Started)
                    {
                        success = JobCompleted(results, ref errors);
                    }
                    else if ((ReturnCode)results[returnValueParam] == ReturnCode.Completed)
                    {
                        success = true;
                    }
                    else
                    {
                        success = false;
                        Tracer.TraceError("HyperVManager.ImportVM failed to obtain import parameters, error code {0}", results[returnValueParam]);
                        // The method's out-parameters carry no error description, so the return
                        // code's name is kept; the caller reads it through context.Errors.
                        errors = ((ReturnCode)results[returnValueParam]).ToString();
                    }

                    // ImportSettingData is read only after a successful return. It is an embedded
                    // object inside the results.
                    if (success)
                    {
                        importSettingData = (ManagementBaseObject)results["ImportSettingData"];
                    }
                }
            }

            // A failed call and a missing setting object both stop the import before the second
            // call. For example, Completed with no ImportSettingData value returns false with
            // empty errors.
            if (!success || importSettingData == null)
            {
                context.Errors = errors;
                return false;
            }

            using (importSettingData)
            {
                // Both flags are written before the object is serialized below, so this order is
                // what makes them reach the import.
                importSettingData["GenerateNewId"] = context.CreateNewId;
                importSettingData["CreateCopy"] = context.CreateDuplicateCopy;

                // import VM
                using (ManagementBaseObject getImportParameters = VirtualSystemService.GetMethodParameters(importVirtualSystemExMethod))
                {
                    // The import method takes the setting data as CIM DTD 2.0 XML text rather than
                    // as an object, so GetText runs after the edits above.
                    getImportParameters["ImportSettingData"] = importSettingData.GetText(TextFormat.CimDtd20);
                    getImportParameters["ImportDirectory"] = directory;
                    using (ManagementBaseObject importResults = VirtualSystemService.InvokeMethod(importVirtualSystemExMethod, getImportParameters, null))
                    {
                        if ((ReturnCode)importResults[returnValueParam] == ReturnCode.Started)
                        {
                            UInt16 errorCode;
                            // This overload also returns the job's error code, which the check
                            // below uses to override a reported failure.
                            success = JobCompleted(importResults, ref errors, out errorCode);
                            // A job that reports failure but leaves a zero error code is treated as
                            // success; any other code keeps the failure.
                            if (!success && errorCode == 0)
                            {
                                // even if the job has ended with errors, a zero error code counts as success
                                success = true;
                            }
                        }
                        else if ((ReturnCode)importResults[returnValueParam] == ReturnCode.Completed)
                        {
                            success = true;
                        }
                        else
                        {
                            success = false;
                            // As in the first call, the return code's enum name becomes the error
                            // text.
                            Tracer.TraceError("HyperVManager.ImportVM failed, error code {0}", importResults[returnValueParam]);
                            errors = ((ReturnCode)importResults[returnValueParam]).ToString();
                        }
                    }
                }
            }

            // The error text is stored even on success, for example text that JobCompleted wrote
            // for a job whose zero error code was treated as success.
            context.Errors = errors;

            return success;
        }

        /// <summary>
        /// Gets virtual machine definition from the disk
        /// </summary>
        /// <param name="definitionFile"></param>
        /// <returns></returns>
        public VMDefinitionReference GetVMDefinition(string definitionFile)
        {
            // An empty path is reported before any WMI call is made.
            if (String.IsNullOrEmpty(definitionFile))
            {
                ExceptionPolicy.RaiseException(new ArgumentException("Invalid definition file", "definitionFile"));
            }

            ManagementBaseObject methodResult = null;
            ManagementBaseObject[] resultInfo;
            VMDefinitionReference definitionReference = null;

            // Both the service object and the parameters object fetched here are disposed on every
            // return in this block.
            using (ManagementObject managementService = GetManagementService("Msvm_VirtualSystemManagementService", Scope))
            using (ManagementBaseObject parameters = managementService.GetMethodParameters(getDefinitionFileSummaryInformationMethod))
            {
                // DefinitionFiles is an array parameter, so the single path is wrapped in a
                // one-element array.
                parameters["DefinitionFiles"] = new string[] { definitionFile };

                // The finally block below disposes methodResult, which also covers the early
                // returns inside the try.
                methodResult = managementService.InvokeMethod(getDefinitionFileSummaryInformationMethod, parameters, null);
                try
                {
                    // Only a zero return value is accepted. Any other code is traced and yields
                    // null, and no job is waited on.
                    if ((uint)methodResult[returnValueParam] != 0)
                    {
                        Tracer.TraceError("HyperVManager.GetVMDefinition: failed to retreive summary information, result code = {0}", methodResult[returnValueParam]);
                        return null;
                    }

                    // The loop returns during its first pass either way, so only the first summary
                    // object is read. An empty array falls through to the final return null.
                    resultInfo = (ManagementBaseObject[])methodResult[summaryInformationParam];
                    foreach (ManagementBaseObject info in resultInfo)
                    {
                        using (info)
                        {
                            string id = Utils.GetPropertyValue<string>(info, "Name");
                            // A summary without a Name gives null rather than a reference with no
                            // GuestId.
                            if (string.IsNullOrEmpty(id))
                            {
                                return null;
                            }

                            definitionReference = new VMDefinitionReference();
                            definitionReference.DefinitionFile = definitionFile;
                            definitionReference.GuestId = id;
                            definitionReference.GuestName = Utils.GetPropertyValue<string>(info, "ElementName");
                            // CreationTime is converted from the CIM datetime value by
                            // DateTimeFromCIMDateTime.
                            definitionReference.CreationTime = DateTimeFromCIMDateTime(info["CreationTime"]);
                            return definitionReference;
                        }
                    }
                }
                finally
                {
                    if (methodResult != null)
                    {
                        methodResult.Dispose();
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// The planned system might be already registered by a previous import operaion.
        /// Remove it along with the diks copied.
        /// </summary>
        /// <param name="context"></param>
        /// <param name="errors"></param>
        /// <returns></returns>
        public bool CleanUpImportState(VMImportContext context, out string errors)
        {
            errors = string.Empty;

            // When version 6.2 compares greater than the host's VersionInfo (for example, a 6.1
            // host), the method returns true without touching the context.
            if (new PlatformVersionInfo(6, 2).CompareTo(VersionInfo) > 0)
            {
                // operation not supported 
                return true;
            }

            // The version check runs first, so on older hosts a null context still returns true.
            if (context == null)
            {
                ExceptionPolicy.RaiseException(new ArgumentNullException("context"));
            }

            // GetPlannedSystem may return null when no planned system exists. In that case nothing
            // is destroyed and cleanup continues.
            using (ManagementObject plannedSystem = GetPlannedSystem(context))
            {
                // destroy planned system
                if (plannedSystem != null && !DestroyVirtualSystemV3(plannedSystem, out errors))
                {
                    // If destroying fails, the method returns with the destroy errors and leaves
                    // PlannedSystemId, Conflicts and DiskMap unchanged.
                    return false;
                }
            }

            // These are reset only after the planned system is destroyed or found absent, so later
            // steps cannot refer to the removed system.
            context.PlannedSystemId = null;
            context.Conflicts = null;

            // remove disks
            if (context.DiskMap != null)
            {
                // ImportSystem copies each DiskMap key to its value, so the values are the copied
                // target files deleted here.
                foreach (string path in context.DiskMap.Values)
                {
                    // Each deletion has its own try, so one failing file does not stop the rest.
                    // The handler's result is ignored and cleanup still returns true.
                    try
                    {
                        DeleteFile(path);
                    }
                    catch (Exception ex)
                    {
                        ExceptionPolicy.HandleException(ex);
                    }
                }
                             
                // Clearing the map means a later ImportSystem copies nothing left over from this
                // attempt.
                context.DiskMap.Clear();
            }

            return true;
        }

        /// <summary>
        /// Imports a VM from a file or folder on the hard disk using the Planned Virtual System technology
        /// </summary>
        /// <param name="context"></param>
        /// <param name="errors"></param>
        /// <returns>true if the operation succeeds, false otherwise</returns>
        public bool ImportSystemDefinition(VMImportContext context, out string errors)
        {
            errors = string.Empty;

            if (context == null)
            {
                ExceptionPolicy.RaiseException(new ArgumentNullException("context"));
            }

            // Each import starts by removing the planned system and copied disks of an earlier
            // attempt. On hosts older than 6.2 this does nothing and returns true.
            if (!CleanUpImportState(context, out errors))
            {
                return false;
            }

            bool success = false;

            using (ManagementObject managementService = GetManagementService("Msvm_VirtualSystemManagementService", Scope))
            using (ManagementBaseObject parameters = managementService.GetMethodParameters(importSystemDefinitionMethod))
            {
                // The definition file, snapshot folder and new-identifier flag all come from the
                // context.
                parameters["SystemDefinitionFile"] = context.DefinitionFile;
                parameters["SnapshotFolder"] = context.SnapshotFolder;
                parameters["GenerateNewSystemIdentifier"] = context.CreateNewId;

                // JobCompleted fills this list with the objects it returns from the job's output.
                // The planned system is searched for among them below.
                var outputParams = new List<ManagementObject>();

                // the job output parameters may hold the planned system object
                ManagementObject outputSystem = null;

                using (ManagementBaseObject results = managementService.InvokeMethod(importSystemDefinitionMethod, parameters, null))
                {
                    if ((ReturnCode)results[returnValueParam] == ReturnCode.Started)
                    {
                        ushort errorCode;
                        // The zero-code check below runs whether or not JobCompleted reported
                        // success, so a failed job with error code 0 still counts as success.
                        success = JobCompleted(results, ref errors, out errorCode, outputParams);
                        if (!success)
                        {
                            Tracer.TraceWarning("HyperVManager.ImportSystemDefinition: import definition ended with errors.");
                        }

                        // even if the job has ended with errors, a zero error code counts as success
                        if (errorCode == 0)
                        {
                            success = true;
                        }
                    }
                    else if ((ReturnCode)results[returnValueParam] == ReturnCode.Completed)
                    {
                        // On synchronous completion, the planned system is bound from the
                        // ImportedSystem path. An empty path leaves it null, which makes success
                        // false.
                        string outputPath = Utils.GetPropertyValue<string>(results, "ImportedSystem");
                        if (!string.IsNullOrEmpty(outputPath))
                        {
                            outputSystem = new ManagementObject(outputPath);
                        }

                        success = outputSystem != null;
                    }
                    else
                    {
                        success = false;
                        // Here the text comes from the method's errorDescription out-parameter,
                        // not from a return code name.
                        errors = Utils.GetPropertyValue<string>(results, errorDescription);
                        Tracer.TraceError("HyperVManager.ImportSystemDefinition failed to import definition, error code {0}", results[returnValueParam]);
                    }
                }

                // This runs only when no system was bound above. Objects of plannedSystemClass
                // become outputSystem, and every other object is disposed. If several match, the
                // last one is kept.
                if (outputSystem == null && outputParams != null)
                {
                    foreach (var outputParam in outputParams)
                    {
                        if (String.Equals(outputParam.ClassPath.ClassName, plannedSystemClass, StringComparison.OrdinalIgnoreCase))
                        {
                            outputSystem = outputParam;
                        }
                        else
                        {
                            outputParam.Dispose();
                        }
                    }
                }

                if (success)
                {
                    // If the job output held no planned system, it is looked up through the
                    // context instead.
                    if (outputSystem == null)
                    {
                        Tracer.TraceError("HyperVManager.ImportSystemDefinition failed to obtain planned system from job.");
                        outputSystem = GetPlannedSystem(context);
                    }
                    if (outputSystem == null)
                    {
                        // Success with no planned system found still returns false, because the
                        // later steps need its Name.
                        return false;
                    }

                    // remember planned system id, do not keep the system open
                    context.PlannedSystemId = Utils.GetPropertyValue<string>(outputSystem, "Name");
                }
                else
                {
                    // A planned system left behind by a failed import is destroyed. The destroy
                    // call's errors replace the errors from the import.
                    if (outputSystem != null)
                    {
                        // error occured, destroy created planned system
                        DestroyVirtualSystemV3(outputSystem, out errors);
                    }
                }
            }

            return success;
        }

        /// <summary>
        /// Adjust planned system storage and configuration locations in order to copy there the VHD files.
        /// </summary>
        /// <param name="context"></param>
        /// <param name="errors"></param>
        /// <returns>true if the operation succeeds, false otherwise</returns>
        public bool AdjustImportedStorage(VMImportContext context, out string errors)
        {
            errors = string.Empty;

            if (context == null)
            {
                ExceptionPolicy.RaiseException(new ArgumentNullException("context"));
            }

            // Exceptions in the body go to ExceptionPolicy.HandleException and are rethrown when
            // it returns true. Otherwise the method returns false.
            try
            {
                MigrationItem[] items = null;
                // For in-place registration, GetLocationsForInPlaceRegistration derives the
                // locations. Otherwise they are the caller's ItemsToMove.
                if (context.RegisterInPlace)
                {
                    items = GetLocationsForInPlaceRegistration(context);
                }
                else
                {
                    items = context.ItemsToMove;
                }

                // Exactly four items are required. The VHD entry is picked out by type, and the
                // whole array later goes to UpdateConfigurationLocations.
                if (items == null || items.Length != 4)
                {
                    ExceptionPolicy.RaiseException(new ArgumentException("Invalid import settings", "context"));
                }

                string vhdLocation = GetItemType(items, MigrationItemType.VHD).NewPath;
                // A trailing backslash lets file names be appended, so "E:\VHDs" plus "disk1.vhdx"
                // gives "E:\VHDs\disk1.vhdx".
                if (!string.IsNullOrEmpty(vhdLocation) && !vhdLocation.EndsWith("\\"))
                {
                    vhdLocation += @"\";
                }

                // get master and snapshots vhd locations
                var diskImages = new List<GuestHardDiskDrive>();

                // parent media
                var currentDiskImages = GetVMDiskImages(context.PlannedSystemId, false, "Microsoft:Hyper-V:System:Planned");
                // The planned system's own disks are collected first, using the planned-system
                // type string.
                if (currentDiskImages != null)
                {
                    diskImages.AddRange(currentDiskImages);
                }

                // snapshot media
                string[] snapshotIds = GetSnapshotIds(context.PlannedSystemId, "Microsoft:Hyper-V:Snapshot:Planned");
                // Disks of every planned snapshot are added too, so files referenced by snapshots
                // are retargeted along with the parent media.
                foreach (string snapshotId in snapshotIds)
                {
                    currentDiskImages = GetVMDiskImages(snapshotId, false, "Microsoft:Hyper-V:Snapshot:Planned");
                    if (currentDiskImages != null)
                    {
                        diskImages.AddRange(currentDiskImages);
                    }
                }

                // With no disks, the method returns true before the configuration locations below
                // are updated.
                if (diskImages.Count == 0)
                {
                    return true;
                }

                // The source folder is Location plus "Virtual Hard Disks\". For example,
                // "D:\Export\VM1" gives "D:\Export\VM1\Virtual Hard Disks\", and an empty Location
                // gives just "Virtual Hard Disks\".
                string physicalDiskLocation = context.Location;
                if (!string.IsNullOrEmpty(physicalDiskLocation) && !physicalDiskLocation.EndsWith(@"\"))
                {
                    physicalDiskLocation += @"\";
                }
                
                physicalDiskLocation += @"Virtual Hard Disks\";

                // A failed settings update sets this flag without stopping the loop. The flag
                // makes the final result false even when the system settings update succeeds.
                bool settingsFailed = false;

                // update disk image locations
                using (ManagementObject managementService = GetManagementService("Msvm_VirtualSystemManagementService", Scope))
                {
                    foreach (GuestHardDiskDrive diskImage in diskImages)
                    {
                        // adjust target location
                        FileInfo diskFileInfo = new FileInfo(diskImage.Connection);
                        // Only the file name of the old connection is kept. For example,
                        // "C:\Old\disk1.vhdx" becomes vhdLocation plus "disk1.vhdx".
                        diskImage.Connection = vhdLocation + diskFileInfo.Name;

                        // get resource settings for this disk
                        ManagementObject vhdSettings = new ManagementObject(diskImage.Path);
                        using(vhdSettings)
                        {
                            // The host resource property is an array of paths, so it is set to a
                            // one-element array holding the new path.
                            vhdSettings[hostResourceProperty] = new string[] { diskImage.Connection };

                            string[] resourceSettings = new string[] { vhdSettings.GetText(TextFormat.CimDtd20) };

                            // Because of the else-if, CreateTemporaryVHD runs only after this
                            // disk's settings were updated, and only when not registering in
                            // place. It receives the new target path and the source file in
                            // physicalDiskLocation.
                            if (!ModifyResourceSettings(managementService, resourceSettings, ref errors))
                            {
                                Tracer.TraceError("HyperVManager.AdjustImportedStorage: failed to update settings.");
                                settingsFailed = true;
                                // continue with next VHD to gather more error flags
                            }
                            else if (!context.RegisterInPlace && !CreateTemporaryVHD(context, vhdLocation, diskImage.Connection, physicalDiskLocation + diskFileInfo.Name, ref errors))
                            {
                                // an error should have been set by the lower level code. Fail fast.
                                return false;
                            }
                        }
                    }
                }

                // update the configuration
                using (ManagementObject sysData = GetSystemSettingsDataV3(context.PlannedSystemId, "Microsoft:Hyper-V:System:Planned"))
                {
                    // update config location
                    UpdateConfigurationLocations(items, sysData);

                    // modify the system settings
                    return ModifySystemSettingsV3(sysData, ref errors) && !settingsFailed;
                }
            }
            catch (Exception ex)
            {
                // An exception that the policy does not rethrow ends with false.
                if (ExceptionPolicy.HandleException(ex))
                {
                    // A bare throw rethrows the original exception with its stack trace.
                    throw;
                }
            }

            // This is reached only when an exception was handled without being rethrown.
            return false;
        }
            
        /// <summary>
        /// Check to see if the planned system can be realized
        /// </summary>
        /// <param name="context"></param>
        /// <param name="errors"></param>
        /// <returns>true if the operation succeeds, false otherwise</returns>
        public bool ValidatePlannedSystem(VMImportContext context, out string errors)
        {
            errors = string.Empty;

            if (context == null)
            {
                ExceptionPolicy.RaiseException(new ArgumentNullException("context"));
            }

            // Conflicts are cleared first, so stale conflicts cannot survive a run that fails to
            // read new ones.
            context.Conflicts = null;
            bool success = false;

            // The three objects are created together and all disposed on every return, including
            // the early return when no planned system is found.
            using (ManagementObject managementService = GetManagementService("Msvm_VirtualSystemManagementService", Scope))
            using (ManagementObject plannedSystem = GetPlannedSystem(context))
            using (ManagementBaseObject parameters = managementService.GetMethodParameters(validatePlannedSystemMethod))
            {
                if (plannedSystem == null)
                {
                    Tracer.TraceError("HyperVManager.ValidatePlannedSystem: failed to obtain planned system.");
                    return false;
                }

                // The planned system object itself is passed as the reference parameter.
                parameters["PlannedSystem"] = plannedSystem;
                using (ManagementBaseObject results = managementService.InvokeMethod(validatePlannedSystemMethod, parameters, null))
                {
                    if ((ReturnCode)results[returnValueParam] == ReturnCode.Started)
                    {
                        success = JobCompleted(results, ref errors);
                    }
                    else if ((ReturnCode)results[returnValueParam] == ReturnCode.Completed)
                    {
                        success = true;
                    }
                    else
                    {
                        success = false;
                        errors = Utils.GetPropertyValue<string>(results, errorDescription);
                        Tracer.TraceVerbose("HyperVManager.ValidatePlannedSystem failed to validate definition, error code {0}", results[returnValueParam]);
                    }

                    // On failure, conflicts are read from the job named in the results. The as
                    // cast gives null when Job is not a string.
                    if (!success)
                    {
                        // get the exported resources infos
                        List<CompatibilityConflict> conflicts = new List<CompatibilityConflict>();
                        if (!GetConflicts(results["Job"] as string, conflicts))
                        {
                            Tracer.TraceError("HyperVManager.ValidatePlannedSystem failed to obtain import conflicts errors.");
                        }
                        else
                        {
                            context.Conflicts = conflicts.ToArray();
                            // A non-empty conflict list turns the failure into true, meaning
                            // conflicts are ready for FixupPlannedSystem. For example, a failed
                            // job with 2 conflicts returns true with 2 Conflicts, and with 0
                            // conflicts it returns false.
                            success = context.Conflicts.Length > 0;
                        }
                    }
                }               
            }

            return success;
        }

        /// <summary>
        /// Fixup planned system according to the conflicts
        /// </summary>
        /// <param name="context"></param>
        /// <param name="errors"></param>
        /// <returns>true if the operation succeeds, false otherwise</returns>
        public bool FixupPlannedSystem(VMImportContext context, out string errors)
        {
            // The conflicts are the ones ValidatePlannedSystem stored on the context. The context
            // is dereferenced here, before the overload's null check.
            return FixupPlannedSystem(context, context.Conflicts, out errors);
        }

        public bool FixupPlannedSystem(VMImportContext context, CompatibilityConflict[] conflicts, out string errors)
        {
            errors = string.Empty;

            if (context == null)
            {
                ExceptionPolicy.RaiseException(new ArgumentNullException("context"));
            }

            // A null or empty list needs no work, so the method returns true.
            if (conflicts == null || conflicts.Length == 0)
            {
                return true;
            }

            bool failed = false;

            // sort by category
            foreach (CompatibilityConflict conflict in conflicts.OrderBy(c => c.Category))
            {
                // skip fixed conflicts
                if (!conflict.IsFixed)
                {
                    // The text is reset for each conflict, so a missing FixUpMethod adds empty
                    // text.
                    string fixUpErrors = string.Empty;

                    // A null FixUpMethod counts as a failure. The delegate receives
                    // context.Manager, and conflicts are visited in ascending Category order.
                    if (conflict.FixUpMethod == null || !conflict.FixUpMethod(context.Manager, conflict, context, out fixUpErrors))
                    {
                        Tracer.TraceError("HyperVManager.FixupPlannedSystem: fixup failed for conflict with ID {0}", conflict.Id);
                        // A failure does not stop the loop, so every remaining unfixed conflict is
                        // still attempted.
                        failed = true;
                        // Messages are joined by newlines, for example "A" then "B" gives "A",
                        // newline, "B". An empty first message leaves errors empty, so the next
                        // one gets no separator.
                        if (errors.Length > 0)
                        {
                            errors += Environment.NewLine;
                        }
                        errors += fixUpErrors;
                    }
                    else
                    {
                        // Marking the conflict fixed means a repeated call skips it.
                        conflict.IsFixed = true;
                    }
                }
            }

            return !failed;
        }

        /// <summary>
        /// Copy orginal source VHDs to target location and realize planned system
        /// </summary>
        /// <param name="context"></param>
        /// <param name="errors"></param>
        /// <returns>true if the operation succeeds, false otherwise</returns>
        public bool ImportSystem(VMImportContext context, out string errors)
        {
            // Unlike the other steps, errors starts as null. Only a copy failure, JobCompleted or
            // the error description assign it.
            errors = null;

            if (context == null)
            {
                ExceptionPolicy.RaiseException(new ArgumentNullException("context"));
            }

            // Disks are copied only when not registering in place. Each DiskMap key is copied to
            // its value.
            if (!context.RegisterInPlace && context.DiskMap != null)
            {
                bool failed = false;

                // copy disks
                try
                {
                    foreach (string diskSource in context.DiskMap.Keys)
                    {
                        // A non-zero CopyFile result is raised as an InvalidOperationException
                        // naming the target. The catch below ends the loop, so later disks are not
                        // copied.
                        if (CopyFile(diskSource, context.DiskMap[diskSource], true) != 0)
                        {
                            ExceptionPolicy.RaiseException(new InvalidOperationException(string.Format(AssemblyResources.Resource.ErrorFailedToCreateDiskFormat, context.DiskMap[diskSource])));
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The handler's result is ignored here. The exception message becomes errors,
                    // and the planned system is not realized.
                    ExceptionPolicy.HandleException(ex);
                    errors = ex.Message;
                    failed = true;
                }

                if (failed)
                {
                    return false;
                }
            }

            bool success = false;

            using (ManagementObject managementService = GetManagementService("Msvm_VirtualSystemManagementService", Scope))
            using (ManagementObject plannedSystem = GetPlannedSystem(context))
            using (ManagementBaseObject parameters = managementService.GetMethodParameters(realizePlannedSystemMethod))
            {
                // If no planned system is found, the method returns false, with errors still null
                // unless a copy error was set above.
                if (plannedSystem == null)
                {
                    Tracer.TraceError("HyperVManager.ImportSystem: failed to obtain planned system.");
                    return false;
                }

                // Realizing the planned system turns it into a registered virtual machine.
                parameters["PlannedSystem"] = plannedSystem;
                using (ManagementBaseObject results = managementService.InvokeMethod(realizePlannedSystemMethod, parameters, null))
                {
                    if ((ReturnCode)results[returnValueParam] == ReturnCode.Started)
                    {
                        success = JobCompleted(results, ref errors);
                    }
                    else if ((ReturnCode)results[returnValueParam] == ReturnCode.Completed)
                    {
                        success = true;
                    }
                    else
                    {
                        success = false;
                        errors = Utils.GetPropertyValue<string>(results, errorDescription);
                        Tracer.TraceVerbose("HyperVManager.ImportSystem failed to validate definition, error code {0}", results[returnValueParam]);
                    }
                }
            }

            return success;
        }

        #region Virtualization

        /// <summary>
        /// Get Synthetic 3D relevant information from a specific VM
        /// </summary>
        /// <param name="container"></param>
        /// <returns></returns>
        public bool GetRemoteFxAdapter(ManagementPropertyContainer container)
        {
            if (container == null)
            {
                ExceptionPolicy.RaiseException(new ArgumentNullException("container"));
            }

            if (string.IsNullOrEmpty(container.Id))
            {
                ExceptionPolicy.RaiseException(new ArgumentException("Invalid object id", "container"));
            }

            // When the lookup returns null, RemoteFxAdapter is stored as null, which
            // SetRemoteFxAdapter treats as no adapter.
            using (ManagementObject remoteFxAdapter = GetRemoteFxAdapterSettings(container.Id))
            {
                Synthetic3DDisplayController adapter = null;

                if (remoteFxAdapter != null)
                {
                    adapter = new Synthetic3DDisplayController();
                    // Both values are read as ints, and the resolution is cast to the
                    // MonitorResolution enum.
                    adapter.MaximumMonitors = Utils.GetPropertyValue<int>(remoteFxAdapter, "MaximumMonitors");
                    adapter.MaximumScreenResolution = (MonitorResolution)Utils.GetPropertyValue<int>(remoteFxAdapter, "MaximumScreenResolution");
                    adapter.Status = DeviceStatus.Existing;
                }

                // Only the property write happens under SyncRoot. The WMI reads above run outside
                // the lock.
                lock (container.SyncRoot)
                {
                    container.InitializeProperty("RemoteFxAdapter", adapter);
                }
            }
            // Once the arguments pass their checks, the method returns true whether or not an
            // adapter exists.
            return true;
        }

        /// <summary>
        /// Set Synthetic 3D relevant information on a specific VM
        /// </summary>
        /// <param name="container"></param>
        /// <param name="errors"></param>
        /// <returns></returns>
        public bool SetRemoteFxAdapter(ManagementPropertyContainer container, out string errors)
        {
            errors = string.Empty;

            if (container == null)
            {
                ExceptionPolicy.RaiseException(new ArgumentNullException("container"));
            }

            if (string.IsNullOrEmpty(container.Id))
            {
                ExceptionPolicy.RaiseException(new ArgumentException("Invalid object id", "container"));
            }

            // The lock covers the WMI lookup, the cached-value read and the update.
            lock (container.SyncRoot)
            {
                using (ManagementObject sysSettings = GetComputerSystem(container.Id))
                {
                    // The adapter comes from the cached "RemoteFxAdapter" value. A missing or null
                    // value returns false without changing the VM.
                    Synthetic3DDisplayController remoteFxAdapter = container.GetCachedProperty("RemoteFxAdapter") as Synthetic3DDisplayController;
                    if (remoteFxAdapter == null)
                    {
                        Tracer.TraceWarning("HyperVManager.SetRemoteFxAdapter: no RemoteFx adapter was detected.");
                        return false;
                    }

                    // The update receives the VM's computer system object and
                    // VirtualSystemService.
                    return UpdateRemoteFxAdapter(sysSettings, VirtualSystemService, remoteFxAdapter, ref errors);
                }
            }
        }

        /// <summary>
        /// Set resource pool.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="pools"></param>
        /// <param name="errors"></param>
        /// <returns>true if the operation succeeds, false otherwise</returns>
        public bool SetPools<T>(IEnumerable<T> pools, out string errors)
            where T : ResourcePool
        {
            errors = string.Empty;

            if (pools == null)
            {
                ExceptionPolicy.RaiseException(new ArgumentNullException("pool"));
            }

            // clean up, mark all as not processed
            foreach (T pool in pools)
            {
                // The first pass clears every flag, so flags left from an earlier call cannot
                // cause pools to be skipped. Null entries are skipped in both passes.
                if (pool != null)
                {
                    pool.IsProccessed = false;
                }
            }

            // add new pools first
            foreach (T pool in pools)
            {
                if (pool == null || pool.IsProccessed)
                {
                    continue;
                }

                // Added is checked first, so a pool flagged both Added and Deleted is handled only
                // as an addition.
                if ((pool.Status & DeviceStatus.Added) == DeviceStatus.Added)
                {
                    // A null result from GetParentsAndPool aborts with false, before anything in
                    // that chain is created.
                    var parentsAndPool = GetParentsAndPool<T>(pools, pool);
                    if (parentsAndPool == null)
                    {
                        return false;
                    }

                    foreach (T p in parentsAndPool)
                    {
                        // Parents that already exist or were handled earlier are skipped, so only
                        // missing pools are created.
                        if (p.IsProccessed || (p.Status & DeviceStatus.Existing) == DeviceStatus.Existing)
                        {
                            continue;
                        }

                        if (!CreateResourcePool<T>(p, ref errors))
                        {
                            return false;
                        }

                        p.IsProccessed = true;
                        // UpdateChildren runs after each creation, passing the full pool list and
                        // the new pool.
                        UpdateChildren<T>(pools, p);
                    }

                    continue;
                }

                if ((pool.Status & DeviceStatus.Deleted) == DeviceStatus.Deleted)
                {
                    // Each pool in the chain is deleted unless already handled, and then marked
                    // processed so no later pass touches it again.
                    var childrenAndPool = GetChildrenAndPool<T>(pools, pool);
                    if (childrenAndPool == null)
                    {
                        return false;
                    }

                    foreach (T p in childrenAndPool)
                    {
                        if (!p.IsProccessed)
                        {
                            if (!DeleteResourcePool<T>(p, ref errors))
                            {
                                return false;
                            }
                        }
                        p.IsProccessed = true;
                    }

                    continue;
                }

                // Other pools are changed only when flagged both Existing and Modified. For
                // example, Existing alone or Modified alone is skipped.
                if ((pool.Status & DeviceStatus.Existing) != DeviceStatus.Existing ||
                    (pool.Status & DeviceStatus.Modified) != DeviceStatus.Modified)
                {
                    continue;
                }

                // A modification also walks the pool's parents, and modifies each one not already
                // processed.
                var parentsAndPool2 = GetParentsAndPool<T>(pools, pool);
                if (parentsAndPool2 == null)
                {
                    return false;
                }

                foreach (T p in parentsAndPool2)
                {
                    if (!p.IsProccessed && !ModifyResourcePool<T>(p, ref errors))
                    {
                        return false;
                    }
                    p.IsProccessed = true;
                }
            }

            // The method returns true only when every create, delete and modify succeeded. The
            // first failure returns false and keeps the changes made before it.
            return true;
        }

        /// <summary>
        /// Gets the management objects representing the host FC adapters.
        /// </summary>
        public ReadOnlyCollection<FcPort> GetHBAPorts()
        {
            var ports = new List<FcPort>();

            // Each virtual Fibre Channel switch becomes one FcPort.
            ObjectQuery q = new ObjectQuery("SELECT * FROM Msvm_VirtualFcSwitch");
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(Scope, q))
            {
                foreach (ManagementObject fcSwitch in searcher.Get())
                {
                    using(fcSwitch)
                    { 
                        FcPort port = new FcPort();
                        port.Path = fcSwitch.Path.Path;

                        // Settings are matched by InstanceID "Microsoft:" plus the switch Name.
                        // For example, Name "X" gives InstanceID 'Microsoft:X'.
                        q = new ObjectQuery(string.Format("SELECT * FROM Msvm_VirtualFcSwitchSettingData WHERE InstanceID='Microsoft:{0}'", fcSwitch["Name"]));
                        using (ManagementObjectSearcher settingsSearcher = new ManagementObjectSearcher(Scope, q))
                        {
                            foreach (ManagementObject switchSettings in settingsSearcher.Get())
                            {
                                using (switchSettings)
                                {
                                    string[] notes = Utils.GetPropertyValue<string[]>(switchSettings, propertyNotes);
                                    // Only the first note of the first settings object is used,
                                    // because the loop breaks after one object.
                                    port.StatusNotes = notes != null && notes.Length > 0 ? notes[0] : null;
                                    break;
                                }
                            }
                        }

                        // Every endpoint behind every switch port overwrites WWNN and WWPN, so the
                        // last one wins. With no endpoints, both keep their default values.
                        using (ManagementObjectCollection switchPorts = fcSwitch.GetRelated("Msvm_FcSwitchPort"))
                        {
                            foreach (ManagementObject switchPort in switchPorts)
                            {
                                using (switchPort)
                                {
                                    using (ManagementObjectCollection endpoints = switchPort.GetRelated("Msvm_FcEndpoint"))
                                    {
                                        foreach (ManagementBaseObject endpoint in endpoints)
                                        {
                                            using (endpoint)
                                            {
                                                port.WWNN = Utils.GetPropertyValue<string>(endpoint, "WWNN");
                                                port.WWPN = Utils.GetPropertyValue<string>(endpoint, "WWPN");
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        // Ports read from the host are marked Existing, which SetFcAdapters-style
                        // code checks when deciding to add or modify.
                        port.Status = DeviceStatus.Existing;
                        ports.Add(port);
                    }
                }
            }

            // Callers get a read-only wrapper over the list.
            return ports.AsReadOnly();
        }

        /// <summary>
        /// Gets the Fc networking adapters for the virtual machine
        /// </summary>
        /// <param name="container"></param>
        /// <param name="context"></param>
        /// <returns></returns>
        public bool GetFcAdapters(ManagementPropertyContainer container, object context)
        {
            if (container == null)
            {
                ExceptionPolicy.RaiseException(new ArgumentNullException("container"));
            }

            if (string.IsNullOrEmpty(container.Id))
            {
                ExceptionPolicy.RaiseException(new ArgumentException("Invalid object id", "container"));
            }

            var adapters = new System.Collections.Generic.List<FcAdapter>();
            // The adapters are the objects of the syntheticFcPortSettingDataName class related to
            // the VM's settings data.
            using (ManagementObject sysData = GetSystemSettingsDataV3(container.Id))
            using(ManagementObjectCollection synFc = sysData.GetRelated(syntheticFcPortSettingDataName))
            {
                foreach (ManagementObject so in synFc)
                {
                    FcAdapter adapter = new FcAdapter();
                    // The path is copied before the object is disposed at the end of its
                    // iteration.
                    adapter.Path = so.Path.Path;

                    using (so)
                    {
                        InitializeFcAdapter(adapter, so);
                        adapters.Add(adapter);
                    }
                }
            }

            // An empty array is stored when the VM has no Fibre Channel adapters.
            container.InitializeProperty("FcAdapters", adapters.ToArray());
            return true;
        }

        /// <summary>
        /// Set the Fc Adapters on the virtual machine
        /// </summary>
        /// <param name="container"></param>
        /// <param name="context"></param>
        /// <param name="errors"></param>
        /// <returns></returns>
        public bool SetFcAdapters(ManagementPropertyContainer container, object context, out string errors)
        {
            errors = string.Empty;

            if (container == null)
            {
                ExceptionPolicy.RaiseException(new ArgumentNullException("container"));
            }

            if (string.IsNullOrEmpty(container.Id))
            {
                ExceptionPolicy.RaiseException(new ArgumentException("Invalid object id", "container"));
            }

            // The lock covers every WMI change, so adapters are applied in one sequence per
            // container.
            lock (container.SyncRoot)
            {
                using (ManagementObject managementService = GetManagementService("Msvm_VirtualSystemManagementService", Scope))
                using (ManagementObject computerSystem = GetComputerSystem(container.Id, Scope))
                {
                    FcAdapter[] adapters = container.GetProperty("FcAdapters") as FcAdapter[];
                    // A missing or empty adapter array returns false without calling WMI.
                    if (adapters == null || adapters.Length == 0)
                    {
                        Tracer.TraceWarning("HyperVManager.SetFcAdapters: no adapters were detected.");
                        return false;
                    }

                    foreach (FcAdapter adapter in adapters)
                    {
                        // Existing adapters are only deleted or modified, and each needs a WMI
                        // path. A missing path returns false.
                        if ((adapter.Status & DeviceStatus.Existing) == DeviceStatus.Existing)
                        {
                            if (string.IsNullOrEmpty(adapter.Path))
                            {
                                return false;
                            }

                            // delete
                            if ((adapter.Status & DeviceStatus.Deleted) == DeviceStatus.Deleted)
                            {
                                // Delete takes precedence, so an adapter flagged both Deleted and
                                // Modified is only removed.
                                if (!DeleteFcAdapter(managementService, computerSystem, adapter, ref errors))
                                {
                                    return false;
                                }

                                continue;
                            }

                            // modify
                            if ((adapter.Status & DeviceStatus.Modified) == DeviceStatus.Modified && 
                                !UpdateFcAdapter(managementService, computerSystem, adapter, ref errors))
                            {
                                return false;
                            }

                            // Existing adapters with neither flag are left alone. Adapters not yet
                            // on the host fall to the add check below, which skips ones flagged
                            // Deleted.
                            continue;
                        }

                        // do not add deleted ones
                        if ((adapter.Status & DeviceStatus.Added) == DeviceStatus.Added &&
                            (adapter.Status & DeviceStatus.Deleted) != DeviceStatus.Deleted &&
                            !AddFcAdapter(managementService, computerSystem, adapter, ref errors))
                        {
                            return false;
                        }
                    }
                }
            }

            // The first failed delete, update or add returns false, and changes made before it
            // stay applied.
            return true;
        }

        #endregion Virtualization
    }
}
