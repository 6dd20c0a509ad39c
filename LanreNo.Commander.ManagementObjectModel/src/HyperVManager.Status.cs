/*
 * Reads and writes the state of a Hyper-V guest through WMI: general settings, live status and
 * summary data, asynchronous jobs, replication settings and statistics, and installed integration
 * services. Most methods take a ManagementPropertyContainer, reject a null container or empty Id
 * through ExceptionPolicy, lock the container's SyncRoot and publish results with
 * InitializeProperty, so readers and writers of one container are serialized. SetGuestGeneral and
 * GetGuestStatus hand off to V3 variants when IsHyperV3() is true, and GetAsyncTasks adds
 * migration jobs on such hosts. Replication calls that return ReturnCode.Started are checked
 * through JobCompleted, while Completed counts as immediate success.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Management;
using LanreNo.Diagnostic;
using LanreNo.Diagnostic.ExceptionHandling;
using System.Linq;
using System.Collections;

namespace LanreNo.Commander.ManagementObjectModel
{
    partial class HyperVManager
    {
        /// <summary>
        /// Pushes the container's general settings to the guest in three steps: global settings
        /// (automatic actions, startup delay, snapshot folder), then the setting data (name and
        /// notes), then the enabled state of each integration component. The first step that fails
        /// returns false, with errors filled by ModifySystemSettings or ModifySystemResources.
        /// Steps that have already been applied are not rolled back.
        /// </summary>
        public bool SetGuestGeneral(ManagementPropertyContainer container, object context, out string errors)
        {
            // The version check comes before argument validation, so on V3 hosts the handling of a
            // null container or empty Id is left to SetGuestGeneralV3.
            if (IsHyperV3())
            {
                return SetGuestGeneralV3(container, context, out errors);
            }
            // The out parameter is assigned here so that every later return path leaves it set,
            // even when nothing fails.
            errors = string.Empty;
            if (container == null)
            {
                ExceptionPolicy.RaiseException(new ArgumentNullException("container"));
            }
            if (string.IsNullOrEmpty(container.Id))
            {
                ExceptionPolicy.RaiseException(new ArgumentException("Invalid object id", "container"));
            }
            bool retval = false;
            // The lock is held across all three modification steps, so a concurrent GetGuestStatus
            // on the same container cannot read between them.
            lock (container.SyncRoot)
            {
                using (System.Management.ManagementObject vm = GetComputerSystem(container.Id))
                using (ManagementObject settingsData = GetSystemSettingsData(container.Id))
                {
                    // The global setting data is found through the computer system object. Name
                    // and notes are written to the separate settingsData instance below.
                    using (ManagementObject globalSettingsData = GetSystemDevice(vm, "Msvm_VirtualSystemGlobalSettingData"))
                    {
                        globalSettingsData["AutomaticShutdownAction"] = container.GetProperty("AutomaticShutdownAction");
                        globalSettingsData["AutomaticStartupAction"] = container.GetProperty("AutomaticStartupAction");
                        // StartupDelay must be stored in the container as a boxed long, because
                        // unboxing an object to long throws InvalidCastException for any other
                        // numeric type. The value in seconds is turned into a CIM datetime before
                        // it is assigned.
                        globalSettingsData["AutomaticStartupActionDelay"] = CIMDateTimeFromSeconds((long)container.GetProperty("StartupDelay"));
                        globalSettingsData["SnapshotDataRoot"] = container.GetProperty("SnapshotDataRoot");
                        // Put() writes the edited instance through WMI. After that, its WMI DTD
                        // 2.0 text is what ModifySystemSettings receives as the settings to apply.
                        globalSettingsData.Put();
                        retval = ModifySystemSettings(VirtualSystemService, vm, globalSettingsData.GetText(System.Management.TextFormat.WmiDtd20), ref errors);
                        if (!retval)
                        {
                            return false;
                        }
                    }
                    // Setting data item.

                    settingsData["ElementName"] = container.GetProperty("Name");
                    // The propertyNotes field is used both as the WMI property name and as the
                    // container key, so the two names must match.
                    settingsData[propertyNotes] = container.GetProperty(propertyNotes);

                    settingsData.Put();
                    // When this second call fails, false is returned before any integration
                    // component is touched, but the global settings from the first step are
                    // already applied.
                    retval = ModifySystemSettings(VirtualSystemService, vm, settingsData.GetText(System.Management.TextFormat.WmiDtd20), ref errors);
                    if (!retval)
                    {
                        return false;
                    }
                    // Integration components.

                    var serviceFlags = (BitArray)container.GetProperty("OfferedServices");
                    // Bit j of OfferedServices controls the component whose class path contains
                    // integrationComponentData[j]. The bit array must be at least as long as that
                    // table, since BitArray.Get throws for an index past its length. GetRelated
                    // collects the resource allocation entries linked to the settings, with the
                    // settings as GroupComponent.
                    using (System.Management.ManagementObjectCollection components = settingsData.GetRelated("CIM_ResourceAllocationSettingData", "Msvm_VirtualSystemSettingDataComponent", null, null, "PartComponent", "GroupComponent", false, null))
                    {
                        foreach (System.Management.ManagementBaseObject component in components)
                        {
                            // Components are matched by a substring of their class path, and an
                            // entry with an empty path is skipped.
                            string path = component.ClassPath.Path;
                            if (string.IsNullOrEmpty(path))
                                continue;
                            for (int j = 0; j < integrationComponentData.Length; j++)
                            {
                                if (path.Contains(integrationComponentData[j]))
                                {
                                    // A set bit yields EnabledState 2 and a clear bit yields 3.
                                    // For example, if bit 1 is false, the component matching
                                    // integrationComponentData[1] gets 3.
                                    component["EnabledState"] = serviceFlags.Get(j) ? 2 : 3;
                                    // Each matching component is sent on its own as a one-element
                                    // CimDtd20 array. A path that contains several table entries
                                    // is sent once for each match.
                                    string[] xmlResourceData = new[] { component.GetText(System.Management.TextFormat.CimDtd20) };
                                    retval = ModifySystemResources(VirtualSystemService, vm.Path.Path, xmlResourceData, ref errors);
                                    if (!retval)
                                    {
                                        return false;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            // When no component matches, retval still holds the true result of the settings call.
            return retval;
        }

        /// <summary>
        /// Finds the guest by Name, copies its name, state, health and first operational status,
        /// then looks up its setting data and calls the summary-information method for memory,
        /// thumbnail, heartbeat, tasks and related data. Returns false when the setting data or the
        /// service is missing, or when the summary call returns nonzero. Returns true when no guest
        /// matches the Id, in which case nothing is set.
        /// </summary>
        public bool GetGuestStatus(ManagementPropertyContainer container, object context)
        {
            if (IsHyperV3())
            {
                return GetGuestStatusV3(container, context);
            }
            if (container == null)
            {
                ExceptionPolicy.RaiseException(new ArgumentNullException("container"));
            }
            if (string.IsNullOrEmpty(container.Id))
            {
                ExceptionPolicy.RaiseException(new ArgumentException("Invalid object id", "container"));
            }
            lock (container.SyncRoot)
            {
                ushort[] operationalStatus = null;
                // Backslashes are escaped before quotes, so the backslash added in front of each
                // quote is not doubled again. For example, a'b becomes a\'b inside the WQL
                // literal. The same escaped Id is reused for the second query.
                string escapedId = (container.Id ?? string.Empty).Replace("\\", "\\\\").Replace("'", "\\'");
                ObjectQuery query = new ObjectQuery(string.Format("SELECT * FROM Msvm_ComputerSystem WHERE Name='{0}'", escapedId));
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(this.Scope, query))
                {
                    foreach (System.Management.ManagementObject item in searcher.Get())
                    {
                        using (item)
                        {
                            container.InitializeProperty(item, "ElementName", "Name");
                            container.InitializeProperty(item, "EnabledState", "State");
                            container.InitializeProperty(item, "HealthState", "HealthState");
                            // The operational status array is kept outside the loops because the
                            // status-description fallback further down reads it again.
                            operationalStatus = (ushort[])item["OperationalStatus"];
                            if (operationalStatus != null)
                            {
                                container.InitializeProperty("Status", operationalStatus[0]);
                            }
                            // Only the path of the first matching setting data instance is kept.
                            // The loop breaks after one item, and the path is the input to the
                            // summary call.
                            query = new ObjectQuery(string.Format("SELECT * FROM MsVM_VirtualSystemSettingData WHERE systemName='{0}' AND SettingType = 3", escapedId));
                            string settingDataPath = null;
                            using (ManagementObjectSearcher settingDataSearcher = new ManagementObjectSearcher(this.Scope, query))
                            {
                                foreach (System.Management.ManagementObject item1 in settingDataSearcher.Get())
                                {
                                    using (item1)
                                    {
                                        settingDataPath = item1.Path.Path;
                                        break;
                                    }
                                }
                            }
                            if (string.IsNullOrEmpty(settingDataPath))
                            {
                                // Without setting data the summary call cannot be made. Properties
                                // already copied from the computer system stay in the container.
                                Tracer.TraceError("HyperVManager.GetGuestStatus: failed to obtain virtual system settings data instance for VM.");
                                return false;
                            }
                            if (VirtualSystemService == null)
                            {
                                Tracer.TraceError("HyperVManager.GetGuestStatus: failed to obtain VirtualSystemManagementService.");
                                return false;
                            }
                            // Each call gets its own parameter object, so concurrent callers on
                            // different containers do not share input.
                            using (System.Management.ManagementBaseObject summaryParameters = VirtualSystemService.GetMethodParameters(getSummaryInformationMethod))
                            {
                            // The method expects an array of setting data paths, so the single
                            // path is wrapped.
                            summaryParameters[settingDataParam] = new[] { settingDataPath };
                            // These codes decide what each returned summary entry holds. Keep them
                            // in step with the properties read from info below.
                            summaryParameters[requestedInformationParam] = new uint[] { 2, 6, 102, 103, 104, 105, 106, 108, 112 };
                            using (System.Management.ManagementBaseObject summaryResult = VirtualSystemService.InvokeMethod(getSummaryInformationMethod, summaryParameters, null))
                            {
                                // Any nonzero return value is treated as failure. Unlike the
                                // replication calls, no started-job path is handled here.
                                if ((uint)summaryResult[returnValueParam] != 0)
                                {
                                    Tracer.TraceError("HyperVManager.GetGuestStatus: failed to retreive summary information, result code = {0}", summaryResult[returnValueParam]);
                                    return false;
                                }
                                // Only the first summary entry is used, because the break at the
                                // end of the loop body stops after one entry.
                                System.Management.ManagementBaseObject[] summaryInformation = (System.Management.ManagementBaseObject[])summaryResult[summaryInformationParam];
                                foreach (System.Management.ManagementBaseObject info in summaryInformation)
                                {
                                    using (info)
                                    {
                                        container.InitializeProperty("CreationTime", DateTimeFromCIMDateTime(info["CreationTime"]));
                                        container.InitializeProperty(info, thumbnailImageProperty, "MediumThumbnailImage");
                                        container.InitializeProperty(info, "ProcessorLoadHistory", "ProcessorLoadHistory");
                                        // A cached Memory object is reused, so fields not
                                        // refreshed here (MemoryAvailable before SP1) keep their
                                        // earlier values rather than resetting to zero.
                                        Memory mem = container.GetCachedProperty("Memory") as Memory ?? new Memory();
                                        mem.MemoryUsage = Utils.GetPropertyValue<ulong>(info, "MemoryUsage");
                                        if (this.IsSP1OrHigher)
                                        {
                                            mem.MemoryAvailable = Utils.GetPropertyValue<int>(info, "MemoryAvailable");
                                        }
                                        container.InitializeProperty("Memory", mem);
                                        container.InitializeProperty(info, "Heartbeat", "Heartbeat");
                                        container.InitializeProperty(info, "UpTime", "UpTime");
                                        container.InitializeProperty(info, "GuestOperatingSystem", "GuestOperatingSystem");
                                        string statusDescription = string.Empty;
                                        // HasAsyncTasks is true only when the entry carries at
                                        // least one task, whatever state those tasks are in.
                                        System.Management.ManagementBaseObject[] tasks = info["AsynchronousTasks"] as System.Management.ManagementBaseObject[];
                                        if (tasks != null && tasks.Length > 0)
                                        {
                                            container.InitializeProperty("HasAsyncTasks", true);
                                            foreach (System.Management.ManagementBaseObject task in tasks)
                                            {
                                                using (task)
                                                {
                                                    // Only running tasks produce text, and with several
                                                    // running tasks the last one wins. For example, a
                                                    // running task at 40% gives "Description (40%)",
                                                    // while at 0% it gives the bare description.
                                                    if (task != null && Utils.GetPropertyValue<JobState>(task, jobStateProperty) == JobState.Running)
                                                    {
                                                        ushort progress = Utils.GetPropertyValue<ushort>(task, "PercentComplete");
                                                        if (progress > 0)
                                                        {
                                                            statusDescription = string.Format("{0} ({1}%)", task["Description"], progress);
                                                        }
                                                        else
                                                        {
                                                            statusDescription = task["Description"] as string;
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                        else
                                        {
                                            container.InitializeProperty("HasAsyncTasks", false);
                                        }
                                        // The guest's own StatusDescriptions are a fallback used
                                        // only when no running task supplied text and the first
                                        // operational status is not 2.
                                        if (string.IsNullOrEmpty(statusDescription) && operationalStatus != null && operationalStatus.Length > 0 && operationalStatus[0] != 2)
                                        {
                                            // This reads from item, the computer system, not from
                                            // the summary entry.
                                            string[] statusDescriptions = Utils.GetPropertyValue<string[]>(item, "StatusDescriptions");
                                            if (statusDescriptions != null && statusDescriptions.Length > 0)
                                            {
                                                statusDescription = statusDescriptions[0];
                                            }
                                        }
                                        // The description is always written, so an empty string
                                        // replaces a stale message from an earlier refresh.
                                        container.InitializeProperty("StatusDescription", statusDescription);
                                        break;
                                    }
                                }
                            }
                            }
                            // Only the first computer system matching the Name is processed.
                            break;
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Gets the async errors for the current HyperV manager
        /// </summary>
        public JobStatusDescriptor[] GetAsyncErrors()
        {
            // Returns null, not an empty array, when no task tracker exists.
            if (taskTracker != null)
                return taskTracker.GetErrors();

            else return null;
        }

        /// <summary>
        /// Lists the jobs related to the guest through concreteJobsClass and filters them by type
        /// and state. TaskType.Unknown matches any type. A null or empty include or exclude array
        /// imposes no restriction.
        /// </summary>
        public AsyncTask[] GetAsyncTask(string guestId, TaskType taskType, JobState[] includeState, JobState[] excludeState)
        {
            List<AsyncTask> result = new List<AsyncTask>();

            bool includeStateDefined = includeState != null && includeState.Length > 0;
            bool excludeStateDefined = excludeState != null && excludeState.Length > 0;

            // The caller's guestId is passed to GetComputerSystem as given, with no check for an
            // empty id here.
            using (ManagementObject computerSystem = GetComputerSystem(guestId))
            using (ManagementObjectCollection concreteJobs = computerSystem.GetRelated(concreteJobsClass))
            {
                foreach (ManagementObject concreteJob in concreteJobs)
                {
                    using (concreteJob)
                    {
                        if (taskType != TaskType.Unknown
                            && Utils.GetPropertyValue<TaskType>(concreteJob, jobTypeProperty) != taskType)
                        {
                            continue;
                        }

                        bool stateMatches;
                        if (!includeStateDefined && !excludeStateDefined)
                        {
                            // State check argument is skipped if both arrays are not defined.

                            stateMatches = true;
                        }
                        else
                        {
                            JobState state = Utils.GetPropertyValue<JobState>(concreteJob, jobStateProperty);

                            // A job passes when its state appears in includeState (if given) and
                            // does not appear in excludeState (if given). For example, include
                            // {Running} with exclude null keeps only running jobs, and include
                            // null with exclude {Completed} keeps everything except completed
                            // jobs.
                            stateMatches =
                                (!includeStateDefined
                                 || Array.Exists(includeState, s => s == state))
                                &&
                                (!excludeStateDefined
                                 || !Array.Exists(excludeState, s => s == state));
                        }
                        if (!stateMatches)
                        {
                            continue;
                        }

                        // TaskType and Scheduled are set after construction. ScheduledStartTime is
                        // read as object so that it reaches DateTimeFromCIMDateTime without a type
                        // conversion.
                        result.Add
                            (new AsyncTask
                                 (Utils.GetPropertyValue<string>(concreteJob, "InstanceID")
                                  , Utils.GetPropertyValue<string>(concreteJob, "Caption")
                                  , Utils.GetPropertyValue<string>(concreteJob, "Description")
                                  , Utils.GetPropertyValue<string>(concreteJob, errorDescription)
                                  , DateTimeFromCIMDateTime(concreteJob["StartTime"])
                                  , Utils.GetPropertyValue<ushort>(concreteJob, "PercentComplete")
                                  , Utils.GetPropertyValue<ushort>(concreteJob, "ErrorCode")
                                  , Utils.GetPropertyValue<JobState>(concreteJob, jobStateProperty)
                                  )
                                {
                                    TaskType = Utils.GetPropertyValue<TaskType>(concreteJob, jobTypeProperty),
                                    Scheduled = DateTimeFromCIMDateTime(Utils.GetPropertyValue<object>(concreteJob, "ScheduledStartTime")),
                                }
                            );
                    }
                }
            }

            return result.ToArray();
        }

        /// <summary>
        /// Requests termination of each starting or running job of exactly this type.
        /// TaskType.Unknown is not a wildcard here. The first refused request returns false and
        /// leaves later jobs untouched. True is returned when every request succeeds or no job
        /// matches, and errors stays empty either way.
        /// </summary>
        public bool CancelAsyncTask(string guestId, TaskType taskType, out string errors)
        {
            errors = string.Empty;

            using (ManagementObject computerSystem = GetComputerSystem(guestId))
            using (ManagementObjectCollection concreteJobs = computerSystem.GetRelated(concreteJobsClass))
            {
                foreach (ManagementObject concreteJob in concreteJobs)
                {
                    using (concreteJob)
                    {
                        JobState state = Utils.GetPropertyValue<JobState>(concreteJob, jobStateProperty);
                        if (state == JobState.Starting
                            || state == JobState.Running)
                        {
                            TaskType jobType = Utils.GetPropertyValue<TaskType>(concreteJob, jobTypeProperty);
                            if (jobType == taskType && !RequestJobTermination(concreteJob))
                            {
                                return false;
                            }
                        }
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Cancels one task by looking it up with its ClassName and InstanceId. Returns false when
        /// ClassName is empty, when nothing matches, or when the match is neither starting nor
        /// running. Otherwise returns the result of the termination request.
        /// </summary>
        public bool CancelAsyncTask(AsyncTask task, out string errors)
        {
            errors = string.Empty;

            if (string.IsNullOrEmpty(task.ClassName))
                return false;

            // Only InstanceID is escaped, as in GetGuestStatus. ClassName goes into the FROM
            // clause unchanged, so it must already be a valid WQL class name.
            ObjectQuery query = new ObjectQuery(string.Format("SELECT * FROM {0} WHERE InstanceID='{1}'", task.ClassName, (task.InstanceId ?? string.Empty).Replace("\\", "\\\\").Replace("'", "\\'")));
            // A non-rewindable enumeration is read forward once, which is all this single pass
            // needs.
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(this.Scope, query, new EnumerationOptions { Rewindable = false }))
            {
                foreach (ManagementObject concreteJob in searcher.Get())
                {
                    using (concreteJob)
                    {
                        JobState state = Utils.GetPropertyValue<JobState>(concreteJob, jobStateProperty);
                        if (state == JobState.Starting
                            || state == JobState.Running)
                        {
                            return RequestJobTermination(concreteJob);
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Validates the id, then dispatches to the extended lookup or to the one-argument overload
        /// for the primary relationship.
        /// </summary>
        public ReplicationSettings GetReplicationSettings(string systemId, bool isForExtendedReplication)
        {
            if (string.IsNullOrEmpty(systemId))
            {
                ExceptionPolicy.RaiseException(new ArgumentException("Invalid object id", "systemId"));
            }

            if (isForExtendedReplication)
            {
                return GetExtendedReplicationSettings(systemId);
            }

            return GetReplicationSettings(systemId);
        }

        public bool GetReplicationData(ManagementPropertyContainer container, object context)
        {
            if (container == null)
            {
                ExceptionPolicy.RaiseException(new ArgumentNullException("container"));
            }
            if (string.IsNullOrEmpty(container.Id))
            {
                ExceptionPolicy.RaiseException(new ArgumentException("Invalid object id", "container"));
            }

            lock (container.SyncRoot)
            {
                // Calls the one-argument overload directly, which skips the empty-id check of the
                // two-argument version. That is acceptable here because the Id was just validated.
                container.InitializeProperty("ReplicationSettings", this.GetReplicationSettings(container.Id));
            }

            return true;
        }

        public bool GetExtendedReplicationData(ManagementPropertyContainer container, object context)
        {
            if (container == null)
            {
                ExceptionPolicy.RaiseException(new ArgumentNullException("container"));
            }
            if (string.IsNullOrEmpty(container.Id))
            {
                ExceptionPolicy.RaiseException(new ArgumentException("Invalid object id", "container"));
            }

            lock (container.SyncRoot)
            {
                ReplicationSettings settings = GetExtendedReplicationSettings(container.Id);

                container.InitializeProperty("ExtendedReplicationSettings", settings);
            }

            return true;
        }

        /// <summary>
        /// Both public setters share the four-argument SetReplicationData, which differs only in
        /// the extended flag.
        /// </summary>
        public bool SetReplicationData(ManagementPropertyContainer container, object context, out string errors)
        {
            return SetReplicationData(container, context, false, out errors);
        }

        public bool SetExtendedReplicationData(ManagementPropertyContainer container, object context, out string errors)
        {
            return SetReplicationData(container, context, true, out errors);
        }

        /// <summary>
        /// Builds replication statistics from the guest's replication properties and its failover
        /// setting data, then calls the statistics method and keeps at most two parsed instances.
        /// On failure it returns false and leaves the container's previous ReplicationStatistics
        /// untouched.
        /// </summary>
        public bool GetReplicationStatistics(ManagementPropertyContainer container, object context)
        {
            if (container == null)
            {
                ExceptionPolicy.RaiseException(new ArgumentNullException("container"));
            }
            if (string.IsNullOrEmpty(container.Id))
            {
                ExceptionPolicy.RaiseException(new ArgumentException("Invalid object id", "container"));
            }

            bool success = false;
            lock (container.SyncRoot)
            {
                ReplicationStatistics statistics = new ReplicationStatistics
                                                       {
                                                           VirtualSystemId = container.Id
                                                       };

                using (System.Management.ManagementObject vm = GetComputerSystem(container.Id))
                using (System.Management.ManagementObject settings = GetFailoverReplicationSettingData(container.Id, false))
                {
                    // These fields are read before the method call, so a failed call throws them
                    // away together with the partial statistics object.
                    statistics.ReplicationMode = Utils.GetPropertyValue<ReplicationMode>(vm, "ReplicationMode");
                    statistics.ReplicationState = Utils.GetPropertyValue<ReplicationState>(vm, replicationStateProperty);
                    statistics.LastCrashConsistentReplicationTime = DateTimeFromCIMString(Utils.GetPropertyValue<string>(vm, "LastReplicationTime"));
                    statistics.PrimaryConnection = Utils.GetPropertyValue<string>(settings, primaryConnectionPointProperty);
                    statistics.RecoveryConnection = Utils.GetPropertyValue<string>(settings, recoveryConnectionPointProperty);
                    statistics.RecoveryConnectionPort = Utils.GetPropertyValue<ushort>(settings, recoveryServerPortNumberProperty);

                    using (System.Management.ManagementBaseObject parameters = ReplicationService.GetMethodParameters(getReplicationStatisticsMethod))
                    {
                        parameters["ComputerSystem"] = vm;
                        using (System.Management.ManagementBaseObject invokeResult = ReplicationService.InvokeMethod(getReplicationStatisticsMethod, parameters, null))
                        {
                            string jobErrors = string.Empty;
                            // Started means an asynchronous job was created and JobCompleted
                            // decides the outcome. Completed means the call finished
                            // synchronously, and any other code is traced and treated as failure.
                            if ((HyperVManager.ReturnCode)invokeResult[returnValueParam] == HyperVManager.ReturnCode.Started)
                            {
                                success = JobCompleted(invokeResult, ref jobErrors);
                            }
                            else if ((HyperVManager.ReturnCode)invokeResult[returnValueParam] == HyperVManager.ReturnCode.Completed)
                            {
                                success = true;
                            }
                            else
                            {
                                success = false;
                                Tracer.TraceError("HyperVManager.GetReplicationStatistics failed, error code {0}",
                                                  invokeResult[returnValueParam]);
                            }
                            if (!success)
                            {
                                return false;
                            }

                            // Each string is parsed by GetReplicationStatisticsInstance, and
                            // strings that yield null are dropped. When none parse, Statistics
                            // stays unset. For example, three parsed instances leave the first
                            // two, and one leaves one.
                            var statisticsXml = Utils.GetPropertyValue<string[]>(invokeResult, "ReplicationStatistics");
                            if (null != statisticsXml && 0 < statisticsXml.Length)
                            {
                                List<ReplicationStatisticsInstance> statisticsList = new List<ReplicationStatisticsInstance>(statisticsXml.Length);
                                foreach (string statisticsXmlData in statisticsXml)
                                {
                                    ReplicationStatisticsInstance instance = GetReplicationStatisticsInstance(statisticsXmlData);
                                    if (null != instance)
                                    {
                                        statisticsList.Add(instance);
                                    }
                                }
                                if (0 < statisticsList.Count)
                                {
                                    // Only first two instances are taken.

                                    statistics.Statistics = statisticsList.Take(Math.Min(2, statisticsList.Count)).ToArray();
                                }
                            }
                        }
                    }
                }

                container.InitializeProperty("ReplicationStatistics", statistics);
            }

            return true;
        }

        /// <summary>
        /// The extended counterpart of GetReplicationStatistics works from the extended replication
        /// relationship and its replica system rather than the guest itself. It returns false when
        /// no relationship exists or the call fails.
        /// </summary>
        public bool GetExtendedReplicationStatistics(ManagementPropertyContainer container, object context)
        {
            if (container == null)
            {
                ExceptionPolicy.RaiseException(new ArgumentNullException("container"));
            }
            if (string.IsNullOrEmpty(container.Id))
            {
                ExceptionPolicy.RaiseException(new ArgumentException("Invalid object id", "container"));
            }

            System.Management.ManagementObject replica = null;
            bool success = false;
            // The relationship lookup runs before the container lock is taken, so it is not
            // serialized with other calls on this container.
            using (System.Management.ManagementObject replicationRelationship = GetReplicationRelationship(container.Id, true, out replica))
            {
                if (null == replicationRelationship)
                {
                    return false;
                }

                lock (container.SyncRoot)
                {
                    ReplicationStatistics statistics = new ReplicationStatistics
                                                           {
                                                               VirtualSystemId = container.Id
                                                           };

                    // The replica returned through the out parameter is disposed by this using,
                    // together with the parameter object.
                    using (replica)
                    using (System.Management.ManagementBaseObject parameters = ReplicationService.GetMethodParameters(getReplicationStatisticsExMethod))
                    {
                        parameters["ComputerSystem"] = replica;
                        // The relationship is passed as CimDtd20 text, while the replica goes in
                        // as the object itself.
                        parameters[replicationRelationshipParam] = replicationRelationship.GetText(System.Management.TextFormat.CimDtd20);
                        
                        using (System.Management.ManagementBaseObject invokeResult = ReplicationService.InvokeMethod(getReplicationStatisticsExMethod, parameters, null))
                        {
                            string jobErrors = string.Empty;
                            if ((HyperVManager.ReturnCode)invokeResult[returnValueParam] == HyperVManager.ReturnCode.Started)
                            {
                                success = JobCompleted(invokeResult, ref jobErrors);
                            }
                            else if ((HyperVManager.ReturnCode)invokeResult[returnValueParam] == HyperVManager.ReturnCode.Completed)
                            {
                                success = true;
                            }
                            else
                            {
                                success = false;
                                Tracer.TraceError("HyperVManager.GetExtendedReplicationStatistics failed, error code {0}",
                                                  invokeResult[returnValueParam]);
                            }
                            if (!success)
                            {
                                return false;
                            }

                            var statisticsXml = Utils.GetPropertyValue<string[]>(invokeResult, "ReplicationStatistics");
                            if (null != statisticsXml && 0 < statisticsXml.Length)
                            {
                                List<ReplicationStatisticsInstance> statisticsList = new List<ReplicationStatisticsInstance>(statisticsXml.Length);
                                foreach (string statisticsXmlData in statisticsXml)
                                {
                                    ReplicationStatisticsInstance instance = GetReplicationStatisticsInstance(statisticsXmlData);
                                    if (null != instance)
                                    {
                                        statisticsList.Add(instance);
                                    }
                                }
                                if (0 < statisticsList.Count)
                                {
                                    // Only first two instances are taken.

                                    statistics.Statistics = statisticsList.Take(Math.Min(2, statisticsList.Count)).ToArray();
                                }
                            }

                        }

                        // Unlike the non-extended method, mode, state and time are read after the
                        // call. State and last replication time come from the relationship, not
                        // from the replica.
                        statistics.ReplicationMode = Utils.GetPropertyValue<ReplicationMode>(replica, "ReplicationMode");
                        statistics.ReplicationState = Utils.GetPropertyValue<ReplicationState>(replicationRelationship, replicationStateProperty);
                        statistics.LastCrashConsistentReplicationTime = DateTimeFromCIMString(Utils.GetPropertyValue<string>(replicationRelationship, "LastReplicationTime"));
                        // Connection details come from the first related failover setting
                        // instance. Without one, they keep their default values.
                        using (ManagementObjectCollection settings = replicationRelationship.GetRelated(failoverReplicationSettingDataClass))
                        {
                            foreach (ManagementObject item in settings)
                            {
                                using (item)
                                {
                                    statistics.PrimaryConnection = Utils.GetPropertyValue<string>(item, primaryConnectionPointProperty);
                                    statistics.RecoveryConnection = Utils.GetPropertyValue<string>(item, recoveryConnectionPointProperty);
                                    statistics.RecoveryConnectionPort = Utils.GetPropertyValue<ushort>(item, recoveryServerPortNumberProperty);
                                    break;
                                }
                            }
                        }
                    }

                    container.InitializeProperty("ExtendedReplicationStatistics", statistics);
                }
            }

            return true;
        }

        /// <summary>
        /// In the extended case this delegates to ResetReplicationStatisticsEx. Otherwise it calls
        /// the reset method and, on success, reloads the statistics so the container reflects the
        /// reset values. Only that reload validates the container and takes its lock.
        /// </summary>
        public bool ResetReplicationStatistics(ManagementPropertyContainer container, bool forExtendedReplication)
        {
            if (forExtendedReplication)
            {
                return this.ResetReplicationStatisticsEx(container, true);
            }

            bool success = false;
            using (System.Management.ManagementObject vm = GetComputerSystem(container.Id))
            using (System.Management.ManagementBaseObject parameters = ReplicationService.GetMethodParameters(resetReplicationStatisticsMethod))
            {
                parameters["ComputerSystem"] = vm;
                using (System.Management.ManagementBaseObject invokeResult = ReplicationService.InvokeMethod(resetReplicationStatisticsMethod, parameters, null))
                {
                    string jobErrors = string.Empty;
                    if ((HyperVManager.ReturnCode)invokeResult[returnValueParam] == HyperVManager.ReturnCode.Started)
                    {
                        success = JobCompleted(invokeResult, ref jobErrors);
                    }
                    else if ((HyperVManager.ReturnCode)invokeResult[returnValueParam] == HyperVManager.ReturnCode.Completed)
                    {
                        success = true;
                    }
                    else
                    {
                        success = false;
                        Tracer.TraceError("HyperVManager.ResetReplicationStatisticsfailed, error code {0}",
                                          invokeResult[returnValueParam]);
                    }
                }
            }

            if (!success)
            {
                return false;
            }

            // Refreshing here means a successful reset also replaces the container's
            // ReplicationStatistics. The result of that refresh becomes the return value.
            return GetReplicationStatistics(container, null);
        }

        /// <summary>
        /// Calls the summary-information method for the instance's setting data and turns every
        /// asynchronous task in every summary entry into an AsyncTask. Returns null when the
        /// service is missing or the call returns nonzero, and otherwise a read-only list that may
        /// be empty.
        /// </summary>
        public ReadOnlyCollection<AsyncTask> GetAsyncTasks(string instanceId)
        {
            if (string.IsNullOrEmpty(instanceId))
            {
                ExceptionPolicy.RaiseException(new ArgumentException("Invalid instanceId", "instanceId"));
            }
            List<AsyncTask> result = new List<AsyncTask>();

            if (VirtualSystemService == null)
            {
                Tracer.TraceError("HyperVManager.GetAsyncTasks: failed to obtain VirtualSystemManagementService.");
                return null;
            }

            using (System.Management.ManagementObject settingsData = GetSystemSettingsData(instanceId))
            using (System.Management.ManagementBaseObject parameters = VirtualSystemService.GetMethodParameters(getSummaryInformationMethod))
            {
                parameters[settingDataParam] = new[] { settingsData.Path.Path };
                // Only code 108 is requested, and AsynchronousTasks is the only field read from
                // each entry.
                parameters[requestedInformationParam] = new uint[] { 108 };

                using (System.Management.ManagementBaseObject summaryResult = VirtualSystemService.InvokeMethod(getSummaryInformationMethod, parameters, null))
                {
                    if ((uint)summaryResult[returnValueParam] != 0)
                    {
                        Tracer.TraceError("HyperVManager.GetAsyncTasks: failed to retreive summary information, result code = {0}", summaryResult[returnValueParam]);
                        return null;
                    }
                    System.Management.ManagementBaseObject[] summaryInformation = (System.Management.ManagementBaseObject[])summaryResult[summaryInformationParam];
                    // Unlike GetGuestStatus, every summary entry is walked, and entries without
                    // tasks are skipped.
                    foreach (System.Management.ManagementBaseObject si in summaryInformation)
                    {
                        System.Management.ManagementBaseObject[] tasks = si["AsynchronousTasks"] as System.Management.ManagementBaseObject[];
                        if (tasks == null || tasks.Length <= 0)
                            continue;
                        foreach (System.Management.ManagementBaseObject task in tasks)
                        {
                            using (task)
                            {
                                // Each task is tagged with concreteJobsClass as its ClassName, so
                                // that CancelAsyncTask(AsyncTask) can query it by class and
                                // InstanceID.
                                result.Add(new AsyncTask(Utils.GetPropertyValue<string>(task, "InstanceID")
                                                         , Utils.GetPropertyValue<string>(task, "Caption")
                                                         , Utils.GetPropertyValue<string>(task, "Description")
                                                         , Utils.GetPropertyValue<string>(task, errorDescription)
                                                         , DateTimeFromCIMDateTime(task["StartTime"])
                                                         , Utils.GetPropertyValue<ushort>(task, "PercentComplete")
                                                         , Utils.GetPropertyValue<ushort>(task, "ErrorCode")
                                                         , Utils.GetPropertyValue<JobState>(task, jobStateProperty))
                                               {
                                                   ClassName = concreteJobsClass,
                                               });
                            }
                        }
                    }
                }
            }

            // On V3 hosts, migration jobs are appended to the same list after the summary tasks.
            if (IsHyperV3())
                GetMigrationJobs(instanceId, result);

            return result.AsReadOnly();
        }



        /// <summary>
        /// Stores the BitArray returned by the string overload under InstalledServices while
        /// holding the container lock.
        /// </summary>
        public bool GetInstalledServices(ManagementPropertyContainer container, object context)
        {
            if (container == null)
            {
                ExceptionPolicy.RaiseException(new ArgumentNullException("container"));
            }
            if (string.IsNullOrEmpty(container.Id))
            {
                ExceptionPolicy.RaiseException(new ArgumentException("Invalid object id", "container"));
            }

            lock (container.SyncRoot)
            {
                BitArray services = GetInstalledServices(container.Id);

                container.InitializeProperty("InstalledServices", services);
            }

            return true;

        }

    }
}
