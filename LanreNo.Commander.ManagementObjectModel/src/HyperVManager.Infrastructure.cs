/*
 * Supplies the private helpers the Hyper-V manager uses to read and build WMI objects: filling
 * network adapter descriptors from port setting data, requesting guest state changes, arranging
 * snapshots into trees, serializing new virtual system settings, finding default resource
 * allocation settings, mapping Ethernet port connections and creating virtual switches. Most
 * helpers run WQL queries or walk GetRelated associations against the shared Scope and dispose the
 * ManagementObjects they enumerate. Several methods branch on the platform version. Below 6.2 they
 * use the older switch management calls and associations, while on Hyper-V 3 they use allocation
 * setting data classes and the V3 switch methods. Network creation first creates the switch and
 * then adds ports, deleting the switch again when a later step fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Management;
using System.Security;
using System.Security.Principal;
using LanreNo.Diagnostic;
using LanreNo.Diagnostic.ExceptionHandling;
using LanreNo.Commander.ManagementObjectModel.AssemblyResources;
using System.IO.Compression;

namespace LanreNo.Commander.ManagementObjectModel
{
#pragma warning disable 1591
    public sealed partial class HyperVManager : IDisposable
    {
        #region Supporting infrastructure

        /// <summary>
        /// Initializes network adapter data structure
        /// </summary>
        /// <param name="adapter">adapter data structure to be initialized</param>
        /// <param name="portSettings">port settings management object</param>
        private bool InitializeAdapter(NetworkAdapter adapter, ManagementObject portSettings)
        {
            // Returns false without touching the adapter when either argument is null. Every other
            // path returns true, including when the adapter has no port connection.
            if (adapter == null || portSettings == null)
            {
                return false;
            }
            
            // The settings object's WMI path identifies the adapter. GetVersion3Data queries
            // allocation data whose Parent equals this path, so it must be set before that call.
            adapter.Path             = portSettings.Path.Path;
            adapter.Address          = portSettings["Address"] as string;  //Obtain the MAC Address 
            // Cast directly to bool, so the settings object is expected to carry a value for the
            // static MAC property.
            adapter.IsStaticMacAddress = (bool)portSettings[staticMacAddressProperty];
            
            adapter.InstanceId        = Utils.GetPropertyValue<string>(portSettings, "InstanceID");

            // The cluster monitored property is read only at functionality level 2012 R2 or above.
            // On older levels IsClusterMonitored keeps whatever value it had.
            if (FunctionalityLevel.Level >= HyperVVersion.HV20012R2)
            {
                adapter.IsClusterMonitored = Utils.GetPropertyValue<bool>(portSettings, clusterMonitoredProperty);
            }

            // Must run before bindToVirtualSwitch is computed, because on 6.2 and later this call
            // fills HostResource from the allocation setting data.
            GetVersion3Data(adapter);

            // Set before the connection check, so an adapter returned early without a port is also
            // marked existing.
            adapter.Status            = DeviceStatus.Existing;

            // True when the allocation data named a host resource, meaning the adapter is bound to
            // a switch. This decides below whether the virtual port path is kept.
            bool bindToVirtualSwitch = !string.IsNullOrEmpty(adapter.HostResource);

            // Connection holds the virtual port path as the first element of a string array. If it
            // is missing, empty, or its first entry is empty, the adapter counts as unconnected
            // and is returned without reading any port data.
            if (!(portSettings["Connection"] is string[]) ||
                ((string[])portSettings["Connection"]).Length == 0 ||
                string.IsNullOrEmpty(((string[])portSettings["Connection"])[0]))
            {
                return true;
            }
            string portSettingsConnection = ((string[])portSettings["Connection"])[0];

            // Binds to the virtual port under the manager's Scope. The object is disposed when the
            // block ends, also when an exception is rethrown.
            using (var virtualPort = new ManagementObject(Scope, new ManagementPath(portSettingsConnection), null))
            {
                try
                {
                    // This read happens after GetVersion3Data, so when a port connection exists
                    // this value replaces the AllowMacSpoofing read from the security settings
                    // there.
                    adapter.AllowMacSpoofing     = Utils.GetPropertyValue<bool>(virtualPort, "AllowMacSpoofing");
                    
                    // Overwrites the path GetVersion3Data may have stored: it becomes the port's
                    // own path when a host resource exists, and null otherwise.
                    adapter.VirtualSwitchPortPath = bindToVirtualSwitch? virtualPort.Path.Path : null;

                    // CompareTo greater than zero means the platform version is below 6.2. Only
                    // there are the switch name and VLAN read through the Msvm_VirtualSwitch and
                    // Msvm_VLANEndpoint associations, because on later versions GetVersion3Data
                    // sets them.
                    if (new PlatformVersionInfo(6, 2).CompareTo(VersionInfo) > 0)
                    {
                        using (var virtualSwitches = virtualPort.GetRelated("Msvm_VirtualSwitch"))
                        {
                            // Only the first related switch is used: break leaves the loop after
                            // its ElementName is read, and the using disposes it.
                            foreach (ManagementBaseObject s in virtualSwitches)
                            {
                                using (s)
                                {
                                    adapter.VirtualSwitchName =
                                        Utils.GetPropertyValue<string>(s, "ElementName");
                                    break;
                                }
                            } // foreach
                        }

                        // Walks from the port to a VLAN endpoint and then to its setting data,
                        // taking the AccessVLAN of the first setting of the first endpoint. With
                        // no endpoint or setting, VLanId stays unchanged.
                        using (var vlans = virtualPort.GetRelated("Msvm_VLANEndpoint"))
                        {
                            foreach (ManagementObject vlan in vlans)
                            {
                                using (var vlanEndpointSettingsData = vlan.GetRelated("Msvm_VLANEndpointSettingData"))
                                {
                                    foreach (ManagementBaseObject vlanSD in vlanEndpointSettingsData)
                                    {
                                        // AccessVLAN is cast straight to ushort.
                                        adapter.VLanId = (ushort)vlanSD["AccessVLAN"];
                                        vlanSD.Dispose();
                                        break;
                                    }
                                }
                                vlan.Dispose();
                                break;
                            } // foreach
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The exception is rethrown only when ExceptionPolicy.HandleException returns
                    // true. Otherwise it is swallowed, the adapter keeps the values read before
                    // the failure, and the method still returns true.
                    if (ExceptionPolicy.HandleException(ex))
                    {
                        throw;
                    }
                }
            }

            adapter.Status = DeviceStatus.Existing;

            return true;
        }

        /// <summary>
        /// Reads the Hyper-V 3 port configuration from the first
        /// Msvm_EthernetPortAllocationSettingData whose Parent is the adapter's settings path. It
        /// fills the pool, switch binding, security, offload, bandwidth and VLAN fields, and does
        /// nothing for a null adapter, an empty path or a platform below 6.2.
        /// </summary>
        private void GetVersion3Data(NetworkAdapter adapter)
        {
            if (adapter == null || string.IsNullOrEmpty(adapter.Path) || new PlatformVersionInfo(6, 2).CompareTo(VersionInfo) > 0)
            {
                return;
            }

            // The path is converted to the V2 namespace and escaped for a quoted WQL literal. Each
            // backslash is doubled and each single quote gets a backslash, so a\b'c becomes
            // a\\b\'c.
            WqlObjectQuery query = new WqlObjectQuery(string.Format("SELECT * FROM Msvm_EthernetPortAllocationSettingData WHERE Parent='{0}'", PathInV2NameSpace(adapter.Path).Replace("\\", "\\\\").Replace("'", "\\'")));

            using (ManagementObjectSearcher s = new ManagementObjectSearcher(Scope, query))
            {
                foreach (ManagementObject allocData in s.Get())
                {
                    using (allocData)
                    {
                        // PoolID is read first because the enabled-state check below uses it to
                        // fall back to a stub switch name.
                        adapter.PoolID = Utils.GetPropertyValue<string>(allocData, poolIDProperty);

                        // The first host resource entry is the switch path. It is stored both as
                        // HostResource and as VirtualSwitchPortPath, and an empty or missing array
                        // clears both.
                        string[] hostResources = Utils.GetPropertyValue<string[]>(allocData, hostResourceProperty);
                        if (hostResources == null || hostResources.Length == 0)
                        {
                            adapter.HostResource = null;
                            adapter.VirtualSwitchPortPath = null;
                        }
                        else
                        {
                            adapter.HostResource = hostResources[0];
                            adapter.VirtualSwitchPortPath = hostResources[0];

                            if (!string.IsNullOrEmpty(hostResources[0]))
                            {
                                // Binds by path alone, without Scope, only to read the switch's
                                // ElementName as the displayed switch name.
                                using (ManagementObject virtualSwitch = new ManagementObject(hostResources[0]))
                                {
                                    adapter.VirtualSwitchName = Utils.GetPropertyValue<string>(virtualSwitch, "ElementName");
                                }
                            }
                        }

                        if (Utils.GetPropertyValue<ushort>(allocData, "EnabledState") != (ushort)EnabledState.Enabled)
                        {
                            //port is disabled, remove switch binding information
                            adapter.VirtualSwitchName = null; 
                        }
                        else if (!string.IsNullOrEmpty(adapter.PoolID) && string.IsNullOrEmpty(adapter.VirtualSwitchPortPath))
                        {
                            //port is enabled although it is not connected to virtual switch - it is bound to a stub switch
                            adapter.VirtualSwitchName = adapter.PoolID; 
                        }

                        // Each of the related collections below is enumerated fully. If more than
                        // one object is related, the values from the last one enumerated stay on
                        // the adapter.
                        using (var switchSetting = allocData.GetRelated("Msvm_EthernetSwitchPortSecuritySettingData"))
                        {
                            if (switchSetting != null)
                            {
                                foreach (ManagementBaseObject es in switchSetting)
                                {
                                    using (es)
                                    {
                                        ManagementObject esmo = es as ManagementObject;
                                        adapter.EnableDhcpGuard  = Utils.GetPropertyValue<bool>(esmo, enableDhcpGuardProperty);
                                        adapter.EnableRouterGuard = Utils.GetPropertyValue<bool>(esmo, enableRouterGuardProperty);
                                        adapter.MonitorMode      = Utils.GetPropertyValue<MonitorMode>(esmo, monitorModeProperty);
                                        adapter.AllowMacSpoofing = Utils.GetPropertyValue<bool>(esmo, "AllowMacSpoofing");
                                        adapter.AllowTeaming     = Utils.GetPropertyValue<bool>(esmo, allowTeamingProperty);
                                    }
                                }
                            }
                        }

                        using (var offload   = allocData.GetRelated("Msvm_EthernetSwitchPortOffloadSettingData"))
                        {
                            if (offload != null)
                            {
                                foreach (ManagementBaseObject o in offload)
                                {
                                    using (o)
                                    {
                                        ManagementObject smo = o as ManagementObject;
                                        adapter.IPSecOffloadLimit = Utils.GetPropertyValue<int>(smo, ipSecOffloadLimitProperty);
                                        adapter.VMQOffloadWeight  = Utils.GetPropertyValue<int>(smo, vmQOffloadWeightProperty);
                                        adapter.IOVOffloadWeight  = Utils.GetPropertyValue<int>(smo, ioVOffloadWeightProperty);
                                    }
                                }
                            }
                        }

                        using (var bandwidth = allocData.GetRelated("Msvm_EthernetSwitchPortBandwidthSettingData"))
                        {
                            if (bandwidth != null)
                            {
                                foreach (ManagementBaseObject bw in bandwidth)
                                {
                                    using (bw)
                                    {
                                        ManagementObject bwmo = bw as ManagementObject;
                                        adapter.BandwidthLimit        = Utils.GetPropertyValue<int>(bwmo, limitProperty);
                                        adapter.BandwidthReservation  = Utils.GetPropertyValue<int>(bwmo, reservationProperty);
                                    }
                                }
                            }
                        }

                        // The VLAN access id comes from the class named by
                        // ethernetPortSwitchPortVlanSettingDataClassName. VLanId stays unchanged
                        // when no such setting is related.
                        using (var vlanSettings = allocData.GetRelated(ethernetPortSwitchPortVlanSettingDataClassName))
                        {
                            if (vlanSettings != null)
                            {
                                foreach (ManagementBaseObject setting in vlanSettings)
                                {
                                    using (var vlanSettingData = (ManagementObject)setting)
                                    {
                                        adapter.VLanId = Utils.GetPropertyValue<ushort>(vlanSettingData, "AccessVlanId");
                                    }
                                }
                            }
                        }
                    }
                    // Only the first allocation setting data returned by the query is used; break
                    // leaves after its related objects have been read.
                    break;
                }
            }
        }

        /// <summary>
        /// Change state (start, shutdown, reset) of the guest
        /// </summary>
        private bool ChangeGuestState(ManagementPropertyContainer container, object context, bool sync, out string errors)
        {
            // errors stays empty unless JobCompleted adds text while a synchronous job is awaited.
            errors = string.Empty;
            // Argument failures are reported through ExceptionPolicy.RaiseException rather than a
            // direct throw.
            if (container == null)
            {
                ExceptionPolicy.RaiseException(new ArgumentNullException("container"));
            }
            if (string.IsNullOrEmpty(container.Id))
            {
                ExceptionPolicy.RaiseException(new ArgumentException("Invalid object id", "container"));
            }            

            // Locking the container's SyncRoot makes state change requests for the same container
            // run one after another. The lock is also held while a synchronous job is awaited.
            lock (container.SyncRoot)
            {
                // The virtual machine is looked up by the container's Id inside the lock.
                ManagementObject virtualSystem = GetVM(container.Id);
                if (virtualSystem == null)
                {
                    ExceptionPolicy.RaiseException(new InvalidOperationException("Failed to find virtual machine"));
                }

                using (var inParams = virtualSystem.GetMethodParameters(requestStateChangeMethod))
                {
                    // The target state is read from the container's State property, so the caller
                    // sets it before this call.
                    var state = (GuestState)container.GetProperty("State");

                    // On Hyper-V 3 the state goes through ConvertFromLegacyState before its
                    // numeric value is sent as RequestedState. On older versions the GuestState
                    // value is sent unchanged.
                    inParams["RequestedState"]  = (int)(IsHyperV3() ? (GuestState)ConvertFromLegacyState(state) : state);

                    using (var outParams = virtualSystem.InvokeMethod(requestStateChangeMethod, inParams, null))
                    {
                        // The method's return value decides the outcome. Started means a job was
                        // queued, Completed means the change finished at once, and any other code
                        // counts as failure.
                        switch ((ReturnCode)outParams[returnValueParam])
                        {
                            case ReturnCode.Started:
                                // In sync mode the result is whatever JobCompleted reports for the
                                // job named in the output parameters.
                                if (sync)
                                {
                                    return JobCompleted(outParams, ref errors);
                                }

                                //async method
                                if (taskTracker != null)
                                {
                                    // Without a task tracker the job is not followed, yet true is
                                    // still returned because the request was accepted.
                                    taskTracker.TrackJob(Utils.GetPropertyValue<string>(outParams, "Job"), container.Id, AssemblyResources.Resource.ChangeGuestStateOperation);
                                }
                                return true;

                            case ReturnCode.Completed:
                                return true;

                            default:
                                // Only the numeric code is traced; errors stays empty on this
                                // path.
                                Tracer.TraceError("HyperVManager.ChangeGuestState failed, error code {0}", outParams[returnValueParam]); 
                                return false;
                        }
                    }
                }
            }
        }

        #endregion //Supporting infrastructure

        //Hierarchy helper method
        private static Snapshot[] BuildSnapshotTree(List<Snapshot> snapshots, Snapshot currentStateNode)
        {
            // Null is returned for a missing or empty snapshot list or a missing current state
            // node.
            if (snapshots == null || snapshots.Count == 0 || currentStateNode == null)
            {
                return null;
            }

            //current state node can be 1) real virtual machine 2) snapshot of the virtual machine
            Snapshot currentStateNodeParent = snapshots.Find(delegate(Snapshot s)
            {
                return string.Equals(s.InstanceId, currentStateNode.ParentInstanceId, StringComparison.OrdinalIgnoreCase);
            });

            // currentStateNodeParent can be null in 2 cases
            // 1. current state is root of a tree in case where no snapshots were created yet
            // 2. current state is root of a tree in case where all snapshots were deleted

            if (currentStateNodeParent == null)
            {
                Tracer.TraceWarning("HyperVManager.BuildSnapshotTree: failed to find a current leaf.");
            }

            //attach real virtual machine forming a root of a snapshot tree along with a snapshot directory
            List<Snapshot> roots = snapshots.FindAll(delegate(Snapshot s)
            {
                return string.IsNullOrEmpty(s.ParentInstanceId);
            });

            if (roots == null || roots.Count == 0)
            {
                Tracer.TraceError("HyperVManager.BuildSnapshotTree: can't build a tree (failed to find root).");
                return null;    //failed to build a tree
            }

            // Each root gets its whole subtree attached before the current state node is placed,
            // so a parent that descends from a root is already linked. Example: with A as root, B
            // whose parent is A, and a current state whose parent is B, the result is root A with
            // child B and grandchild current state.
            foreach (Snapshot root in roots)
            {
                if (!BuildSubtree(snapshots, root))
                {
                    Tracer.TraceError("HyperVManager.BuildSnapshotTree: failed to build a sub-tree.");
                    return null;    //failed to build a tree
                }
            }
			
			//current state can be a child of a snapshot, a real virutal machine or none of them (virutal machine without snapshots)
            if(currentStateNodeParent != null)
            {
                //adding current state node to a tree after it was found a right position in the tree
                currentStateNodeParent.AddChildSnapshot(currentStateNode);
            }

            // When the current state has no parent in the list it is left unattached, and only the
            // snapshot roots are returned.
            return roots.ToArray();
        }

        /// <summary>
        /// Attaches to root every snapshot whose ParentInstanceId matches root's InstanceId
        /// (ignoring case) and then recurses into each child. It returns false only for a null
        /// list, and a null root counts as success.
        /// </summary>
        private static bool BuildSubtree(List<Snapshot> snapshots, Snapshot root)
        {
            if (snapshots == null)
            {
                return false;
            }
            if (root == null)
            {
                return true;
            }

            List<Snapshot> children = snapshots.FindAll(delegate(Snapshot s)
            {
                return string.Equals(s.ParentInstanceId, root.InstanceId, StringComparison.OrdinalIgnoreCase);
            });

            // A snapshot with no children ends this branch of the recursion successfully.
            if (children == null || children.Count == 0)
            {
                return true;
            }

            foreach (Snapshot child in children)
            {
                // The child is attached before its own subtree is built, so the tree grows top
                // down and children attached before a deeper failure stay in place.
                root.AddChildSnapshot(child);
                if (!BuildSubtree(snapshots, child))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Builds an unsaved Msvm_VirtualSystemSettingData instance for a new machine and returns
        /// it as text for use in a creation call. Returns null when no context is given.
        /// </summary>
        private string GetVirtualSystemSettingDataInstance(VMCreationContext context)
        {
            if (context == null)
            {
                return null;
            }

            ManagementPath path = new ManagementPath("Msvm_VirtualSystemSettingData");
            using (ManagementClass vsClass = new ManagementClass(Scope, path, null))
            {
                using (ManagementObject vsInst = vsClass.CreateInstance())
                {
                    vsInst["ElementName"] = context.Name;
                    // Location is optional; when it is empty, ConfigurationDataRoot is left unset.
                    if (!string.IsNullOrEmpty(context.Location))
                    {
                        vsInst["ConfigurationDataRoot"] = context.Location;
                    }
                    if (this.FunctionalityLevel.Level >= HyperVVersion.HV20012R2)
                    {
                        // A generation of zero or below is only traced. The subtype stays unset
                        // and the text is still returned.
                        if (context.Generation <= 0)
                        {
                            Tracer.TraceError("HyperVManager.GetVirtualSystemSettingDataInstance: invalid VM generation");
                        }
                        else
                        {
                            // The generation number is appended to the subtype prefix, so
                            // generation 2 gives "Microsoft:Hyper-V:SubType:2".
                            vsInst[virtualSystemSubTypeProperty] = "Microsoft:Hyper-V:SubType:" + context.Generation;
                        }
                    }

                    // GetText serializes the instance as CIM-XML following DTD 2.0. The instance
                    // itself is never committed and is disposed on return.
                    return vsInst.GetText(TextFormat.CimDtd20);
                }
            }
        }

        /// <summary>
        /// Follows the same pattern for the global settings class: the name and an optional
        /// ExternalDataRoot are set on a new in-memory instance, which is returned as CIM-XML text,
        /// or null when there is no context.
        /// </summary>
        private string GetVirtualSystemGlobalSettingDataInstance(VMCreationContext context)
        {
            if (context == null)
            {
                return null;
            }
			
            ManagementPath path = new ManagementPath("Msvm_VirtualSystemGlobalsettingData");
            using (ManagementClass globals = new ManagementClass(Scope, path, null))
            {
                using (ManagementObject globalsInstance = globals.CreateInstance())
                {
                    globalsInstance["ElementName"] = context.Name;
                    if (!string.IsNullOrEmpty(context.Location))
                    {
                        globalsInstance["ExternalDataRoot"] = context.Location;
                    }
                    return globalsInstance.GetText(TextFormat.CimDtd20);
                }
            }
        }

        //when using this overload, ensure the returned resource is disposed
        private ManagementObject GetResourceAllocationsettingDataDefault(ManagementScope scope, VirtualResource resource)
        {
            // Both resource overloads pass the resource's ResourceType, ResourceSubtype and
            // OtherResourceType on to the core overload. This one uses the given scope and the
            // next one uses the manager's Scope.
            if (resource == null)
            {
                ExceptionPolicy.RaiseException(new ArgumentNullException("resource"));
            }
            return GetResourceAllocationsettingDataDefault(scope, resource.ResourceType,
                    resource.ResourceSubtype, resource.OtherResourceType);
        }

        private ManagementObject GetResourceAllocationsettingDataDefault(VirtualResource resource)
        {
            if (resource == null)
            {
                ExceptionPolicy.RaiseException(new ArgumentNullException("resource"));
            }
            return GetResourceAllocationsettingDataDefault(Scope, resource.ResourceType,
                    resource.ResourceSubtype, resource.OtherResourceType);
        }
         
        private ManagementObject GetResourceAllocationsettingDataDefault(ResourceType resourceType, 
            string resourceSubtype, string otherResourceType)
        {
            // Uses the manager's Scope for callers that already hold the resource type values.
            return GetResourceAllocationsettingDataDefault(Scope, resourceType, resourceSubtype, otherResourceType);
        }

        /// <summary>
        /// Finds the default allocation settings for a resource type by walking from the matching
        /// pool to its Msvm_AllocationCapabilities and their Msvm_SettingsDefineCapabilities
        /// relationships, looking for the one whose ValueRole is Default. It returns a new
        /// ManagementObject bound to that PartComponent, which the caller must dispose, or null
        /// when none is found.
        /// </summary>
        private ManagementObject GetResourceAllocationsettingDataDefault(ManagementScope scope, ResourceType resourceType,
            string resourceSubtype, string otherResourceType)
        {
            ManagementObject defaultSettings = null;

            string query;
            // For the Other type the pool is matched on OtherResourceType with a null subtype. For
            // every other type it is matched on the subtype with a null OtherResourceType.
            if (resourceType == ResourceType.Other)
            {
                query = string.Format("select * from Msvm_ResourcePool where ResourceType = '{0}' and ResourceSubType = null and OtherResourceType = {1}", (ushort)resourceType, otherResourceType);
            }
            else
            {
                //3d variaion
                string resourceClass = string.Equals(resourceSubtype, Synthetic3DDisplayController.GetResourceSubtype(),
                    StringComparison.OrdinalIgnoreCase) ? "Msvm_Synth3dVideoPool" : "Msvm_ResourcePool";
                // Backslashes are doubled and single quotes escaped so the subtype can sit inside
                // the quoted WQL literal. A null subtype formats as an empty string.
                string escapedSubtype = resourceSubtype == null ? null : resourceSubtype.Replace("\\", "\\\\").Replace("'", "\\'");
                // The synthetic 3D display subtype is searched in Msvm_Synth3dVideoPool and every
                // other subtype in Msvm_ResourcePool, using the class chosen just above.
                query = string.Format("select * from {2} where ResourceType='{0}' and ResourceSubType='{1}' and OtherResourceType=null", (ushort)resourceType, escapedSubtype, resourceClass);
            } 

            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, new ObjectQuery(query)))
            {
                using (ManagementObjectCollection objs = searcher.Get())
                {
                    foreach (ManagementObject pool in objs)
                    {
                        using (ManagementObjectCollection allocationCapabilities = pool.GetRelated("Msvm_AllocationCapabilities"))
                        {
                            foreach (ManagementObject alloCaps in allocationCapabilities)
                            {
                                using (var settingDefaults = alloCaps.GetRelationships("Msvm_SettingsDefineCapabilities"))
                                {
                                    foreach (ManagementObject set in settingDefaults)
                                    {
                                        using (set)
                                        {
                                            // ValueRole goes through Convert.ToInt16 so the
                                            // comparison holds whatever integer type WMI returns
                                            // for it.
                                            if (Convert.ToInt16(set["ValueRole"]) == (int)ValueRole.Default)
                                            {
                                                // PartComponent holds the path of the default
                                                // setting data, which is bound under the same scope
                                                // that was searched.
                                                defaultSettings = new ManagementObject(scope, new ManagementPath(set["PartComponent"].ToString()), null);
                                                break;
                                            }
                                        }
                                    }
                                }

                                alloCaps.Dispose();
                            }
                        }

                        pool.Dispose();
                    }
                }
            }
            return defaultSettings;
        }

        /// <summary>
        /// Builds the port connection map for platforms that use the older classes. Synthetic ports
        /// are enumerated before emulated ones, and because entries are stored by key, an emulated
        /// entry with the same key replaces a synthetic one.
        /// </summary>
        private Dictionary<string, PortConnection> BuildPortMap()
        {
            var map = new Dictionary<string, PortConnection>();
            EnumerateSettings(map, syntheticEthernetPortSettingDataName);
            EnumerateSettings(map, emulatedEthernetPortSettingDataName);
            return map;
        }

        /// <summary>
        /// Uses the same order for Hyper-V 3, but entries are keyed by each settings object's own
        /// path, so the two passes add separate entries.
        /// </summary>
        private Dictionary<string, PortConnection> BuildPortMapV3()
        {
            var map = new Dictionary<string, PortConnection>();
            EnumerateSettingsV3(map, syntheticEthernetPortSettingDataName);
            EnumerateSettingsV3(map, emulatedEthernetPortSettingDataName);
            return map;
        }

        /// <summary>
        /// For each connected port setting of the given class, adds one PortConnection per related
        /// virtual system settings object, keyed by the port's connection path. Nothing happens for
        /// a null map or an empty class name.
        /// </summary>
        private void EnumerateSettings(Dictionary<string, PortConnection> map, string settingsClassName)
        {
            if (map == null || string.IsNullOrEmpty(settingsClassName))
            {
                return;
            }

            //Perf optimization: query for settings with ElementName != Ethernet Port
            var query = new ObjectQuery(string.Format("SELECT * FROM {0} WHERE ElementName!='Ethernet Port'", settingsClassName));

            using (var searcher = new ManagementObjectSearcher(Scope, query))
            {
                foreach (ManagementObject finds in searcher.Get())
                {
                    string[] conns = finds["Connection"] as string[];
                    // Settings without a first connection entry are not attached to a port and are
                    // skipped.
                    if (conns == null || conns.Length == 0 || string.IsNullOrEmpty(conns[0]))
                    {
                        continue;
                    }

                    using (var vms = finds.GetRelated("Msvm_VirtualSystemSettingData"))
                    {
                        foreach (ManagementBaseObject vm in vms)
                        {
                            using (vm)
                            {
                                var pc = new PortConnection();
                                // The connection type follows the class being enumerated: the
                                // synthetic class gives PrivateSynthetic and any other class gives
                                // PrivateEmulated.
                                if (string.Equals(settingsClassName, syntheticEthernetPortSettingDataName, StringComparison.OrdinalIgnoreCase))
                                {
                                    pc.ConnectionType = VPortConnectionType.PrivateSynthetic;
                                }
                                else //emulated data
                                {
                                    pc.ConnectionType = VPortConnectionType.PrivateEmulated;
                                }

                                pc.Connection = conns[0];

                                //VM could have multiple ethernet ports, each with unique parent instance id property
                                pc.ConnectionEndPoint  = vm["ElementName"] as string;

                                //Save port SettingDataInstanceID
                                pc.SettingDataInstanceID = Utils.GetPropertyValue<string>(finds, "InstanceID");

                                // The key is the connection path, so when several settings or
                                // related systems share it, the last one written stays in the map.
                                map[pc.Connection] = pc;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Hyper-V 3 variant. It selects port settings by ElementName and keeps only those whose
        /// related settings describe a realized virtual machine. Each entry is keyed by the port
        /// settings path rather than a connection and also records the MAC address.
        /// </summary>
        private void EnumerateSettingsV3(Dictionary<string, PortConnection> map, string settingsClassName)
        {
            if (map == null || string.IsNullOrEmpty(settingsClassName))
            {
                return;
            }

            // The synthetic class is matched on "Network Adapter" and any other class on "Legacy
            // Network Adapter".
            string portElementName = string.Equals(settingsClassName, syntheticEthernetPortSettingDataName, StringComparison.OrdinalIgnoreCase)
                ? "Network Adapter" : "Legacy Network Adapter";

            var query = new ObjectQuery(string.Format("SELECT * FROM {0} WHERE ElementName='{1}'", settingsClassName, portElementName));
            using (var searcher = new ManagementObjectSearcher(Scope, query))
            {
                foreach (ManagementObject finds in searcher.Get())
                {
                    using (var vms = finds.GetRelated("Msvm_VirtualSystemSettingData"))
                    {
                        foreach (ManagementBaseObject vm in vms)
                        {
                            using (vm)
                            {
                                //determine virtual system type
                                SystemType vmtype = ConvertToSystemType(Utils.GetPropertyValue<string>(vm, virtualSystemTypeProperty));
                                // Related settings of any other system type are skipped, so a port
                                // tied only to non-realized systems adds no entry.
                                if (vmtype != SystemType.RealizedVirtualMachine)
                                {
                                    continue;
                                }

                                var pc = new PortConnection();
                                if (string.Equals(settingsClassName, syntheticEthernetPortSettingDataName, StringComparison.OrdinalIgnoreCase))
                                {
                                    pc.ConnectionType = VPortConnectionType.PrivateSynthetic;
                                }
                                else //emulated data
                                {
                                    pc.ConnectionType = VPortConnectionType.PrivateEmulated;
                                }

                                //VM could have multiple ethernet ports, each with unique parent instance id property
                                pc.ConnectionEndPoint = vm["ElementName"] as string;

                                //Save port SettingDataInstanceID
                                pc.SettingDataInstanceID = Utils.GetPropertyValue<string>(finds, "InstanceID");
                                pc.Address = Utils.GetPropertyValue<string>(finds, "Address");
                                
                                // Connection is left unset here; the settings path serves as the
                                // key instead.
                                map[finds.Path.Path] = pc;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Creates a virtual switch for the described network and then wires it according to its
        /// connection type. Returns true only when the switch was created and the port steps for
        /// that type succeeded.
        /// </summary>
        private bool CreateVirtualNetwork(VirtualNetwork network, out string errors)
        {
            errors = string.Empty;

            VirtualNetwork.VirtualNetworkBindingInfo bindings;
            // Rejects a missing network, one whose status already carries the Existing flag, or
            // one without binding info. The assignment to bindings inside the condition runs only
            // after the first two checks pass.
            if (network == null || (network.Status & DeviceStatus.Existing) == DeviceStatus.Existing ||
                (bindings = network.GetBindingInfo()) == null)
            {
                Tracer.TraceError("HyperVManager.CreateVirtualNetwork: invalid network descriptor.");
                return false;
            }

            // Hyper-V 3 hosts are handled by CreateVirtualNetworkV3. The rest of this method works
            // through Msvm_VirtualSwitchManagementService methods.
            if (IsHyperV3())
            {
                return CreateVirtualNetworkV3(network, out errors);
            }

            // rollback doubles as the return value. It stays false until the switch exists, then
            // true unless a later step fails.
            bool rollback = false;
            // The service object is disposed when control leaves this block, on every return path.
            using (ManagementObject managementService = GetManagementService("Msvm_VirtualSwitchManagementService"))
            {
                if (managementService == null)
                {
                    Tracer.TraceError("HyperVManager.CreateVirtualNetwork: failed to obtain Msvm_VirtualSwitchManagementService");
                    return false;
                }

                string switchPath = string.Empty;

                string createdSwitch;

                bool hyperV3 = IsHyperV3();
                if (!hyperV3)
                {
                    using (var inParams = managementService.GetMethodParameters(createSwitchMethod))
                    {
                        // A fresh GUID is the switch's internal name, so two networks with the
                        // same friendly name still get separate switches.
                        inParams["Name"]         = Guid.NewGuid().ToString();
                        inParams["FriendlyName"] = network.Name;   //UUI friendly network name
                        inParams["NumLearnableAddresses"] = 1024;

                        using (var response = managementService.InvokeMethod(createSwitchMethod, inParams, null))
                        {
                            // Any result other than Completed counts as failure here, and the
                            // error description is appended to errors.
                            if ((ReturnCode)response[returnValueParam] != ReturnCode.Completed)
                            {
                                errors = errors + (response[errorDescription] as string);
                                Tracer.TraceError("HyperVManager.CreateVirtualNetwork failed, error code {0}", response[returnValueParam]);
                                return false;
                            }

                            // The created switch's path comes from the output parameters; an empty
                            // or missing path counts as failure below.
                            createdSwitch = response["CreatedVirtualSwitch"] as string;
                        }
                    }
                }
                else
                {
                    //Hyper-V3 doesn't have create switch method
                    createdSwitch = CreateEthernetVirtualSwitch(network, ref errors);
                }

                if (string.IsNullOrEmpty(createdSwitch))
                {
                    Tracer.TraceError("HyperVManager.CreateVirtualNetwork: failed to create virtual switch");
                    return false;
                }

                rollback = true; //from now, if something will fail, switch should be deleted
                               
                if (bindings.ConnectionType == VPortConnectionType.Internal)
                {   //creates the internal port to connect the object manager to the switch and set VLAN ID
                    
                    // if (The creation of the Internal Port fails) then (Delete switch)
                    string hostPort = CreateInternalPort(managementService, network.Name);

                    // Create a switch port on the switch for internal port connection
                    string newVMPort = CreateSwitchPort(managementService, createdSwitch, network.Name + internalPortNameSuffix);

                    //if the connectPort method fails (In this case error code is actually returned from this call and not the output
                    if (string.IsNullOrEmpty(hostPort) || 
                        string.IsNullOrEmpty(newVMPort) ||
                        !ConnectPort(managementService, createdSwitch, hostPort, newVMPort, out errors))
                    {
                        // Any of the three steps failing clears rollback. The conditions
                        // short-circuit, so ConnectPort runs only when both ports exist.
                        rollback = false;
                    }
                    else if (bindings.VlanId > 0)
                    {
                        // A VLAN id of zero leaves the port untagged and rollback stays true. For
                        // any other id, the result of setting it decides.
                        rollback = SetPortVlanId(managementService, newVMPort, bindings.VlanId);
                    }

                    if (!rollback)
                    {
                        Tracer.TraceError("HyperVManager.CreateVirtualNetwork: failed to connect port, rolling back...");
                        // Deleting the switch is best effort: a failed delete is only traced with
                        // the path reported back in switchPath, and false is still returned.
                        if (!DeleteSwitch(managementService, createdSwitch, ref switchPath))
                        {
                            Tracer.TraceError("HyperVManager.CreateVirtualNetwork: failed to rollback switch creation: {0}", switchPath);
                        }
                    }
                }
                else if (bindings.ConnectionType == VPortConnectionType.External)
                {
                    //Hyper-V 3.0 port setup
                    if (hyperV3)
                    {
                        string vSwitchPath = VirtualNetwork.GetVirtualSwitchPathInV2NameSpace(createdSwitch);
                        rollback = SetupVirtualSwitchV3(vSwitchPath, network, true, ref errors);
                        if (!rollback)
                        {
                            Tracer.TraceError("HyperVManager.CreateVirtualNetwork: SetupVirtualSwitchV3 failed, rolling back...");
                            if (!DestroyEthernetVirtualSwitchV3(vSwitchPath, ref switchPath))
                            {
                                Tracer.TraceError("HyperVManager.CreateVirtualNetwork: failed to rollback switch creation: {0}", switchPath);
                            }
                        }
                        return rollback;
                    }

                    // When host connection is allowed, the switch gets one port for the host and
                    // one for the external interface, and SetupSwitch ties both to the external
                    // adapter under a new VLAN endpoint id.
                    if (bindings.AllowHostConnection)
                    {
                        // Without an external interface path nothing more is attempted and false
                        // is returned.
                        if (bindings.ExternalInterface == null || string.IsNullOrEmpty(bindings.ExternalInterface.Path))
                        {
                            return false;
                        }

                        //create port connection to host
                        string hostConnectionPort = CreateSwitchPort(managementService, createdSwitch,
                                network.Name + internalPortNameSuffix);

                        //create port connection to external interface
                        string externalConnectionPort = CreateSwitchPort(managementService, createdSwitch,
                                network.Name + externalPortNameSuffix);

                        if (string.IsNullOrEmpty(hostConnectionPort) || string.IsNullOrEmpty(externalConnectionPort))
                        {
                            return false;
                        }

                        //create lan endpoint guid
                        string vlanEndPointId = Guid.NewGuid().ToString();

                        // SetupSwitch's result becomes the return value. When a VLAN id is
                        // requested, it is applied afterwards to the host port only.
                        rollback = SetupSwitch(managementService, externalConnectionPort, hostConnectionPort,
                            bindings.ExternalInterface.Path, vlanEndPointId, network.Name, ref errors);

                        if (!rollback)
                        {
                            Tracer.TraceError("HyperVManager.CreateVirtualNetwork: SetupSwitch failed, rolling back...");
                            if (!DeleteSwitch(managementService, createdSwitch, ref switchPath))
                            {
                                Tracer.TraceError("HyperVManager.CreateVirtualNetwork: failed to rollback switch creation: {0}", switchPath);
                            }
                        }
                        else if (bindings.VlanId > 0)
                        {
                            rollback = SetPortVlanId(managementService, hostConnectionPort, bindings.VlanId);
                        }
                    }
                    else
                    {
                        //create port connection to external interface
                        string externalConnectionPort = CreateSwitchPort(managementService, createdSwitch,
                                network.Name + externalPortNameSuffix);

                        // Without host connection only the external port is created. The external
                        // adapter is bound before it is connected to that port, and evaluation
                        // stops at the first step that fails.
                        if (string.IsNullOrEmpty(externalConnectionPort) ||
                            bindings.ExternalInterface == null ||
                            !BindExternalEthernetPort(managementService, bindings.ExternalInterface.Path, ref errors) ||
                            !ConnectPort(managementService, createdSwitch, bindings.ExternalInterface.Path, 
                                externalConnectionPort, out errors))
                        {
                            rollback = false;
                            Tracer.TraceError("HyperVManager.CreateVirtualNetwork: ConnectPort failed, rolling back...");
                            if (!DeleteSwitch(managementService, createdSwitch, ref switchPath))
                            {
                                Tracer.TraceError("HyperVManager.CreateVirtualNetwork: failed to rollback switch creation: {0}", switchPath);
                            }
                        }
                    }
                }
            }

            // Any other connection type needs only the switch, so true is returned once it exists.
            return rollback;
        }

        /// <summary>
        /// Hyper-V 3 network creation. The switch is made with CreateEthernetVirtualSwitch; then an
        /// internal network gets a host port and an external network is configured through
        /// SetupVirtualSwitchV3. If that step fails, the switch is destroyed again.
        /// </summary>
        private bool CreateVirtualNetworkV3(VirtualNetwork network, out string errors)
        {
            errors = string.Empty;

            VirtualNetwork.VirtualNetworkBindingInfo bindings;
            if (network == null || (network.Status & DeviceStatus.Existing) == DeviceStatus.Existing ||
                (bindings = network.GetBindingInfo()) == null)
            {
                Tracer.TraceError("HyperVManager.CreateVirtualNetworkV3: invalid network descriptor.");
                return false;
            }

            bool rollback = false;
            // The service comes from the SwitchManagementService property and is not disposed
            // here.
            ManagementObject managementService = SwitchManagementService;
            if (managementService == null)
            {
                Tracer.TraceError("HyperVManager.CreateVirtualNetworkV3: failed to obtain Msvm_VirtualSwitchManagementService");
                return false;
            }

            string switchPath = string.Empty;
            string createdSwitch = CreateEthernetVirtualSwitch(network, ref errors);
            if (string.IsNullOrEmpty(createdSwitch))
            {
                Tracer.TraceError("HyperVManager.CreateVirtualNetworkV3: failed to create virtual switch");
                return false;
            }

            rollback = true; //from now, if something will fail, switch should be deleted

            // For an internal network one host port carrying the VLAN id is added to the switch
            // settings. The settings path comes from GetVirtualSwitchSettingsPath and the host
            // from GetHostPath.
            if (bindings.ConnectionType == VPortConnectionType.Internal)
            {
                // Add a port on switch for host connection and set a required VLAN property
                rollback = AddHostPort(GetVirtualSwitchSettingsPath(createdSwitch), network.Name, GetHostPath(),
                    bindings.VlanId, ref errors);

                if (!rollback)
                {
                    Tracer.TraceError("HyperVManager.CreateVirtualNetworkV3: failed to connect host port, rolling back...");
                    if (!DestroyEthernetVirtualSwitchV3(createdSwitch, ref switchPath))
                    {
                        Tracer.TraceError("HyperVManager.CreateVirtualNetworkV3: failed to rollback switch creation: {0}", switchPath);
                    }
                }
            }
            else if (bindings.ConnectionType == VPortConnectionType.External)
            {
                // For an external network the created path is first converted to the V2 namespace,
                // and that converted path is also the one destroyed on failure.
                string vSwitchPath = VirtualNetwork.GetVirtualSwitchPathInV2NameSpace(createdSwitch);
                rollback = SetupVirtualSwitchV3(vSwitchPath, network, true, ref errors);
                if (!rollback)
                {
                    Tracer.TraceError("HyperVManager.CreateVirtualNetworkV3: SetupVirtualSwitchV3 failed, rolling back...");
                    if (!DestroyEthernetVirtualSwitchV3(vSwitchPath, ref switchPath))
                    {
                        Tracer.TraceError("HyperVManager.CreateVirtualNetworkV3: failed to rollback switch creation: {0}", switchPath);
                    }
                }
            }

            // As in CreateVirtualNetwork, other connection types succeed with the bare switch.
            return rollback;
        }

        /// <summary>
        /// Creates an internal Ethernet port for the host through the switch management service and
        /// returns its path. Returns null for a missing service, an empty name or a result other
        /// than Completed.
        /// </summary>
        private string CreateInternalPort(ManagementObject managementService, string portName)
        {
            if (managementService == null || string.IsNullOrEmpty(portName))
            {
                return null;
            }

            using (var inParams = managementService.GetMethodParameters(createInternalEthernetPortDynamicMacMethod))
            {
                // The port's Name is a new GUID, while FriendlyName carries the given name.
                inParams["Name"]         = Guid.NewGuid().ToString();
                inParams["FriendlyName"] = portName;
                using (var response = managementService.InvokeMethod(createInternalEthernetPortDynamicMacMethod, inParams, null))
                {
                    if ((ReturnCode)response[returnValueParam] != ReturnCode.Completed)
                    {
                        Tracer.TraceError("HyperVManager.CreateInternalPort: failed to create internal port, result code = {0}", 
                                response[returnValueParam]);
                        return null;
                    }

                    return response["CreatedInternalEthernetPort"] as string;
                }
            }
        }
    }
}
