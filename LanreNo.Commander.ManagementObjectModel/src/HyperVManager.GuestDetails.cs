using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Management;
using System.Reflection;
using Microsoft.Win32;
using LanreNo.Diagnostic;
using LanreNo.Diagnostic.ExceptionHandling;


namespace LanreNo.Commander.ManagementObjectModel
{
    /// <summary>
    /// Specialized manager for Hyper-V CIM classes.
    /// </summary>
    public sealed partial class HyperVManager : IDisposable
    {      
        #region Public Methods

        /// <summary>
        /// Obtains a list of generated World Wide Port Number (WWPN) addresses from the host.
        /// </summary>
        /// <param name="wwpns">An input string array that specifies the size of the returned list. The actual returned WWPN addresses are placed in the output string array. The addresses are arranged in the format: XXXXXXXXXXXXXXXX:YYYYYYYYYYYYYYYY (where WWPN is XXXXXXXXXXXXXXXX and "world wide node number" is YYYYYYYYYYYYYYYY) .</param>
        /// <param name="error">An output string parameter which contains error message, if the method has failed.</param>
        /// <returns>True, if method has succeeded.</returns>
        public bool GenerateWwpn(string[] wwpns, out string error)
        {
            error = string.Empty;

            if (wwpns == null)
            {
                ExceptionPolicy.RaiseException(new ArgumentNullException("wwpns"));
            }

            if (wwpns.Length == 0)
            {
                ExceptionPolicy.RaiseException(new ArgumentException("Invalid number of addresses", "wwpns"));
            }

            bool ret = false;

            using (ManagementObject vsms = this.GetManagementService("Msvm_VirtualSystemManagementService", this.Scope))
            {
                // The number of addresses requested is taken from the length of the caller's
                // array; its contents on input are ignored.
                using (ManagementBaseObject inPars = vsms.GetMethodParameters(HyperVManager.generateWwpnMethod))
                {
                    // Assign input parameter
                    inPars["NumberOfWwpns"] = wwpns.Length;

                    // Execute method
                    using (ManagementBaseObject outPars = vsms.InvokeMethod(HyperVManager.generateWwpnMethod, inPars, null))
                    {
                        // Check method results
                        if ((HyperVManager.ReturnCode)outPars[HyperVManager.returnValueParam] == HyperVManager.ReturnCode.Started)
                        {
                            ret = this.JobCompleted(outPars, ref error);
                        }
                        else if ((HyperVManager.ReturnCode)outPars[HyperVManager.returnValueParam] == HyperVManager.ReturnCode.Completed)
                        {
                            ret = true;
                        }
                        else
                        {
                            ret = false;
                            // On any other return code, the error text comes from the output
                            // parameters rather than from a job.
                            error = outPars[HyperVManager.errorDescription] as string;
                            Tracer.TraceError("HyperVManager.GenerateWwpn failed, error code {0}", outPars[HyperVManager.returnValueParam]);
                        }

                        if (ret)
                        {
                            // Fill target array with the result values
                            string[] result = Utils.GetPropertyValue<string[]>(outPars, "GeneratedWwpn");
                            // The caller's array is filled in place, so the returned list must
                            // match its length exactly; otherwise nothing is copied and false is
                            // returned with an empty error string.
                            if (result == null || result.Length != wwpns.Length)
                            {
                                Tracer.TraceError("HyperVManager.GenerateWwpn: invalid returned array");
                                return false;
                            }
                            Array.Copy(result, wwpns, wwpns.Length);
                        }
                    }
                }
            }

            return ret;
        }
        #endregion

        #region Internal Methods

