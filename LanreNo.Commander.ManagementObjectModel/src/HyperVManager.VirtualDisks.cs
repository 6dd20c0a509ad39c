/*
 * Wraps Hyper-V WMI calls for virtual disk work (create, compact, convert, expand or resize,
 * merge, reparent, query) and for creating, deleting and exporting virtual machines. Most disk
 * methods come in two forms: the older one calls GetManagementService without Scope, and the V3
 * one passes Scope and may use a different WMI method or parameter set. A typical method checks
 * its context, gets the image management service, fills the WMI input parameters, invokes the
 * method and hands the output to ProcessVirtualDiskJob or reads its return code. Where a return
 * code is read directly, Started goes to JobCompleted, Completed counts as success, and any other
 * code is traced as an error. GetVirtualHardDiskInfo, CreateVM, DeleteVM and ExportGuest check
 * IsHyperV3 and choose between the two paths themselves.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using System.Xml.XPath;

using System.Management;

using LanreNo.Diagnostic;
using LanreNo.Diagnostic.ExceptionHandling;

namespace LanreNo.Commander.ManagementObjectModel
{
    public sealed partial class HyperVManager : IDisposable
    {
        #region Public methods
        /// <summary>
        /// Entry point for newer hosts: fills in an unset format, then sends physical-disk sources
        /// and each disk type to their own creation routine.
        /// </summary>
        public bool CreateVirtualDiskV3(VirtualDiskOperationContext context)
        {
            // A null context or an empty Path is reported through ExceptionPolicy.RaiseException
            // before any format inference or management call.
            if (context == null || string.IsNullOrEmpty(context.Path))
                ExceptionPolicy.RaiseException(new ArgumentException("Invalid creation context", nameof(context)));

            // An unset (Invalid) format is taken from the path before any management call, so
            // every later branch sees a concrete format.
            if (context.Format == VirtualDiskFormat.Invalid)
                context.Format = InferVHDFormat(context);
         
            // This V3 lookup passes Scope; the older disk methods below use the overload without
            // it.
            using (ManagementObject managementService = GetManagementService(vmImageManagementServiceName, Scope))
            {
                // A missing service is a soft failure: it is traced and reported as false instead
                // of going through ExceptionPolicy.
                if (managementService == null)
                {
                    Tracer.TraceError("HyperVManager.CreateVirtualDiskV3: failed to obtain MsVM_ImageManagementService.");
                    return false;
                }

                // This test comes before the switch, so a Fixed or Dynamic request whose Source is
                // a PhysicalDiskDrive goes to CreateVHDFromPhysicalDiskV3 and never to CreateVHD.
                // A Differencing or Floppy request with the same kind of Source still goes through
                // the switch.
                if ((context.Type == VirtualDiskType.Fixed || context.Type == VirtualDiskType.Dynamic) && (context.Source is PhysicalDiskDrive))
                    return CreateVHDFromPhysicalDiskV3(managementService, context);

                // Fixed, Dynamic and Differencing all go to CreateVHD, which handles the
                // differences between these types. Floppy has its own routine.
                switch (context.Type)
                {
                    case VirtualDiskType.Fixed:
                    case VirtualDiskType.Dynamic:
                    case VirtualDiskType.Differencing:
                        return CreateVHD(managementService, context);

                    case VirtualDiskType.Floppy:
                        return CreateVirtualFloppyDisk(managementService, context);
                }
            }

            // Reached only when context.Type matches no case, for example Invalid. By this point
            // the service object has been disposed, because control has left the using block.
            ExceptionPolicy.RaiseException(new ArgumentException("Invalid disk type"));
            return false;
        }
        
        /// <summary>
        /// Compaction on older hosts accepts only Dynamic or Differencing disks, and the request
        /// carries nothing but the disk Path.
        /// </summary>
        public bool CompactVirtualDisk(VirtualDiskOperationContext context)
        {
            if (context == null || string.IsNullOrEmpty(context.Path) || (context.Type != VirtualDiskType.Dynamic && context.Type != VirtualDiskType.Differencing))
                ExceptionPolicy.RaiseException(new ArgumentException("Invalid context", nameof(context)));

            using (ManagementObject managementService = GetManagementService(vmImageManagementServiceName))
            {
                if (managementService == null)
                {
                    Tracer.TraceError("HyperVManager.CompactVirtualDisk: failed to obtain MsVM_ImageManagementService.");
                    return false;
                }

                // GetMethodParameters returns a template of the WMI method's inputs. Each named
                // property is set on it and the whole object is passed to InvokeMethod.
                using (ManagementBaseObject inParams = managementService.GetMethodParameters(compactVirtualHardDiskMethod))
                {
                    inParams["Path"] = context.Path;

                    using(ManagementBaseObject outParams = managementService.InvokeMethod(compactVirtualHardDiskMethod, inParams, null))
                    {
                        // The raw WMI output, which can describe a started job or an immediate
                        // result, goes to ProcessVirtualDiskJob together with the context. Its
                        // bool becomes this method's result.
                        return ProcessVirtualDiskJob(outParams, context);
                    }
                }
            }
        }

        /// <summary>
        /// The V3 compaction puts no limit on context.Type, and unlike the older version it also
        /// sets a Mode input.
        /// </summary>
        public bool CompactVirtualDiskV3(VirtualDiskOperationContext context)
        {
            if (context == null || string.IsNullOrEmpty(context.Path))
                ExceptionPolicy.RaiseException(new ArgumentException("Invalid context", nameof(context)));

            using (ManagementObject managementService = GetManagementService(vmImageManagementServiceName, Scope))
            {
                if (managementService == null)
                {
                    Tracer.TraceError("HyperVManager.CompactVirtualDisk: failed to obtain MsVM_ImageManagementService.");
                    return false;
                }

                using (ManagementBaseObject inParams = managementService.GetMethodParameters(compactVirtualHardDiskMethod))
                {
                    // Mode is always sent as 0; no other value of this input is used in this code.
                    inParams["Mode"] = 0;
                    inParams["Path"] = context.Path;

                    using(ManagementBaseObject outParams = managementService.InvokeMethod(compactVirtualHardDiskMethod, inParams, null))
                    {
                        return ProcessVirtualDiskJob(outParams, context);
                    }
                }
            }
        }

        /// <summary>
        /// Conversion on older hosts: both the source (context) and the target (context.Target)
        /// must be Dynamic or Fixed. The target supplies the destination path and the new type.
        /// </summary>
        public bool ConvertVirtualDisk(VirtualDiskOperationContext context)
        {
            VirtualDiskOperationContext targetContext = null;

            if(context == null || string.IsNullOrEmpty(context.Path) || !((context.Type == VirtualDiskType.Dynamic || context.Type == VirtualDiskType.Fixed) && (targetContext = context.Target as VirtualDiskOperationContext) != null && (targetContext.Type == VirtualDiskType.Dynamic || targetContext.Type == VirtualDiskType.Fixed)))
                ExceptionPolicy.RaiseException(new ArgumentException("Invalid context", nameof(context)));

            using (ManagementObject managementService = GetManagementService(vmImageManagementServiceName))
            {
                if (managementService == null)
                {
                    Tracer.TraceError("HyperVManager.ConvertVirtualDisk: failed to obtain MsVM_ImageManagementService.");
                    return false;
                }

                using (ManagementBaseObject inParams = managementService.GetMethodParameters(convertVirtualHardDiskMethod))
                {
                    inParams["SourcePath"] = context.Path;
                    inParams["DestinationPath"] = targetContext.Path;
                    // The numeric value of the target's VirtualDiskType is sent as the WMI Type,
                    // cast to UInt16.
                    inParams["Type"] = (UInt16)targetContext.Type;

                    using(ManagementBaseObject outParams = managementService.InvokeMethod(convertVirtualHardDiskMethod, inParams, null))
                    {
                        // The job outcome is tracked against the source context, not
                        // targetContext.
                        return ProcessVirtualDiskJob(outParams, context);
                    }
                }
            }
        }

        /// <summary>
        /// The V3 conversion drops the type checks. It only needs context.Target to be a
        /// VirtualDiskOperationContext.
        /// </summary>
        public bool ConvertVirtualDiskV3(VirtualDiskOperationContext context)
        {
            VirtualDiskOperationContext targetContext = null;

            if (context == null || string.IsNullOrEmpty(context.Path) || (targetContext = context.Target as VirtualDiskOperationContext) == null)
                ExceptionPolicy.RaiseException(new ArgumentException("Invalid context", nameof(context)));

            using (ManagementObject managementService = GetManagementService(vmImageManagementServiceName, Scope))
            {
                if (managementService == null)
                {
                    Tracer.TraceError("HyperVManager.ConvertVirtualDiskV3: failed to obtain MsVM_ImageManagementService.");
                    return false;
                }

                using (ManagementBaseObject inParams = managementService.GetMethodParameters(convertVirtualHardDiskMethod))
                {
                    inParams["SourcePath"] = context.Path;
                    // GetVirtualDiskSettingsData turns the whole target context into the
                    // VirtualDiskSettingData argument; no separate DestinationPath or Type is set
                    // on this path.
                    inParams["VirtualDiskSettingData"] = GetVirtualDiskSettingsData(targetContext);

                    using(ManagementBaseObject outParams = managementService.InvokeMethod(convertVirtualHardDiskMethod, inParams, null))
                    {
                        return ProcessVirtualDiskJob(outParams, context);
                    }
                }
            }
        }

        /// <summary>
        /// Expansion on older hosts applies to Dynamic or Fixed disks. The new size is read from
        /// the Target context.
        /// </summary>
        public bool ExpandVirtualDisk(VirtualDiskOperationContext context)
        {
            VirtualDiskOperationContext targetContext = null;

            if (context == null || string.IsNullOrEmpty(context.Path) || ((context.Type != VirtualDiskType.Dynamic && context.Type != VirtualDiskType.Fixed) || (targetContext = context.Target as VirtualDiskOperationContext) == null))
                ExceptionPolicy.RaiseException(new ArgumentException("Invalid context", nameof(context)));

            using (ManagementObject managementService = GetManagementService(vmImageManagementServiceName))
            {
                if (managementService == null)
                {
                    Tracer.TraceError("HyperVManager.ExpandVirtualDisk: failed to obtain MsVM_ImageManagementService.");
                    return false;
                }

                using (ManagementBaseObject inParams = managementService.GetMethodParameters(expandVirtualHardDiskMethod))
                {
                    inParams["Path"] = context.Path;
                    // Only MaxSize is read from targetContext; its Path and Type play no part in
                    // expansion.
                    inParams["MaxInternalSize"] = targetContext.MaxSize;

                    using (ManagementBaseObject outParams = managementService.InvokeMethod(expandVirtualHardDiskMethod, inParams, null))
                    {
                        return ProcessVirtualDiskJob(outParams, context);
                    }
                }
            }
        }

        /// <summary>
        /// The V3 version calls resizeVirtualHardDiskMethod instead of the expand method, with the
        /// same Path and MaxInternalSize inputs and no restriction on the disk type.
        /// </summary>
        public bool ExpandVirtualDiskV3(VirtualDiskOperationContext context)
        {
            VirtualDiskOperationContext targetContext = null;

            if (context == null || string.IsNullOrEmpty(context.Path) || (targetContext = context.Target as VirtualDiskOperationContext) == null)
                ExceptionPolicy.RaiseException(new ArgumentException("Invalid context", nameof(context)));

            using (ManagementObject managementService = GetManagementService(vmImageManagementServiceName, Scope))
            {
                if (managementService == null)
                {
                    Tracer.TraceError("HyperVManager.ExpandVirtualDisk: failed to obtain MsVM_ImageManagementService.");
                    return false;
                }

                using (ManagementBaseObject inParams = managementService.GetMethodParameters(resizeVirtualHardDiskMethod))
                {
                    inParams["Path"] = context.Path;
                    inParams["MaxInternalSize"] = targetContext.MaxSize;

                    using (ManagementBaseObject outParams = managementService.InvokeMethod(resizeVirtualHardDiskMethod, inParams, null))
                    {
                        return ProcessVirtualDiskJob(outParams, context);
                    }
                }
            }
        }

        /// <summary>
        /// Merging applies only to Differencing disks and takes one of two routes, chosen by
        /// context.Target. With no target context, the disk is merged into the path held in
        /// context.Source. With one, the convert method writes a new disk at the target's Path and
        /// Type.
        /// </summary>
        public bool MergeVirtualDisk(VirtualDiskOperationContext context)
        {
            if (context == null || string.IsNullOrEmpty(context.Path) || context.Type != VirtualDiskType.Differencing)
                ExceptionPolicy.RaiseException(new ArgumentException("Invalid context", nameof(context)));

            VirtualDiskOperationContext destination = context.Target as VirtualDiskOperationContext;

            using (ManagementObject managementService = GetManagementService(vmImageManagementServiceName))
            {
                if (managementService == null)
                {
                    Tracer.TraceError("HyperVManager.MergeVirtualDisk: failed to obtain MsVM_ImageManagementService.");
                    return false;
                }

                if (destination == null)
                {
                    using (ManagementBaseObject inParams = managementService.GetMethodParameters(mergeVirtualHardDiskMethod))
                    {
                        inParams["SourcePath"] = context.Path;
                        // context.Source is read with 'as string', so a Source that is not a
                        // string is sent as a null DestinationPath.
                        inParams["DestinationPath"] = context.Source as string;

                        using (ManagementBaseObject outParams = managementService.InvokeMethod(mergeVirtualHardDiskMethod, inParams, null))
                        {
                            return ProcessVirtualDiskJob(outParams, context);
                        }
                    }
                }

                // With a destination context, the chain under context.Path is written out through
                // the convert method as a new disk of destination.Type at destination.Path,
                // instead of being merged into an existing parent.
                using (ManagementBaseObject inParams = managementService.GetMethodParameters(convertVirtualHardDiskMethod))
                {
                    inParams["SourcePath"] = context.Path;
                    inParams["DestinationPath"] = destination.Path;
                    inParams["Type"] = (UInt16)destination.Type;

                    using(ManagementBaseObject outParams = managementService.InvokeMethod(convertVirtualHardDiskMethod, inParams, null))
                    {
                        return ProcessVirtualDiskJob(outParams, context);
                    }
                }
            }
        }

        /// <summary>
        /// The V3 merge supports only the merge-into-Source route: context.Target is not read, and
        /// DestinationPath again comes from context.Source as a string.
        /// </summary>
        public bool MergeVirtualDiskV3(VirtualDiskOperationContext context)
        {
            if (context == null || string.IsNullOrEmpty(context.Path) || context.Type != VirtualDiskType.Differencing)
                ExceptionPolicy.RaiseException(new ArgumentException("Invalid context", nameof(context)));

            using (ManagementObject managementService = GetManagementService(vmImageManagementServiceName, Scope))
            {
                using (ManagementBaseObject inParams = managementService.GetMethodParameters(mergeVirtualHardDiskMethod))
                {
                    inParams["SourcePath"] = context.Path;
                    inParams["DestinationPath"] = context.Source as string;

                    using (ManagementBaseObject outParams = managementService.InvokeMethod(mergeVirtualHardDiskMethod, inParams, null))
                    {
                        return ProcessVirtualDiskJob(outParams, context);
                    }
                }
            }
        }

        /// <summary>
        /// Reparenting on older hosts: the Differencing child at context.Path is pointed at the
        /// disk whose path is held in the Target context.
        /// </summary>
        public bool ReconnectVirtualDisk(VirtualDiskOperationContext context)
        {
            VirtualDiskOperationContext parent = null;

            if (context == null || string.IsNullOrEmpty(context.Path) || context.Type != VirtualDiskType.Differencing || (parent = context.Target as VirtualDiskOperationContext) == null)
                ExceptionPolicy.RaiseException(new ArgumentException("Invalid context", nameof(context)));

            using (ManagementObject managementService = GetManagementService(vmImageManagementServiceName))
            {
                if (managementService == null)
                {
                    Tracer.TraceError("HyperVManager.ReconnectVirtualDisk: failed to obtain MsVM_ImageManagementService.");
                    return false;
                }

                using (ManagementBaseObject inParams = managementService.GetMethodParameters(reconnectParentVirtualHardDiskMethod))
                {
                    inParams["ChildPath"] = context.Path;
                    inParams["ParentPath"] = parent.Path;

                    using(ManagementBaseObject outParams = managementService.InvokeMethod(reconnectParentVirtualHardDiskMethod, inParams, null))
                    {
                        return ProcessVirtualDiskJob(outParams, context);
                    }
                }
            }
        }

        /// <summary>
        /// The V3 reparent uses setParentVirtualHardDiskMethod and also sends IgnoreIDMismatch; the
        /// validation rules match the older version.
        /// </summary>
        public bool ReconnectVirtualDiskV3(VirtualDiskOperationContext context)
        {
            VirtualDiskOperationContext parent = null;

            if (context == null || string.IsNullOrEmpty(context.Path) || context.Type != VirtualDiskType.Differencing || (parent = context.Target as VirtualDiskOperationContext) == null)
                ExceptionPolicy.RaiseException(new ArgumentException("Invalid context", nameof(context)));

            using (ManagementObject managementService = GetManagementService(vmImageManagementServiceName, Scope))
            {
                using (ManagementBaseObject inParams = managementService.GetMethodParameters(setParentVirtualHardDiskMethod))
                {
                    inParams["ChildPath"] = context.Path;
                    inParams["ParentPath"] = parent.Path;
                    // IgnoreIDMismatch is read from the child's context, not from the parent
                    // context.
                    inParams["IgnoreIDMismatch"] = context.IgnoreIDMismatch;

                    using (ManagementBaseObject outParams = managementService.InvokeMethod(setParentVirtualHardDiskMethod, inParams, null))
                    {
                        return ProcessVirtualDiskJob(outParams, context);
                    }
                }
            }
        }

        /// <summary>
        /// On V3 hosts the whole call, getFileSize included, is delegated. The older path below
        /// never reads getFileSize.
        /// </summary>
        public VirtualDiskInformation GetVirtualHardDiskInfo(string path, bool getFileSize, out string errors)
        {
            if (IsHyperV3())
                return GetVirtualHardDiskInfoV3(path, getFileSize, out errors);

            // errors is set before validation because an out parameter must be assigned on every
            // return path, including the early null returns.
            errors = string.Empty;

            if (string.IsNullOrEmpty(path))
                ExceptionPolicy.RaiseException(new ArgumentException("Invalid path", nameof(path)));

            VirtualDiskInformation disk = null;

            using (ManagementObject managementService = GetManagementService(vmImageManagementServiceName))
            {
                if (managementService == null)
                {
                    Tracer.TraceError("HyperVManager.GetVirtualHardDiskInfo: failed to obtain MsVM_ImageManagementService.");
                    // A failed service lookup returns null, and errors stays empty.
                    return disk;
                }

                using (ManagementBaseObject inParams = managementService.GetMethodParameters(getVirtualHardDiskInfoMethod))
                {
                    inParams["Path"] = path;

                    using (ManagementBaseObject outParams = managementService.InvokeMethod(getVirtualHardDiskInfoMethod, inParams, null))
                    {
                        bool result = false;

                        // Started means the service queued a job, and JobCompleted decides the
                        // outcome and may write errors. Completed means the result came back at
                        // once. Any other code is traced, and the service's errorDescription is
                        // copied into errors.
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
                            Tracer.TraceError("HyperVManager.GetVirtualHardDiskInfofailed, error code {0}", outParams[returnValueParam]);
                            errors = outParams[errorDescription] as string;
                        }

                        // On failure the method returns null, and errors keeps whatever the branch
                        // above recorded.
                        if (!result)
                            return disk;

                        // The Info output is a string parsed by GetDiskInfo. Its out parameter
                        // replaces whatever errors JobCompleted wrote.
                        disk = GetDiskInfo(outParams["Info"] as string, out errors);

                        // Differencing disks get an extra ValidateDiffVHD pass that uses the same
                        // service and path; the disk object it receives is the one returned.
                        if (disk.Type == VirtualDiskType.Differencing)
                            ValidateDiffVHD(managementService, path, disk);
                    }
                }
            }

            return disk;
        }

        /// <summary>
        /// The V3 query asks for the disk's setting data (getVirtualHardDiskSettingDataMethod) and
        /// reads the result from settingDataParam instead of the older Info output.
        /// </summary>
        public VirtualDiskInformation GetVirtualHardDiskInfoV3(string path, bool getFileSize, out string errors)
        {
            errors = string.Empty;

            if (string.IsNullOrEmpty(path))
                ExceptionPolicy.RaiseException(new ArgumentException("Invalid path", nameof(path)));

            VirtualDiskInformation disk = null;

            using (ManagementObject managementService = GetManagementService(vmImageManagementServiceName, Scope))
            {
                if (managementService == null)
                {
                    Tracer.TraceError("HyperVManager.GetVirtualHardDiskInfoV3: failed to obtain MsVM_ImageManagementService.");
                    return disk;
                }

                using (ManagementBaseObject inParams = managementService.GetMethodParameters(getVirtualHardDiskSettingDataMethod))
                {
                    inParams["Path"] = path;

                    using (ManagementBaseObject outParams = managementService.InvokeMethod(getVirtualHardDiskSettingDataMethod, inParams, null))
                    {
                        bool result = false;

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
                            Tracer.TraceError("HyperVManager.GetVirtualHardDiskInfoV3 failed, error code {0}", outParams[returnValueParam]);
                            errors = outParams[errorDescription] as string;
                        }

                        if (!result)
                            return disk;

                        disk = GetDiskInfo(outParams[settingDataParam] as string, out errors);
                        // A second query happens only when the parsed FileSize is 0 and the caller
                        // asked for the size. GetDiskFileSize takes errors by ref, so it can add
                        // to or change the message left by GetDiskInfo.
                        if (disk.FileSize == 0 && getFileSize)
                            GetDiskFileSize(managementService, disk, path, ref errors);

                        if (disk.Type == VirtualDiskType.Differencing)
                            ValidateDiffVHD(managementService, path, disk);
                    }
                }
            }

            return disk;
        }

        /// <summary>
        /// Shortcut that sets extractRootForDiff to false.
        /// </summary>
        public GuestHardDiskDrive[] GetVMDiskImages(string virtualSystemId)
        {
            return GetVMDiskImages(virtualSystemId, false);
        }

        /// <summary>
        /// Passes the fixed string "Microsoft:Hyper-V:System:Realized" as the third argument of the
        /// full overload.
        /// </summary>
        public GuestHardDiskDrive[] GetVMDiskImages(string virtualSystemId, bool extractRootForDiff)
        {
            return GetVMDiskImages(virtualSystemId, extractRootForDiff, "Microsoft:Hyper-V:System:Realized");
        }

        /// <summary>
        /// On older hosts, creation is two-phase: a bare system is defined from global setting data
        /// only, then each device group is applied to the defined VM. If any group fails, the VM is
        /// destroyed again.
        /// </summary>
        public bool CreateVM(VMCreationContext context)
        {
            if (IsHyperV3())
                return CreateVMV3(context);

            if (context == null || string.IsNullOrEmpty(context.Name))
                ExceptionPolicy.RaiseException(new ArgumentException("Invalid creation context", nameof(context)));

            string errors = string.Empty;
            bool result = false;

            // The check uses the VirtualSystemService property. Returning here leaves
            // context.Errors unset, unlike the later paths.
            if (VirtualSystemService == null)
            {
                Tracer.TraceError("HyperVManager.CreateVM: failed to obtain Msvm_VirtualSystemManagementService.");
                return false;
            }

            using (ManagementBaseObject inParams = VirtualSystemService.GetMethodParameters(defineVirtualSystemMethod))
            {
                // No resource or source settings are sent at definition time; floppy, BIOS,
                // memory, controllers and network adapters are all added afterward by the Update
                // calls.
                inParams["ResourcesettingData"] = null;
                inParams["Sourcesetting"] = null;
                inParams["SystemsettingData"] = GetVirtualSystemGlobalSettingDataInstance(context);

                using (ManagementBaseObject outParams = VirtualSystemService.InvokeMethod(defineVirtualSystemMethod, inParams, null))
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
                        Tracer.TraceError("HyperVManager.CreateVM failed, error code {0}", outParams[returnValueParam]);
                    }

                    string systemDefinition = null;

                    if (result && string.IsNullOrEmpty(systemDefinition = outParams["DefinedSystem"] as string))
                    {
                        result = false;
                    }

                    if(result)
                    {
                        // The new VM is bound by the DefinedSystem path within Scope. Its settings
                        // object is then fetched by the VM's "name" property, and the Update calls
                        // use both.
                        using (ManagementObject createdVM = new ManagementObject(Scope, new ManagementPath(systemDefinition), null))
                        using(ManagementObject inputData = GetSystemSettingsData(createdVM["name"] as string))
                        {
                            // The || chain short-circuits: each Update runs only if all earlier
                            // ones succeeded. For example, if UpdateMemory fails, neither
                            // controller set nor the adapters are touched, and the VM is
                            // destroyed. IDE and SCSI controllers go through the same
                            // UpdateControllers routine.
                            if (!UpdateFloppy(createdVM, VirtualSystemService, context.VirtualFloppy, ref errors) ||
                                !UpdateBIOS(createdVM, inputData, VirtualSystemService, context.BIOS, ref errors) || 
                                !UpdateMemory(createdVM, inputData, VirtualSystemService, context.Memory, ref errors) ||
                                !UpdateControllers(createdVM, VirtualSystemService, context.IDEControllers, ref errors) ||
                                !UpdateControllers(createdVM, VirtualSystemService, context.SCSIControllers, ref errors) ||
                                !UpdateNetworkAdapters(createdVM, VirtualSystemService, context.NetworkAdapters, ref errors))
                            {
                                // Messages from DestroyVirtualSystem are discarded, so errors
                                // keeps the message from the Update call that failed.
                                string destroyErrors;
                                DestroyVirtualSystem(systemDefinition, VirtualSystemService, out destroyErrors);
                                result = false;
                            }
                            if(result)
                            {
                                // context.Id is set only after every Update has succeeded; it
                                // takes the VM's "name" property.
                                context.Id = createdVM["name"] as string;
                            }
                        }
                    }
                }
            }

            // errors is copied to the context on every path that got past the service check,
            // whether or not creation succeeded.
            context.Errors = errors;
            return result;
        }

        /// <summary>
        /// The management path is resolved first on every host. It is needed only by the older
        /// destroy call, but an empty path makes the V3 path return false as well.
        /// </summary>
        public bool DeleteVM(VMDelitionContext context)
        {
            if (context == null || context.GuestInfo == null)
                ExceptionPolicy.RaiseException(new ArgumentException("Invalid context", nameof(context)));
            string path = GetVMPathFromId(context.GuestInfo.Id);

            if (string.IsNullOrEmpty(path))
            {
                Tracer.TraceError("HyperVManager.DeleteVM: Failed to obtain management object path.");
                return false;
            }

            bool result;
            string errors;

            // V3 hosts destroy by the guest's Id; older hosts destroy by the management path
            // through VirtualSystemService.
            if (IsHyperV3())
                result = DestroyVirtualSystemV3(context.GuestInfo.Id, out errors);
            else
                result = DestroyVirtualSystem(path, VirtualSystemService, out errors);

            context.Errors = errors;
            return result;
        }

        /// <summary>
        /// Export on older hosts calls exportVirtualSystemExMethod and passes the VM as its
        /// management path string; V3 hosts go to ExportGuestV3.
        /// </summary>
        public bool ExportGuest(GuestInfo guestInfo, string exportDirectoryPath)
        {
            if (IsHyperV3())
                return ExportGuestV3(guestInfo, exportDirectoryPath);

            if (guestInfo == null || string.IsNullOrEmpty(guestInfo.Id))
                ExceptionPolicy.RaiseException(new ArgumentException("Invalid GuestInfo", nameof(guestInfo)));

            if (string.IsNullOrEmpty(exportDirectoryPath))
                ExceptionPolicy.RaiseException(new ArgumentException("Invalid exportDirectoryPath", nameof(exportDirectoryPath)));

            string vmPath = GetVMPathFromId(guestInfo.Id);

            if (string.IsNullOrEmpty(vmPath))
            {
                Tracer.TraceError("HyperVManager.ExportGuest: Failed to obtain management object path.");
                return false;
            }

            bool result = false;

            using (ManagementBaseObject inParams = VirtualSystemService.GetMethodParameters(exportVirtualSystemExMethod))
            using (ManagementClass settingsClass = new ManagementClass(Scope, new ManagementPath("Msvm_VirtualSystemExportSettingData"), null))
            using (ManagementObject exportSetting = settingsClass.CreateInstance())
            {
                // The export settings are built as a new Msvm_VirtualSystemExportSettingData
                // instance: CopySnapshotConfiguration is the integer 0, runtime information and
                // storage are copied, and a subdirectory is created under exportDirectoryPath.
                exportSetting["CopySnapshotConfiguration"] = (int)0;
                exportSetting["CopyVmRuntimeInformation"] = true;
                exportSetting["CopyVmStorage"] = true;
                exportSetting["CreateVmExportSubdirectory"] = true;

                inParams["ComputerSystem"] = vmPath;
                // The settings instance is passed as CIM DTD 2.0 XML text produced by GetText, not
                // as the object itself.
                inParams["ExportSettingData"] = exportSetting.GetText(TextFormat.CimDtd20);
                inParams["ExportDirectory"] = exportDirectoryPath;

                using (ManagementBaseObject outParams = VirtualSystemService.InvokeMethod(exportVirtualSystemExMethod, inParams, null))
                {
                    // Started is treated as success without calling JobCompleted, so true here
                    // means only that the export was accepted; failures that happen later in the
                    // job are not reported.
                    if ((ReturnCode)outParams[returnValueParam] == ReturnCode.Started)
                        result = true;
                    else if ((ReturnCode)outParams[returnValueParam] == ReturnCode.Completed)
                        result = true;
                    else
                    {
                        result = false;
                        Tracer.TraceError("HyperVManager.ExportGuest failed, error code {0}", outParams[returnValueParam]);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// The V3 export gets Msvm_VirtualSystemManagementService with Scope and calls
        /// exportSystemDefinitionMethod. The settings object is the same as in ExportGuest.
        /// </summary>
        public bool ExportGuestV3(GuestInfo guestInfo, string exportDirectoryPath)
        {
            if (guestInfo == null || string.IsNullOrEmpty(guestInfo.Id))
                ExceptionPolicy.RaiseException(new ArgumentException("Invalid GuestInfo", nameof(guestInfo)));

            if (string.IsNullOrEmpty(exportDirectoryPath))
                ExceptionPolicy.RaiseException(new ArgumentException("Invalid exportDirectoryPath", nameof(exportDirectoryPath)));

            bool result = false;

            using (ManagementObject computerSystem = GetComputerSystem(guestInfo.Id))
            using (ManagementObject vMSystemManagementService = GetManagementService("Msvm_VirtualSystemManagementService", Scope))
            using (ManagementBaseObject inParams = vMSystemManagementService.GetMethodParameters(exportSystemDefinitionMethod))
            using (ManagementClass settingsClass = new ManagementClass(Scope, new ManagementPath("Msvm_VirtualSystemExportSettingData"), null))
            using (ManagementObject exportSetting = settingsClass.CreateInstance())
            {
                exportSetting["CopySnapshotConfiguration"] = (int)0;
                exportSetting["CopyVmRuntimeInformation"] = true;
                exportSetting["CopyVmStorage"] = true;
                exportSetting["CreateVmExportSubdirectory"] = true;

                // ComputerSystem is the ManagementObject from GetComputerSystem, where the older
                // export passes a path string.
                inParams["ComputerSystem"] = computerSystem;
                inParams["ExportSettingData"] = exportSetting.GetText(TextFormat.CimDtd20);
                inParams["ExportDirectory"] = exportDirectoryPath;

                using (ManagementBaseObject outParams = vMSystemManagementService.InvokeMethod(exportSystemDefinitionMethod, inParams, null))
                {
                    // As in ExportGuest, a Started job already counts as success; no call here
                    // waits for the export to finish.
                    if ((ReturnCode)outParams[returnValueParam] == ReturnCode.Started)
                        result = true;
                    else if ((ReturnCode)outParams[returnValueParam] == ReturnCode.Completed)
                        result = true;
                    else
                    {
                        result = false;
                        Tracer.TraceError("HyperVManager.ExportGuestV3 failed, error code {0}", outParams[returnValueParam]);
                    }
                }
            }

            return result;
        }
        #endregion
    }
}
