/*
 * Manages a Hyper-V host and its guests through WMI (System.Management). It covers replication
 * state changes, recovery points, starting and importing initial replication, virtual switches and
 * their ports, external adapters, host facts, guest listings, thumbnails, Ctrl+Alt+Del and guest
 * state changes. Most operations look up a guest's computer system, call a WMI method and read its
 * ReturnValue: Started means an asynchronous job (waited on through JobCompleted or passed to
 * taskTracker), Completed means done, and any other code means failure with error text and a
 * trace. Many methods branch on IsHyperV3 or SupportsReplication to V3 variants. Host facts come
 * from the knownHosts cache entry for hostUrl.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.DirectoryServices;
using System.IO;

using LanreNo.Diagnostic;
using LanreNo.Diagnostic.ExceptionHandling;
using System.Management;
using LanreNo.Commander.ManagementObjectModel.AssemblyResources;
using System.ServiceProcess;

namespace LanreNo.Commander.ManagementObjectModel
{
    public sealed partial class HyperVManager : IDisposable
    {
        /// <summary>
        /// Runs three failover steps in a fixed order and returns true only when all three succeed.
        /// A null context is handed to ExceptionPolicy.RaiseException before any step is tried.
        /// </summary>
        public bool PlannedFailover(FailoverOperationContext context)
        {
            if (context == null)
                ExceptionPolicy.RaiseException(new ArgumentNullException("context"));

            // The || chain short-circuits, so the first step to return false ends the failover.
            // For example, if PlannedFailoverSynchedReplication returns false,
            // PlannedFailoverFailToReplica is never called.
            if (!PlannedFailoverPreReqsCheck(context) ||
                !PlannedFailoverSynchedReplication(context) ||
                !PlannedFailoverFailToReplica(context))
                return false;

            return true;
        }

        #region Change Guest VM replication state
        /// <summary>
        /// Requests a new replication state on the guest's own computer system. A Started return is
        /// waited on through JobCompleted, which can fill errors. Completed returns true straight
        /// away. Any other code returns false, copies the ErrorDescription output into errors and
        /// traces the numeric code.
        /// </summary>
        public bool ChangeGuestReplicationState(string guestId, ReplicationState newState, out string errors)
        {
            // The out parameter starts empty, so it stays empty on a synchronous Completed result.
            errors = string.Empty;
            bool result = false;

            using (ManagementObject computer = GetComputerSystem(guestId))
            {
                using (ManagementBaseObject inParams = computer.GetMethodParameters(requestReplicationStateChangeMethod))
                {
                    inParams["RequestedState"] = newState;
                    using (ManagementBaseObject outParams = computer.InvokeMethod(requestReplicationStateChangeMethod, inParams, null))
                    {
                        // The return value is read and cast again in each branch. A code that is
                        // neither Started nor Completed falls through to the error branch.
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
                            errors = Utils.GetPropertyValue<string>(outParams, errorDescription);
                            Tracer.TraceError("HyperVManager.ChangeGuestReplicationState failed to change replication state, error code {0}", outParams[returnValueParam]);
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Works like the overload above, but it targets a replication relationship chosen by
        /// isExtended and calls the Ex method on the computer system that
        /// GetReplicationRelationship returns. The result follows the same Started, Completed and
        /// error rules.
        /// </summary>
        public bool ChangeGuestReplicationState(string guestId, ReplicationState newState, bool isExtended, out string errors)
        {
            errors = string.Empty;
            bool result = false;
            ManagementObject computerSystem = null;
            // GetReplicationRelationship also hands back the computer system through
            // computerSystem. The change request is invoked on that object, and computerSystem is
            // disposed by the using block below.
            using (ManagementObject replicationRelationship = GetReplicationRelationship(guestId, isExtended, out computerSystem))
            {
                using (computerSystem)
                using (ManagementBaseObject inParams = computerSystem.GetMethodParameters(requestReplicationStateChangeExMethod))
                {
                    inParams["RequestedState"] = newState;
                    // The relationship is passed as embedded-instance text in CIM DTD 2.0 XML
                    // form, not as an object reference.
                    inParams[replicationRelationshipParam] = replicationRelationship.GetText(TextFormat.CimDtd20);
                    using (ManagementBaseObject outParams = computerSystem.InvokeMethod(requestReplicationStateChangeExMethod, inParams, null))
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
                            errors = Utils.GetPropertyValue<string>(outParams, errorDescription);
                            Tracer.TraceError("HyperVManager.ChangeGuestReplicationState failed to change replication state, error code {0}", outParams[returnValueParam]);
                        }
                    }
                }
            }

            return result;
        }
        #endregion

        #region Get Guest replication state
        /// <summary>
        /// Reads the replication state property from the guest's computer system. If any exception
        /// occurs and ExceptionPolicy.HandleException returns false, the exception is swallowed and
        /// Disabled is returned. A lookup failure can therefore look the same as a guest with
        /// replication disabled.
        /// </summary>
        public ReplicationState GetGuestReplicationState(string guestId)
        {
            try
            {
                using (ManagementObject computer = GetComputerSystem(guestId))
                {
                    return Utils.GetPropertyValue<ReplicationState>(computer, replicationStateProperty);
                }
            }
            catch (Exception ex)
            {
                if (ExceptionPolicy.HandleException(ex))
                    throw;
            }

            return ReplicationState.Disabled;
        }

        /// <summary>
        /// Lists a guest's replica recovery points by following the Msvm_SnapshotOfVirtualSystem
        /// association from the VM to its setting data objects. The result is an empty list when
        /// the guest has none.
        /// </summary>
        public IEnumerable<Snapshot> GetRecoveryPoints(string guestId)
        {
            if (String.IsNullOrEmpty(guestId))
                ExceptionPolicy.RaiseException(new ArgumentException("Invalid guest id", "guestId"));

            List<Snapshot> snapshots = new List<Snapshot>();
            using (ManagementObject vm = GetComputerSystem(guestId))
            {
                // The arguments are related class, association class, two null qualifiers, two
                // null roles, false to return instances rather than class definitions, and null
                // options.
                using (ManagementObjectCollection vmssds = vm.GetRelated("MsVM_VirtualSystemSettingData",
                  "Msvm_SnapshotOfVirtualSystem",
                  null,
                  null,
                  null,
                  null,
                  false,
                  null))
                {
                    // Each setting data object is disposed as soon as its values have been copied,
                    // whether or not it passes the type filter.
                    foreach (ManagementObject vmssd in vmssds)
                    {
                        using (vmssd)
                        {
                            // The type comes from the VirtualSystemType string. Only the three
                            // replica snapshot types are kept, so ordinary snapshots are filtered
                            // out here.
                            SystemType type = ConvertToSystemType(Utils.GetPropertyValue<string>(vmssd, virtualSystemTypeProperty));
                            if (type == SystemType.ReplicaSnapshot ||
                                type == SystemType.ApplicationConsistentReplicaSnapshot ||
                                type == SystemType.ReplicaSnapshotWithSyncedData)
                            {
                                // InstanceId is the full WMI path of the setting data. A null
                                // Notes array becomes an empty string, and {"a","b"} becomes "a"
                                // and "b" joined by Environment.NewLine.
                                snapshots.Add(
                                    new Snapshot()
                                    {
                                        Name = Utils.GetPropertyValue<string>(vmssd, "ElementName"),
                                        InstanceId = vmssd.Path.Path,
                                        ParentInstanceId = Utils.GetPropertyValue<string>(vmssd, "Parent"),
                                        Notes = string.Join(Environment.NewLine, Utils.GetPropertyValue<string[]>(vmssd, propertyNotes) ?? new string[0]),
                                        Created = DateTimeFromCIMDateTime(vmssd["CreationTime"])
                                    }
                                );
                            }
                        }
                    }
                }
            }

            return snapshots;
        }
        #endregion

        #region Initial Replication
        /// <summary>
        /// Before replication starts, every related job that AsyncTask.IsComplete does not report
        /// as complete must be terminated. If any termination request fails, the method returns
        /// false without starting anything. Otherwise StartReplication runs on the same computer
        /// object.
        /// </summary>
        public bool StartInitialReplication(ReplicationSettings settings, out string errors)
        {
            errors = string.Empty;

            if (settings == null || String.IsNullOrEmpty(settings.VirtualSystemId))
                ExceptionPolicy.RaiseException(new ArgumentException("Invalid settings", "settings"));

            using (ManagementObject computer = GetComputerSystem(settings.VirtualSystemId))
            {
                // Check for any other jobs are in progress for this VM
                using (ManagementObjectCollection jobs = computer.GetRelated(concreteJobsClass))
                {
                    foreach (ManagementObject job in jobs)
                    {
                        // The state is read first, and the using block then disposes each job even
                        // when the early return below is taken.
                        JobState jobState = Utils.GetPropertyValue<JobState>(job, jobStateProperty);
                        using (job)
                        {
                            if (!AsyncTask.IsComplete(jobState))
                            {
                                if (!RequestJobTermination(job))
                                {
                                    // On this path errors is still empty, because no WMI error
                                    // text exists for a refused termination.
                                    return false;
                                }
                            }
                        }
                    }
                }

                // StartReplication runs inside the using block, so the computer object is still
                // valid while it is used.
                return StartReplication(computer, settings, ref errors);
            }
        }
        #endregion

        #region Import Initial Replication
        /// <summary>
        /// Import is invoked on ReplicationService rather than on the VM itself. The VM's computer
        /// system and the folder from settings.InitialReplicationExportLocation are passed as
        /// parameters. Return codes are handled as in ChangeGuestReplicationState.
        /// </summary>
        public bool ImportInitialReplication(ReplicationSettings settings, out string errors)
        {
            errors = string.Empty;

            if (settings == null || String.IsNullOrEmpty(settings.VirtualSystemId))
                ExceptionPolicy.RaiseException(new ArgumentException("Invalid settings", "settings"));

            bool result = false;
            using (ManagementObject computer = GetComputerSystem(settings.VirtualSystemId))
            {
                using (ManagementBaseObject inParams = ReplicationService.GetMethodParameters(importInitialReplicaMethod))
                {
                    // The ManagementObject is assigned directly as the reference-typed
                    // ComputerSystem parameter.
                    inParams["ComputerSystem"] = computer;
                    inParams["InitialReplicationImportLocation"] = settings.InitialReplicationExportLocation;
                    using (ManagementBaseObject outParams = ReplicationService.InvokeMethod(importInitialReplicaMethod, inParams, null))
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
                            errors = Utils.GetPropertyValue<string>(outParams, errorDescription);
                            Tracer.TraceError("HyperVManager.ImportInitialReplication failed to start replication, error code {0}", outParams[returnValueParam]);
                        }
                    }
                }
            }
            return result;
        }
        #endregion

        #region Network

        /// <summary>
        /// On Hyper-V 3 this defers to GetVirtualNetworksV3. Otherwise it lists the legacy
        /// Msvm_VirtualSwitch objects and, when getPortsData is true, loads each switch's
        /// Msvm_SwitchPort entries. One shared port map is used for all switches.
        /// </summary>
        public IEnumerable<VirtualNetwork> GetVirtualNetworks(bool getPortsData)
        {
            if (IsHyperV3())
                return GetVirtualNetworksV3(getPortsData);

            List<VirtualNetwork> result = new List<VirtualNetwork>();
            Dictionary<string, PortConnection> portMap = null;
            ObjectQuery query = new ObjectQuery("SELECT * FROM Msvm_VirtualSwitch");
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(Scope, query))
            {
                foreach (ManagementObject mobj in searcher.Get())
                {
                    using (mobj)
                    {
                        VirtualNetwork network = new VirtualNetwork(this)
                        {
                            Name = mobj["ElementName"] as string,
                            Path = mobj.Path.Path,
                            Id = mobj["Name"] as string,
                            Description = mobj["Description"] as string
                        };

                        if (getPortsData)
                        {
                            // The map is built lazily, once and only on the first switch. With no
                            // switches, or with getPortsData false, BuildPortMap never runs.
                            if (portMap == null)
                                portMap = BuildPortMap();

                            // The query variable is reused. The switch Name is escaped so that a
                            // quote or backslash cannot end the WQL literal early.
                            query = new ObjectQuery(string.Format("SELECT * FROM Msvm_SwitchPort WHERE SystemName='{0}'", EscapeWqlString(network.Id)));
                            using (ManagementObjectSearcher searcher2 = new ManagementObjectSearcher(Scope, query))
                            {
                                foreach (ManagementObject mobj2 in searcher2.Get())
                                {
                                    network.AddPort(GetPortSettings(network.Id, mobj2, portMap));
                                }
                            }
                        }

                        // This is set after AddPort, so whatever status adding ports may leave is
                        // overwritten and a freshly read network reports only Existing.
                        network.Status = DeviceStatus.Existing;
                        result.Add(network);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Applies networks in sequence and stops at the first failing call, so changes to earlier
        /// networks stay applied and errors holds the failing call's text. Null entries are
        /// skipped. A network with only the Existing flag is left untouched.
        /// </summary>
        public bool SetVirtualNetworks(IEnumerable<VirtualNetwork> networks, out string errors)
        {
            errors = string.Empty;

            if (networks == null)
                ExceptionPolicy.RaiseException(new ArgumentNullException("networks"));

            foreach (VirtualNetwork network in networks)
            {
                if (network == null)
                    continue;

                // The flags are tested in precedence order, Added then Deleted then Modified. For
                // example, Added|Modified runs only CreateVirtualNetwork, and Added|Deleted runs
                // only the create.
                if ((network.Status & DeviceStatus.Added) == DeviceStatus.Added)
                {
                    if (!CreateVirtualNetwork(network, out errors))
                        return false;
                }
                else if ((network.Status & DeviceStatus.Deleted) == DeviceStatus.Deleted)
                {
                    if (!DeleteVirtualNetwork(network, out errors))
                        return false;
                }
                else if ((network.Status & DeviceStatus.Existing) == DeviceStatus.Existing && (network.Status & DeviceStatus.Modified) == DeviceStatus.Modified)
                {
                    // UpdateVirtualNetworkPorts and SetupVirtualNetwork is not a single function because
                    // there is always a problem with Hyper-V to set the port settings for a new switch
                    // we have to create the switch, update it and then set the port settings.
                    if (!UpdateVirtualNetworkPorts(network, out errors))
                        return false;

                    if (!SetupVirtualNetwork(network, out errors))
                        return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Fills the network's ports and returns false only for a null network. Hyper-V 3 uses
        /// GetVirtualNetworkPortsV3. The legacy path builds a fresh port map on every call and
        /// always returns true.
        /// </summary>
        public bool GetVirtualNetworkPorts(VirtualNetwork network)
        {
            if (network == null)
                return false;

            if (IsHyperV3())
                return GetVirtualNetworkPortsV3(network);

            // Keep the current status as GetVirtualNetworPorts should not change the netowrk status
            DeviceStatus currentState = network.Status;
            Dictionary<string, PortConnection> portMap = BuildPortMap();
            ObjectQuery query = new ObjectQuery(string.Format("SELECT * FROM Msvm_SwitchPort WHERE SystemName='{0}'", EscapeWqlString(network.Id)));
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(Scope, query))
            {
                foreach (ManagementObject mobj in searcher.Get())
                {
                    network.AddPort(GetPortSettings(network.Id, mobj, portMap));
                }
            }

            network.Status = currentState;
            return true;
        }

        /// <summary>
        /// Returns null, not an empty collection, when Scope or network is null. Otherwise it lists
        /// the Msvm_EthernetSwitchExtension objects whose SystemName matches the network Id, as a
        /// read-only collection.
        /// </summary>
        internal ReadOnlyCollection<VirtualSwitchExtension> GetVirtualNetworkExtensions(VirtualNetwork network)
        {
            if (Scope == null || network == null)
                return null;

            List<VirtualSwitchExtension> result = new List<VirtualSwitchExtension>();

            ObjectQuery query = new ObjectQuery(string.Format("SELECT * FROM Msvm_EthernetSwitchExtension WHERE SystemName='{0}'", EscapeWqlString(network.Id)));
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(Scope, query))
            {
                foreach (ManagementObject mobj2 in searcher.Get())
                {
                    VirtualSwitchExtension extension = new VirtualSwitchExtension()
                    {
                        Name = mobj2["ElementName"] as string,
                        Description = mobj2["Description"] as string,
                        ExtensionType = Utils.GetPropertyValue<ExtensionType>(mobj2, "ExtensionType"),
                        Vendor = Utils.GetPropertyValue<string>(mobj2, "Vendor"),
                        Version = Utils.GetPropertyValue<string>(mobj2, "Version"),
                        EnabledState = Utils.GetPropertyValue<EnabledState>(mobj2, "EnabledState"),
                        Path = mobj2.Path.Path
                    };

                    extension.Status = DeviceStatus.Existing;

                    // Extensions whose EnabledState is NotApplicable are left out of the result,
                    // even though they were fully built.
                    if (extension.EnabledState != EnabledState.NotApplicable)
                        result.Add(extension);
                }
            }

            return result.AsReadOnly();
        }

        /// <summary>
        /// Collects host adapters usable by a switch. Name holds the WMI Name and Value holds the
        /// ElementName.
        /// </summary>
        public ReadOnlyCollection<SwitchEthernetPort> GetExternalEthernetPortAdapters()
        {
            List<SwitchEthernetPort> result = new List<SwitchEthernetPort>();
            // Only ports with EnabledState=2 are listed. The same filter is applied to the Wi-Fi
            // query below.
            ObjectQuery portsQuery = new ObjectQuery("SELECT * FROM Msvm_ExternalEthernetPort WHERE EnabledState=2");
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(Scope, portsQuery))
            {
                foreach (ManagementObject mobj in searcher.Get())
                {
                    using (mobj)
                    {
                        SwitchEthernetPort port = new SwitchEthernetPort()
                        {
                            Name = mobj["Name"] as string,
                            Path = mobj.Path.Path,
                            Value = Utils.GetPropertyValue<string>(mobj, "ElementName")
                        };

                        result.Add(port);
                    }
                }
            }

            // On Hyper-V 3 the Wi-Fi ports are appended after the wired ones, so wired adapters
            // always come first.
            if (IsHyperV3())
            {
                portsQuery = new ObjectQuery("SELECT * FROM Msvm_WiFiPort WHERE EnabledState=2");
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(Scope, portsQuery))
                {
                    foreach (ManagementObject mobj in searcher.Get())
                    {
                        using (mobj)
                        {
                            SwitchEthernetPort port = new SwitchEthernetPort()
                            {
                                Name = mobj["Name"] as string,
                                Path = mobj.Path.Path,
                                Value = Utils.GetPropertyValue<string>(mobj, "ElementName")
                            };

                            result.Add(port);
                        }
                    }
                }
            }

            return result.AsReadOnly();
        }
        #endregion

        #region HDD

        /// <summary>
        /// Delegates to the cached HyperVHost for hostUrl. An unknown host gives an empty array
        /// rather than null, and the two methods below follow the same rule.
        /// </summary>
        public IEnumerable<PhysicalDiskDrive> GetPhysicalCDROMDrives()
        {
            HyperVHost host;
            if (!knownHosts.TryGetValue(hostUrl, out host))
                return new PhysicalDiskDrive[] { };

            return host.GetPhysicalCDROMDisks();
        }

        public IEnumerable<PhysicalDiskDrive> GetPhysicalHDDDrives()
        {
            HyperVHost host;
            if (!knownHosts.TryGetValue(hostUrl, out host))
                return new PhysicalDiskDrive[] { };

            return host.GetPhysicalHDDDisks();
        }

        public IEnumerable<PhysicalDiskDrive> GetAllDASDisks()
        {
            HyperVHost host;
            if (!knownHosts.TryGetValue(hostUrl, out host))
                return new PhysicalDiskDrive[] { };

            return host.GetAllDASDisks();
        }
        #endregion

        #region Host

        /// <summary>
        /// Host facts come from the knownHosts entry for hostUrl. When that entry is missing, each
        /// getter in this region returns a default: an empty string, or 0 for the port.
        /// </summary>
        public string GetFullDNSName()
        {
            HyperVHost host;
            if (!knownHosts.TryGetValue(hostUrl, out host))
                return string.Empty;

            return host.FullDNSName;
        }

        public string GetNetBiosName()
        {
            HyperVHost host;
            if (!knownHosts.TryGetValue(hostUrl, out host))
                return string.Empty;

            return host.NetBiosName;
        }

        public int GetTerminalServicePort()
        {
            HyperVHost host;
            if (!knownHosts.TryGetValue(hostUrl, out host))
                return 0;

            // The host's port value is cast to int, and 0 stands for an unknown host.
            return (int)host.TerminalServicePort;
        }

        public string GetSystemDirectory()
        {
            HyperVHost host;
            if (!knownHosts.TryGetValue(hostUrl, out host))
                return string.Empty;

            return host.SystemDirectory;
        }
        #endregion

        /// <summary>
        /// Hosts with SupportsReplication use GetGuestV3. Otherwise the query lists computer
        /// systems whose Name does not contain the host's NetBIOS name. When the host is not in
        /// knownHosts, that name is empty and the pattern '%%' matches every name, so no guests are
        /// returned.
        /// </summary>
        public ReadOnlyCollection<GuestInfo> GetGuest()
        {
            if (SupportsReplication)
            {
                return GetGuestV3();
            }

            List<GuestInfo> guests = new List<GuestInfo>();
            ObjectQuery query = new ObjectQuery(string.Format("SELECT Name, ElementName, EnabledState FROM Msvm_ComputerSystem WHERE  NOT Name LIKE '%{0}%'", EscapeWqlString(GetNetBiosName())));
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(Scope, query))
            {
                foreach (ManagementObject vm in searcher.Get())
                {
                    try
                    {
                        guests.Add(
                            new GuestInfo(this)
                            {
                                Name = vm["ElementName"] as string,
                                State = (GuestState)(UInt16)vm["EnabledState"],
                                Id = vm["Name"] as string
                            }
                        );
                    }
                    catch (Exception ex)
                    {
                        // A failing VM is skipped unless the policy asks for a rethrow, and
                        // enumeration continues. The finally block disposes every VM either way.
                        if (ExceptionPolicy.HandleException(ex))
                        {
                            throw;
                        }
                    }
                    finally
                    {
                        vm.Dispose();
                    }
                }
            }

            return guests.AsReadOnly();
        }

        /// <summary>
        /// Adds replication mode and replication states to the guest list. The enumeration can be
        /// read only once (Rewindable false), and EnsureLocatable makes each returned object carry
        /// a path even though only some properties are selected. The follow-up GetRelated-based
        /// calls need that path.
        /// </summary>
        public ReadOnlyCollection<GuestInfo> GetGuestV3()
        {
            List<GuestInfo> guests = new List<GuestInfo>();
            ObjectQuery query = new ObjectQuery(
                string.Format("SELECT Name, ElementName, EnabledState, ReplicationMode, ReplicationState FROM Msvm_ComputerSystem WHERE  NOT Name LIKE '%{0}%'", EscapeWqlString(GetNetBiosName())));

            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(Scope, query, new EnumerationOptions() { Rewindable = false, EnsureLocatable = true }))
            {
                foreach (ManagementObject vm in searcher.Get())
                {
                    try
                    {
                        UInt16 enabledState = Utils.GetPropertyValue<UInt16>(vm, "EnabledState");
                        GuestInfo info = new GuestInfo(this)
                        {
                            Name = Utils.GetPropertyValue<string>(vm, "ElementName"),
                            State = ConvertToLegacyState(enabledState),
                            EnabledState = (GuestStateV3)enabledState,
                            Id = Utils.GetPropertyValue<string>(vm, "Name"),
                            ReplicationMode = Utils.GetPropertyValue<ReplicationMode>(vm, "ReplicationMode"),
                            ReplicationState = Utils.GetPropertyValue<ReplicationState>(vm, replicationStateProperty)
                        };
                        // The && short-circuits, so the extra WMI lookup for a test replica runs
                        // only for Recovery or ExtendedReplica guests. All others get false.
                        info.HasTestReplica = (info.ReplicationMode == ReplicationMode.Recovery || info.ReplicationMode == ReplicationMode.ExtendedReplica) && GetGuestHasTestReplica(vm);

                        // Passing true asks for the extended relationship. A null result is
                        // allowed by using, and in that case ExtendedReplicationState keeps its
                        // default.
                        using (ManagementObject vssd = GetReplicationRelationship(vm, true))
                        {
                            if (vssd != null)
                            {
                                info.ExtendedReplicationState = Utils.GetPropertyValue<ReplicationState>(vssd, replicationStateProperty);
                            }
                        }

                        guests.Add(info);
                    }
                    catch (Exception ex)
                    {
                        if (ExceptionPolicy.HandleException(ex))
                        {
                            throw;
                        }
                    }
                    finally
                    {
                        vm.Dispose();
                    }
                }
            }

            return guests.AsReadOnly();
        }

        /// <summary>
        /// Asks the management service for summary information about one setting data instance and
        /// returns the thumbnail bytes of the first entry. The result is null for an empty id, a
        /// missing service, any return code other than Completed, or an empty summary array.
        /// </summary>
        public byte[] GetThumbImage(string instanceId)
        {
            if (string.IsNullOrEmpty(instanceId))
                return null;

            if (VirtualSystemService == null)
            {
                Tracer.TraceError("HyperVManager.GetThumbImage: failed to obtain VirtualSystemManagementService.");
                return null;
            }

            using (ManagementBaseObject inParams = VirtualSystemService.GetMethodParameters(getSummaryInformationMethod))
            {
                inParams[settingDataParam] = new string[] { instanceId };
                inParams[requestedInformationParam] = new uint[] { 5 };
                using (ManagementBaseObject outParams = VirtualSystemService.InvokeMethod(getSummaryInformationMethod, inParams, null))
                {
                    // Only a synchronous Completed result is accepted. Unlike the other methods,
                    // Started counts as failure here.
                    if ((UInt32)outParams[returnValueParam] != (UInt32)ReturnCode.Completed)
                    {
                        Tracer.TraceError("HyperVManager.GetThumbImage: failed to retreive summary information, result code = {0}", outParams[returnValueParam]);
                        return null;
                    }

                    ManagementBaseObject[] summaryInformation = (ManagementBaseObject[])outParams[summaryInformationParam];
                    // The loop returns from its first pass, so at most one entry is read. The
                    // entry is disposed after its byte array has been taken.
                    foreach (ManagementBaseObject info in summaryInformation)
                    {
                        byte[] thumbnailImage = info[thumbnailImageProperty] as byte[];
                        info.Dispose();
                        return thumbnailImage;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Finds the VM's keyboard device through Msvm_SystemDevice and calls TypeCtrlAltDel on it
        /// without waiting. Started and Completed both count as success. The result reflects the
        /// last keyboard enumerated, and it is false when none is found.
        /// </summary>
        public bool TypeCtrlAltDel(string id)
        {
            if (string.IsNullOrEmpty(id))
                ExceptionPolicy.RaiseException(new ArgumentException("Invalid id", "id"));

            ManagementObject vm = GetVM(id);
            if (vm == null)
                ExceptionPolicy.RaiseException(new InvalidOperationException("Failed to find virtual machine"));

            // Query the association. We haven't done this yet so it comes back without
            // the related Msvm_Keyboard object populated.
            ManagementObjectCollection keyboards = vm.GetRelated("Msvm_Keyboard",
              "Msvm_SystemDevice",
              null,
              null,
              "PartComponent",
              "GroupComponent",
              false,
              null);

            bool result = false;
            foreach (ManagementObject keyboard in keyboards)
            {
                using (keyboard)
                {
                    // Fire the method
                    ManagementBaseObject outParams = keyboard.InvokeMethod("TypeCtrlAltDel", null, null);
                    if ((ReturnCode)outParams[returnValueParam] == ReturnCode.Started)
                    {
                        result = true;
                    }
                    else if ((ReturnCode)outParams[returnValueParam] == ReturnCode.Completed)
                    {
                        result = true;
                    }
                    else
                    {
                        result = false;
                        Tracer.TraceError("HyperVManager.TypeCtrlAltDel failed, error code {0}", outParams[returnValueParam]);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Forwards to the four-argument overload with false as its third argument.
        /// </summary>
        public bool ChangeGuestState(ManagementPropertyContainer container, object context, out string errors)
        {
            errors = string.Empty;
            return ChangeGuestState(container, context, false, out errors);
        }

        /// <summary>
        /// Changes a guest's power state by id. On Hyper-V 3 the legacy GuestState is mapped
        /// through ConvertFromLegacyState; older hosts receive its numeric value unchanged. A
        /// Started job is not waited on, so true means the request was accepted. errors is never
        /// filled on any path.
        /// </summary>
        public bool ChangeGuestState(string id, GuestState newState, out string errors)
        {
            errors = string.Empty;

            if (string.IsNullOrEmpty(id))
                ExceptionPolicy.RaiseException(new ArgumentException("Invalid id", "id"));

            bool result = false;
            ManagementObject vm = GetVM(id);
            if (vm == null)
                ExceptionPolicy.RaiseException(new InvalidOperationException("Failed to find virtual machine"));

            using (ManagementBaseObject inParams = vm.GetMethodParameters(requestStateChangeMethod))
            {
                int stateToSet = IsHyperV3() ? (int)ConvertFromLegacyState(newState) : (int)newState;
                inParams["RequestedState"] = stateToSet;
                using (ManagementBaseObject outParams = vm.InvokeMethod(requestStateChangeMethod, inParams, null))
                {
                    if ((ReturnCode)outParams[returnValueParam] == ReturnCode.Started)
                    {
                        if (taskTracker != null)
                        {
                            // The job path from the Job output is registered with taskTracker
                            // together with the guest id. Without a tracker, the job is not
                            // followed.
                            taskTracker.TrackJob(Utils.GetPropertyValue<string>(outParams, "Job"), id, Resource.ChangeGuestStateOperation);
                        }

                        result = true;
                    }
                    else if ((ReturnCode)outParams[returnValueParam] == ReturnCode.Completed)
                    {
                        result = true;
                    }
                    else
                    {
                        result = false;
                        Tracer.TraceError("HyperVManager.ChangeGuestState failed, error code {0}", outParams[returnValueParam]);
                    }
                }
            }

            return result;
        }

        #region Guest state change
        /// <summary>
        /// Hyper-V 3 hosts go to GetGuestGeneralV3 before any argument check. The legacy path fills
        /// the container from the first computer system whose Name matches, its first global
        /// setting data and its first setting data with SettingType = 3. It returns true even when
        /// no VM matches.
        /// </summary>
        public bool GetGuestGeneral(ManagementPropertyContainer container, object context)
        {
            if (IsHyperV3())
            {
                return GetGuestGeneralV3(container, context);
            }

            if (container == null)
                ExceptionPolicy.RaiseException(new ArgumentNullException("container"));

            if (String.IsNullOrEmpty(container.Id))
                ExceptionPolicy.RaiseException(new ArgumentException("Invalid object id", "container"));

            // Holding the container's SyncRoot keeps concurrent fills of the same container from
            // interleaving their writes.
            lock (container.SyncRoot)
            {
                ObjectQuery query = new ObjectQuery(string.Format("SELECT * FROM Msvm_ComputerSystem WHERE Name='{0}'", EscapeWqlString(container.Id)));
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(Scope, query))
                {
                    foreach (ManagementObject vm in searcher.Get())
                    {
                        container.InitializeProperty(vm, "ElementName", "Name");

                        using (ManagementObjectCollection collection = vm.GetRelated("Msvm_VirtualSystemGlobalSettingData"))
                        {
                            foreach (ManagementBaseObject gssd in collection)
                            {
                                container.InitializeProperty(gssd, "AutomaticShutdownAction", "AutomaticShutdownAction");
                                container.InitializeProperty(gssd, "AutomaticStartupAction", "AutomaticStartupAction");
                                // AutomaticStartupActionDelay is a CIM interval, and
                                // SecondsFromCIMDateTime converts it to seconds.
                                container.InitializeProperty("StartupDelay", SecondsFromCIMDateTime(gssd["AutomaticStartupActionDelay"]));
                                container.InitializeProperty(gssd, "SnapshotDataRoot", "SnapshotDataRoot");
                                gssd.Dispose();
                                break;
                            }
                        }

                        query = new ObjectQuery(string.Format("SELECT * FROM MsVM_VirtualSystemSettingData WHERE systemName='{0}' AND SettingType = 3", EscapeWqlString(container.Id)));
                        using (ManagementObjectSearcher searcher2 = new ManagementObjectSearcher(Scope, query))
                        {
                            foreach (ManagementObject vssd in searcher2.Get())
                            {
                                container.InitializeProperty(vssd, propertyNotes, propertyNotes);
                                // The bit array holds one bit per integrationComponentData entry,
                                // all starting false. Bit i is set when a related component's
                                // class path contains entry i, and it is true only if that
                                // component's EnabledState equals Enabled. If entry 2 matches an
                                // enabled component, bit 2 becomes true, and components that are
                                // never found stay false.
                                BitArray bitArray = new BitArray(integrationComponentData.Length);
                                bitArray.SetAll(false);
                                using (ManagementObjectCollection vssdComp = vssd.GetRelated(
                                    "CIM_ResourceAllocationSettingData",
                                    "Msvm_VirtualSystemSettingDataComponent",
                                    null,
                                    null,
                                    "PartComponent",
                                    "GroupComponent",
                                    false,
                                    null))
                                {
                                    foreach (ManagementBaseObject nac in vssdComp)
                                    {
                                        // The match is a substring test on the full class path, so
                                        // an entry can match any class path that contains it.
                                        string className = nac.ClassPath.Path;
                                        if (!String.IsNullOrEmpty(className))
                                        {
                                            for (int i = 0; i < integrationComponentData.Length; i++)
                                            {
                                                if (className.Contains(integrationComponentData[i]))
                                                {
                                                    bool enabled = (UInt16)nac["EnabledState"] == (ushort)EnabledState.Enabled;
                                                    bitArray.Set(i, enabled);
                                                }
                                            }
                                        }
                                    }
                                }
                                container.InitializeProperty("OfferedServices", bitArray);

                                vssd.Dispose();
                                break;
                            }
                        }

                        vm.Dispose();
                        break;
                    }
                }
            }

            return true;
        }

        #endregion

        /// <summary>
        /// Escapes a value for a single-quoted WQL literal, and null is returned unchanged.
        /// Backslashes are doubled before quotes are escaped, because the reverse order would
        /// double the backslash added for each quote. For example, O'Brien\x becomes O\'Brien\\x.
        /// </summary>
        internal static string EscapeWqlString(string value)
        {
            if (value == null)
                return null;

            return value.Replace("\\", "\\\\").Replace("'", "\\'");
        }
    }
}
