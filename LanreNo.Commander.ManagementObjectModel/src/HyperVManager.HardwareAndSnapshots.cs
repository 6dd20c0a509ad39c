/*
 * Reads and writes a Hyper-V guest's settings through WMI (System.Management): integration
 * services, BIOS or firmware, CPU, memory, floppy, serial ports, disk controllers, network
 * adapters, snapshots and virtual disks. Most public methods take a ManagementPropertyContainer,
 * lock its SyncRoot, and either fill it through InitializeProperty (the Get methods) or read its
 * stored properties and push them back through Update helpers or service method calls (the Set and
 * snapshot methods). IsHyperV3() picks between V3 helpers and an older path that uses
 * VirtualSystemService and Msvm_* queries. Where a WMI method returns Started, the code waits on
 * JobCompleted; Completed counts as immediate success.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Management;
using LanreNo.Diagnostic;
using LanreNo.Diagnostic.ExceptionHandling;
using System.IO;
namespace LanreNo.Commander.ManagementObjectModel {
  public sealed partial class HyperVManager : IDisposable {
    /// <summary>
    /// Returns one bit per integration component; bit i is set when the first instance of class
    /// integrationComponent[i] for this system is enabled and healthy. Components with no matching
    /// instance keep their bit false.
    /// </summary>
    public BitArray GetInstalledServices(string systemId) {
      if(string.IsNullOrEmpty(systemId)) {
        // A null or empty id is reported through ExceptionPolicy before any query is built.
        ExceptionPolicy.RaiseException(new ArgumentException("Invalid systemId", "systemId"));
      }
      BitArray result = new BitArray(integrationComponentData.Length);
      result.SetAll(false);
      // The five-second timeout bounds each enumeration below, so one unresponsive component class
      // cannot hold the loop open indefinitely.
      EnumerationOptions opts = new EnumerationOptions { 
        Timeout = TimeSpan.FromSeconds(5d) 
      };
      for(var i = 0; i < integrationComponent.Length; i++) {
        // systemId is escaped with EscapeWqlValue because it sits inside a quoted WQL literal; the
        // class name from integrationComponent is inserted unescaped.
        ObjectQuery query = new ObjectQuery(
          string.Format("SELECT * FROM {0} WHERE systemname='{1}'", integrationComponent[i], EscapeWqlValue(systemId))
          );
        using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(Scope, query, opts)) {
          foreach(ManagementObject svc in searcher.Get()) {
            using (svc) {
              // Both conditions must hold: EnabledState equal to Enabled and the first
              // OperationalStatus entry equal to 2. For example, Enabled with status [2] gives
              // true, while Enabled with status [3] gives false. The casts require both properties
              // to be present with these WMI types.
              bool installed = (((ushort)svc["EnabledState"]) == (ushort)EnabledState.Enabled)
                && (((ushort[])svc["OperationalStatus"])[0] == 2);
              result.Set(i, installed);
              // Only the first instance found per component decides its bit.
              break;
            }
          }
        }
      }
      return result;
    }

    /// <summary>
    /// Validates the container and forwards its Id to the string overload.
    /// </summary>
    public bool InitiateShutdown(ManagementPropertyContainer container) {
      if(container == null) {
        ExceptionPolicy.RaiseException(new ArgumentNullException("container"));
      }
      return InitiateShutdown(container.Id);
    }

    /// <summary>
    /// Asks the guest's shutdown integration service to shut the guest OS down with Force set.
    /// Returns true when the call reports Completed; other outcomes are reported through
    /// ExceptionPolicy.
    /// </summary>
    public bool InitiateShutdown(string guestId) {
      if(string.IsNullOrEmpty(guestId)) {
        ExceptionPolicy.RaiseException(new ArgumentException("Invalid object id", "guestId"));
      }
      // integrationComponent[0] is treated as the shutdown service class, so the order of that
      // array matters here as well as in GetInstalledServices.
      ManagementObject shutdownService = GetSystemDevice(guestId, integrationComponent[0]);
      if (shutdownService == null) {
        ExceptionPolicy.RaiseException(new InvalidOperationException("Shutdown integration service can't be contacted."));
      }
      using (ManagementBaseObject inParams = shutdownService.GetMethodParameters(initiateShutdownMethod)) {
        inParams["Force"]  = true;
        inParams["Reason"] = "sollaRia action";
        using (ManagementBaseObject outParams = shutdownService.InvokeMethod(initiateShutdownMethod, inParams, null)) {
          // Only Completed counts as success here; a Started code is reported as a failure rather
          // than waited on, unlike the snapshot methods, which call JobCompleted.
          if ((ReturnCode)outParams[returnValueParam] != ReturnCode.Completed) {
            ExceptionPolicy.RaiseException(new InvalidOperationException("Failed to shutdown guest OS."));        
          }            
        }  //using (ManagementBaseObject outParams ...)
      } //using (ManagementBaseObject inParams...)
      return true;
    }
    #region HOST HARDWARE PROFILE
    /// <summary>
    /// Fills the container with BIOS or firmware, CPU, memory, floppy and serial port settings.
    /// Returns false only when no settings data is found for container.Id; otherwise returns true,
    /// even if some related collections are empty.
    /// </summary>
    public bool GetHardwareProfile(ManagementPropertyContainer container, object context) {
      if (container == null) {
        ExceptionPolicy.RaiseException(new ArgumentNullException("container"));
      }
      if(string.IsNullOrEmpty(container.Id)) {        
        ExceptionPolicy.RaiseException(new ArgumentException("Invalid object id", "container"));
      }
      // Holding SyncRoot keeps a concurrent SetHardwareProfile from reading the container while it
      // is only half filled.
      lock (container.SyncRoot) {
        using (ManagementObject vmSettingsData = GetSystemSettingsData(container.Id)) {
          if(vmSettingsData == null) {
            // Returning here leaves the container untouched; the using and the lock are released
            // on the way out.
            return false;
          }
          // Generation below 2 stores a "Bios" property with BootOrder and NumLock. Later
          // generations store "Firmware" instead, so callers must look under whichever name
          // matches the guest.
          if(GetVMGeneration(vmSettingsData) < 2) {
            container.InitializeProperty("Bios", new BIOS {
              BootOrder = Utils.GetPropertyValue<ushort[]>(vmSettingsData, "BootOrder"),
              NumLock   = Utils.GetPropertyValue<bool>(vmSettingsData, "BIOSNumLock")
            });
          }
          else {
            container.InitializeProperty("Firmware", GetSystemFirmware(vmSettingsData));
          }
          #region CPU SETTINGS
          // The V3 path reads CPU settings into the container itself; the older path uses the
          // first Msvm_ProcessorSettingData related to the settings object.
          if(IsHyperV3()) {
            GetCPUSettingsV3(container);
          }
          else {
            using (ManagementObjectCollection resources = vmSettingsData.GetRelated("Msvm_ProcessorSettingData")) {
              foreach (ManagementObject resource in resources) {
                // The CPU is built from the virtual processor count and the host's physical core
                // count. The direct casts expect VirtualQuantity, Limit and Reservation as ulong,
                // Weight as uint and LimitCPUID as bool; LimitProcessorFeatures goes through the
                // Utils helper.
                CPU cpu         = new CPU((ulong)resource["VirtualQuantity"],
                                          GetTotalPhysicalCores()) {
                  Limit         = (ulong)resource[limitProperty],
                  Reservation   = (ulong)resource[reservationProperty],
                  Weight        = (uint)resource["Weight"],
                  LimitCPUID    = (bool)resource["LimitCPUID"],
                  LimitProcessorFeatures = Utils.GetPropertyValue<bool>(resource, "LimitProcessorFeatures")
                };
                container.InitializeProperty("CPU", cpu);
                // Only the first related processor setting is used. It is disposed explicitly
                // because enumerating the collection does not dispose its items.
                resource.Dispose();
                break;
              }
            }
          }
#endregion
          #region MEMORY SETTINGS        
          using (ManagementObjectCollection resources = vmSettingsData.GetRelated("Msvm_MemorySettingData")) {
            foreach (ManagementObject resource in resources) {              
              // An existing cached Memory object is reused and updated in place. When
              // IsSP1OrHigher is false, its dynamic-memory fields keep their previous values and
              // only VirtualQuantity is refreshed.
              Memory mem            = container.GetCachedProperty("Memory") as Memory;
              if(mem == null) mem   = new Memory();
              // The dynamic-memory properties are read only on SP1 or higher.
              if(IsSP1OrHigher) {
                mem.DynamicMemoryEnabled = Utils.GetPropertyValue<bool>(resource, "DynamicMemoryEnabled");
                mem.Reservation          = Utils.GetPropertyValue<ulong>(resource, reservationProperty);
                mem.Limit                = Utils.GetPropertyValue<ulong>(resource, limitProperty);
                mem.TargetMemoryBuffer   = Utils.GetPropertyValue<uint>(resource, "TargetMemoryBuffer");
                mem.Weight               = Utils.GetPropertyValue<uint>(resource, "Weight");
              }              
              mem.VirtualQuantity        = Utils.GetPropertyValue<ulong>(resource,"VirtualQuantity");
              container.InitializeProperty("Memory", mem);
              resource.Dispose();
              break;
            }
          }
        }
        #endregion
        #region FLOPPY AND COM PORTS
        // Floppy and serial port data are read after the settings object is disposed, but still
        // under the container lock.
        if(IsHyperV3()) {
          GetFloppySettingsV3(container);
          GetSerialPortSettingsV3(container);
        }
        else {
          // The LIKE prefix limits results to this guest's resource allocation data: for Id "X" it
          // matches any InstanceId beginning with "Microsoft:X". The Id is escaped with
          // EscapeWqlValue.
          ObjectQuery query    = new ObjectQuery(
            string.Format("SELECT Connection FROM MsVM_ResourceAllocationSettingData WHERE instanceId Like 'Microsoft:{0}%' AND resourceSubtype = 'Microsoft Virtual Floppy Disk'",
            EscapeWqlValue(container.Id)));
          // If no floppy entry is found, the empty string is stored, so "FloppyDisk" is
          // initialized on every non-V3 call.
          string floppyPath          = string.Empty;
          using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(Scope, query)) {
            foreach (ManagementObject floppy in searcher.Get()) {
              // Only the first floppy and the first entry of its Connection array are used.
              floppyPath = ((string[])floppy["Connection"])[0];
              floppy.Dispose();
              break;
            } // foreach (ManagementObject floppy in searcher.Get())
          } // using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(Scope, query))
          container.InitializeProperty("FloppyDisk", floppyPath);
          query       = new ObjectQuery(
            string.Format("SELECT ElementName, Connection FROM MsVM_ResourceAllocationSettingData WHERE instanceId Like 'Microsoft:{0}%' AND resourceSubtype = 'Microsoft Serial Port'",
            EscapeWqlValue(container.Id)));
          List<SerialPort> ports = new List<SerialPort>();
          using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(Scope, query)) {
            foreach (ManagementObject port in searcher.Get()) {
              // Unlike the floppy query, every serial port found is kept. Each one contributes its
              // ElementName and the first entry of its Connection array.
              ports.Add(new SerialPort((string)port["ElementName"], ((string[])port["Connection"])[0]));
              port.Dispose();
            } // foreach (ManagementObject port in searcher.Get())
          } // using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(Scope, query))
          // If no port matches, an empty array is stored rather than null.
          container.InitializeProperty("SerialPorts", ports.ToArray());
        }
        #endregion
      }  // lock (container.SyncRoot)       
      return true;
    }

    /// <summary>
    /// Writes the container's cached floppy, BIOS or firmware, memory, CPU and serial port settings
    /// back to the guest, in that order. Returns false when any update fails, and errors carries
    /// that update's message.
    /// </summary>
    public bool SetHardwareProfile(ManagementPropertyContainer container, object context,  out string errors) {
      errors = string.Empty;
      if (container == null) {
        ExceptionPolicy.RaiseException(new ArgumentNullException("container"));
      }
      if(string.IsNullOrEmpty(container.Id)) {        
        ExceptionPolicy.RaiseException(new ArgumentException("Invalid object id", "container"));
      }
      // hv3 is computed once, so every update in the chain uses the same platform branch.
      bool hv3 = IsHyperV3();
      bool result = true;
      lock (container.SyncRoot) {
        // The computer system and settings objects are passed only to the non-V3 updaters; the V3
        // updaters take the container or its Id.
        using (ManagementObject vmComputerSystem = GetComputerSystem(container.Id)) {
          using (ManagementObject vmSettingsData   = GetSystemSettingsData(container.Id)) {
            // Because && binds tighter than ||, each line is true only when the updater for the
            // current platform fails. Short-circuiting then skips every later updater. For
            // example, on V3, if the floppy update succeeds and UpdateBIOSOrFirmware fails,
            // memory, CPU and COM ports are not attempted. Memory uses a direct cast rather than
            // as, so a wrongly typed cached value throws instead of passing null.
            if (!hv3 && !UpdateFloppy(vmComputerSystem, VirtualSystemService, container.GetCachedProperty("FloppyDisk") as string, ref errors)
            ||  hv3 && !UpdateFloppyV3(container.Id, container.GetCachedProperty("FloppyDisk") as string, ref errors)
            ||  !hv3 && !UpdateBIOS(vmComputerSystem, vmSettingsData, VirtualSystemService,  container.GetCachedProperty("Bios") as BIOS, ref errors)
            ||  hv3 && !UpdateBIOSOrFirmware(container, ref errors)
            ||  !hv3 && !UpdateMemory(vmComputerSystem, vmSettingsData, VirtualSystemService, (Memory)container.GetCachedProperty("Memory"), ref errors)
            ||  hv3 && !UpdateMemoryV3(container.Id, (Memory)container.GetCachedProperty("Memory"), ref errors)
            ||  !hv3 && !UpdateCPU(vmComputerSystem, vmSettingsData, VirtualSystemService, container.GetCachedProperty("CPU") as CPU, ref errors)
            ||  hv3 && !UpdateCPUV3(container, ref errors)
            ||  !hv3 && !UpdateCOMPorts(vmComputerSystem, vmSettingsData, VirtualSystemService, container.GetCachedProperty("SerialPorts") as SerialPort[], ref errors)
            ||  hv3 && !UpdateCOMPortsV3(container, ref errors)
              ) 
            {          
              // errors already holds the text written by the failing updater through its ref
              // parameter.
              result = false;
            }
          } // using (ManagementObject vmSettingsData   = GetSystemSettingsData(container.Id))
        } // using (ManagementObject vmComputerSystem = GetComputerSystem(container.Id))
      } // lock (container.SyncRoot)       
      return result;
    }
    #endregion
    #region CONTROLLERS
    /// <summary>
    /// Loads the guest's IDE or SCSI controllers, as chosen by the context string, together with
    /// the drives attached to each. Stores them under "IDEControllers" or "SCSIControllers".
    /// </summary>
    public bool GetDevices(ManagementPropertyContainer container, object context) {
      if (container == null) {
        ExceptionPolicy.RaiseException(new ArgumentNullException("container"));
      }
      if (string.IsNullOrEmpty(container.Id)) {
        ExceptionPolicy.RaiseException(new ArgumentException("Invalid object id", "container"));
      }
      // A context that is not a string becomes null, matches neither subtype, and is reported as
      // an invalid context.
      string resourceSubtype = context as string;
      bool isIDE8   = string.Equals(resourceSubtype, GuestIDEController.GetResourceSubtype(),   StringComparison.OrdinalIgnoreCase);
      bool isSCSI32 = string.Equals(resourceSubtype, GuestSCSIController.GetResourceSubtype(), StringComparison.OrdinalIgnoreCase);
      if(!isIDE8  && !isSCSI32) {
        ExceptionPolicy.RaiseException(new ArgumentException("Invalid context", "context"));
      }
      bool hv3 = IsHyperV3();
      string resourceSubtypeV2;
      // On V3, the query uses the V2 subtype string, but the caller's original resourceSubtype is
      // still passed to InitializeController, so controller objects are created from the caller's
      // subtype on both platforms.
      if(hv3) {
        if(isIDE8) {
          resourceSubtypeV2 = GuestIDEController.GetResourceSubtypeV2();
        }
        else {
          resourceSubtypeV2 = GuestSCSIController.GetResourceSubtypeV2();
        } 
      } else {
        resourceSubtypeV2 = resourceSubtype;
      }
      lock (container.SyncRoot) {
        ObjectQuery query = new ObjectQuery(
          string.Format("SELECT * FROM MsVM_ResourceAllocationSettingData WHERE instanceId Like 'Microsoft:{0}%' AND resourceSubtype = '{1}'",
            EscapeWqlValue(container.Id), EscapeWqlValue(resourceSubtypeV2)));
        List<Controller> controllers = new List<Controller>();
        using(ManagementObjectSearcher searcher = new ManagementObjectSearcher(Scope, query)) {
          foreach (ManagementObject controllerObject in searcher.Get()) {
            // A controller that cannot be initialized is traced and skipped, and its drives are
            // not queried.
            Controller controller = InitializeController(resourceSubtype, controllerObject.Path.Path, controllerObject["InstanceId"] as string, controllerObject["ElementName"] as string, controllerObject["Address"] as string);
            if(controller == null) {
              Tracer.TraceError("HyperVManager.GetDevices: failed to initialize controller instance.");
              continue;
            }
            // Drives are found by matching PARENT against the controller's WMI path. Backslashes
            // are doubled because a WQL string literal treats a backslash as an escape, so
            // \\HOST\root becomes \\\\HOST\\root. The query is built before the controller object
            // is disposed on the next line.
            query = new ObjectQuery(
              string.Format("SELECT * FROM MsVM_ResourceAllocationSettingData WHERE PARENT='{0}'", controllerObject.Path.ToString().Replace("\\", "\\\\"))
            );
            controllerObject.Dispose();
            using(ManagementObjectSearcher innerSearcher = new ManagementObjectSearcher(Scope, query)) {
              foreach (ManagementObject driveObject in innerSearcher.Get()) {                    
                AddDrive2Controller(controller, driveObject);
                driveObject.Dispose();
              } // foreach (ManagementObject driveObject in innerSearcher.Get()) 
            } // using(ManagementObjectSearcher innerSearcher = new ManagementObjectSearcher(Scope, query))
            // Controllers loaded from the guest are marked Existing before they are stored.
            controller.Status = DeviceStatus.Existing;
            controllers.Add(controller);
          } // foreach (ManagementObject controllerObject in searcher.Get())
        }// using(ManagementObjectSearcher searcher   = new ManagementObjectSearcher(Scope, query))
        // Names are made unique across the full list before it is stored in the container.
        Utils.EnsureNamesUnique(controllers);
        if(isIDE8) {
          container.InitializeProperty("IDEControllers", controllers.ToArray());
        }
        else {
          container.InitializeProperty("SCSIControllers", controllers.ToArray());
        }
      } // lock (container.SyncRoot)
      return true;
    }

    /// <summary>
    /// Validates the context the same way GetDevices does, then passes the container's controller
    /// array of that kind to UpdateControllers and returns its result directly.
    /// </summary>
    public bool SetDevices(ManagementPropertyContainer container, object context, out string errors) {
      errors  = string.Empty;
      if (container == null) {
        ExceptionPolicy.RaiseException(new ArgumentNullException("container"));
      }
      if (string.IsNullOrEmpty(container.Id)) {
        ExceptionPolicy.RaiseException(new ArgumentException("Invalid object id", "container"));
      }
      string resourceSubtype = context as string;
      bool isIDE8   = string.Equals(resourceSubtype, GuestIDEController.GetResourceSubtype(),   StringComparison.OrdinalIgnoreCase);
      bool isSCSI32 = string.Equals(resourceSubtype, GuestSCSIController.GetResourceSubtype(), StringComparison.OrdinalIgnoreCase);
      if(!isIDE8  && !isSCSI32) {
        ExceptionPolicy.RaiseException(new ArgumentException("Invalid context", "context"));
      }
      lock (container.SyncRoot) {
        Controller[]    controllers = null;
        using (ManagementObject vmComputerSystem = GetComputerSystem(container.Id)) {
          // A missing or wrongly typed property becomes null through as, and that null is passed
          // on to UpdateControllers.
          controllers = isIDE8 ?
            container.GetProperty("IDEControllers") as Controller[] : container.GetProperty("SCSIControllers") as Controller[];
          return UpdateControllers(vmComputerSystem, VirtualSystemService, controllers, ref errors);
        } // using (ManagementObject vmComputerSystem = GetComputerSystem(container.Id))
      } // lock (container.SyncRoot)
    }
    #endregion
    #region NETWORK ADAPTERS
    /// <summary>
    /// Collects synthetic adapters first, then emulated (legacy) ones, so the stored array lists
    /// every synthetic adapter before any legacy adapter. Each adapter is filled by
    /// InitializeAdapter from its WMI resource.
    /// </summary>
    public bool GetNetworkAdapters(ManagementPropertyContainer container, object context) {
      if(container == null) {
        ExceptionPolicy.RaiseException(new ArgumentNullException("container"));
      }
      if(string.IsNullOrEmpty(container.Id)) {        
        ExceptionPolicy.RaiseException(new ArgumentException("Invalid object id", "container"));
      }
      lock (container.SyncRoot) {
        List<NetworkAdapter> adapters = new List<NetworkAdapter>();
        using (ManagementObject vmSettingsData = GetSystemSettingsData(container.Id)) {
          using (ManagementObjectCollection resources = vmSettingsData.GetRelated(syntheticEthernetPortSettingDataName)) {
            foreach (ManagementObject resource in resources) {
              NetworkAdapter adapter = new GuestNetworkAdapter();
              InitializeAdapter(adapter, resource);
              adapters.Add(adapter);
              resource.Dispose();
            }
          }
          using (ManagementObjectCollection resources = vmSettingsData.GetRelated(emulatedEthernetPortSettingDataName)) {
            foreach (ManagementObject resource in resources) {      
              NetworkAdapter adapter = new GuestLegacyNetworkAdapter();
              InitializeAdapter(adapter, resource);
              adapters.Add(adapter);
              resource.Dispose();
            }
          }
        }
        // If the guest has no adapters, an empty array is stored.
        container.InitializeProperty("NetworkAdapters", adapters.ToArray());
      }
      return true;
    }

    /// <summary>
    /// Writes the container's network adapters back through UpdateNetworkAdapters.
    /// </summary>
    public bool SetNetworkAdapters(ManagementPropertyContainer container, object context,  out string errors) {
      errors  = string.Empty;
      if(container == null) {
        ExceptionPolicy.RaiseException(new ArgumentNullException("container"));
      }
      if(string.IsNullOrEmpty(container.Id)) {        
        ExceptionPolicy.RaiseException(new ArgumentException("Invalid object id", "container"));
      }
      lock (container.SyncRoot) {
        using (ManagementObject vmComputerSystem = GetComputerSystem(container.Id)) {          
          NetworkAdapter[] adapters = container.GetProperty("NetworkAdapters") as NetworkAdapter[];
          // A null or empty adapter array returns false with only a trace warning; errors stays
          // empty.
          if(adapters == null || adapters.Length == 0) {
            Tracer.TraceWarning("HyperVManager.SetNetworkAdapters: no adapters were detected.");
            return false;
          }
          return UpdateNetworkAdapters(vmComputerSystem, VirtualSystemService, adapters, ref errors);
        } // using (ManagementObject vmComputerSystem = GetComputerSystem(container.Id))
      } // lock (container.SyncRoot)
    }
    #endregion
    #region SNAPSHOTS    
    /// <summary>
    /// Builds the snapshot tree for a guest. Every settings object except the current state goes
    /// into a flat list, and the current state becomes a leaf named "Now". BuildSnapshotTree then
    /// combines the two, and the result is stored as "SnapshotTrees".
    /// </summary>
    public bool GetSnapshotTree(ManagementPropertyContainer container, object context) {
      if(container == null) {
        ExceptionPolicy.RaiseException(new ArgumentNullException("container"));
      }
      if(string.IsNullOrEmpty(container.Id)) {        
        ExceptionPolicy.RaiseException(new ArgumentException("Invalid object id", "container"));
      }
      lock (container.SyncRoot) {
        var snapshots  = new List<Snapshot>();
        ObjectQuery query = null;
        bool hv3 = false;
        if(IsHyperV3()) {
          hv3 = true;
          query = new ObjectQuery(string.Format("SELECT * FROM MsVM_VirtualSystemSettingData WHERE VirtualSystemIdentifier='{0}'", EscapeWqlValue(container.Id)));
        }
        else {
          query = new ObjectQuery(string.Format("SELECT * FROM MsVM_VirtualSystemSettingData WHERE systemName='{0}' AND (SettingType=5 Or SettingType = 3)", EscapeWqlValue(container.Id)));
        }
        Snapshot currentLeaf  = null;
        using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(Scope, query)) {
          foreach (ManagementObject snapshotSetting in searcher.Get()) {
            var snapshot   = new Snapshot();
            snapshot.Name  = snapshotSetting["ElementName"] as string;
            // The full WMI path is kept as InstanceId. RenameSnapshot later opens the settings
            // object directly from this path.
            snapshot.InstanceId = snapshotSetting.Path.ToString();
            // ParentInstanceId is what BuildSnapshotTree receives to relate snapshots to each
            // other.
            snapshot.ParentInstanceId = snapshotSetting["Parent"] as string;                        
            snapshot.Notes = snapshotSetting[propertyNotes] as string;
            snapshot.Created = DateTimeFromCIMDateTime(snapshotSetting["CreationTime"]);
            bool isCurrent = false;
            if(hv3) {
              snapshot.SnapshotType = ConvertToSystemType(Utils.GetPropertyValue<string>(snapshotSetting, virtualSystemTypeProperty));
              // On V3, the current state is the entry whose system type is RealizedVirtualMachine.
              isCurrent = (snapshot.SnapshotType == SystemType.RealizedVirtualMachine);
            }
            else {
              isCurrent = ((ushort)snapshotSetting["SettingType"]) == 3;
            }
            if(isCurrent) {
              // The displayed name is replaced with "Now". If several entries qualify as current,
              // the last one enumerated becomes currentLeaf.
              snapshot.Name  = "Now";
              snapshot.IsCurrentLeaf = true;
              currentLeaf    = snapshot;              
            }
            else {
              snapshots.Add(snapshot);
            }
            snapshotSetting.Dispose();
          } //foreach (ManagementObject snapshotSetting in searcher.Get()) {
        } // using(ManagementObjectSearcher searcher = new ManagementObjectSearcher(Scope, query)
        // currentLeaf stays null when no entry qualified as current.
        container.InitializeProperty("SnapshotTrees", BuildSnapshotTree(snapshots, currentLeaf));
      }
      return true;
    }

    /// <summary>
    /// Removes the snapshot identified by instanceId. The container serves only as the lock, and
    /// its Id is not validated here. V3 delegates to DeleteSnapshotV3.
    /// </summary>
    public bool DeleteSnapshot(ManagementPropertyContainer container, string instanceId, out string errors) {
      errors  = string.Empty;
      if(container == null) {
        ExceptionPolicy.RaiseException(new ArgumentNullException("container"));
      }
      if(string.IsNullOrEmpty(instanceId)) {
        ExceptionPolicy.RaiseException(new ArgumentException("Invalid instance Id", "instanceId"));
      }
      bool result = false;
      lock (container.SyncRoot) {
        if(IsHyperV3()) {
          // The V3 branch returns from inside the lock, which is released as control leaves it.
          return DeleteSnapshotV3(instanceId, out errors);
        }
        if(VirtualSystemService == null) {    
          Tracer.TraceError("HyperVManager.DeleteSnapshot: failed to obtain VirtualSystemManagementService.");
          return false;
        }
        using (ManagementBaseObject inParams = VirtualSystemService.GetMethodParameters(removeVirtualSystemSnapshotMethod)) {   
          inParams[snapshotSettingDataProperty] = instanceId;
          using (ManagementBaseObject outParams = VirtualSystemService.InvokeMethod(removeVirtualSystemSnapshotMethod, inParams, null)) {     
            // Started means an asynchronous job, and the result comes from JobCompleted, which can
            // fill errors. Completed is immediate success, and any other code is traced.
            if((ReturnCode)outParams[returnValueParam] == ReturnCode.Started) {
              result = JobCompleted(outParams, ref errors);
            }
            else if((ReturnCode)outParams[returnValueParam] ==  ReturnCode.Completed) {
              result = true;
            }
            else {
              result = false;
              Tracer.TraceError("HyperVManager.DeleteSnapshot failed, error code {0}", outParams[returnValueParam]);
            }
          } // using (ManagementObject outParams = VirtualSystemService.InvokeMethod(...
        } // using (ManagementObject inParams = VirtualSystemService.GetMethodParameters(...
      }
      return result;
    }
    
    /// <summary>
    /// Creates a snapshot of the guest. On the older path, the guest's WMI path is resolved once
    /// and cached on the container as InstancePath.
    /// </summary>
    public bool AddSnapshot(ManagementPropertyContainer container, out string errors) {
      errors  = string.Empty;
      if (container == null) {
        ExceptionPolicy.RaiseException(new ArgumentNullException("container"));
      }    
      bool result   = false;
      lock (container.SyncRoot) {
        if(IsHyperV3()) {
          return AddSnapshotV3(container, out errors);
        }          
        // A cached InstancePath from an earlier call is reused without being looked up again.
        if(string.IsNullOrEmpty(container.InstancePath)) {
          container.InstancePath = GetInstancePath(container);
        }
        if(string.IsNullOrEmpty(container.InstancePath)) {
          Tracer.TraceError("HyperVManager.AddSnapshot: failed to obtain Msvm_ComputerSystem");
          return false;
        }
        if(VirtualSystemService == null) {    
          Tracer.TraceError("HyperVManager.AddSnapshot: failed to obtain VirtualSystemManagementService.");
          return false;
        }
        using (ManagementBaseObject inParams = VirtualSystemService.GetMethodParameters(createVirtualSystemSnapshotMethod)) {                 
          inParams["SourceSystem"] = container.InstancePath;            
          using (ManagementBaseObject outParams = VirtualSystemService.InvokeMethod(createVirtualSystemSnapshotMethod, inParams, null)) {     
            if((ReturnCode)outParams[returnValueParam] == ReturnCode.Started) {
              result = JobCompleted(outParams, ref errors);
            }
            else if((ReturnCode)outParams[returnValueParam] ==  ReturnCode.Completed) {
              result = true;
            }
            else {
              result = false;
              // On failure, errors is taken from the output's error description and can be null if
              // that value is not a string.
              errors = outParams[errorDescription] as string;
              Tracer.TraceError("HyperVManager.AddSnapshotfailed, error code {0}", errors);
            }
          } // using (ManagementObject outParams = VirtualSystemService.InvokeMethod(...
        } // using (ManagementObject inParams = VirtualSystemService.GetMethodParameters(...
      } // lock (container.SyncRoot) {
      return result;
    }

    /// <summary>
    /// Reverts the guest to a snapshot. The guest is set Off first; if the apply succeeds on the
    /// older path and the guest then reports Saved, it is set Running again. The V3 branch returns
    /// before that resume step.
    /// </summary>
    public bool ApplySnapshot(ManagementPropertyContainer container, string instanceId, out string errors) {
      errors  = string.Empty;
      if (container == null) {
        ExceptionPolicy.RaiseException(new ArgumentNullException("container"));
      }    
      if(string.IsNullOrEmpty(instanceId)) {
        ExceptionPolicy.RaiseException(new ArgumentException("Invalid instance Id", "instanceId"));
      }
      bool result = false;      
      lock (container.SyncRoot) {            
        // "State" is set in the container before ChangeGuestState is called with it. That call's
        // return value is ignored, and its errors text is overwritten by later calls that write
        // errors.
        container.InitializeProperty("State", GuestState.Off);
        ChangeGuestState(container, null, true,  out errors);
        if(IsHyperV3()) {
          return ApplySnapshotV3(instanceId, out errors);
        }
        if(string.IsNullOrEmpty(container.InstancePath)) {
          container.InstancePath = GetInstancePath(container);
        }
        if(string.IsNullOrEmpty(container.InstancePath)) {
          Tracer.TraceError("HyperVManager.AddSnapshot: failed to obtain Msvm_ComputerSystem");
          return false;
        }
        if(VirtualSystemService == null) {    
          Tracer.TraceError("HyperVManager.ApplySnapshot: failed to obtain VirtualSystemManagementService.");
          return false;
        }
        // The older path supplies both the guest's path and the snapshot id to the Ex apply
        // method.
        using (ManagementBaseObject inParams = VirtualSystemService.GetMethodParameters(applyVirtualSystemSnapshotExMethod)) {                 
          inParams["ComputerSystem"] = container.InstancePath;            
          inParams[snapshotSettingDataProperty] = instanceId;            
          using (ManagementBaseObject outParams = VirtualSystemService.InvokeMethod(applyVirtualSystemSnapshotExMethod, inParams, null)) {     
            if((ReturnCode)outParams[returnValueParam] == ReturnCode.Started) {
              result = JobCompleted(outParams, ref errors);
            }
            else if((ReturnCode)outParams[returnValueParam] ==  ReturnCode.Completed) {
              result = true;
            }
            else {
              result = false;
              Tracer.TraceError("HyperVManager.ApplySnapshot failed, error code {0}", outParams[returnValueParam]);
            }
          } // using (ManagementObject outParams = VirtualSystemService.InvokeMethod(...
        } // using (ManagementObject inParams = VirtualSystemService.GetMethodParameters(...
        if(result) {
          // A successful apply that leaves the guest Saved triggers a second state change to
          // Running. errors then reflects that call.
          if(GetCurrentInstanceState(container.Id) == GuestState.Saved) {
            container.InitializeProperty("State", GuestState.Running);
            ChangeGuestState(container, null, false,  out errors);
          }
        }
      } // lock (container.SyncRoot) {
      return result;
    }

    /// <summary>
    /// Renames a snapshot by opening its settings object from snapshot.InstanceId, setting
    /// ElementName, calling Put, and then committing through the platform's modify-settings call.
    /// </summary>
    public bool RenameSnapshot(ManagementPropertyContainer container, Snapshot snapshot, out string errors) {
      errors  = string.Empty;
      bool result = false;
      bool hv3 = IsHyperV3();
      lock (container.SyncRoot) {
        // On V3 the computer system is not needed and is null; a using block on null simply skips
        // Dispose.
        using(ManagementObject vmComputerSystem = hv3 ? null : GetComputerSystem(container.Id)) {
          using (ManagementObject settingsData = new ManagementObject(snapshot.InstanceId)) {
            settingsData["ElementName"] = snapshot.Name;
            settingsData.Put();
            result =
              hv3 ?
              ModifySystemSettingsV3(settingsData, ref errors) :
              ModifySystemSettings(VirtualSystemService, vmComputerSystem, settingsData.GetText(TextFormat.WmiDtd20), ref errors);
          }
        }
      }
      return result;
    }
    #endregion
    #region VIRTUAL DISK OPERATIONS
    /// <summary>
    /// Creates a virtual disk described by context. V3 delegates before any validation. The older
    /// path dispatches on context.Type through the image management service and reports an unknown
    /// type through ExceptionPolicy.
    /// </summary>
    public bool CreateVirtualDisk(VirtualDiskOperationContext context) {
      if(IsHyperV3()) {
        return CreateVirtualDiskV3(context);
      }
      if(context == null || string.IsNullOrEmpty(context.Path)) {
        ExceptionPolicy.RaiseException(new ArgumentException("Invalid creation context", "context"));        
      }
      using (ManagementObject managementService = GetManagementService(vmImageManagementServiceName)) {
        if(managementService == null) {
          Tracer.TraceError("HyperVManager.CreateVirtualDisk: failed to obtain MsVM_ImageManagementService.");
          return false;
        }
        if (context.Type == VirtualDiskType.Fixed || context.Type == VirtualDiskType.Dynamic) {
          // A physical-disk source is checked before the switch, so Fixed or Dynamic requests
          // copied from a physical disk never reach CreateDynamicOrFixedVHD.
          if (context.Source is PhysicalDiskDrive) {
            return CreateVHDFromPhysicalDisk(managementService, context);
          }
        }
        switch (context.Type) {
          case VirtualDiskType.Fixed:
          case VirtualDiskType.Dynamic :
            return CreateDynamicOrFixedVHD(managementService, context);
          case VirtualDiskType.Differencing :
            return CreateDifferencingVHD(managementService, context);
          case VirtualDiskType.Floppy :
            return CreateVirtualFloppyDisk(managementService, context);
          default:
            break;
        }
      }
      // Reached only when the switch falls to default, after the management service has been
      // disposed.
      ExceptionPolicy.RaiseException(new ArgumentException("Invalid disk type"));
      // Returns false if ExceptionPolicy.RaiseException returns rather than throwing.
      return false;
    }
    #endregion
  }
}
