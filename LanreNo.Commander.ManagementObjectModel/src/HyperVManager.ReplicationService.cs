/*
 * Reads and changes Hyper-V replication through WMI, and runs the steps of a planned failover.
 * Settings are read from the VM's computer system, or on HV20012R2 and later from its replication
 * relationship, plus the related failover replication setting data, into a ReplicationSettings
 * object. Writes edit that setting data and send it to the replication service as CIM XML text.
 * Most invocations read the return code the same way: Started means an asynchronous job that
 * JobCompleted waits on, Completed means synchronous success, and any other code is a traced
 * failure. The three planned-failover steps share one FailoverOperationContext and replace its
 * BackgroundJob at each step: prerequisite check, synced replication, then failing over to the
 * replica.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Management;
using LanreNo.Commander.ManagementObjectModel.AssemblyResources;
using LanreNo.Diagnostic;
using LanreNo.Diagnostic.ExceptionHandling;
using System.Runtime.InteropServices;
using System.Collections;
using System.IO;

namespace LanreNo.Commander.ManagementObjectModel
{
    public sealed partial class HyperVManager : IDisposable
    {
        #region Public methods

        #region Replication Service

        /// <summary>
        /// Removes a primary server authorization entry.
        /// </summary>
        /// <returns>True if succeeded.</returns>
        private bool RemoveReplicationAuthorizationEntry(ReplicationAuthorizationSetting setting, ref string errors)
        {
            // A null entry means there is nothing to remove, so it counts as success.
            if (setting == null)
            {
                return true;
            }

            bool result;

            // Parameters come from the replication service's definition of the remove method, and
            // only the allowed primary host field is filled in.
            using (ManagementBaseObject methodParams = ReplicationService.GetMethodParameters(removeAuthorizationEntryMethod))
            {
                methodParams["AllowedPrimaryHostSystem"] = setting.AllowedPrimaryServer;

                using (ManagementBaseObject returnParams = ReplicationService.InvokeMethod(removeAuthorizationEntryMethod, methodParams, null))
                {
                    // Started hands the WMI job to JobCompleted, which waits for it and may write
                    // into errors. Completed means the call finished synchronously.
                    if ((ReturnCode)returnParams[returnValueParam] == ReturnCode.Started)
                    {
                        result = JobCompleted(returnParams, ref errors);
                    }
                    else if ((ReturnCode)returnParams[returnValueParam] == ReturnCode.Completed)
                    {
                        result = true;
                    }
                    else
                    {
                        // Unlike the other replication calls, this branch leaves errors unchanged
                        // and only traces the return code.
                        result = false;
                        Tracer.TraceError("HyperVManager.RemoveReplicationAuthorizationEntryfailed, error code {0}", returnParams[returnValueParam]);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Returns true as soon as the VM has at least one Msvm_ReplicaSystemDependency
        /// relationship. A null VM or no such relationship gives false.
        /// </summary>
        private bool GetGuestHasTestReplica(ManagementObject vmObj)
        {
            if (vmObj == null)
            {
                return false;
            }

            using (ManagementObjectCollection objs = vmObj.GetRelationships("Msvm_ReplicaSystemDependency"))
            {
                foreach (ManagementBaseObject obj in objs)
                {
                    // The loop returns on its first element, so that element is disposed here and
                    // the collection by the outer using.
                    using (obj)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Gets the replication setting for a virtual machine specified by its GUID.
        /// </summary>
        /// <param name="systemId">The virtual machine GUID.</param>
        /// <returns>Replication settings.</returns>
        private ReplicationSettings GetReplicationSettings(string systemId)
        {
            // The id is escaped before it is embedded in the WQL string, so a quote in it cannot
            // end the literal early.
            ObjectQuery q = new ObjectQuery(string.Format("SELECT * FROM Msvm_ComputerSystem WHERE Name='{0}'", EscapeWqlValue(systemId)));
            ReplicationSettings settings = null;

            // Forward-only enumeration is enough because only the first matching system is read.
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(Scope, q, new EnumerationOptions() { Rewindable = false }))
            {
                // System must exist.
                foreach (ManagementObject systemObj in searcher.Get())
                {
                    using (systemObj)
                    {
                        // Settings are created only when the system exists; if the query finds
                        // nothing, the method returns null.
                        settings = new ReplicationSettings() { VirtualSystemId = systemId };
                        ReplicationMode mode = Utils.GetPropertyValue<ReplicationMode>(systemObj, "ReplicationMode");
                        settings.ReplicationMode = mode;
                        settings.ReplicationState = Utils.GetPropertyValue<ReplicationState>(systemObj, replicationStateProperty);

                        // The test-replica lookup runs only for Recovery or ExtendedReplica VMs.
                        // Short-circuiting skips the WMI relationship query in every other mode.
                        settings.HasTestReplica = (mode == ReplicationMode.Recovery || mode == ReplicationMode.ExtendedReplica) && GetGuestHasTestReplica(systemObj);

                        if (settings.ReplicationMode != ReplicationMode.None)
                        {
                            // On HV20012R2 and later the setting data is reached through the
                            // primary (non-extended) relationship object; on earlier levels it is
                            // related to the computer system directly. If no relationship is
                            // found, the overload gets null and returns false, leaving those
                            // fields at their defaults.
                            if (FunctionalityLevel.Level >= HyperVVersion.HV20012R2)
                            {
                                using (ManagementObject repObj = GetReplicationRelationship(systemObj, false))
                                {
                                    GetReplicationSettings(repObj, settings);
                                }
                            }
                            else
                            {
                                GetReplicationSettings(systemObj, settings);
                            }
                        }

                        // Only the first matching system is used.
                        break;
                    }
                }
            }

            return settings;
        }

        /// <summary>
        /// Builds settings for the extended relationship (InstanceID ending in \1). It returns null
        /// when that relationship is absent or the level is below HV20012R2.
        /// </summary>
        private ReplicationSettings GetExtendedReplicationSettings(string systemId)
        {
            ReplicationSettings settings = null;
            ManagementObject systemObj = null;

            using (ManagementObject repObj = GetReplicationRelationship(systemId, true, out systemObj))
            {
                if (systemObj != null)
                {
                    systemObj.Dispose();
                }

                if (repObj == null)
                {
                    return null;
                }

                using (systemObj)
                {
                    // The mode is fixed to Recovery and the flag is marked extended, because these
                    // settings describe the extended leg rather than the VM's own mode. Its state
                    // comes from the relationship object.
                    settings = new ReplicationSettings() { VirtualSystemId = systemId, ReplicationMode = ReplicationMode.Recovery, IsExtendedReplication = true };
                    settings.ReplicationState = Utils.GetPropertyValue<ReplicationState>(repObj, replicationStateProperty);
                    GetReplicationSettings(repObj, settings);
                }
            }

            return settings;
        }

        /// <summary>
        /// Copies the fields of the first related failover replication setting data instance into
        /// settings and returns true. A null argument or no related instance returns false and
        /// leaves settings unchanged.
        /// </summary>
        private bool GetReplicationSettings(ManagementObject vmObj, ReplicationSettings settings)
        {
            if (vmObj == null || settings == null)
            {
                return false;
            }

            using (ManagementObjectCollection replicationSettings = vmObj.GetRelated(failoverReplicationSettingDataClass))
            {
                foreach (ManagementObject setting in replicationSettings)
                {
                    using (setting)
                    {
                        settings.AuthenticationType = Utils.GetPropertyValue<ReplicationAuthentication>(setting, HyperVManager.AuthenticationTypeProperty);
                        settings.PrimaryConnection = Utils.GetPropertyValue<string>(setting, HyperVManager.primaryConnectionPointProperty);
                        settings.RecoveryConnection = Utils.GetPropertyValue<string>(setting, HyperVManager.recoveryConnectionPointProperty);
                        settings.RecoveryConnectionPort = Utils.GetPropertyValue<ushort>(setting, HyperVManager.recoveryServerPortNumberProperty);
                        settings.ApplicationConsistentSnapshotInterval = Utils.GetPropertyValue<int>(setting, HyperVManager.applicationConsistentSnapshotIntervalProperty);

                        settings.CompressData = Utils.GetPropertyValue<bool>(setting, HyperVManager.compressionEnabledProperty);
                        // ReplicationInterval is read only on HV20012R2 and later; on earlier
                        // levels it keeps its existing value.
                        if (FunctionalityLevel.Level >= HyperVVersion.HV20012R2)
                        {
                            settings.ReplicationInterval = Utils.GetPropertyValue<ushort>(setting, HyperVManager.replicationIntervalProperty);
                        }
                        settings.RecoveryWindow = Utils.GetPropertyValue<ushort>(setting, HyperVManager.recoveryWindowProperty);
                        settings.CertificateThumbPrint = Utils.GetPropertyValue<string>(setting, CertificateThumbPrintProperty);
                        settings.IncludedDisksPaths = Utils.GetPropertyValue<string[]>(setting, includedDisksProperty);

                        settings.AutoResynchronizeEnabled = Utils.GetPropertyValue<bool>(setting, autoResynchronizeEnabledProperty);
                        // The resynchronize window bounds are DMTF interval strings
                        // (ddddddddhhmmss.mmmmmm:000). For example, 00000000020000.000000:000
                        // converts to a TimeSpan of 2 hours.
                        settings.AutoResynchronizeIntervalStart = ManagementDateTimeConverter.ToTimeSpan(Utils.GetPropertyValue<string>(setting, autoResynchronizeIntervalStartProperty));
                        settings.AutoResynchronizeIntervalEnd = ManagementDateTimeConverter.ToTimeSpan(Utils.GetPropertyValue<string>(setting, autoResynchronizeIntervalEndProperty));
                        // Returning inside the loop means any further setting data instances are
                        // ignored.
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Sets the replication settings using a virtual machine configuration.
        /// </summary>
        /// <param name="container">The virtual machine configuration.</param>
        /// <param name="errors">Reference parameter for storing error message in case failed operation.</param>
        /// <returns>True if succeeded.</returns>
        private bool SetReplicationData(ManagementPropertyContainer container, object context, bool isExtended, out string errors)
        {
            // Errors is set first so it is defined on every return path, including success.
            errors = string.Empty;

            if (container == null)
            {
                ExceptionPolicy.RaiseException(new ArgumentNullException("container"));
            }

            bool result = false;

            // The container's SyncRoot is held for the whole read-modify-invoke sequence, so the
            // settings read here stay consistent with other users who lock the same container.
            lock (container.SyncRoot)
            {
                // The isExtended flag picks both the container property the settings come from and
                // which setting data object (primary or extended) is edited below.
                ReplicationSettings settings = container.GetProperty(isExtended ? "ExtendedReplicationSettings" : "ReplicationSettings") as ReplicationSettings;
                if (string.IsNullOrEmpty(container.Id) || settings == null)
                {
                    ExceptionPolicy.RaiseException(new ArgumentException("Invalid VM", "container"));
                }

                // The existing setting data is fetched and changed in place, so properties not
                // written below keep their current values when it is sent back.
                using (ManagementObject systemObj = GetComputerSystem(container.Id))
                using (ManagementBaseObject methodParams = ReplicationService.GetMethodParameters(modifyReplicationSettingsMethod))
                using (ManagementObject replObj = GetFailoverReplicationSettingData(container.Id, isExtended))
                {
                    replObj[AuthenticationTypeProperty] = settings.AuthenticationType;
                    replObj[recoveryConnectionPointProperty] = settings.RecoveryConnection;
                    replObj[recoveryServerPortNumberProperty] = settings.RecoveryConnectionPort;
                    replObj[applicationConsistentSnapshotIntervalProperty] = settings.ApplicationConsistentSnapshotInterval;
                    replObj[compressionEnabledProperty] = settings.CompressData;
                    replObj[recoveryWindowProperty] = settings.RecoveryWindow;
                    replObj[CertificateThumbPrintProperty] = settings.CertificateThumbPrint;
                    // A null IncludedDisks leaves the existing disk list as it is. Otherwise each
                    // disk's Path is copied in order; for example, two disks give a two-element
                    // array.
                    if (settings.IncludedDisks != null)
                    {
                        string[] paths = new string[settings.IncludedDisks.Length];
                        for(int i=0; i<settings.IncludedDisks.Length; i++)
                        {
                            paths[i] = settings.IncludedDisks[i].Path;
                        }
                        replObj[includedDisksProperty] = paths;
                    }

                    replObj[autoResynchronizeEnabledProperty] = settings.AutoResynchronizeEnabled;
                    // These are the inverse of the read side's conversion: TimeSpans go back to
                    // DMTF interval strings.
                    replObj[autoResynchronizeIntervalStartProperty] = ManagementDateTimeConverter.ToDmtfTimeInterval(settings.AutoResynchronizeIntervalStart);
                    replObj[autoResynchronizeIntervalEndProperty] = ManagementDateTimeConverter.ToDmtfTimeInterval(settings.AutoResynchronizeIntervalEnd);

                    if (FunctionalityLevel.Level >= HyperVVersion.HV20012R2)
                    {
                        // A zero interval is not written, so the existing interval stays. The
                        // property is only touched on HV20012R2 and later.
                        if (settings.ReplicationInterval > 0)
                        {
                            replObj[replicationIntervalProperty] = settings.ReplicationInterval;
                        }
                    }

                    methodParams["ComputerSystem"] = systemObj;
                    // The setting data is passed as embedded-instance text in CIM DTD 2.0 XML
                    // rather than as an object reference.
                    methodParams[replicationSettingDataParam] = replObj.GetText(TextFormat.CimDtd20);

                    using (ManagementBaseObject returnParams = ReplicationService.InvokeMethod(modifyReplicationSettingsMethod, methodParams, null))
                    {
                        if ((ReturnCode)returnParams[returnValueParam] == ReturnCode.Started)
                        {
                            result = JobCompleted(returnParams, ref errors);
                        }
                        else if ((ReturnCode)returnParams[returnValueParam] == ReturnCode.Completed)
                        {
                            result = true;
                        }
                        else
                        {
                            result = false;
                            // On failure the caller gets the service's error description through
                            // errors, as well as the false result.
                            errors = Utils.GetPropertyValue<string>(returnParams, errorDescription);
                            Tracer.TraceError("HyperVManager.SetReplicationData failed, error code {0}", returnParams[returnValueParam]);
                        }
                    }
                }
            }

            return result;
        }

        private bool StartReplication(ManagementObject systemObj, ReplicationSettings settings, ref string errors)
        {
            // Null arguments return false without touching errors.
            if (systemObj == null || settings == null)
            {
                return false;
            }

            bool result = false;

            using (ManagementBaseObject methodParams = ReplicationService.GetMethodParameters(startReplicationMethod))
            {
                // StartTime is sent only for the two scheduled methods, and the export location
                // only for Offline.
                if (settings.InitialReplicationMethod == InitialReplicationMethod.OnlineScheduled || settings.InitialReplicationMethod == InitialReplicationMethod.OnlineUseBackupCopyScheduled)
                {
                    methodParams["StartTime"] = ManagementDateTimeConverter.ToDmtfDateTime(settings.StartTime);
                }
                else if (settings.InitialReplicationMethod == InitialReplicationMethod.Offline)
                {
                    methodParams["InitialReplicationExportLocation"] = settings.InitialReplicationExportLocation;
                }

                // The initial replication type is chosen as follows: Online and OnlineScheduled
                // map to OverNetwork, the two backup-copy variants map to UsingBackup, and Offline
                // maps to Export. Any other method sets no type. For example,
                // OnlineUseBackupCopyScheduled sends both StartTime and UsingBackup.
                if (settings.InitialReplicationMethod == InitialReplicationMethod.Online || settings.InitialReplicationMethod == InitialReplicationMethod.OnlineScheduled)
                {
                    methodParams[initialReplicationTypeParam] = InitialReplicationType.OverNetwork;
                }
                else if (settings.InitialReplicationMethod == InitialReplicationMethod.OnlineUseBackupCopy || settings.InitialReplicationMethod == InitialReplicationMethod.OnlineUseBackupCopyScheduled)
                {
                    methodParams[initialReplicationTypeParam] = InitialReplicationType.UsingBackup;
                }
                else if (settings.InitialReplicationMethod == InitialReplicationMethod.Offline)
                {
                    methodParams[initialReplicationTypeParam] = InitialReplicationType.Export;
                }

                methodParams["ComputerSystem"] = systemObj;

                using (ManagementBaseObject returnParams = ReplicationService.InvokeMethod(startReplicationMethod, methodParams, null))
                {
                    if ((ReturnCode)returnParams[returnValueParam] == ReturnCode.Started)
                    {
                        result = JobCompleted(returnParams, ref errors);
                    }
                    else if ((ReturnCode)returnParams[returnValueParam] == ReturnCode.Completed)
                    {
                        result = true;
                    }
                    else
                    {
                        result = false;
                        errors = Utils.GetPropertyValue<string>(returnParams, errorDescription);
                        Tracer.TraceError("HyperVManager.StartReplication: failed to start replication, error code {0}", returnParams[returnValueParam]);
                    }
                }
            }

            return result;
        }

        private static bool IsHostAllowed(string fqdn, string netbiosName, ReadOnlyCollection<ReplicationAuthorizationSetting> authorizationSettings)
        {
            // Static check of whether a host matches the authorization list. It returns false when
            // there is no list or no FQDN.
            if (authorizationSettings == null || string.IsNullOrEmpty(fqdn))
            {
                return false;
            }

            // If management server added to the authorization list with auto nameing '*', then all hosts are allowed.
            bool isAllHostsAllowed = authorizationSettings.FirstOrDefault(s => string.Equals(s.AllowedPrimaryServer, "*", StringComparison.OrdinalIgnoreCase)) != null;
            if (isAllHostsAllowed)
            {
                return true;
            }

            // "*.domain.com"
            string wildCardDomain = "*";
            // The wildcard is built from the first dot, so host.corp.example gives *.corp.example,
            // and only that immediate parent domain is tried. With no dot, or a dot at index 0, it
            // stays *, which was already checked above.
            int dotPos = fqdn.IndexOf('.');
            if (dotPos > 0)
            {
                wildCardDomain += fqdn.Substring(dotPos);
            }

            foreach (ReplicationAuthorizationSetting setting in authorizationSettings)
            {
                // All comparisons ignore case. The NetBIOS name is tried only when it is supplied.
                if (string.Equals(setting.AllowedPrimaryServer, fqdn, StringComparison.OrdinalIgnoreCase) ||
                    (netbiosName != null && string.Equals(setting.AllowedPrimaryServer, netbiosName, StringComparison.OrdinalIgnoreCase)) ||
                    string.Equals(setting.AllowedPrimaryServer, wildCardDomain, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        private bool PlannedFailoverPreReqsCheck(FailoverOperationContext context)
        {
            // First planned-failover step. It installs a fresh BackgroundJob with no WMI job and
            // reports progress at 10, 40 and 100. A false from ReportBackgroundJobProgress ends
            // the step with false.
            if (context == null || context.ReplicationSettings == null)
            {
                return false;
            }

            context.BackgroundJob = new BackgroundJob(null) { Worker = context.Worker };
            context.BackgroundJob.Status = Resource.PreReqCheckAction;
            if (!ReportBackgroundJobProgress(context.BackgroundJob, 10))
                return false;

            using(ManagementObject obj = GetComputerSystem(context.ReplicationSettings.VirtualSystemId))
            {
                // The VM must be Off before a planned failover; otherwise the job's error text is
                // set and the step fails.
                if(Utils.GetPropertyValue<GuestState>(obj, "EnabledState") != GuestState.Off)
                {
                    context.BackgroundJob.Errors = Resource.InvalidVMStateForPlannedFailover;
                    return false;
                }
            }
            if (!ReportBackgroundJobProgress(context.BackgroundJob, 40))
                return false;

            // Without reversing direction, the power state is the only prerequisite.
            if (!context.ReverseReplicationDirection)
            {
                if (!ReportBackgroundJobProgress(context.BackgroundJob, 100))
                    return false;
                return true;
            }

            string recoveryServer;
            ushort allowedAuthTypes;
            // The recovery server name comes from the recovery host system property, falling back
            // to the recovery connection point. The relationship's authentication type is read as
            // a bit set.
            using (ManagementObject replSetting = GetFailoverReplicationSettingData(context.ReplicationSettings.VirtualSystemId, false))
            {
                recoveryServer = Utils.GetPropertyValue<string>(replSetting, HyperVManager.recoveryHostSystemProperty);
                if (string.IsNullOrEmpty(recoveryServer))
                {
                    recoveryServer = Utils.GetPropertyValue<string>(replSetting, HyperVManager.recoveryConnectionPointProperty);
                }

                allowedAuthTypes = Utils.GetPropertyValue<ushort>(replSetting, HyperVManager.AuthenticationTypeProperty);
            }

            if (recoveryServer == null)
            {
                context.BackgroundJob.Errors = Resource.InvalidReplicationConfigForPlannedFailover;
            }

            // The keys name the replication service settings to read, and the values are defaults
            // that GetReplicationServiceSetting is given to fill.
            Hashtable settings = new Hashtable();
            settings.Add(HyperVManager.EnableRecoveryServerProperty, false);
            settings.Add(HyperVManager.AllowedAuthenticationTypePropety, 0);

            // Reversal requires all of these on this host: the service settings were read, acting
            // as recovery server is enabled, the recovery server is in this host's authorization
            // list, and the auth bits overlap. For example, allowed types 3 and relationship type
            // 2 give 3 & 2 = 2, which passes, while 2 and 1 give 0, which fails.
            if (!GetReplicationServiceSetting(settings) || !(bool)settings[HyperVManager.EnableRecoveryServerProperty] || !IsHostAllowed(recoveryServer, null, GetReplicationAuthorizationSettings()) ||
                ((ushort)settings[HyperVManager.AllowedAuthenticationTypePropety] & allowedAuthTypes) == 0)
            {
                context.BackgroundJob.Errors = Resource.InvalidReplicationConfigForPlannedFailover;
                return false;
            }

            if (!ReportBackgroundJobProgress(context.BackgroundJob, 100))
                return false;
            return true;
        }

        private bool PlannedFailoverSynchedReplication(FailoverOperationContext context)
        {
            // Second planned-failover step. It asks the VM itself, not the replication service, to
            // move to SyncedReplicationComplete.
            if (context == null || context.ReplicationSettings == null)
            {
                return false;
            }

            context.BackgroundJob = new BackgroundJob(null) { Worker = context.Worker, Status = Resource.SyncReplicationAction};
            if (!ReportBackgroundJobProgress(context.BackgroundJob, 0))
                return false;

            bool result = false;
            using (ManagementObject systemObj = GetComputerSystem(context.ReplicationSettings.VirtualSystemId))
            using (ManagementBaseObject methodParams = systemObj.GetMethodParameters(requestReplicationStateChangeMethod))
            {
                methodParams["RequestedState"] = ReplicationState.SyncedReplicationComplete;
                using (ManagementBaseObject returnParams = systemObj.InvokeMethod(requestReplicationStateChangeMethod, methodParams, null))
                {
                    if ((ReturnCode)returnParams[returnValueParam] == ReturnCode.Started)
                    {
                        // For an asynchronous job, the context's job is replaced by one wrapping
                        // the returned parameters, so the wait and its errors go through
                        // context.BackgroundJob.
                        context.BackgroundJob = new BackgroundJob(returnParams) { Worker = context.Worker, Status = Resource.SyncReplicationAction };
                        result = JobCompleted(context.BackgroundJob);
                    }
                    else if ((ReturnCode)returnParams[returnValueParam] == ReturnCode.Completed)
                    {
                        result = true;
                    }
                    else
                    {
                        result = false;
                        context.BackgroundJob.Errors = Utils.GetPropertyValue<string>(returnParams, errorDescription);
                        Tracer.TraceError("HyperVManager.PlannedFailoverSynchedReplication: failed to initiate synced replication, error code {0}", returnParams[returnValueParam]);
                    }
                }
            }

            return result;
        }

        private bool PlannedFailoverFailToReplica(FailoverOperationContext context)
        {
            // Third step. It works on the recovery host through a second HyperVManager, where
            // primaryCs is the VM there with the same system id.
            if (context == null || context.ReplicationSettings == null)
            {
                return false;
            }

            context.BackgroundJob = new BackgroundJob(null) { Worker = context.Worker, Status = Resource.FailoverAction };
            if (!ReportBackgroundJobProgress(context.BackgroundJob, 0))
                return false;

            string perr = string.Empty;
            bool result = false;

            // Both objects are disposed when the step ends. A null manager yields a null system,
            // which is reported as an invalid configuration.
            using (HyperVManager recoveryMgr = GetRecoveryHyperVManager(context.ReplicationSettings))
            using (ManagementObject primaryCs = recoveryMgr == null ? null : recoveryMgr.GetComputerSystem(context.ReplicationSettings.VirtualSystemId))
            {
                if (primaryCs == null)
                {
                    context.BackgroundJob.Errors = Resource.InvalidReplicationConfigForPlannedFailover;
                    return false;
                }

                // Every system related through Msvm_ReplicaSystemDependency on the recovery host
                // is destroyed before the failover. The first failure stops the step with that
                // error.
                using (ManagementObjectCollection coll = primaryCs.GetRelated("Msvm_ComputerSystem", "Msvm_ReplicaSystemDependency", null, null, null, null, false, null))
                {
                    foreach (ManagementObject obj in coll)
                    {
                        using (obj)
                        {
                            if (!recoveryMgr.DestroyVirtualSystemV3(obj, out perr))
                            {
                                context.BackgroundJob.Errors = perr;
                                return false;
                            }
                        }
                    }
                }

                if (!ReportBackgroundJobProgress(context.BackgroundJob, 30))
                    return false;

                // Applies the replica's recovery point, with null snapshot setting data. The
                // result is checked afterwards at the reverse or start stage.
                using (ManagementBaseObject methodParams = recoveryMgr.ReplicationService.GetMethodParameters(applyReplicaSnapshotMethod))
                {
                    methodParams["ComputerSystem"] = primaryCs;
                    methodParams[snapshotSettingDataProperty] = null;
                    using (ManagementBaseObject returnParams = recoveryMgr.ReplicationService.InvokeMethod(applyReplicaSnapshotMethod, methodParams, null))
                    {
                        if ((ReturnCode)returnParams[returnValueParam] == ReturnCode.Started)
                        {
                            result = JobCompleted(returnParams, ref perr);
                            context.BackgroundJob.Errors = perr;
                        }
                        else if ((ReturnCode)returnParams[returnValueParam] == ReturnCode.Completed)
                        {
                            result = true;
                        }
                        else
                        {
                            result = false;
                            perr = Utils.GetPropertyValue<string>(returnParams, errorDescription);
                            context.BackgroundJob.Errors = perr;
                            Tracer.TraceError("HyperVManager.PlannedFailoverFailToReplica: failed to apply recovry point image, error code {0}", returnParams[returnValueParam]);
                        }
                    }
                }

                #region ReverseReplication
                // When reversing, the relationship's recovery connection point is overwritten with
                // its primary connection point before it is sent to the reverse method.
                if (context.ReverseReplicationDirection)
                {
                    context.BackgroundJob.Status = Resource.ReverseReplicationAction;
                    // A failed apply stops here when reversing, before the reverse call is made.
                    if (!result || !ReportBackgroundJobProgress(context.BackgroundJob, 60))
                        return false;

                    using (ManagementBaseObject methodParams = recoveryMgr.ReplicationService.GetMethodParameters(reverseReplicationRelationshipMethod))
                    using (ManagementObject replSetting = recoveryMgr.GetFailoverReplicationSettingData(context.ReplicationSettings.VirtualSystemId, false))
                    {
                        replSetting[recoveryConnectionPointProperty] = replSetting[primaryConnectionPointProperty];
                        methodParams["ComputerSystem"] = primaryCs;
                        methodParams[replicationSettingDataParam] = replSetting.GetText(TextFormat.CimDtd20);

                        using (ManagementBaseObject returnParams = recoveryMgr.ReplicationService.InvokeMethod(reverseReplicationRelationshipMethod, methodParams, null))
                        {
                            if ((ReturnCode)returnParams[returnValueParam] == ReturnCode.Started)
                            {
                                result = JobCompleted(returnParams, ref perr);
                            }
                            else if ((ReturnCode)returnParams[returnValueParam] == ReturnCode.Completed)
                            {
                                result = true;
                            }
                            else
                            {
                                result = false;
                                perr = Utils.GetPropertyValue<string>(returnParams, errorDescription);
                                Tracer.TraceError("HyperVManager.PlannedFailoverFailToReplica failed, error code {0}", returnParams[returnValueParam]);
                            }
                        }
                    }
                }
                #endregion

                context.BackgroundJob.Status = Resource.StartingReplicaVMAction;
                // Both paths meet here; a false result from apply or reverse stops before the VM
                // is started.
                if (!result || !ReportBackgroundJobProgress(context.BackgroundJob, 99))
                    return false;

                // Starting the replica treats Started the same as Completed; it does not wait for
                // the state-change job.
                if (context.StartReplica)
                {
                    using (ManagementBaseObject methodParams = primaryCs.GetMethodParameters(requestStateChangeMethod))
                    {
                        methodParams["RequestedState"] = GuestState.Running;

                        using (ManagementBaseObject returnParams = primaryCs.InvokeMethod(requestStateChangeMethod, methodParams, null))
                        {
                            if ((ReturnCode)returnParams[returnValueParam] == ReturnCode.Started)
                            {
                                result = true;
                            }
                            else if ((ReturnCode)returnParams[returnValueParam] == ReturnCode.Completed)
                            {
                                result = true;
                            }
                            else
                            {
                                result = false;
                                perr = Utils.GetPropertyValue<string>(returnParams, errorDescription);
                                Tracer.TraceError("HyperVManager.PlannedFailoverFailToReplica failed, error code {0}", returnParams[returnValueParam]);
                            }
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Get HyperVManager object for recovery site.
        /// </summary>
        private HyperVManager GetRecoveryHyperVManager(ReplicationSettings settings)
        {
            // Opens a new HyperVManager on the recovery connection point of the VM's primary
            // setting data, and the caller must dispose it. A null argument or an empty connection
            // point returns null.
            if (settings == null)
            {
                return null;
            }

            string server;
            using (ManagementObject replSetting = GetFailoverReplicationSettingData(settings.VirtualSystemId, false))
            {
                server = Utils.GetPropertyValue<string>(replSetting, recoveryConnectionPointProperty);
            }

            if (string.IsNullOrEmpty(server))
            {
                return null;
            }

            return new HyperVManager(server, null, null);
        }

        private bool ResetReplicationStatisticsEx(ManagementPropertyContainer container, bool isExtendedReplication)
        {
            // Resets replication statistics for the primary or extended relationship, then
            // refreshes the container's statistics through the matching getter only if the reset
            // succeeded.
            bool result = false;
            ManagementObject systemObj = null;

            // The relationship and its computer system are resolved together. When no relationship
            // is found, systemObj is already null and disposed.
            using (ManagementObject replObj = GetReplicationRelationship(container.Id, isExtendedReplication, out systemObj))
            {
                if (replObj == null)
                {
                    return false;
                }

                using (systemObj)
                using (ManagementBaseObject methodParams = ReplicationService.GetMethodParameters(resetReplicationStatisticsExMethod))
                {
                    methodParams["ComputerSystem"] = systemObj;
                    // The relationship is sent as embedded-instance XML text, just as setting data
                    // is sent elsewhere in this class.
                    methodParams[replicationRelationshipParam] = replObj.GetText(TextFormat.CimDtd20);


                    using (ManagementBaseObject returnParams = ReplicationService.InvokeMethod(resetReplicationStatisticsExMethod, methodParams, null))
                    {
                        string errors = string.Empty;
                        if ((ReturnCode)returnParams[returnValueParam] == ReturnCode.Started)
                        {
                            result = JobCompleted(returnParams, ref errors);
                        }
                        else if ((ReturnCode)returnParams[returnValueParam] == ReturnCode.Completed)
                        {
                            result = true;
                        }
                        else
                        {
                            result = false;
                            Tracer.TraceError("HyperVManager.ResetReplicationStatisticsEx, error code {0}", returnParams[returnValueParam]);
                        }
                    }
                }

                if (result)
                {
                    // The final result reflects the statistics refresh, so a successful reset
                    // followed by a failed refresh returns false.
                    result = isExtendedReplication ? GetExtendedReplicationStatistics(container, null) : GetReplicationStatistics(container, null);
                }
            }

            return result;
        }

        /// <summary>
        /// Gets the system's replication relationship and associated computer system for it.
        /// </summary>
        /// <param name="systemId">The virtual machine name (GUID).</param>
        /// <param name="systemObj">Out parameter returning the computer system for the replication relationship.
        /// It is a valid out parameter only if the function succeeds.</param>
        /// <returns>The replication relationship object on success. Otherwise, NULL.</returns>
        private ManagementObject GetReplicationRelationship(string systemId, bool isExtended, out ManagementObject systemObj)
        {
            // The out value is cleared first so that every failure path returns null for it.
            systemObj = null;

            // Relationship objects are only looked up on HV20012R2 and later.
            if (string.IsNullOrEmpty(systemId) || FunctionalityLevel.Level < HyperVVersion.HV20012R2)
            {
                return null;
            }

            systemObj = GetComputerSystem(systemId);

            // The InstanceID suffix selects the leg: \0 is the primary relationship and \1 the
            // extended one. Objects that do not match are disposed, while the matching object and
            // systemObj pass to the caller to dispose.
            using (ManagementObjectCollection repRelatedObjs = systemObj.GetRelated("Msvm_ReplicationRelationship"))
            {
                foreach (ManagementObject obj in repRelatedObjs)
                {
                    string instanceID = Utils.GetPropertyValue<string>(obj, "InstanceID");
                    if ((isExtended && instanceID.EndsWith(@"\1")) || (!isExtended && instanceID.EndsWith(@"\0")))
                    {
                        return obj;
                    }
                    else
                    {
                        obj.Dispose();
                    }
                }
            }

            // No match was found, so the system object is released here rather than handed back.
            systemObj.Dispose();
            systemObj = null;
            return null;
        }

        /// <summary>
        /// Gets the replication relationship of the input system.
        /// </summary>
        /// <param name="systemObj">The computer system for which to retrieve the replication relationship.</param>
        /// <returns>The replication relationship object on success, otherwise NULL.</returns>
        private ManagementObject GetReplicationRelationship(ManagementObject systemObj, bool isExtended)
        {
            // Finds the relationship by VM name rather than by association. It returns null for a
            // null system or for levels below HV20012R2.
            if (systemObj == null || FunctionalityLevel.Level < HyperVVersion.HV20012R2)
            {
                return null;
            }

            // Due to a bug, the query is case sensitive so "LIKE" is used for substring search.
            ObjectQuery objQuery = new ObjectQuery(string.Format("SELECT * FROM Msvm_ReplicationRelationship WHERE InstanceID LIKE '%{0}%'", EscapeWqlValue(systemObj["Name"] as string)));
            // The VM name is wrapped in % wildcards, so the name abc becomes InstanceID LIKE
            // '%abc%'. The \0 or \1 suffix then picks the leg.
            using (ManagementObjectSearcher mgmtSearcher = new ManagementObjectSearcher(Scope, objQuery))
            {
                foreach (ManagementObject obj in mgmtSearcher.Get())
                {
                    string instanceID = Utils.GetPropertyValue<string>(obj, "InstanceID");
                    if ((isExtended && instanceID.EndsWith(@"\1")) || (!isExtended && instanceID.EndsWith(@"\0")))
                    {
                        // The returned object is not disposed here; the caller owns it.
                        return obj;
                    }
                    else
                    {
                        obj.Dispose();
                    }
                }
            }

            return null;
        }
        #endregion
        #endregion
    }
}
