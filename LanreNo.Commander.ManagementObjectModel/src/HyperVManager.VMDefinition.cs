/*
 * Creates, reads, configures and deletes Hyper-V virtual machines and their virtual disks through
 * WMI. It handles disk settings serialized to CIM XML, VM definition and destruction, floppy
 * media, BIOS and firmware boot order, and processor settings. Most calls that change the server
 * share one pattern: fetch method parameters or a settings object, set its properties, invoke a
 * WMI method, then take ReturnCode.Started as an asynchronous job settled by JobCompleted and
 * ReturnCode.Completed as immediate success. Failure text goes back through out or ref strings,
 * and details go to Tracer. CreateVMV3 defines a system and then runs the floppy, memory,
 * controller, network and BIOS/firmware steps in a fixed order, deleting the new VM if any step
 * fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Xml;
using LanreNo.Diagnostic;
using LanreNo.Diagnostic.ExceptionHandling;
using LanreNo.Commander.ManagementObjectModel.AssemblyResources;


namespace LanreNo.Commander.ManagementObjectModel
{
    /// <summary>
    /// Provides access to the Hyper-V Server management functionality that comes built-in with Hyper-V.  
    /// </summary>
    public sealed partial class HyperVManager : IDisposable
    {
        #region Virtual Disk Helper functions
        
        /// <summary>
        /// Builds an Msvm_VirtualHardDiskSettingData instance from the context and returns it as
        /// CIM DTD 2.0 XML text. Returns null for a null context. The instance is only created
        /// locally and never Put, so nothing is written to the server here.
        /// </summary>
        private string GetVirtualDiskSettingsData(VirtualDiskOperationContext context)
        {
            if (context == null)
            {
                return null;
            }

            // The class is bound to this manager's Scope, so the instance text is built from the
            // class definition in the namespace this manager is connected to.
            using (ManagementClass disk = new ManagementClass(Scope, new ManagementPath("Msvm_VirtualHardDiskSettingData"), null))
            using (ManagementObject diskInstance = disk.CreateInstance())
            {
                diskInstance["Type"] = context.Type;
                diskInstance["Format"] = context.Format;
                diskInstance["Path"] = context.Path;
                // ParentPath is set only when Source is a string; any other Source, including
                // null, leaves it unset in the text.
                if (context.Source is string)
                {
                    diskInstance["ParentPath"] = context.Source;
                }
                diskInstance["MaxInternalSize"] = context.MaxSize;

                return diskInstance.GetText(TextFormat.CimDtd20);
            }
        }

       
        /// <summary>
        /// Follows a chain of differencing disks to its base by recursing on ParentPath. It returns
        /// the first path that is not a differencing disk, has no parent, or whose information
        /// cannot be read. Example: diff2.vhdx with parent diff1.vhdx with parent base.vhdx yields
        /// base.vhdx. A null or empty path is returned unchanged.
        /// </summary>
        private string GetRootVHDPath(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return path;
            }

            string errors;
            // Lookup errors are discarded; a failed lookup just ends the walk at the current path.
            VirtualDiskInformation info = GetVirtualHardDiskInfoV3(path, false, out errors);
            if (info == null || info.Type != VirtualDiskType.Differencing || string.IsNullOrEmpty(info.ParentPath))
            {
                return path;
            }

            return GetRootVHDPath(info.ParentPath);
        }

        /// <summary>
        /// Parses the CIM XML text of a disk settings instance into VirtualDiskInformation. Null or
        /// empty XML gives null with empty errors. A parse or conversion failure gives null with
        /// the exception message in errors. Properties absent from the XML get their type's
        /// default, for example 0 for FileSize, false for InUse and null for ParentPath.
        /// </summary>
        private static VirtualDiskInformation GetDiskInfo(string xml, out string errors)
        {
            errors = String.Empty;
            if (string.IsNullOrEmpty(xml)) {
                return null;
            }

            VirtualDiskInformation diskInfo = null;
            try
            {
                diskInfo = new VirtualDiskInformation();
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(xml);

                // Type is read as its numeric UInt16 value and then cast, so a number outside the
                // enum's named members still yields an enum value without error.
                diskInfo.Type = (VirtualDiskType)GetCimXmlProperty<UInt16>(doc, "Type");
                diskInfo.MaxInternalSize = GetCimXmlProperty<UInt64>(doc, "MaxInternalSize");
                diskInfo.FileSize = GetCimXmlProperty<UInt64>(doc, "FileSize");
                diskInfo.InUse = GetCimXmlProperty<bool>(doc, "InUse");
                diskInfo.InSavedState = GetCimXmlProperty<bool>(doc, "InSavedState");
                diskInfo.ParentPath = GetCimXmlProperty<string>(doc, "ParentPath");
                diskInfo.Format = GetCimXmlProperty<VirtualDiskFormat>(doc, "Format");
            }
            catch (Exception ex)
            {
                // The partly filled object is dropped so callers get either a full result or null.
                diskInfo = null;
                ExceptionPolicy.HandleException(ex);
                errors = ex.Message;
            }

            return diskInfo;
        }

        /// <summary>
        /// Refreshes only FileSize on an existing info object from new CIM XML. A null diskInfo or
        /// bad XML throws inside the try, and the exception message replaces errors.
        /// </summary>
        private static bool UpdateDiskInfo(VirtualDiskInformation diskInfo, string xml, ref string errors)
        {
            if (string.IsNullOrEmpty(xml)) {
                return false;
            }

            try
            {
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(xml);
           
                diskInfo.FileSize = GetCimXmlProperty<UInt64>(doc, "FileSize");
            }
            catch (Exception ex)
            {              
                ExceptionPolicy.HandleException(ex);
                errors = ex.Message;
            }

            return false;
        }
        
        /// <summary>
        /// Selects the first PROPERTY element anywhere in the document whose NAME matches, takes
        /// the text of its VALUE child, and converts it to T. Example: &lt;PROPERTY
        /// NAME="FileSize"&gt;&lt;VALUE&gt;1048576&lt;/VALUE&gt;&lt;/PROPERTY&gt; read as UInt64
        /// gives 1048576. Returns default(T) when the property or its text is missing. The name is
        /// placed inside single quotes in the XPath; the names used in this file are fixed
        /// literals.
        /// </summary>
        private static T GetCimXmlProperty<T>(XmlDocument cimXml, String propertyName)
        {
            string xpathExpression = string.Format("//PROPERTY[@NAME = '{0}']/VALUE/child::text()", propertyName);
            XmlNode propNode = cimXml.SelectSingleNode(xpathExpression);

            if (propNode == null) {
                return default(T);
            }

            return Utils.ConvertValueToType<T>(propNode.Value);
        }

        #endregion

        /// <summary>
        /// Returns the WMI object path of the Msvm_ComputerSystem whose Name equals id, or null
        /// when id is empty or nothing matches.
        /// </summary>
        private string GetVMPathFromId(string id)
        {
            if (string.IsNullOrEmpty(id)) 
            {
                Tracer.TraceError("HyperVManager.GetVMPathFromId: invalid id.");
                return null;
            }

            string systemPath = null;
            // Escapes the id for a WQL string literal. Backslashes are doubled first so the
            // backslash added before each quote is not doubled again. Example: a'b\c becomes
            // a\'b\\c.
            ObjectQuery query = new ObjectQuery(string.Format("SELECT * FROM Msvm_ComputerSystem WHERE Name='{0}'", id.Replace("\\", "\\\\").Replace("'", "\\'")));  
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(Scope, query))
            {
                // Only the first result is used; the loop stops after reading its path.
                foreach (ManagementObject obj in searcher.Get()) 
                {
                    systemPath = obj.Path.Path;
                    obj.Dispose();
                    break;
                }
            }

            return systemPath;
        }

        /// <summary>
        /// Defines a new VM from the context and then applies its devices and boot settings. On
        /// full success it stores the new VM's name in context.Id. An invalid context is passed to
        /// ExceptionPolicy.RaiseException. When VirtualSystemService is missing, it returns false
        /// before context.Errors is touched.
        /// </summary>
        private bool CreateVMV3(VMCreationContext context)
        {
            if (context == null || string.IsNullOrEmpty(context.Name))
            {
                ExceptionPolicy.RaiseException(new ArgumentException("Invalid creation context", "context"));
            }
            string errors = string.Empty;
            bool success = false;

            if (VirtualSystemService == null) 
            {
                Tracer.TraceError("HyperVManager.CreateVMV3: VirtualSystemService is not initialized.");
                return false;
            }

            using (ManagementBaseObject parameters = VirtualSystemService.GetMethodParameters(defineSystemMethod))
            {
                // No resource settings and no reference configuration are supplied, so only the
                // system settings built from the context go into the definition. Devices are added
                // afterwards by the update steps.
                parameters[resourceSettingsParam] = null;
                parameters["ReferenceConfiguration"] = null;
                parameters["SystemSettings"] = GetVirtualSystemSettingDataInstance(context);
                using (ManagementBaseObject outParams = VirtualSystemService.InvokeMethod(defineSystemMethod, parameters, null))
                {
                    // Started means the server began a job, and the outcome and any error text
                    // come from JobCompleted. Completed means it finished at once. Any other code
                    // is a failure and is traced.
                    if ((ReturnCode)outParams[returnValueParam] == ReturnCode.Started)
                    {
                        success = JobCompleted(outParams, ref errors);
                    }
                    else if ((ReturnCode)outParams[returnValueParam] == ReturnCode.Completed)
                    {
                        success = true;
                    }
                    else
                    {
                        success = false;
                        Tracer.TraceError("HyperVManager.CreateVMV3failed, error code {0}", outParams[returnValueParam]);
                    }

                    string systemPath = null;
                    if (success)
                    {
                        // ResultingSystem carries the path of the new computer system. If it is
                        // empty there is no VM to configure, so the call counts as failed.
                        if (string.IsNullOrEmpty(systemPath = outParams["ResultingSystem"] as string))
                        {
                            success = false;
                        }
                    }

                    if (success) {                                                
                        using (ManagementObject vmObject = new ManagementObject(Scope, new ManagementPath(systemPath), null))
                        using (ManagementObject settings = this.GetSystemSettingsData(vmObject["name"] as string))
                        {
                            string vmId = vmObject["name"] as string;
                            // The steps run in this order, and || stops at the first one that
                            // returns false. The partly configured VM is then destroyed. Its
                            // errors go to a throwaway variable so that errors keeps the message
                            // from the step that failed.
                            if (!UpdateFloppyV3(vmId, context.VirtualFloppy, ref errors) ||
                                !UpdateMemoryV3(vmId, context.Memory, ref errors) || 
                                !UpdateControllers(vmObject, VirtualSystemService, context.IDEControllers, ref errors) || 
                                !UpdateControllers(vmObject, VirtualSystemService, context.SCSIControllers, ref errors) ||
                                !UpdateNetworkAdapters(vmObject, VirtualSystemService, context.NetworkAdapters, ref errors) ||
                                !UpdateBIOSOrFirmware(vmId, context, ref errors))
                            {
                                string unusedErrors; 
                                this.DestroyVirtualSystemV3(vmObject, out unusedErrors);
                                success = false;
                            }

                            if (success)
                            {
                                // The id is published only after every configuration step has
                                // succeeded.
                                context.Id = vmId;
                            }
                        }
                    }
                }
            }

            // errors holds whatever text the job wait and the update steps wrote, or stays empty.
            context.Errors = errors;
            return success;
        }

        /// <summary>
        /// Deletes a VM through the given management service by passing vmPath as ComputerSystem.
        /// Missing input returns false with empty errors. An InvalidState result is reported
        /// through a resource message; any other failure code leaves errors empty and is only
        /// traced.
        /// </summary>
        private bool DestroyVirtualSystem(string vmPath, ManagementObject managementService, out string errors)
        {
            errors = String.Empty;
            if (string.IsNullOrEmpty(vmPath) || managementService == null) {
                return false;
            }

            bool success = false;

            using (ManagementBaseObject parameters = managementService.GetMethodParameters(destroyVirtualSystemMethod))
            {
                parameters["ComputerSystem"] = vmPath;
                using (ManagementBaseObject outParams = managementService.InvokeMethod(destroyVirtualSystemMethod, parameters, null))
                {
                    if ((ReturnCode)outParams[returnValueParam] == ReturnCode.Started)
                    {
                        success = JobCompleted(outParams, ref errors);
                    }
                    else if ((ReturnCode)outParams[returnValueParam] == ReturnCode.Completed)
                    {
                        success = true;
                    }
                    else
                    {
                        success = false;
                        if (ReturnCode.InvalidState == (ReturnCode)outParams[returnValueParam])
                        {
                            errors = Resource.ErrorInvalidStateToDelete;
                        }
                        Tracer.TraceError("HyperVManager.DestroyVirtualSystem failed, error code {0}", outParams[returnValueParam]);                        
                    }
                }
            }

            return success;
        }

        /// <summary>
        /// Resolves the id to its computer system object and delegates. A null lookup result
        /// reaches the overload below, which returns false.
        /// </summary>
        private bool DestroyVirtualSystemV3(String id, out string errors)
        {
            using (ManagementObject vmObject = GetComputerSystem(id))
            {
                return DestroyVirtualSystemV3(vmObject, out errors);
            }
        }

        /// <summary>
        /// Deletes a VM, first requesting power-off unless it is already Off or Saved. The result
        /// reflects only the destroy call, because success is overwritten there. Error text from a
        /// failed power-off job stays in errors unless the destroy step writes its own.
        /// </summary>
        private bool DestroyVirtualSystemV3(ManagementObject vmObject, out string errors)
        {
            errors = string.Empty;
            if (vmObject == null) {
                return false;
            }

            // EnabledState decides whether a power-off request is needed; each state other than
            // Off and Saved gets one.
            GuestStateV3 power = Utils.GetPropertyValue<GuestStateV3>(vmObject, "EnabledState");
            bool success = true;
            switch (power) {
                // Turned off or saved, do nothing.
                case GuestStateV3.Off:          
                case GuestStateV3.Saved:
                    break;

                // In any other state, turn off the VM.
                default:
                    using (ManagementBaseObject parameters = vmObject.GetMethodParameters(requestStateChangeMethod)) 
                    {
                        parameters["RequestedState"] = GuestStateV3.Off;
                        using (ManagementBaseObject outParams = vmObject.InvokeMethod(requestStateChangeMethod, parameters, null)) 
                        {
                            if ((ReturnCode)outParams[returnValueParam] == ReturnCode.Started) {
                                success = JobCompleted(outParams, ref errors);
                            }
                            else if ((ReturnCode)outParams[returnValueParam] == ReturnCode.Completed) {
                                success = true;
                            }
                            else {
                                success = false;
                                Tracer.TraceError("HyperVManager.DestroyVirtualSystemV3 failed to change VM state, error code {0}", outParams[returnValueParam]);
                            }
                        }
                    }
                    break;    
            }

            // A failed power-off is only a warning; the delete below is still attempted and may
            // then fail with InvalidState.
            if (!success) {
                Tracer.TraceWarning("HyperVManager.DestroyVirtualSystemV3 failed to change VM state.");
                // Try to destroy anyway.
            }

            // The delete goes through a newly fetched Msvm_VirtualSystemManagementService in this
            // manager's Scope, not through a service passed in by the caller.
            using (ManagementObject vmManagement = GetManagementService("Msvm_VirtualSystemManagementService", this.Scope)) 
            using (ManagementBaseObject parameters = vmManagement.GetMethodParameters(destroySystemMethod))
            {
                parameters["AffectedSystem"] = vmObject;
                using (ManagementBaseObject outParams = vmManagement.InvokeMethod(destroySystemMethod, parameters, null)) 
                {
                    if ((ReturnCode)outParams[returnValueParam] == ReturnCode.Started) {
                        success = JobCompleted(outParams, ref errors);
                    }
                    else if ((ReturnCode)outParams[returnValueParam] == ReturnCode.Completed) {
                        success = true;
                    }
                    else {
                        success = false;
                        if (ReturnCode.InvalidState == (ReturnCode)outParams[returnValueParam])
                        {
                            errors = Resource.ErrorInvalidStateToDelete;
                        }
                        Tracer.TraceError("HyperVManager.DestroyVirtualSystemV3 failed, error code {0}", outParams[returnValueParam]);                        
                    }
                }
            }

            return success;
        }


        /// <summary>
        /// Makes the VM's virtual floppy match virtualFloppy. With an existing floppy resource, a
        /// new path replaces the Connection when it differs, and an empty value removes the
        /// resource. With none, an empty value succeeds at once, and a value adds a new resource
        /// built from default settings and attached to the VM's diskette drive.
        /// </summary>
        private bool UpdateFloppy(ManagementObject definedSystem, ManagementObject managementService, string virtualFloppy, ref string errors)
        {
            if (definedSystem == null || managementService == null) {
                return false;
            }

            // Matches the VM's floppy disk settings by an InstanceID beginning with Microsoft:
            // followed by the VM name, and by the floppy disk resource subtype.
            ObjectQuery query = new ObjectQuery(string.Format("SELECT * FROM MsVM_ResourceAllocationSettingData WHERE instanceId Like 'Microsoft:{0}%' AND resourceSubtype = 'Microsoft Virtual Floppy Disk'", definedSystem["name"] as string));
            ManagementObject virtualFloppyItem = null;
            string floppy = string.Empty;
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(Scope, query)) {
                foreach (ManagementObject item in searcher.Get()) {
                    virtualFloppyItem = item;
                    break;
                }
            }

            bool success = false;
            if (virtualFloppyItem != null) {
                if (!string.IsNullOrEmpty(virtualFloppy)) {
                    // Update the floppy resource
                    using (virtualFloppyItem) {
                        floppy = ((string[])virtualFloppyItem["Connection"])[0];
                        // The comparison ignores case, so a path that differs only in letter case
                        // is not rewritten and the call succeeds without a server change.
                        if (!string.Equals(floppy, virtualFloppy, StringComparison.OrdinalIgnoreCase)) {
                            virtualFloppyItem["Connection"] = new string[] { virtualFloppy };
                            string[] resources = new string[1] { virtualFloppyItem.GetText(TextFormat.CimDtd20) };
                            success = this.ModifySystemResources(managementService, definedSystem.Path.Path, resources, ref errors);
                        }
                        else {
                            success = true;
                        }
                    }
                }
                else {
                    // An empty requested path removes the existing floppy resource from the VM.
                    success = this.RemoveVirtualResources(managementService, definedSystem.Path.Path, virtualFloppyItem.Path.Path, ref errors);
                }
            }
            else {
                if (string.IsNullOrEmpty(virtualFloppy)) {
                    return true;
                }

                // Add a new floppy resource

                // First - get a sample floppy(diskette drive) resource allocation settings
                using (ManagementObject floppySettings = this.GetResourceAllocationsettingDataDefault(ResourceType.StorageExtent, "Microsoft Virtual Floppy Disk", null)) {
                    // Without the default floppy settings there is no template for the new
                    // resource, so the add stops here.
                    if (floppySettings == null) {
                        Tracer.TraceError("HyperVManager.UpdateFloppy: failed to obtain resource allocation settings.");
                        return false;
                    }

                    string floppyDrive = FindDisketteDrivePath(definedSystem["name"] as string);
                    if (string.IsNullOrEmpty(floppyDrive)) {
                        Tracer.TraceError("HyperVManager.UpdateFloppy: failed to obtain diskette drive.");
                        return false;
                    }
                    // Parent attaches the new disk to the diskette drive found for this VM.
                    floppySettings["Parent"] = floppyDrive;

                    // Set virtual floppy -- should not be empty
                    floppySettings["Connection"] = new string[] { virtualFloppy };
                    string[] resources = new string[1] { floppySettings.GetText(TextFormat.CimDtd20) };
                    string[] response = AddVirtualResource(managementService, definedSystem.Path.Path, resources, ref errors);
                    // One resource was sent, so exactly one resulting resource is expected; any
                    // other count counts as failure.
                    if (response == null || response.Length != 1) {
                        Tracer.TraceError("HyperVManager.UpdateFloppy: failed to add virtual floppy disk.");
                        return false;
                    }

                    success = true;
                }
            }

            return success;
        }

        /// <summary>
        /// Writes boot order and NumLock to the VM settings object, commits it with Put, then sends
        /// its WMI DTD 2.0 text through ModifySystemSettings. Any null argument returns false
        /// without changes.
        /// </summary>
        private bool UpdateBIOS(ManagementObject definedSystem, ManagementObject vmSettings, ManagementObject managementService, BIOS bios, ref string errors)
        {
            if (definedSystem == null || vmSettings == null || managementService == null || bios == null) {
                return false;
            }

            // Updates basic BIOS settings
            vmSettings["BootOrder"] = bios.BootOrder;
            vmSettings["BIOSNumLock"] = bios.NumLock;

            vmSettings.Put();
            return ModifySystemSettings(managementService, definedSystem, vmSettings.GetText(TextFormat.WmiDtd20), ref errors);
        }

        /// <summary>
        /// Same BIOS update as above, but it fetches the settings by VM id and applies them with
        /// ModifySystemSettingsV3. A null bios returns false.
        /// </summary>
        private bool UpdateBIOSV3(string id, BIOS bios, ref string errors)
        {
            if (bios == null) {
                return false;
            }

            using (ManagementObject vmSettings = GetSystemSettingsDataV3(id))
            {
                // Updates basic BIOS settings
                vmSettings["BootOrder"] = bios.BootOrder;
                vmSettings["BIOSNumLock"] = bios.NumLock;

                vmSettings.Put();
                return ModifySystemSettingsV3(vmSettings, ref errors);
            }
        }

        /// <summary>
        /// Applies the cached BIOS or firmware settings of a property container to its VM.
        /// Generation 1 VMs get BootOrder and NumLock. Later generations get the firmware boot
        /// source order and the secure boot flag.
        /// </summary>
        private bool UpdateBIOSOrFirmware(ManagementPropertyContainer container, ref string errors)
        {
            if (container == null || string.IsNullOrEmpty(container.Id))
            {
                Tracer.TraceError("HyperVManager.UpdateBIOSOrFirmware: invalid settings.");
                return false;
            }

            // Generation must be a boxed UInt32; the unboxing cast throws for any other type. It is
            // fetched with the general settings when it was not read. Values below 2 take the BIOS
            // path.
            UInt32 generation = (UInt32)container.GetProperty("Generation");
            if (generation < 2) // Handle Gen 1 VM
            {
                return UpdateBIOSV3(container.Id, container.GetCachedProperty("Bios") as BIOS, ref errors);
            }

            Firmware firmware = container.GetCachedProperty("Firmware") as Firmware;
            if (firmware == null)
            {
                Tracer.TraceError("HyperVManager.UpdateBIOSOrFirmware: invalid firmware.");
                return false;
            }
            else
            {
                using (ManagementObject vmSettings = GetSystemSettingsDataV3(container.Id))
                {
                    // The firmware boot order is the array of boot source object paths; null
                    // BootDevices writes an empty order.
                    var bootOrder = firmware.BootDevices == null? new string[0]: firmware.BootDevices.Select((BootDevice d) => d.Path).ToArray();
                    vmSettings[bootSourceOrderProperty] = bootOrder;
                    vmSettings[secureBootEnabledProperty] = firmware.UseSecureBoot;

                    vmSettings.Put();
                    return ModifySystemSettingsV3(vmSettings, ref errors);
                }
            }
        }

        /// <summary>
        /// Applies creation-time boot settings. A non-empty BIOS BootOrder is required, and the
        /// BIOS settings are always written first. Only for generation 2 or later VMs, at
        /// functionality level HV20012 or higher, is the same BootOrder also mapped onto the
        /// firmware boot sources and written as the boot source order.
        /// </summary>
        private bool UpdateBIOSOrFirmware(string id, VMCreationContext context, ref string errors)
        {
            if (context.BIOS == null || context.BIOS.BootOrder == null || context.BIOS.BootOrder.Length == 0)
            {
                Tracer.TraceError("HyperVManager.UpdateBIOSOrFirmware: invalid BIOS settings.");
                return false;
            }

            if (context == null) 
            {
                return false;
            }

            if (!UpdateBIOSV3(id, context.BIOS, ref errors))
            {
                return false;
            }

            if (FunctionalityLevel.Level < HyperVVersion.HV20012 || context.Generation < 2)
            {
                return true;
            }

            // A copy is sorted so context.BIOS.BootOrder keeps its order, which the comparer still
            // reads through BootOrder[0].
            ushort[] order = new ushort[context.BIOS.BootOrder.Length];
            context.BIOS.BootOrder.CopyTo(order, 0);
            // Ranks values so that 0 goes last, 1 goes first when BootOrder starts with 1, then 3,
            // then 2; other pairs compare equal. Example: {1,0,2,3} becomes {1,3,2,0}, and
            // {2,3,1,0} becomes {3,2,1,0}. Array.Sort is not stable, so values the comparer ties
            // may end up in any order.
            Array.Sort(order, (ushort i1, ushort i2) => {
                if (i1 == i2)
                {
                    return 0;
                }

                if (i1 == 0)
                {
                    return 1;
                }
                else if (i2 == 0)
                {
                    return -1;
                }
                
                if (context.BIOS.BootOrder[0] == 1)
                {
                    if (i1 == 1)
                    {
                        return -1;
                    }
                    else if (i2 == 1)
                    {
                        return 1;
                    }
                }

                if (i1 == 3)
                {
                    return -1;
                }
                else if (i2 == 3)
                {
                    return 1;
                }
                else if (i1 == 2)
                {
                    return -1;
                }
                else if (i2 == 2)
                {
                    return 1;
                }

                return 0;
            });

            List<BootDevice> bootDevices = new List<BootDevice>();
            // Reads the VM's current firmware boot sources; if a drive source cannot be resolved,
            // the update stops here.
            if (!GetFirmwareBootDevices(id, bootDevices, ref errors))
            {
                return false;
            }

            // Orders devices by the position of their BootMedia value in the sorted order. Media
            // not in the order get order.Length + 1 and sort after all listed media. Example: with
            // order {3,2,1,0}, media 2 gets index 1 and an unlisted media gets index 5.
            bootDevices.Sort((BootDevice d1, BootDevice d2) => {
                int index1 = Array.IndexOf(order, (UInt16)d1.BootMedia);
                int index2 = Array.IndexOf(order, (UInt16)d2.BootMedia);
                if (index1 < 0)
                {
                    index1 = order.Length + 1;
                }
                if (index2 < 0)
                {
                    index2 = order.Length + 1;
                }

                return index1.CompareTo(index2);
            });

            using (ManagementObject vmSettings = GetSystemSettingsDataV3(id))
            {
                // A new settings object is fetched here; the one used to read the boot devices was
                // disposed inside GetFirmwareBootDevices.
                vmSettings[bootSourceOrderProperty] = bootDevices.Select((BootDevice d) => d.Path).ToArray();

                vmSettings.Put();
                return ModifySystemSettingsV3(vmSettings, ref errors);
            }
        }

        private bool GetFirmwareBootDevices(string id, List<BootDevice> bootDevices, ref string errors)
        {
            using (ManagementObject vmSettings = GetSystemSettingsDataV3(id))
            {
                return GetFirmwareBootDevices(vmSettings, bootDevices, ref errors);
            }            
        }

        /// <summary>
        /// Refills bootDevices with one entry per Msvm_BootSourceSettingData related to the
        /// settings. File sources become Floppy with OtherLocation as value. Network sources become
        /// NET with the connected switch name. Drive sources take media and host resource from the
        /// storage device. A failed drive lookup returns false and leaves the list partly filled.
        /// </summary>
        private bool GetFirmwareBootDevices(ManagementObject vmSettings, List<BootDevice> bootDevices, ref string errors)
        {
            bootDevices.Clear();
            using (ManagementObjectCollection sources = vmSettings.GetRelated("Msvm_BootSourceSettingData"))
            {
                foreach (ManagementObject source in sources)
                {
                    // instance and source are the same object; the using statement disposes each
                    // source after it is read.
                    using(ManagementObject instance = source) 
                    {
                        BootDevice device = new BootDevice();
                        device.Path = source.Path.Path;
                        device.BootSourceType = Utils.GetPropertyValue<BootSourceType>(source, bootSourceTypeProperty);
                        device.FirmwareDevicePath = Utils.GetPropertyValue<string>(source, firmwareDevicePathProperty);
                        device.InstanceID = Utils.GetPropertyValue<string>(source, "InstanceID");

                        device.BootSourceDescription = Utils.GetPropertyValue<string>(source, bootSourceDescriptionProperty);
                        if (device.BootSourceType == BootSourceType.File)
                        {
                            device.BootMedia = BootMedia.Floppy;                           
                            device.Value = Utils.GetPropertyValue<string>(source, "OtherLocation");
                        }
                        else
                        {
                            // Follows the SystemElement role to the device that backs this boot
                            // source. If several elements come back, the last one read sets the
                            // media and value.
                            using (ManagementObjectCollection elements = source.GetRelated(null, null, null, null, "SystemElement", null, false, null))
                            {
                                foreach (ManagementObject element in elements)
                                {
                                    if (device.BootSourceType == BootSourceType.Network)
                                    {
                                        device.BootMedia = BootMedia.NET;
                                        device.Value = GetEthernetPortSwitchName(element);
                                    }
                                    else if (device.BootSourceType == BootSourceType.Drive && !GetBootStorageDeviceInfo(element, device))
                                    {
                                        return false;
                                    }
                                }
                            }
                        }

                        bootDevices.Add(device);
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Builds a Firmware from VM settings: the secure boot flag plus the boot devices arranged
        /// in the stored boot source order. If the devices cannot be read, the firmware is still
        /// returned with whatever devices were gathered.
        /// </summary>
        private Firmware GetSystemFirmware(ManagementObject vmSettings)
        {
            // Get boot device infos
            List<BootDevice> bootDevices = new List<BootDevice>();
            // Get secure boot
            Firmware firmware = new Firmware()
            {
                UseSecureBoot = Utils.GetPropertyValue<bool>(vmSettings, secureBootEnabledProperty)
            };

            string errors = string.Empty;
            if (!GetFirmwareBootDevices(vmSettings, bootDevices, ref errors))
            {
                Tracer.TraceError("HyperVManager.GetSystemFirmware: failed to obtain boot devices, error: {0}", errors);
                // but continue...
            }
            else
            {
                // Sort
                string[] bootOrder = Utils.GetPropertyValue<string[]>(vmSettings, bootSourceOrderProperty);
                // Reordering happens only when the stored order has exactly one entry per device;
                // otherwise the devices keep the order in which they were enumerated.
                if (bootOrder != null && bootOrder.Length == bootDevices.Count)
                {
                    BootDevice tmp = null;
                    // Each pass swaps the device whose path matches bootOrder[i] into slot i,
                    // ignoring case. Example: devices [A,B,C] with order [C,A,B] become [C,B,A],
                    // then [C,A,B], and the last pass swaps B with itself. With distinct paths the
                    // match always lies at or after i, so slots already filled are not disturbed.
                    for (int i = 0; i < bootOrder.Length; i++)
                    {
                        string bootSourcePath = bootOrder[i];
                        int matchIndex = bootDevices.FindIndex((BootDevice d) => string.Equals(d.Path, bootSourcePath, StringComparison.OrdinalIgnoreCase));
                        if (matchIndex >= 0)
                        {
                            tmp = bootDevices[i];
                            bootDevices[i] = bootDevices[matchIndex];
                            bootDevices[matchIndex] = tmp;
                        }
                    }
                }
            }

            firmware.BootDevices = bootDevices.ToArray();
            return firmware;
        }

        /// <summary>
        /// Returns the ElementName of the switch connected to a VM Ethernet port. It finds the port
        /// allocation whose Parent is the port path and opens the first HostResource entry. Returns
        /// null when nothing is found.
        /// </summary>
        private string GetEthernetPortSwitchName(ManagementObject port)
        {
            // Backslashes in the port path are doubled to form a valid WQL string literal.
            ObjectQuery query = new ObjectQuery(string.Format("SELECT * FROM Msvm_EthernetPortAllocationSettingData WHERE Parent='{0}'", port.Path.Path.Replace("\\", "\\\\")));
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(Scope, query))
            {
                foreach (ManagementObject item in searcher.Get())
                {
                    using(ManagementObject instance = item)
                    {
                        // A missing or empty HostResource ends the search with null; an empty
                        // first entry moves on to the next allocation.
                        string[] ports = Utils.GetPropertyValue<string[]>(item, hostResourceProperty);
                        if (ports == null || ports.Length == 0)
                        {
                            break;
                        }

                        if (!string.IsNullOrEmpty(ports[0]))
                        {
                            using(ManagementObject switchPort = new ManagementObject(ports[0]))
                            {
                                return Utils.GetPropertyValue<string>(switchPort, "ElementName");
                            }
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Fills a boot device from a storage device: DiskDriveV3 resources become IDE, and all
        /// other resource types become CD. The value is the first HostResource of the storage
        /// allocation attached to the drive, and the last match found wins. Returns true even when
        /// no allocation exists, leaving Value unchanged.
        /// </summary>
        private bool GetBootStorageDeviceInfo(ManagementObject diskObj, BootDevice device)
        {
            if (diskObj == null || device == null)
            {
                return false;
            }

            ResourceType type = Utils.GetPropertyValue<ResourceType>(diskObj, "ResourceType");
            if (type == ResourceType.DiskDriveV3)
            {
                device.BootMedia = BootMedia.IDE;
            }
            else
            {
                device.BootMedia = BootMedia.CD;
            }

            // The drive path is escaped by doubling backslashes so it can be compared with PARENT
            // in a WQL literal.
            ObjectQuery query = new ObjectQuery(String.Format("SELECT * FROM {0} WHERE PARENT='{1}'", storageAllocationSettingData, diskObj.Path.Path.Replace("\\", "\\\\")));
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(Scope, query))
            {
                string[] resources;
                foreach (ManagementObject item in searcher.Get())
                {
                    using (ManagementObject instance = item) 
                    {
                        resources = Utils.GetPropertyValue<string[]>(item, hostResourceProperty);
                        if (resources != null && resources.Length > 0)
                        {
                            device.Value = resources[0];
                        }
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Reads the first processor settings related to the VM into a CPU object and caches it in
        /// the container under CPU. Returns false when the container is null or no processor
        /// settings exist.
        /// </summary>
        private bool GetCPUSettingsV3(ManagementPropertyContainer container)
        {
            if (container == null)
            {
                return false;
            }

            using (ManagementObject vmSettings = this.GetSystemSettingsDataV3(container.Id))
            using (ManagementObjectCollection processorSettings = vmSettings.GetRelated("Msvm_ProcessorSettingData"))
            {
                foreach (ManagementObject item in processorSettings)
                {
                    using (ManagementObject instance = item)
                    {
                        // The direct casts require these properties to hold exactly UInt64, UInt32
                        // or bool values. The NUMA and processor-feature values go through
                        // Utils.GetPropertyValue instead. The CPU is given the host's total
                        // physical core count alongside the VM's processor count.
                        CPU cpu = new CPU((UInt64)item["VirtualQuantity"], this.GetTotalPhysicalCores())
                        {
                            Limit = (UInt64)item[HyperVManager.limitProperty],
                            Reservation = (UInt64)item[HyperVManager.reservationProperty],
                            Weight = (UInt32)item["Weight"],
                            LimitCPUID = (bool)item["LimitCPUID"],
                            LimitProcessorFeatures = Utils.GetPropertyValue<Boolean>(item, "LimitProcessorFeatures"),
                            MaxCorePerNUMANode = Utils.GetPropertyValue<UInt64>(item, "MaxProcessorsPerNumaNode"),
                            MaxNodePerSocket = Utils.GetPropertyValue<UInt64>(item, "MaxNumaNodesPerSocket")
                        };

                        container.InitializeProperty("CPU", cpu);
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Writes the CPU values into the first processor settings of the VM and sends them with
        /// ModifySystemResources, using the VM path. Returns false on null input or when no
        /// processor settings exist.
        /// </summary>
        private bool UpdateCPU(ManagementObject definedSystem, ManagementObject vmSettings, ManagementObject managementService, CPU cpu, ref string errors)
        {
            if (definedSystem == null || vmSettings == null || managementService == null || cpu == null) {
                return false;
            }

            bool success = false;
            using (ManagementObjectCollection processorSettings = vmSettings.GetRelated("Msvm_ProcessorSettingData"))
            {
                foreach (ManagementObject item in processorSettings)
                {
                    item["VirtualQuantity"] = cpu.LogicalProcessors;
                    item[HyperVManager.limitProperty] = cpu.Limit; 
                    item[HyperVManager.reservationProperty] = cpu.Reservation;
                    item["Weight"] = cpu.Weight;
                    item["LimitCPUID"] = cpu.LimitCPUID;
                    item["LimitProcessorFeatures"] = cpu.LimitProcessorFeatures;

                    // The changed settings are sent as CIM DTD 2.0 text, not committed with Put.
                    string[] resources = new string[1] { item.GetText(TextFormat.CimDtd20) };
                    success = ModifySystemResources(managementService, definedSystem.Path.Path, resources, ref errors);
                    item.Dispose();
                    break;
                }
            }

            return success;
        }

        /// <summary>
        /// Applies the CPU cached in the container, including the NUMA limits, to each processor
        /// settings object of the VM through ModifyResourceSettings. It stops at the first failure.
        /// Returns true when every update succeeds or when there is no processor settings object at
        /// all.
        /// </summary>
        private bool UpdateCPUV3(ManagementPropertyContainer container, ref string errors)
        {
            if (container == null)
            {
                return false;
            }

            using (ManagementObject managementService = GetManagementService("Msvm_VirtualSystemManagementService", Scope))
            using (ManagementObject vmSettings = this.GetSystemSettingsDataV3(container.Id))
            using (ManagementObjectCollection processorSettings = vmSettings.GetRelated("Msvm_ProcessorSettingData"))
            {
                foreach (ManagementObject item in processorSettings)
                {
                    // The CPU must already be cached in the container, for example by
                    // GetCPUSettingsV3 followed by caller changes; it is read again on each pass.
                    CPU cpu = container.GetCachedProperty("CPU") as CPU;
                    item["VirtualQuantity"] = cpu.LogicalProcessors;
                    item[HyperVManager.limitProperty] = cpu.Limit; 
                    item[HyperVManager.reservationProperty] = cpu.Reservation;
                    item["Weight"] = cpu.Weight;
                    item["LimitCPUID"] = cpu.LimitCPUID;
                    item["LimitProcessorFeatures"] = cpu.LimitProcessorFeatures;
                    item["MaxProcessorsPerNumaNode"] = cpu.MaxCorePerNUMANode;
                    item["MaxNumaNodesPerSocket"] = cpu.MaxNodePerSocket;

                    // Each processor settings object is sent on its own, so earlier ones stay
                    // modified when a later one fails.
                    string[] resources = new string[1] { item.GetText(TextFormat.CimDtd20) };
                    if (!this.ModifyResourceSettings(managementService, resources, ref errors))
                    {
                        Tracer.TraceError("HyperVManager.UpdateCPUV3: failed to update processor resource allocation settings.");
                        return false;
                    }
                }
            }

            return true;
        }
    }
}