        /// <summary>
        /// Obtains a path of a parent resource pool given a path of an Msvm_SystemDevice instance.
        /// </summary>
        /// <param name="path">A path to a system device resource allocation setting instance.</param>
        /// <returns>Path to parent pool or null, in case of an error.</returns>
        internal string GetParentPoolPath(string path)
        {
            if (String.IsNullOrEmpty(path))
            {
                return null;
            }

            // Backslashes and single quotes are escaped so the path can sit inside a quoted WQL
            // string literal; the backslashes must be doubled first, or the backslash added before
            // each quote would itself be doubled.
            ObjectQuery q = new ObjectQuery(
                string.Format("SELECT * FROM Msvm_ElementAllocatedFromPool WHERE Dependent = '{0}'",
                path.Replace("\\", "\\\\").Replace("'", "\\'")));

            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(this.Scope, q))
            {
                // Only the first association is used; when the device has none, the method falls
                // through and returns null.
                foreach (ManagementObject item in searcher.Get())
                {
                    using (item)
                    {
                        return Utils.GetPropertyValue<string>(item, "Antecedent");
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Obtains a path of hardware resource given a path to its allocation sttings instance.
        /// </summary>
        /// <param name="path">A path to a system device resource allocation setting instance, which refers to the hardware resource.</param>
        /// <param name="allocationSettingsPath">An output parameter that receives allocation settings path or null, in case hardware resource is not found.</param>
        /// <returns>Array of resource paths or null, if allocation setting is not found.</returns>
        internal string[] GetAllocatedResourcePath(string path, out string allocationSettingsPath)
        {
            allocationSettingsPath = null;

            if (String.IsNullOrEmpty(path))
            {
                return null;
            }

            using(ManagementObject pool = new ManagementObject(this.Scope, new ManagementPath(path), null))
            {
                return GetAllocatedResourcePath(pool, out allocationSettingsPath);    
            }           
        }

        /// <summary>
        /// Obtains a path of hardware resource given a path to its allocation sttings instance.
        /// </summary>
        /// <param name="pool">A parent Msvm_ResourcePool, or Msvm_SystemDevice instance.</param>
        /// <param name="allocationSettingsPath">An output parameter that receives allocation settings path or null, in case hardware resource is not found.</param>
        /// <returns>Array of resource paths or null, if allocation setting is not found.</returns>
        internal string[] GetAllocatedResourcePath(ManagementObject pool, out string allocationSettingsPath)
        {
            allocationSettingsPath = null;

            if (pool == null)
            {
                return null;
            }

            List<string> result = new List<string>();

            using (ManagementObjectCollection rasdCollection =
              pool.GetRelated(
                  "CIM_ResourceAllocationSettingData",
                  null,
                  null,
                  null,
                  HyperVManager.settingDataParam,
                  null,
                  false,
                  null))
            {

                foreach (ManagementObject rasd in rasdCollection)
                {
                    using (rasd)
                    {
                        string[] hostResources = Utils.GetPropertyValue<string[]>(rasd, HyperVManager.hostResourceProperty);
                        // The first allocation setting with a non-empty HostResource list wins;
                        // later settings are not examined.
                        if (hostResources != null && hostResources.Length > 0)
                        {
                            result.AddRange(hostResources);
                            allocationSettingsPath = rasd.Path.Path;
                            break;
                        }
                    }
                }
            }

            // When no allocation setting has host resources, this is an empty array rather than
            // null, and allocationSettingsPath stays null.
            return result.ToArray();
        }

        #endregion

        #region Private Properties

        private bool SupportsReplication
        {
            get
            {
                // The result is worked out once and kept for the lifetime of this instance.
                if (supportsReplication.HasValue) return supportsReplication.Value;
                supportsReplication = IsServer && this.IsHyperV3();
                return supportsReplication.Value;
            }
        }

        /// <summary>
        /// Gets saved or creates the Hyper-V virtual machine management service.
        /// </summary>
        private ManagementObject VirtualSystemService
        {
            get
            {
                if (virtualSystemService == null)
                {
                    virtualSystemService = this.GetManagementService("Msvm_VirtualSystemManagementService");
                }

                return virtualSystemService;
            }
        }

        /// <summary>
        /// Gets saved or creates the VM migration management service.
        /// </summary>
        private ManagementObject MigrationService
        {
            get
            {
                if (migrationService == null)
                {
                    migrationService = this.GetManagementService("Msvm_VirtualSystemMigrationService", this.Scope);
                }

                return migrationService;
            }
        }

        /// <summary>
        /// Gets saved or creates the VM replication management service.
        /// </summary>
        private ManagementObject ReplicationService
        {
            get
            {
                if (replicationService == null)
                {
                    replicationService = this.GetManagementService("Msvm_ReplicationService", this.Scope);
                }

                return replicationService;
            }
        }

        /// <summary>
        /// Gets saved or creates the management service for virtual ethernet switches.
        /// </summary>
        private ManagementObject SwitchManagementService
        {
            get
            {
                if (switchManagementService == null)
                {
                    switchManagementService =
                   this.GetManagementService(
                       "Msvm_VirtualEthernetSwitchManagementService",
                       this.Scope);
                }

                return switchManagementService;
            }
        }

        /// <summary>
        /// Gets saved or creates the resource pool configuration service.
        /// </summary>
        private ManagementObject ResourcePoolConfigurationService
        {
            get
            {
                if (resourcePoolConfigurationService == null)
                {
                    resourcePoolConfigurationService =
                        this.GetManagementService(
                        "Msvm_ResourcePoolConfigurationService",
                        this.Scope);
                }

                return resourcePoolConfigurationService;
            }
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Initializes static WMI scope in accordance with Hyper-V version.
        /// </summary>
        /// <param name="host">Host that defines the scope.</param>
        /// <param name="options">WMI connection options.</param>
        private void InitializeScope(HyperVHost host, ConnectionOptions options)
        {            
            if (host == null)
            {
                ExceptionPolicy.RaiseException(new ArgumentNullException("host"));
            }
            
            // For a host URL "h1" this gives \\h1\root\virtualization, and
            // \\h1\root\virtualization\v2 on 6.2 and later.
            string scope = string.Format("\\\\{0}\\root\\virtualization", this.hostUrl);
            
            // Available starting with Windows 8 / Windows Server 2012, Hyper-V V3.
            if (new PlatformVersionInfo(6, 2).CompareTo(host.VersionInfo) <= 0)
            {
                scope += "\\v2";
            }

            // Create a cached scope.
            this.Scope = this.IsLocalHyperVServer ? 
                new ManagementScope(scope) :
                new ManagementScope(scope, options);
        }

        /// <summary>
        /// Deletes a file on a remote host.
        /// </summary>
        /// <param name="fileName">A name of file to delete.</param>
        /// <returns>True, if the file has been deleted.</returns>
        private bool DeleteFile(string fileName)
        {
            HyperVHost host = null;

            // An unknown host, or one registered with a null entry, is reported as a failed delete
            // rather than raising an error.
            if (!HyperVManager.knownHosts.TryGetValue(this.hostUrl, out host) || host == null)
            {
                return false;
            }

            return host.DeleteFile(fileName);
        }

        /// <summary>
        /// Copies a file on a remote host.
        /// </summary>
        /// <param name="sourceFileName">A source file name.</param>
        /// <param name="targetFileName">A target file name.</param>
        /// <param name="overwrite">A flag indicating whether to overwrite, if target file already exists.</param>
        /// <returns>The result of the copy operation.</returns>
        private FileSystemErrors CopyFile(string sourceFileName, string targetFileName, bool overwrite)
        {
            HyperVHost host = null;

            // An unknown host is reported as an unspecified failure, without attempting the copy.
            if (!HyperVManager.knownHosts.TryGetValue(this.hostUrl, out host) || host == null)
            {
                return FileSystemErrors.UnspecifiedFailure;
            }

            return host.CopyFile(sourceFileName, targetFileName, overwrite);
        }

        /// <summary>
        /// Checks whether the specified file exists on the Hyper-V host.
        /// </summary>
        /// <param name="fileName">A file name to check.</param>
        /// <returns>True, if the file exists.</returns>
        private bool FileExists(string fileName)
        {
            if (String.IsNullOrEmpty(fileName))
            {
                return false;
            }

            HyperVHost host = null;

            if (!HyperVManager.knownHosts.TryGetValue(this.hostUrl, out host) || host == null)
            {
                return false;
            }

            return host.FileExists(fileName);
        }

        /// <summary>
        /// Gets the status of the virtual machine, compatible with legacy API.
        /// </summary>
        /// <param name="container">A container to fill with results.</param>
        /// <param name="context">Additional context.</param>
        /// <returns>True if operation is successful.</returns>
        private bool GetGuestStatusV3(ManagementPropertyContainer container, object context)
        {
            if (container == null)
            {
                ExceptionPolicy.RaiseException(new ArgumentNullException("container"));
            }
            
            if (String.IsNullOrEmpty(container.Id))
            {
                ExceptionPolicy.RaiseException(new ArgumentException("Invalid object id", "container"));
            }

            bool isBusy = false;            
            string statusDescription = String.Empty;
            ushort[] status = null;
            
            // The container is locked for the whole read, so other users of it never see a
            // half-filled set of properties.
            lock (container.SyncRoot)
            {
                ObjectQuery q = new ObjectQuery(
                    string.Format(
                    "SELECT * FROM Msvm_ComputerSystem WHERE Name='{0}'",
                    container.Id.Replace("\\", "\\\\").Replace("'", "\\'")));

                // A forward-only enumeration is enough, because the results are walked only once.
                using (ManagementObjectSearcher searcher = 
                    new ManagementObjectSearcher(this.Scope, q, new EnumerationOptions() { Rewindable = false }))
                {
                    foreach (ManagementObject item in searcher.Get())
                    {
                        // Check replication status
                        ReplicationMode replMode = ReplicationMode.None;

                        using (item)
                        {
                            // Map the enabled state to the legacy state.
                            ushort enabledState = Utils.GetPropertyValue<ushort>(item, "EnabledState");

                            GuestState legacyState = HyperVManager.ConvertToLegacyState(enabledState);

                            // The raw EnabledState value is kept alongside the legacy mapping, so
                            // callers can use either one.
                            GuestStateV3 state = (GuestStateV3)enabledState;

                            container.InitializeProperty(item, "ElementName", "Name");
                            container.InitializeProperty("State", legacyState);                            
                            container.InitializeProperty("EnabledState", state);
                            container.InitializeProperty(item, "HealthState", "HealthState");

                            status = (ushort[])item["OperationalStatus"];
                            // Only the first entry of OperationalStatus is published as Status.
                            if (status != null)
                            {
                                container.InitializeProperty("Status", status[0]);
                            }

                            // The existing settings object is reused when present, so its other
                            // fields survive this refresh.
                            ReplicationSettings settings = container.GetProperty("ReplicationSettings") as ReplicationSettings;

                            if (settings == null)
                            {
                                settings = new ReplicationSettings();
                            }

                            replMode = Utils.GetPropertyValue<ReplicationMode>(item, "ReplicationMode");
                            settings.ReplicationMode = replMode;
                            settings.ReplicationState = Utils.GetPropertyValue<ReplicationState>(item, HyperVManager.replicationStateProperty);
                            settings.HasTestReplica = replMode == ReplicationMode.Recovery || replMode == ReplicationMode.ExtendedReplica ? this.GetGuestHasTestReplica(item) : false;
                            container.InitializeProperty("ReplicationSettings", settings);
                            
                            // Check for Extended Replica
                            using(ManagementObject oReplRel = this.GetReplicationRelationship(item, true))
                            {
                                // A relationship found here is published separately as
                                // ExtendedReplicationSettings, with the mode fixed to Recovery.
                                if(oReplRel != null)
                                {
                                    settings = new ReplicationSettings()
                                    {
                                        VirtualSystemId = container.Id,
                                        ReplicationMode = ReplicationMode.Recovery,
                                        IsExtendedReplication = true
                                    };

                                    settings.ReplicationState = Utils.GetPropertyValue<ReplicationState>(oReplRel, HyperVManager.replicationStateProperty);

                                    // Detailed replication settings are read only when the
                                    // relationship reports an applicable state.
                                    if (settings.ReplicationState != ReplicationState.Disabled)
                                    {
                                        this.GetReplicationSettings(oReplRel, settings);
                                    }

                                    container.InitializeProperty("ExtendedReplicationSettings", settings);
                                }
                            }
                            
            

                            //
                            // Getting information from the Msvm_VirtualSystemSummaryInformation object
                            // 

                            ObjectQuery q2 = new ObjectQuery(string.Format("SELECT * FROM MsVM_VirtualSystemSettingData WHERE ConfigurationID='{0}' AND VirtualSystemType='{1}'", container.Id.Replace("\\", "\\\\").Replace("'", "\\'"), "Microsoft:Hyper-V:System:Realized"));
                            string settingsPath = null;

                            using (ManagementObjectSearcher searcher2 = new ManagementObjectSearcher(this.Scope, q2))
                            {
                                foreach (ManagementObject item2 in searcher2.Get())
                                {
                                    using (item2)
                                    {
                                        settingsPath = item2.Path.Path;
                                        break;
                                    }
                                }
                            }

                            // Without a settings path the summary request cannot be made, so the
                            // method stops, keeping the properties already set above.
                            if (string.IsNullOrEmpty(settingsPath))
                            {
                                Tracer.TraceError("HyperVManager.GetGuestStatusV3: failed to obtain virtual system settings data instance for VM.");
                                return false;
                            }

                            if (this.VirtualSystemService == null)
                            {
                                Tracer.TraceError("HyperVManager.GetGuestStatusV3: failed to obtain VirtualSystemManagementService.");
                                return false;
                            }

                            // Each call gets its own parameter object, so concurrent callers on
                            // different containers do not share input.
                            using (ManagementBaseObject summaryParameters = this.VirtualSystemService.GetMethodParameters(HyperVManager.getSummaryInformationMethod))
                            {
                            summaryParameters[HyperVManager.settingDataParam] = new string[] { settingsPath };
                            // This fixed list of requested information identifiers determines
                            // which summary properties are present in the result below.
                            summaryParameters[HyperVManager.requestedInformationParam] =
                                new uint[] {
                                2,
                                6,
                                102,
                                103,
                                104,
                                105,
                                106,
                                108,
                                112,
                            };

                            using (ManagementBaseObject outPars = this.VirtualSystemService.InvokeMethod(HyperVManager.getSummaryInformationMethod, summaryParameters, null))
                            {
                                // Any nonzero result aborts the method; properties set earlier on
                                // the container are left as they are.
                                if ((uint)outPars[HyperVManager.returnValueParam] != 0)
                                {
                                    Tracer.TraceError("HyperVManager.GetGuestStatusV3: failed to retreive summary information, result code = {0}", outPars[HyperVManager.returnValueParam]);
                                    return false;
                                }

                                // Set properties
                                ManagementBaseObject[] items = (ManagementBaseObject[])outPars[HyperVManager.summaryInformationParam];
                                // Only the first summary object is processed, because the loop
                                // breaks after it.
                                foreach (ManagementBaseObject obj in items)
                                {
                                    using (obj)
                                    {
                                        container.InitializeProperty("CreationTime", HyperVManager.DateTimeFromCIMDateTime(obj["CreationTime"]));
                                        container.InitializeProperty(obj, HyperVManager.thumbnailImageProperty, "MediumThumbnailImage");
                                        container.InitializeProperty(obj, "ProcessorLoadHistory", "ProcessorLoadHistory");

                                        // Refresh memory usage and availability
                                        Memory memory = container.GetCachedProperty("Memory") as Memory ?? new Memory();
                                        memory.MemoryUsage = Utils.GetPropertyValue<ulong>(obj, "MemoryUsage");

                                        // Memory available is reported only on SP1 of servers
                                        if (this.IsSP1OrHigher)
                                        {
                                            memory.MemoryAvailable = Utils.GetPropertyValue<int>(obj, "MemoryAvailable");
                                        }

                                        container.InitializeProperty("Memory", memory);
                                        container.InitializeProperty(obj, "Heartbeat", "Heartbeat");
                                        container.InitializeProperty(obj, "UpTime", "UpTime");
                                        container.InitializeProperty(obj, "GuestOperatingSystem", "GuestOperatingSystem");
                                        
                                        ManagementBaseObject[] tasks = obj["AsynchronousTasks"] as ManagementBaseObject[];
                                        // When several tasks are running, the description of the
                                        // last one in the array wins.
                                        if (tasks != null && tasks.Length > 0)
                                        {
                                            isBusy = true;
                                            container.InitializeProperty("HasAsyncTasks", true);
                                            foreach (ManagementBaseObject taskItem in tasks)
                                            {
                                                using(taskItem)
                                                {
                                                    if (taskItem != null && Utils.GetPropertyValue<JobState>(taskItem, HyperVManager.jobStateProperty) == JobState.Running)
                                                    {
                                                        ushort percentComplete = Utils.GetPropertyValue<ushort>(taskItem, "PercentComplete");

                                                        if (percentComplete > 0)
                                                        {
                                                            statusDescription = string.Format("{0} ({1}%)", taskItem["Description"], percentComplete);
                                                        }
                                                        else
                                                        {
                                                            statusDescription = taskItem["Description"] as string;
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                        else
                                        {
                                            isBusy = false;
                                            container.InitializeProperty("HasAsyncTasks", false);
                                        }

                                        // The fallback to StatusDescriptions applies only when no
                                        // task gave a description and the first operational status
                                        // is not 2 (CIM OK).
                                        if (String.IsNullOrEmpty(statusDescription) && status != null && status.Length > 0 && status[0] != 2)
                                        {
                                            // Alternative approach for statuses which do not have an async description.
                                            string[] statuses = Utils.GetPropertyValue<string[]>(item, "StatusDescriptions");
                                            if (statuses != null && statuses.Length > 0)
                                            {
                                                statusDescription = statuses[0];
                                            }
                                        }

                                        container.InitializeProperty("StatusDescription", statusDescription);

                                        break;
                                    }
                                }
                            }
                            }

                            // Migration jobs are checked only when no asynchronous task gave a
                            // description, or when no task is in progress at all.
                            if (!isBusy || String.IsNullOrEmpty(statusDescription))
                            {
                                // Try to get migration job status.
                                this.GetMigrationStatus(container, item);
                            }

                            // Only the first matching computer system is processed.
                            break;
                        }
                    }
                }
            }

            // True is also returned when no VM matches the id; in that case the container is left
            // untouched.
            return true;
        }

        /// <summary>
        /// Obtains status of VM migration.
        /// </summary>
        /// <param name="container">A container to fill with properties.</param>
        /// <param name="computerSystemObj">Msvm_ComputerSystem WMI object.</param>
        /// <returns>True, if information has been received successfully.</returns>
        private bool GetMigrationStatus(ManagementPropertyContainer container, ManagementObject computerSystemObj)
        {
            if (container == null || computerSystemObj == null)
            {
                return false;
            }

            string statusDescription = String.Empty;

            bool hasTasks = false;

            // The first running migration job supplies the description, and the loop stops at it.
            using (ManagementObjectCollection jobCollection = computerSystemObj.GetRelated(HyperVManager.migrationJobClass))
            {
                foreach (ManagementBaseObject obj in jobCollection)
                {
                    using (obj)
                    {
                        hasTasks = true;
                        if (obj != null && Utils.GetPropertyValue<JobState>(obj, HyperVManager.jobStateProperty) == JobState.Running)
                        {
                            ushort percentComplete = Utils.GetPropertyValue<ushort>(obj, "PercentComplete");
                            string desc = Utils.GetPropertyValue<string>(obj, "Description");
                            if (percentComplete > 0)
                            {
                                statusDescription = string.Format("{0} ({1}%)", desc, percentComplete);
                            }
                            else
                            {
                                statusDescription = desc;
                            }

                            break;
                        }
                    }
                }
            }

            // HasAsyncTasks is only ever set to true here, never reset to false, so an earlier
            // value stays in place when there are no jobs.
            if (hasTasks)
            {
                container.InitializeProperty("HasAsyncTasks", true);
            }

            if (!String.IsNullOrEmpty(statusDescription))
            {
                container.InitializeProperty("StatusDescription", statusDescription);
            }

            return true;
        }

        /// <summary>
        /// Obtains a list of migration jobs for a VM instance.
        /// </summary>
        /// <param name="instanceId">A Msvm_ComputerSystem instance path.</param>
        /// <param name="tasks">An output list of AsyncTask objects, which describe migration jobs.</param>
        /// <returns>True, if method is successful.</returns>
        private bool GetMigrationJobs(string instanceId, List<AsyncTask> tasks)
        {
            if (String.IsNullOrEmpty(instanceId) || tasks == null)
            {
                return false;
            }

            using (ManagementObject computerSystemObj = this.GetComputerSystem(instanceId))
            {
                using (ManagementObjectCollection jobCollection = computerSystemObj.GetRelated(HyperVManager.migrationJobClass))
                {
                    foreach (ManagementBaseObject obj in jobCollection)
                    {
                        using (obj)
                        {
                            // Every related migration job is appended, whatever its state; the
                            // list is not cleared first.
                            tasks.Add(new AsyncTask(
                                Utils.GetPropertyValue<string>(obj, "InstanceID"),
                                Utils.GetPropertyValue<string>(obj, "Caption"),
                                Utils.GetPropertyValue<string>(obj, "Description"),
                                Utils.GetPropertyValue<string>(obj, HyperVManager.errorDescription),
                                HyperVManager.DateTimeFromCIMDateTime(Utils.GetPropertyValue<string>(obj, "StartTime")),
                                Utils.GetPropertyValue<ushort>(obj, "PercentComplete"),
                                Utils.GetPropertyValue<ushort>(obj, "ErrorCode"),
                                Utils.GetPropertyValue<JobState>(obj, HyperVManager.jobStateProperty))
                        {
                            ClassName = HyperVManager.migrationJobClass
                        });
                        }
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Obtains general settings of the virtual machine.
        /// </summary>
        /// <param name="container">A container to fill with results.</param>
        /// <param name="context">Additional context. None.</param>
        /// <returns>True if operation is successful.</returns>
        private bool GetGuestGeneralV3(ManagementPropertyContainer container, object context)
        {
            if (container == null)
            {
                ExceptionPolicy.RaiseException(new ArgumentNullException("container"));
            }

            if (String.IsNullOrEmpty(container.Id))
            {
                ExceptionPolicy.RaiseException(new ArgumentException("Invalid object id", "container"));
            }            

            lock (container.SyncRoot)
            {
                ObjectQuery q = 
                    new ObjectQuery(
                    string.Format("SELECT * FROM MsVM_VirtualSystemSettingData WHERE ConfigurationID='{0}' AND VirtualSystemType='{1}'", 
                    container.Id.Replace("\\", "\\\\").Replace("'", "\\'"), 
                    "Microsoft:Hyper-V:System:Realized"));
                
                using (ManagementObjectSearcher searcher = 
                    new ManagementObjectSearcher(this.Scope, q, new EnumerationOptions(){Rewindable = false}))
                {
                    foreach (ManagementObject item in searcher.Get())
                    {
                        using (item)
                        {
                        // Actions are converted to the legacy numbering, so callers see the same
                        // values as with the older API.
                        int val = HyperVManager.ConvertToLegacyAction(Utils.GetPropertyValue<int>(item, "AutomaticShutdownAction"));
                        container.InitializeProperty("AutomaticShutdownAction", val);
                        val = HyperVManager.ConvertToLegacyAction(Utils.GetPropertyValue<int>(item, "AutomaticStartupAction"));
                        container.InitializeProperty("AutomaticStartupAction", val);
                        container.InitializeProperty("StartupDelay", SecondsFromCIMDateTime(item["AutomaticStartupActionDelay"]));
                        container.InitializeProperty(item, "SnapshotDataRoot", "SnapshotDataRoot");
                        container.InitializeProperty(item, "SwapFileDataRoot", "SwapFileDataRoot");
                        container.InitializeProperty(item, "ConfigurationDataRoot", "ConfigurationDataRoot");
                        container.InitializeProperty(HyperVManager.propertyNotes, string.Join(Environment.NewLine, Utils.GetPropertyValue<string[]>(item, HyperVManager.propertyNotes) ?? new string[0]));

                        // System services collection is initially cleared.
                        BitArray availableComponents = new BitArray(integrationComponentData.Length);
                        availableComponents.SetAll(false);                        
                        
                        // Check availability of each component.
                        using (ManagementObjectCollection components =
                             item.GetRelated(
                                "CIM_ResourceAllocationSettingData",
                                "Msvm_VirtualSystemSettingDataComponent",
                                null,
                                null,
                                "PartComponent",
                                "GroupComponent",
                                false,
                                null))
                        {
                            // Obtain whole collection of resource allocation settings, regardless the amount
                            // of resources each item defines: just to obtain which class is a component.
                            foreach (ManagementBaseObject rasd in components)
                            {
                                // Check availability of individual components by matching the class path
                                // against the integrationComponentData list.

                                string classPath = rasd.ClassPath.Path;
                                if (!string.IsNullOrEmpty(classPath))
                                {
                                    for (int i = 0; i < HyperVManager.integrationComponentData.Length; i++)
                                    {
                                        // The match is by substring of the class path, so a class
                                        // that contains several entries sets each of the matching
                                        // bits.
                                        if (classPath.Contains(HyperVManager.integrationComponentData[i]))
                                        { 
                                            // 2 means enabled, 3 - disabled.
                                            bool available = (ushort)rasd["EnabledState"] == (ushort)EnabledState.Enabled;
                                            availableComponents.Set(i, available);
                                        }
                                    }
                                }
                            }
                        }

                        container.InitializeProperty("OfferedServices", availableComponents);

                        container.InitializeProperty("Generation", this.GetVMGeneration(item));
                        break;
                        }
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Obtains VM generation given its settings data object.
        /// </summary>
        /// <param name="settings">An Msvm_VirtualSystemSettingData instance.</param>
        /// <returns>1 for legacy, 2 for generation 2 (native) VMs.</returns>
        private uint GetVMGeneration(ManagementObject settings)
        {
            string subType;
            // The subtype property is read only on 6.3 and later; older hosts always report
            // generation 1.
            if (FunctionalityLevel.Level >= HyperVVersion.HV20012R2)
            {
                subType = Utils.GetPropertyValue<string>(settings, HyperVManager.virtualSystemSubTypeProperty);
                if (string.Equals(subType, "Microsoft:Hyper-V:SubType:2", StringComparison.OrdinalIgnoreCase))
                {
                    return 2;
                }
            }

            return 1;
        }

        /// <summary>
        /// Sets general settings of the virtual machine.
        /// </summary>
        /// <param name="container">A container with new settings.</param>
        /// <param name="context">Additional context.</param>
        /// <param name="errors">An output string to put error descriptions, if any.</param>
        /// <returns>True if operation is successful.</returns>
        private bool SetGuestGeneralV3(ManagementPropertyContainer container, object context, out string errors)
        {
            errors = String.Empty;
            bool result = false;

            if (container == null)
            {
                ExceptionPolicy.RaiseException(new ArgumentNullException("container"));
            }

            if (String.IsNullOrEmpty(container.Id))
            {
                ExceptionPolicy.RaiseException(new ArgumentException("Invalid object id", "container"));
            }            

            lock (container.SyncRoot)
            {
                using (ManagementObject settingsData = this.GetSystemSettingsDataV3(container.Id))
                {
                    settingsData["AutomaticShutdownAction"] = HyperVManager.ConvertFromLegacyAction(container.GetProperty("AutomaticShutdownAction"));
                    settingsData["AutomaticStartupAction"] = HyperVManager.ConvertFromLegacyAction(container.GetProperty("AutomaticStartupAction"));
                    // StartupDelay must be stored in the container as a boxed long, or this cast
                    // throws.
                    settingsData["AutomaticStartupActionDelay"] = CIMDateTimeFromSeconds((long)container.GetProperty("StartupDelay"));
                    settingsData["SnapshotDataRoot"] = container.GetProperty("SnapshotDataRoot");
                    settingsData["SwapFileDataRoot"] = container.GetProperty("SwapFileDataRoot");
                    settingsData["ElementName"] = container.GetProperty("Name");
                    // Notes is written as a single-element string array, as the property is an
                    // array.
                    settingsData[HyperVManager.propertyNotes] = new string[] { container.GetProperty(HyperVManager.propertyNotes) as string };
                    // The local copy is updated first; the host applies the change only through
                    // ModifySystemSettingsV3 below.
                    settingsData.Put();
                    
                    if(!this.ModifySystemSettingsV3(settingsData, ref errors))
                    {
                        return false;
                    }

                    using (ManagementObject computerSystem = GetComputerSystem(container.Id))
                    {                    
                        // The bit order must match integrationComponentData, the same order used
                        // when the bits were read.
                        BitArray servicesOffered = 
                            (BitArray)container.GetProperty("OfferedServices");
                        
                        // Get associated objects.
                        using (ManagementObjectCollection assocSystems = settingsData.GetRelated())
                        {
                            foreach (ManagementBaseObject rasd in assocSystems)
                            {
                                // Try to find out in the array of component data string values, which might define the type of service (this item) by matching a substring.
                                string classPath = rasd.ClassPath.Path;
                                if (!string.IsNullOrEmpty(classPath))
                                {
                                    for(int i = 0; i < HyperVManager.integrationComponentData.Length; i++)
                                    {
                                        // If found a match, modify the component's enabled state.
                                        if(classPath.Contains(HyperVManager.integrationComponentData[i]))
                                        {
                                            // Each matching component is modified on its own; on
                                            // the first failure the method returns, and components
                                            // already changed stay changed.
                                            rasd["EnabledState"] = servicesOffered.Get(i) ?
                                                (int)EnabledState.Enabled :
                                                (int)EnabledState.Disabled;

                                            // Convert the resource setting to an array of strings to pass to modifying method.
                                            string[] resources = new string[] { rasd.GetText(TextFormat.CimDtd20)};
                                            result = ModifyResourceSettings(
                                                VirtualSystemService,
                                                resources,
                                                ref errors);

                                            if (!result)
                                            {
                                                return false;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Adds a virtual machine snapshot.
        /// </summary>
        /// <param name="container">A container with virtual machine data.</param>
        /// <param name="errors">An output string to put error descriptions, if any.</param>
        /// <returns>True if the operation has been carried out successfully.</returns>
        private bool AddSnapshotV3(ManagementPropertyContainer container, out string errors)
        {
            errors = String.Empty;

            // The instance path is resolved once and cached on the container for later calls.
            if (String.IsNullOrEmpty(container.InstancePath))
            {
                container.InstancePath = this.GetInstancePath(container);
            }

            if (String.IsNullOrEmpty(container.InstancePath))
            {
                Tracer.TraceError("HyperVManager.AddSnapshotV3: failed to obtain Msvm_ComputerSystem");
                return false;
            }

            bool ret = false;

            using (ManagementObject vsms = this.GetManagementService(HyperVManager.snapshotServiceClassName, this.Scope))
            {                
                using (ManagementBaseObject inPars = vsms.GetMethodParameters(HyperVManager.createSnapshotMethod))
                {
                    // Assign input parameters
                    inPars["AffectedSystem"] = container.InstancePath;
                    // A full snapshot is requested.
                    inPars["SnapshotType"] = HyperVManager.SnapshotType.FullSnapshot;

                    // Execute method
                    using (ManagementBaseObject outPars = vsms.InvokeMethod(HyperVManager.createSnapshotMethod, inPars, null))
                    {
                        // Check method results
                        if ((HyperVManager.ReturnCode)outPars[HyperVManager.returnValueParam] == HyperVManager.ReturnCode.Started)
                        {
                            ret = this.JobCompleted(outPars, ref errors);
                        }
                        else if ((HyperVManager.ReturnCode)outPars[HyperVManager.returnValueParam] == HyperVManager.ReturnCode.Completed)
                        {
                            ret = true;
                        }
                        else
                        {
                            ret = false;
                            // Unlike GenerateWwpn, errors is not filled from the output parameters
                            // on this path; only the trace records the code.
                            Tracer.TraceError("HyperVManager.AddSnapshotV3 failed, error code {0}", outPars[HyperVManager.returnValueParam]);
                        }
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// Applies a virtual machine snapshot.
        /// </summary>
        /// <param name="instanceId">A snapshot instance ID.</param>
        /// <param name="errors">An output string to put error descriptions, if any.</param>
        /// <returns>True if the operation has been carried out successfully.</returns>
        private bool ApplySnapshotV3(string instanceId, out string errors)
        {
            errors = String.Empty;
            bool ret = false;

            using (ManagementObject vsms = this.GetManagementService(HyperVManager.snapshotServiceClassName, this.Scope))
            {
                using (ManagementBaseObject inPars = vsms.GetMethodParameters(HyperVManager.applySnapshotMethod))
                {
                    // Assign input parameters
                    inPars["Snapshot"] = instanceId;

                    // Execute method
                    using (ManagementBaseObject outPars = vsms.InvokeMethod(HyperVManager.applySnapshotMethod, inPars, null))
                    {
                        // Check method results
                        if ((HyperVManager.ReturnCode)outPars[HyperVManager.returnValueParam] == HyperVManager.ReturnCode.Started)
                        {
                            ret = this.JobCompleted(outPars, ref errors);
                        }
                        else if ((HyperVManager.ReturnCode)outPars[HyperVManager.returnValueParam] == HyperVManager.ReturnCode.Completed)
                        {
                            ret = true;
                        }
                        else
                        {
                            ret = false;
                            Tracer.TraceError("HyperVManager.ApplySnapshotV3 failed, error code {0}", outPars[HyperVManager.returnValueParam]);
                        }
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// Deletes the virtual machine snapshot.
        /// </summary>
        /// <param name="instanceId">A snapshot instance ID.</param>
        /// <param name="errors">An output string to put error descriptions, if any.</param>
        /// <returns>True if the operation has been carried out successfully.</returns>
        private bool DeleteSnapshotV3(string instanceId, out string errors)
        {
            errors = String.Empty;
            bool ret = false;

            using (ManagementObject vsms = this.GetManagementService(HyperVManager.snapshotServiceClassName, this.Scope))
            {
                using (ManagementBaseObject inPars = vsms.GetMethodParameters(HyperVManager.destroySnapshotMethod))
                {
                    // Assign input parameters
                    inPars["AffectedSnapshot"] = instanceId;

                    // Execute method
                    using (ManagementBaseObject outPars = vsms.InvokeMethod(HyperVManager.destroySnapshotMethod, inPars, null))
                    {
                        // Check method results
                        if ((HyperVManager.ReturnCode)outPars[HyperVManager.returnValueParam] == HyperVManager.ReturnCode.Started)
                        {
                            ret = this.JobCompleted(outPars, ref errors);
                        }
                        else if ((HyperVManager.ReturnCode)outPars[HyperVManager.returnValueParam] == HyperVManager.ReturnCode.Completed)
                        {
                            ret = true;
                        }
                        else
                        {
                            ret = false;
                            Tracer.TraceError("HyperVManager.DeleteSnapshotV3 failed, error code {0}", outPars[HyperVManager.returnValueParam]);
                        }
                    }
                }
            }

            return ret;
        }

#endregion
        
        #region Private Methods
        /// <summary>
        /// Fills in virtual disk information.
        /// </summary>
        /// <param name="imageManagementService">An instance of image management service.</param>
        /// <param name="diskInfo">A disk information object to fill with data.</param>
        /// <param name="path">A path to the virtual disk file.</param>
        /// <param name="errors">A string to put error descriptions, if any.</param>
        /// <returns>True, if successful.</returns>
        private bool GetDiskFileSize(ManagementObject imageManagementService, VirtualDiskInformation diskInfo, string path, ref string errors)
        {
            using (ManagementBaseObject inPars = imageManagementService.GetMethodParameters(HyperVManager.getVirtualHardDiskStateMethod))
            {
                // Assign input parameter
                inPars["Path"] = path;
                using (ManagementBaseObject outPars = imageManagementService.InvokeMethod(HyperVManager.getVirtualHardDiskStateMethod, inPars, null))
                {
                    bool res = false;
                    if ((HyperVManager.ReturnCode)outPars[HyperVManager.returnValueParam] == HyperVManager.ReturnCode.Started)
                    {
                        res = this.JobCompleted(outPars, ref errors);
                    }
                    else if ((HyperVManager.ReturnCode)outPars[HyperVManager.returnValueParam] == HyperVManager.ReturnCode.Completed)
                    {
                        res = true;
                    }
                    else
                    {
                        res = false;
                        Tracer.TraceError("HyperVManager.GetDiskFileSize failed, error code {0}", outPars[HyperVManager.returnValueParam]);
                        // The error text is taken only when the call neither completed nor started
                        // a job.
                        errors = outPars[HyperVManager.errorDescription] as string;
                    }

                    if (!res)
                    {
                        return false;
                    }

                    // Disk details are filled only from the State text that the host returns, and
                    // only after the call succeeded.
                    return HyperVManager.UpdateDiskInfo(diskInfo, outPars["State"] as string, ref errors);
                }
            }
        }

        /// <summary>
        /// Validates a differencing virtual hard disk chain.
        /// </summary>
        /// <param name="imageManagementService">An instance of image management service.</param>
        /// <param name="path">A Parent diif path.</param>
        /// <param name="diskInfo">A disk info object to store results.</param>
        /// <returns>True, if this method has succeeded.</returns>
        private bool ValidateDiffVHD(ManagementObject imageManagementService, string path, VirtualDiskInformation diskInfo)
        {
            if (imageManagementService == null || String.IsNullOrEmpty(path) || diskInfo == null)
            {
                return false;
            }

            bool ret = false;
            using (ManagementBaseObject inPars = imageManagementService.GetMethodParameters(HyperVManager.validateVirtualHardDiskMethod))
            {
                // Assign input parameters
                inPars["Path"] = path;

                // Execute method
                using (ManagementBaseObject outPars = imageManagementService.InvokeMethod(HyperVManager.validateVirtualHardDiskMethod, inPars, null))
                {
                    // Check method results
                    if ((HyperVManager.ReturnCode)outPars[HyperVManager.returnValueParam] == HyperVManager.ReturnCode.Started)
                    {
                        // The job is awaited without collecting an error text, so only the outcome
                        // is kept.
                        ret = this.JobCompleted(outPars);
                    }
                    else if ((HyperVManager.ReturnCode)outPars[HyperVManager.returnValueParam] == HyperVManager.ReturnCode.Completed)
                    {
                        ret = true;
                    }
                    else
                    {
                        ret = false;
                        Tracer.TraceError("HyperVManager.ValidateDiffVHD failed, error code {0}", outPars[HyperVManager.returnValueParam]);
                    }
                }
            }

            if (!ret)
            {
                // Any failure, including an unexpected return code, marks the chain as broken;
                // success never clears a flag that was set earlier.
                diskInfo.IsDiffChainIsBroken = true;
            }

            return ret;
        }
        #endregion
    }
}
