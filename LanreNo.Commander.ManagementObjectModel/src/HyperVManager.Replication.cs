/*
 * Drives Hyper-V Replica operations through the management API: authorizing replica servers,
 * enabling forward and reverse replication, resuming or resynchronizing, failover, committing,
 * cancelling, test failover and removal. Most steps follow one pattern: fetch a method's
 * parameters from ReplicationService or the guest's computer system object, fill them, invoke the
 * method, then branch on ReturnValue. Started hands the output to JobCompleted, whose result
 * decides success; Completed is immediate success; any other code copies the error description
 * into errors and traces the code. Guests are located by id through GetComputerSystem, and setting
 * data or relationship objects are passed as CIM DTD 2.0 text. Several operations chain others:
 * both enable methods finish with StartReplication, ChangeReplicationModeToPrimary may first call
 * CommitFailover, and ResumeReplication may call ChangeReplicationModeToPrimary and
 * ChangeGuestReplicationState.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Management;
using LanreNo.Diagnostic;
using LanreNo.Diagnostic.ExceptionHandling;
using System.Security;

namespace LanreNo.Commander.ManagementObjectModel
{
    /// <summary>
    /// Provides methods and properties for using Hyper-V management API.
    /// </summary>
    public sealed partial class HyperVManager : IDisposable
    {
        #region Public methods

        /// <summary>
        /// Update the replication authorization setting on the Hyper-V replica server.
        /// </summary>
        /// <param name="settings">The authorization setting.</param>
        /// <param name="errors">The error string.</param>
        /// <returns>True if operation was successful, false if operation fails.</returns>
        public Boolean SetReplicationAuthorizationSettings(ReadOnlyCollection<ReplicationAuthorizationSetting> settings, out String errors)
        {
            // Every exit path, including the early validation failure, leaves errors at least
            // empty rather than unassigned, as an out parameter requires.
            errors = String.Empty;
            // A null or empty collection is treated as a failed call, not as a no-op, so callers
            // with nothing to change get false back.
            if (settings == null || settings.Count == 0)
            {
                Tracer.TraceError("HyperVManager.SetReplicationAuthorizationSettings: invalid settings.");
                return false;
            }

            //Remove authorization entries
            var removedSettings = from setting in settings
                                  where ((setting.Status & DeviceStatus.Deleted) == DeviceStatus.Deleted &&
                                  (setting.Status & DeviceStatus.Existing) == DeviceStatus.Existing &&
                                  !String.IsNullOrEmpty(setting.Path))
                                  select setting;
            // The query is deferred, so Status and Path are read here when the loop runs. Only
            // entries that exist on the server (Existing flag plus a non-empty Path) and are
            // flagged Deleted are removed. For example, Status Existing|Deleted with a path is
            // removed, while Added|Deleted is never sent anywhere.
            foreach (ReplicationAuthorizationSetting setting in removedSettings)
            {
                // The first failed removal stops the whole update, so later modifications and
                // additions are not attempted; errors carries that entry's message.
                if (!RemoveReplicationAuthorizationEntry(setting, ref errors))
                    return false;
            }

            //Update existing entries
            var existingSettings = from setting in settings
                                   where ((setting.Status & DeviceStatus.Modified) == DeviceStatus.Modified &&
                                   (setting.Status & DeviceStatus.Existing) == DeviceStatus.Existing &&
                                   !String.IsNullOrEmpty(setting.Path))
                                   select setting;
            // Removals run before modifications and additions, so an entry re-added under the same
            // identity does not collide with the one being deleted.
            foreach (ReplicationAuthorizationSetting setting in existingSettings)
            {
                // Modified entries reuse SetReplicationAuthorizationEntry with the modify method
                // name; the same helper performs additions with a different method name.
                if (!SetReplicationAuthorizationEntry(setting, modifyAuthorizationEntryMethod, ref errors))
                    return false;
            }

            //Add new authorization entries
            var newSettings = from setting in settings
                              where ((setting.Status & DeviceStatus.Added) == DeviceStatus.Added &&
                              (setting.Status & DeviceStatus.Deleted) != DeviceStatus.Deleted &&
                              String.IsNullOrEmpty(setting.Path))
                              select setting;
            // New entries must carry the Added flag, must not also be Deleted and must have no
            // Path yet, since a Path means the server already holds the entry.
            foreach (ReplicationAuthorizationSetting setting in newSettings)
            {
                if (!SetReplicationAuthorizationEntry(setting, addAuthorizationEntryMethod, ref errors))
                    return false;
            }

            // Reached only when every selected removal, modification and addition succeeded;
            // entries matching none of the three queries are ignored.
            return true;
        }

        /// <summary>
        /// Enables replication for the guest.
        /// </summary>
        /// <param name="settings">The desired replication settings.</param>
        /// <param name="errors">The error string.</param>
        /// <returns>True if operation was successful, false if operation fails.</returns>
        public bool EnableReplication(ReplicationSettings settings, out String errors)
        {
            // Cleared first so a caller never sees a stale message when the call succeeds.
            errors = String.Empty;
            // A missing settings object or an empty VirtualSystemId is reported through
            // ExceptionPolicy rather than by returning false.
            if (settings == null || String.IsNullOrEmpty(settings.VirtualSystemId))
                ExceptionPolicy.RaiseException(new ArgumentException("Invalid ReplicationSettings", "settings"));

            // Shared across both phases below; the preparation phase must set it true before the
            // relationship is created.
            Boolean jobSucceeded = false;
            // The primary-side guest object stays alive for the whole method because it is passed
            // to both the relationship creation and StartReplication.
            using (ManagementObject guestObject = GetComputerSystem(settings.VirtualSystemId))
            {
                //If we perform offline initial replication, we need to prepare for initial replication ourselves
                if (settings.InitialReplicationMethod == InitialReplicationMethod.OnlineUseBackupCopy ||
                    settings.InitialReplicationMethod == InitialReplicationMethod.OnlineUseBackupCopyScheduled)
                {
                    // A second manager is connected to the recovery server named in
                    // RecoveryConnection; disposing it at the end of the block releases that
                    // connection before the primary-side work continues.
                    using (HyperVManager recoveryManager = new HyperVManager(settings.RecoveryConnection, null, null))
                    {
                        // The replica on the recovery server is looked up by the same
                        // VirtualSystemId as the primary guest, using the recovery manager's scope
                        // instead of this instance's.
                        using (ManagementObject recoveryGuest = GetComputerSystem(settings.VirtualSystemId, recoveryManager.Scope))
                        {
                            // The state change is requested on the recovery guest itself, not
                            // through ReplicationService, because it is the replica that must wait
                            // for the backup-copy initial replication.
                            using (ManagementBaseObject requestStateChangeParams = recoveryGuest.GetMethodParameters(requestReplicationStateChangeMethod))
                            {
                                // WaitingToCompleteInitialReplication puts the replica into the
                                // state where it expects the initial copy from a backup rather
                                // than over the network.
                                requestStateChangeParams["RequestedState"] = ReplicationState.WaitingToCompleteInitialReplication;
                                using (ManagementBaseObject outParams = recoveryGuest.InvokeMethod(requestReplicationStateChangeMethod, requestStateChangeParams, null))
                                {
                                    // ReturnValue is read twice because the two comparisons are
                                    // separate casts; a Started code means the work runs as a job
                                    // whose outcome JobCompleted reports.
                                    if ((ReturnCode)outParams[returnValueParam] == ReturnCode.Started)
                                    {
                                        jobSucceeded = JobCompleted(outParams, ref errors);
                                    }
                                    else if ((ReturnCode)outParams[returnValueParam] == ReturnCode.Completed)
                                    {
                                        jobSucceeded = true;
                                    }
                                    else
                                    {
                                        // Any code other than Started or Completed counts as
                                        // failure; the server's error description becomes the
                                        // errors text.
                                        jobSucceeded = false;
                                        errors = Utils.GetPropertyValue<String>(outParams, errorDescription);
                                        Tracer.TraceError("HyperVManager.EnableReplication failed to prepare the initial " +
                                            "replication, error code {0}", outParams[returnValueParam]);
                                    }
                                }
                            }
                        }
                    }
                    // A failed preparation aborts before the replication relationship is created,
                    // so no half-configured relationship is left on the primary.
                    if (!jobSucceeded)
                        return false;
                }

                //Enable replication
                using (ManagementBaseObject createRelationshipParams = ReplicationService.GetMethodParameters(createReplicationRelationshipMethod))
                {
                    // The setting data is prefilled for this guest, and the extended flag selects
                    // whether it describes the extended replication relationship instead of the
                    // primary one.
                    using (ManagementObject replicationSetting = GetFailoverReplicationSettingData(
                        settings.VirtualSystemId, settings.IsExtendedReplication))
                    {
                        // Each property copies one field of ReplicationSettings onto the setting
                        // data; values not covered here keep what
                        // GetFailoverReplicationSettingData returned.
                        replicationSetting[AuthenticationTypeProperty] = settings.AuthenticationType;
                        replicationSetting[recoveryConnectionPointProperty] = settings.RecoveryConnection;
                        replicationSetting[recoveryServerPortNumberProperty] = settings.RecoveryConnectionPort;
                        replicationSetting[applicationConsistentSnapshotIntervalProperty] = settings.ApplicationConsistentSnapshotInterval;
                        replicationSetting[compressionEnabledProperty] = settings.CompressData;
                        replicationSetting[recoveryWindowProperty] = settings.RecoveryWindow;
                        replicationSetting[CertificateThumbPrintProperty] = settings.CertificateThumbPrint;
                        // When IncludedDisks is null the included-disk list from the fetched
                        // setting data is left untouched.
                        if (settings.IncludedDisks != null)
                        {
                            // Each disk is reduced to its Path; for example two disks produce a
                            // two-element string array holding their two paths in the same order.
                            String[] includedDisksArray = new String[settings.IncludedDisks.Length];
                            for (Int32 index = 0; index < settings.IncludedDisks.Length; index++)
                                includedDisksArray[index] = settings.IncludedDisks[index].Path;
                            replicationSetting[includedDisksProperty] = includedDisksArray;
                        }
                        // An interval of zero or less leaves the interval already present in the
                        // fetched setting data.
                        if (settings.ReplicationInterval > 0)
                            replicationSetting[replicationIntervalProperty] = settings.ReplicationInterval;
                        // The guest is passed as the object itself while the setting data is
                        // passed as serialized text.
                        createRelationshipParams["ComputerSystem"] = guestObject;
                        // The setting data is embedded as CIM DTD 2.0 text, the form the
                        // replication service accepts for this parameter.
                        createRelationshipParams[replicationSettingDataParam] = replicationSetting.GetText(TextFormat.CimDtd20);
                        using (ManagementBaseObject outParams =
                            ReplicationService.InvokeMethod(createReplicationRelationshipMethod, createRelationshipParams, null))
                        {
                            // The same three-way ReturnValue check as the preparation step, now
                            // for creating the relationship.
                            if ((ReturnCode)outParams[returnValueParam] == ReturnCode.Started)
                            {
                                jobSucceeded = JobCompleted(outParams, ref errors);
                            }
                            else if ((ReturnCode)outParams[returnValueParam] == ReturnCode.Completed)
                            {
                                jobSucceeded = true;
                            }
                            else
                            {
                                jobSucceeded = false;
                                errors = Utils.GetPropertyValue<String>(outParams, errorDescription);
                                Tracer.TraceError("HyperVManager.EnableReplication failed, error code {0}", outParams[returnValueParam]);
                            }
                        }
                    }
                }
                // StartReplication is only attempted after the relationship exists; otherwise the
                // creation failure is returned with its errors.
                if (!jobSucceeded)
                    return false;
                // The final outcome is whatever StartReplication reports, and it may overwrite
                // errors through the ref parameter.
                jobSucceeded = StartReplication(guestObject, settings, ref errors);
            }
            return jobSucceeded;
        }

        /// <summary>
        /// Enables reverse replication of a protected guest.
        /// </summary>
        /// <param name="settings">The desired replication settings.</param>
        /// <param name="errors">The error string.</param>
        /// <returns>True if operation was successful, false if operation fails.</returns>
        public bool EnableReverseReplication(ReplicationSettings settings, out string errors)
        {
            // Cleared first so a successful call returns an empty message.
            errors = string.Empty;
            if (settings == null || string.IsNullOrEmpty(settings.VirtualSystemId))
                ExceptionPolicy.RaiseException(new ArgumentException("Invalid ReplicationSettings", "settings"));

            // Stays false when the recovery guest needs no preparation; the relationship step
            // below assigns it before it is checked.
            bool jobSucceeded = false;
            using (ManagementObject guestObject = GetComputerSystem(settings.VirtualSystemId))
            {
                // A temporary manager targets the recovery server so the replica's state can be
                // inspected and changed there; it is disposed before the primary-side work.
                using (HyperVManager recoveryManager = new HyperVManager(settings.RecoveryConnection, null, null))
                {
                    using (ManagementObject recoveryGuest = GetComputerSystem(settings.VirtualSystemId, recoveryManager.Scope))
                    {
                        // EnabledState is read as GuestState here, while CancelFailover reads the
                        // same property as GuestStateV3.
                        GuestState state = Utils.GetPropertyValue<GuestState>(recoveryGuest, "EnabledState");
                        // Preparation happens only for a replica that is off and not already in
                        // SyncedReplicationComplete; a running or fully synced replica skips
                        // straight to creating the reverse relationship.
                        if (state == GuestState.Off &&
                            Utils.GetPropertyValue<ReplicationState>(recoveryGuest, replicationStateProperty) !=
                            ReplicationState.SyncedReplicationComplete)
                        {
                            // The replica is asked to wait for initial replication so that the
                            // reverse relationship can be set up against it.
                            using (ManagementBaseObject requestStateChangeParams = recoveryGuest.GetMethodParameters(requestReplicationStateChangeMethod))
                            {
                                requestStateChangeParams["RequestedState"] = ReplicationState.WaitingToCompleteInitialReplication;
                                using (ManagementBaseObject outParams = recoveryGuest.InvokeMethod(requestReplicationStateChangeMethod, requestStateChangeParams, null))
                                {
                                    if ((ReturnCode)outParams[returnValueParam] == ReturnCode.Started)
                                    {
                                        jobSucceeded = JobCompleted(outParams, ref errors);
                                    }
                                    else if ((ReturnCode)outParams[returnValueParam] == ReturnCode.Completed)
                                    {
                                        jobSucceeded = true;
                                    }
                                    else
                                    {
                                        jobSucceeded = false;
                                        errors = Utils.GetPropertyValue<String>(outParams, errorDescription);
                                        Tracer.TraceError("HyperVManager.EnableReverseReplication failed to prepare the reverse " +
                                            "replication, error code {0}", outParams[returnValueParam]);
                                    }
                                }
                                // A failed preparation returns at once; the using blocks still
                                // dispose the parameters, the recovery guest and the recovery
                                // manager.
                                if (!jobSucceeded)
                                    return false;
                            }
                        }
                    }
                }

                //Enable replication
                using (ManagementBaseObject createRelationshipParams = ReplicationService.GetMethodParameters(reverseReplicationRelationshipMethod))
                {
                    // False is passed for the extended flag, so reverse replication always works
                    // with the primary relationship's setting data.
                    using (ManagementObject replicationSetting = GetFailoverReplicationSettingData(settings.VirtualSystemId, false))
                    {
                        // The same connection, authentication, snapshot, compression, recovery
                        // window and certificate values as forward replication are copied;
                        // included disks and the replication interval are not set here.
                        replicationSetting[AuthenticationTypeProperty] = settings.AuthenticationType;
                        replicationSetting[recoveryConnectionPointProperty] = settings.RecoveryConnection;
                        replicationSetting[recoveryServerPortNumberProperty] = settings.RecoveryConnectionPort;
                        replicationSetting[applicationConsistentSnapshotIntervalProperty] = settings.ApplicationConsistentSnapshotInterval;
                        replicationSetting[compressionEnabledProperty] = settings.CompressData;
                        replicationSetting[recoveryWindowProperty] = settings.RecoveryWindow;
                        replicationSetting[CertificateThumbPrintProperty] = settings.CertificateThumbPrint;
                        // The guest is the local system whose replication direction is being
                        // reversed.
                        createRelationshipParams["ComputerSystem"] = guestObject;
                        // Serialized as CIM DTD 2.0 text like the forward case.
                        createRelationshipParams[replicationSettingDataParam] = replicationSetting.GetText(TextFormat.CimDtd20);
                        using (ManagementBaseObject outParams =
                            ReplicationService.InvokeMethod(reverseReplicationRelationshipMethod, createRelationshipParams, null))
                        {
                            if ((ReturnCode)outParams[returnValueParam] == ReturnCode.Started)
                            {
                                jobSucceeded = JobCompleted(outParams, ref errors);
                            }
                            else if ((ReturnCode)outParams[returnValueParam] == ReturnCode.Completed)
                            {
                                jobSucceeded = true;
                            }
                            else
                            {
                                jobSucceeded = false;
                                errors = Utils.GetPropertyValue<String>(outParams, errorDescription);
                                Tracer.TraceError("HyperVManager.EnableReplication failed, error code {0}", outParams[returnValueParam]);
                            }
                        }
                    }
                }
                // StartReplication is skipped when the reverse relationship could not be created.
                if (!jobSucceeded)
                    return false;

                // Uses the same StartReplication helper as EnableReplication, with the same
                // settings object.
                jobSucceeded = StartReplication(guestObject, settings, ref errors);
            }
            return jobSucceeded;
        }

        /// <summary>
        /// Commits the changes after failover.
        /// </summary>
        /// <param name="guestId">The guest id.</param>
        /// <param name="errors">The error string.</param>
        /// <returns>True if operation was successful, false if operation fails.</returns>
        public bool CommitFailover(String guestId, out String errors)
        {
            // Cleared first so a successful commit returns an empty message.
            errors = String.Empty;
            if (String.IsNullOrEmpty(guestId))
                ExceptionPolicy.RaiseException(new ArgumentException("Invalid guest id", "guestId"));

            Boolean jobSucceeded = false;
            // The parameter object is created before the guest is looked up; both are disposed
            // when the method leaves.
            using (ManagementBaseObject commitParameters = ReplicationService.GetMethodParameters(commitFailoverMethod))
            {
                // The guest must already be in a failed-over state for the commit to be
                // meaningful; that check is left to the service.
                using (ManagementObject guestObject = GetComputerSystem(guestId))
                {
                    commitParameters["ComputerSystem"] = guestObject;
                    using (ManagementBaseObject outParams = ReplicationService.InvokeMethod(commitFailoverMethod, commitParameters, null))
                    {
                        // Started is waited on through JobCompleted; Completed needs no job.
                        if ((ReturnCode)outParams[returnValueParam] == ReturnCode.Started)
                        {
                            jobSucceeded = JobCompleted(outParams, ref errors);
                        }
                        else if ((ReturnCode)outParams[returnValueParam] == ReturnCode.Completed)
                        {
                            jobSucceeded = true;
                        }
                        else
                        {
                            jobSucceeded = false;
                            errors = Utils.GetPropertyValue<String>(outParams, errorDescription);
                            Tracer.TraceError("HyperVManager.CommitFailover failed, error code {0}", outParams[returnValueParam]);
                        }
                    }
                }
            }
            // False when the service rejected the call or the job failed.
            return jobSucceeded;
        }

        /// <summary>
        /// Removes the replication data.
        /// </summary>
        /// <param name="guestId">The guest id.</param>
        /// <param name="onlyExtended">If only extended replication should be removed.</param>
        /// <param name="errors">The error string.</param>
        /// <returns>True if operation was successful, false if operation fails.</returns>
        public Boolean RemoveReplication(String guestId, Boolean onlyExtended, out String errors)
        {
            // Also cleared before the recursive call below, which assigns errors again.
            errors = String.Empty;
            if (String.IsNullOrEmpty(guestId))
                ExceptionPolicy.RaiseException(new ArgumentException("Invalid guest id", "guestId"));

            Boolean jobSucceeded = false;
            // True targets only the extended relationship; false removes the primary relationship,
            // first attempting the extended removal on hosts that support it.
            if (onlyExtended)
            {
                // Extended replication requires functionality level HV20012 or later; a lower
                // level is reported through ExceptionPolicy as an unsupported operation.
                HyperVFunctionalityLevel functionalityLevel = FunctionalityLevel;
                if ((Int32)functionalityLevel.Level < (Int32)HyperVVersion.HV20012)
                    ExceptionPolicy.RaiseException(new InvalidOperationException("Extended replication is not supported"));
                // Filled by GetReplicationRelationship as an out value, then owned and disposed by
                // the using block below.
                ManagementObject guestObject = null;
                // Returns the extended relationship object, or null when the guest has none.
                using (ManagementObject extendedReplication = GetReplicationRelationship(guestId, onlyExtended, out guestObject))
                {
                    // Disposes the guest object even on the early return below.
                    using (guestObject)
                    {
                        using (ManagementBaseObject removeReplicationParams = ReplicationService.GetMethodParameters(removeReplicationRelationshipExMethod))
                        {
                            // No extended relationship means nothing to remove; this returns false
                            // with errors still empty, which the caller in the else branch
                            // discards.
                            if (extendedReplication == null)
                                return false;
                            removeReplicationParams["ComputerSystem"] = guestObject;
                            // The relationship is passed as serialized text, not as a reference,
                            // matching how setting data is passed elsewhere.
                            removeReplicationParams[replicationRelationshipParam] = extendedReplication.GetText(TextFormat.CimDtd20);
                            using (ManagementBaseObject outParams = ReplicationService.InvokeMethod(removeReplicationRelationshipExMethod, removeReplicationParams, null))
                            {
                                if ((ReturnCode)outParams[returnValueParam] == ReturnCode.Started)
                                {
                                    jobSucceeded = JobCompleted(outParams, ref errors);
                                }
                                else if ((ReturnCode)outParams[returnValueParam] == ReturnCode.Completed)
                                {
                                    jobSucceeded = true;
                                }
                                else
                                {
                                    jobSucceeded = false;
                                    errors = Utils.GetPropertyValue<String>(outParams, errorDescription);
                                    Tracer.TraceError("HyperVManager.RemoveReplication failed, error code {0}", outParams[returnValueParam]);
                                }
                            }
                        }
                    }
                }
            }
            else
            {
                // If replication setting data ended up removing the extended replication setting data forcefully already 
                // we don't want to return false.
                if ((Int32)FunctionalityLevel.Level >= (Int32)HyperVVersion.HV20012)
                {
                    // Result and message of the extended removal are deliberately discarded, so a
                    // guest without extended replication can still have its primary relationship
                    // removed.
                    RemoveReplication(guestId, true, out errors);
                    errors = String.Empty;
                }

                // The primary removal passes only the guest; no relationship text is needed for
                // this method.
                using (ManagementBaseObject removeParameters = ReplicationService.GetMethodParameters(removeReplicationRelationshipMethod))
                {
                    using (ManagementObject guestObject = GetComputerSystem(guestId))
                    {
                        removeParameters["ComputerSystem"] = guestObject;
                        using (ManagementBaseObject outParams = ReplicationService.InvokeMethod(removeReplicationRelationshipMethod, removeParameters, null))
                        {
                            if ((ReturnCode)outParams[returnValueParam] == ReturnCode.Started)
                            {
                                jobSucceeded = JobCompleted(outParams, ref errors);
                            }
                            else if ((ReturnCode)outParams[returnValueParam] == ReturnCode.Completed)
                            {
                                jobSucceeded = true;
                            }
                            else
                            {
                                jobSucceeded = false;
                                errors = Utils.GetPropertyValue<String>(outParams, errorDescription);
                                Tracer.TraceError("HyperVManager.RemoveReplication failed, error code {0}", outParams[returnValueParam]);
                            }
                        }
                    }
                }
            }
            // Reflects only the last removal invoked: the extended removal for onlyExtended,
            // otherwise the primary removal.
            return jobSucceeded;
        }

        /// <summary>
        /// Resumes the replication of the guest.
        /// </summary>
        /// <param name="guestId">The guest id.</param>
        /// <param name="resynchronize">Indicates whether to resynchronize the guest.</param>
        /// <param name="errors">The error string.</param>
        /// <returns>True if operation was successful, false if operation fails.</returns>
        public Boolean ResumeReplication(String guestId, Boolean resynchronize, out String errors)
        {
            // Assigned here even though the overload call reassigns it, since the out parameter
            // must be set.
            errors = String.Empty;
            // Delegates with isExtended false, so this overload only ever works on the primary
            // relationship.
            return ResumeReplication(guestId, resynchronize, false, out errors);
        }

        /// <summary>
        /// Resumes the replication of the guest.
        /// </summary>
        /// <param name="guestId">The guest id.</param>
        /// <param name="resynchronize">Indicates whether to resynchronize the guest.</param>
        /// <param name="isExtended">Indicates whether the replication is extended or not.</param>
        /// <param name="errors">The error string.</param>
        /// <returns>True if operation was successful, false if operation fails.</returns>
        public Boolean ResumeReplication(String guestId, Boolean resynchronize, Boolean isExtended, out String errors)
        {
            // Cleared first; the cancellation failure path returns false while leaving it empty.
            errors = String.Empty;
            // Without resynchronization the method goes straight to setting the Replicating state
            // at the end.
            if (resynchronize)
            {
                // The guest object is needed both to find its jobs and to read its replication
                // state.
                using (ManagementObject guestObject = GetComputerSystem(guestId))
                {
                    using (ManagementBaseObject resynchronizeParams = ReplicationService.GetMethodParameters(resynchronizeMethod))
                    {
                        //Cancel scheduled extended resynchronization, if any.
                        using (ManagementObjectCollection jobs = guestObject.GetRelated(concreteJobsClass))
                        {
                            // Each related job is disposed by the using block inside the loop,
                            // even when it is skipped or causes an early return.
                            foreach (ManagementObject job in jobs)
                            {
                                using (job)
                                {
                                    // Only jobs whose type is ResynchronizingExtendedReplication
                                    // are considered; every other job type is left running.
                                    TaskType jobType = Utils.GetPropertyValue<TaskType>(job, jobTypeProperty);
                                    if (jobType != TaskType.ResynchronizingExtendedReplication)
                                        continue;
                                    JobState state = Utils.GetPropertyValue<JobState>(job, jobStateProperty);
                                    // A job already finished is ignored; an unfinished one must be
                                    // terminated, and if termination fails the resume is abandoned
                                    // because the scheduled job would conflict with a new
                                    // resynchronization.
                                    if (!AsyncTask.IsComplete(state) && !RequestJobTermination(job))
                                    {
                                        Tracer.TraceError("HyperVManager.ResumeReplication: failed to cancel scheduled synchronization job.");
                                        return false;
                                    }
                                }
                            }
                        }

                        // Set only when the guest is already ResynchronizeSuspended, which routes
                        // the method to the state change at the end instead of returning early.
                        Boolean startResynchronizing = false;
                        Boolean jobSucceeded = false;

                        //Check the replication state
                        ReplicationState replicationState = Utils.GetPropertyValue<ReplicationState>(guestObject, replicationStateProperty);

                        // For extended replication the state that matters may come from the guest
                        // after failover or from the extended relationship itself.
                        if (isExtended)
                        {
                            // A Committed or Recovered guest has already failed over, so it is
                            // switched to primary mode first; that call may itself commit the
                            // failover.
                            if (replicationState == ReplicationState.Committed || replicationState == ReplicationState.Recovered)
                            {
                                // Change the replication mode to primary
                                if (!ChangeReplicationModeToPrimary(guestId, out errors))
                                    return false;
                                // The state is read again after the mode change so the check below
                                // sees the post-switch value.
                                replicationState = Utils.GetPropertyValue<ReplicationState>(guestObject, replicationStateProperty);
                            }
                            // if the virtual machine hasnt yet failed over use the replication state from the Msvm_ReplicationRelationship itself.
                            else
                            {
                                // Reads the extended relationship; when none is found the guest's
                                // own replication state is kept.
                                using (ManagementObject replication = GetReplicationRelationship(guestObject, true))
                                {
                                    if (replication != null)
                                    {
                                        replicationState = Utils.GetPropertyValue<ReplicationState>(replication, replicationStateProperty);
                                    }
                                }
                            }
                        }

                        // Example: a guest in ResynchronizeSuspended skips the resynchronize call
                        // and, after the using blocks end, is moved to Replicating below.
                        if (replicationState == ReplicationState.ResynchronizeSuspended)
                        {
                            jobSucceeded = true;
                            startResynchronizing = true;
                        }
                        else
                        {
                            // Only set on this path, since the parameter object is not used when
                            // resynchronization is skipped.
                            resynchronizeParams["ComputerSystem"] = guestObject;

                            // Now resume the replication.
                            using (ManagementBaseObject outParams = ReplicationService.InvokeMethod(resynchronizeMethod, resynchronizeParams, null))
                            {
                                // Unlike most operations in this class, Started counts as success
                                // here without waiting for the job.
                                if ((ReturnCode)outParams[returnValueParam] == ReturnCode.Started)
                                {
                                    jobSucceeded = true;
                                }
                                else if ((ReturnCode)outParams[returnValueParam] == ReturnCode.Completed)
                                {
                                    jobSucceeded = true;
                                }
                                else
                                {
                                    jobSucceeded = false;
                                    errors = Utils.GetPropertyValue<String>(outParams, errorDescription);
                                    Tracer.TraceError("HyperVManager.ResumeReplication failed to resynchronize, error code {0}",
                                        outParams[returnValueParam]);
                                }
                            }
                        }
                        // After invoking resynchronization the method returns its outcome directly
                        // and never requests the Replicating state.
                        if (!startResynchronizing)
                            return jobSucceeded;
                    }
                }
            }
            // Reached when resynchronize is false or the guest was ResynchronizeSuspended; the
            // state change honours the extended flag.
            return ChangeGuestReplicationState(guestId, ReplicationState.Replicating, isExtended, out errors);
        }

        /// <summary>
        /// Changes the replication mode to primary. This call is valid only after the failover has happened and 
        /// for extended replication.
        /// You have to commit the failover before you can use this call.
        /// </summary>
        /// <param name="guestId">The guest id.</param>
        /// <param name="errors">The error string.</param>
        /// <returns>True if operation was successful, false if operation fails.</returns>
        public Boolean ChangeReplicationModeToPrimary(String guestId, out String errors)
        {
            // Cleared first so success returns an empty message.
            errors = String.Empty;
            bool jobSucceeded;
            // Assigned by GetReplicationRelationship and disposed by the using block below.
            ManagementObject computerSystem = null;
            // GetReplicationRelationship returns the handle to the relationship.
            // Make sure we get the relationship path from the replication object and not the replication object itself.
            using (ManagementObject replicationRelationship = GetReplicationRelationship(guestId, true, out computerSystem))
            {
                using (computerSystem)
                {
                    // The replication state is read from the computer system, not from the
                    // relationship.
                    ReplicationState state = Utils.GetPropertyValue<ReplicationState>(computerSystem, replicationStateProperty);
                    if (state != ReplicationState.Committed)
                    {
                        // Any state other than Committed triggers CommitFailover first; a failed
                        // commit ends the call with the commit's errors.
                        if (!CommitFailover(guestId, out errors))
                            return false;
                    }
                    using (ManagementBaseObject changeReplicationToPrimaryParams = ReplicationService.GetMethodParameters(changeReplicationToPrimaryMethod))
                    {
                        changeReplicationToPrimaryParams["ComputerSystem"] = computerSystem;
                        // The extended relationship is serialized as CIM DTD 2.0 text for the
                        // service call.
                        changeReplicationToPrimaryParams[replicationRelationshipParam] =
                            replicationRelationship.GetText(TextFormat.CimDtd20);
                        using (ManagementBaseObject outParams = ReplicationService.InvokeMethod(changeReplicationToPrimaryMethod,
                            changeReplicationToPrimaryParams, null))
                        {
                            if ((ReturnCode)outParams[returnValueParam] == ReturnCode.Started)
                            {
                                jobSucceeded = JobCompleted(outParams, ref errors);
                            }
                            else if ((ReturnCode)outParams[returnValueParam] == ReturnCode.Completed)
                            {
                                jobSucceeded = true;
                            }
                            else
                            {
                                jobSucceeded = false;
                                errors = Utils.GetPropertyValue<String>(outParams, errorDescription);
                                Tracer.TraceError("HyperVManager.ChangeReplicationModeToPrimary failed, error code {0}",
                                    outParams[returnValueParam]);
                            }
                        }
                    }
                }
            }
            // Definitely assigned on every path that reaches here, since each ReturnValue branch
            // sets it.
            return jobSucceeded;
        }

        /// <summary>
        /// Failover to the latest recovery point.
        /// </summary>
        /// <param name="settings">The desired recovery options.</param>
        /// <param name="errors">The error string.</param>
        /// <returns>True if operation was successful, false if operation fails.</returns>
        public Boolean Failover(ReplicationSettings settings, out String errors)
        {
            // Cleared first; later calls may overwrite it.
            errors = String.Empty;
            if (settings == null || String.IsNullOrEmpty(settings.VirtualSystemId))
                ExceptionPolicy.RaiseException(new ArgumentException("Invalid settings", "settings"));

            Boolean jobSucceeded = false;
            // The guest object is reused for the snapshot application and the start request.
            using (ManagementObject guestObject = GetComputerSystem(settings.VirtualSystemId))
            {
                // Systems linked through Msvm_ReplicaSystemDependency are the test systems created
                // from this replica.
                using (ManagementObjectCollection guests =
                    guestObject.GetRelated("Msvm_ComputerSystem", "Msvm_ReplicaSystemDependency", null, null, null, null, false, null))
                {
                    foreach (ManagementObject guest in guests)
                    {
                        using (guest)
                        {
                            // Only the first related system is destroyed, because of the break
                            // below; a failed destroy aborts the failover with its errors.
                            if (!DestroyVirtualSystemV3(guest, out errors))
                                return false;
                            // Leaves the loop after one system, so at most one is ever removed.
                            break;
                        }
                    }
                }

                //Flushing the replication cache prior to initiating failover - this allows to update the last Replication Time property
                ReplicationState state = Utils.GetPropertyValue<ReplicationState>(guestObject, replicationStateProperty);
                // Only Suspended and Resynchronizing trigger the flush; the state change's result
                // is ignored, though it may write to errors.
                if (state == ReplicationState.Suspended || state == ReplicationState.Resynchronizing)
                    ChangeGuestReplicationState(settings.VirtualSystemId, ReplicationState.WaitingForStartResynchronize, out errors);

                // The recovery point chosen by the caller is applied to the replica.
                using (ManagementBaseObject applyParameters = ReplicationService.GetMethodParameters(applyReplicaSnapshotMethod))
                {
                    applyParameters["ComputerSystem"] = guestObject;
                    // RecoveryPoint is passed as is; its form is whatever the caller supplied in
                    // ReplicationSettings.
                    applyParameters[snapshotSettingDataProperty] = settings.RecoveryPoint;
                    using (ManagementBaseObject outParams = ReplicationService.InvokeMethod(applyReplicaSnapshotMethod, applyParameters, null))
                    {
                        if ((ReturnCode)outParams[returnValueParam] == ReturnCode.Started)
                        {
                            jobSucceeded = JobCompleted(outParams, ref errors);
                        }
                        else if ((ReturnCode)outParams[returnValueParam] == ReturnCode.Completed)
                        {
                            jobSucceeded = true;
                        }
                        else
                        {
                            jobSucceeded = false;
                            errors = Utils.GetPropertyValue<String>(outParams, errorDescription);
                            Tracer.TraceError("HyperVManager.Failover failed to apply recovry point image, error code {0}",
                                outParams[returnValueParam]);
                        }
                    }
                }
                // The guest is only started when the recovery point was applied successfully.
                if (!jobSucceeded)
                    return false;

                // The start request goes to the guest object itself, not to ReplicationService.
                using (ManagementBaseObject requestStateChangeParams = guestObject.GetMethodParameters(requestStateChangeMethod))
                {
                    requestStateChangeParams["RequestedState"] = GuestState.Running;
                    using (ManagementBaseObject outParams = guestObject.InvokeMethod(requestStateChangeMethod,
                        requestStateChangeParams, null))
                    {
                        // Started counts as success without waiting, so the method can return
                        // before the guest is actually running.
                        if ((ReturnCode)outParams[returnValueParam] == ReturnCode.Started)
                        {
                            jobSucceeded = true;
                        }
                        else if ((ReturnCode)outParams[returnValueParam] == ReturnCode.Completed)
                        {
                            jobSucceeded = true;
                        }
                        else
                        {
                            // A start failure is traced but does not set errors, so false may come
                            // back with an empty or earlier message.
                            jobSucceeded = false;
                            Tracer.TraceError("HyperVManager.Failover: failed to start VM, error code {0}", outParams[returnValueParam]);
                        }
                    }
                }
            }
            // True only when the recovery point was applied and the start request was accepted.
            return jobSucceeded;
        }

        /// <summary>
        /// Cancels failover and restores the replica to the last good state.
        /// </summary>
        /// <param name="guestId">The guest id.</param>
        /// <param name="errors">The error string.</param>
        /// <returns>True if operation was successful, false if operation fails.</returns>
        public Boolean CancelFailover(String guestId, out String errors)
        {
            // Cleared first so success returns an empty message.
            errors = String.Empty;
            if (String.IsNullOrEmpty(guestId))
                ExceptionPolicy.RaiseException(new ArgumentException("Invalid guest id", "guestId"));

            Boolean jobSucceeded = false;
            // The same guest object is used for stopping the guest and for reverting the snapshot.
            using (ManagementObject guestObject = GetComputerSystem(guestId))
            {
                // EnabledState is interpreted with the GuestStateV3 values for this check.
                GuestStateV3 state = Utils.GetPropertyValue<GuestStateV3>(guestObject, "EnabledState");
                // Off and Saved need no state change; every other state is first asked to turn
                // off.
                switch (state)
                {
                    case GuestStateV3.Off:
                    case GuestStateV3.Saved:
                        break;
                    default:
                        // The off request's failure is tolerated: the revert below runs either
                        // way.
                        using (ManagementBaseObject requestStateChangeParams = guestObject.GetMethodParameters(requestStateChangeMethod))
                        {
                            requestStateChangeParams["RequestedState"] = GuestStateV3.Off;
                            using (ManagementBaseObject outParams = guestObject.InvokeMethod(requestStateChangeMethod,
                                requestStateChangeParams, null))
                            {
                                if ((ReturnCode)outParams[returnValueParam] == ReturnCode.Started)
                                {
                                    jobSucceeded = JobCompleted(outParams, ref errors);
                                }
                                else if ((ReturnCode)outParams[returnValueParam] == ReturnCode.Completed)
                                {
                                    jobSucceeded = true;
                                }
                                else
                                {
                                    jobSucceeded = false;
                                    Tracer.TraceError("HyperVManager.CancelFailover failed to change VM state, error code {0}",
                                        outParams[returnValueParam]);
                                }
                            }
                        }
                        break;
                }

                // At this point we don't care if the request to change VM state succeeded or failed.
                // If VM was in stopped state we will get a failure if we try to change VM state to stopped.
                if (!jobSucceeded)
                    Tracer.TraceWarning("HyperVManager.CancelFailover failed to change VM state");

                // The revert runs whether or not the guest was stopped, and its outcome alone
                // decides the return value.
                using (ManagementBaseObject revertParameters = ReplicationService.GetMethodParameters(revertReplicaSnapshotMethod))
                {
                    revertParameters["ComputerSystem"] = guestObject;
                    using (ManagementBaseObject outParams = ReplicationService.InvokeMethod(revertReplicaSnapshotMethod, revertParameters, null))
                    {
                        if ((ReturnCode)outParams[returnValueParam] == ReturnCode.Started)
                        {
                            // Overwrites any result from the stop request above.
                            jobSucceeded = JobCompleted(outParams, ref errors);
                        }
                        else if ((ReturnCode)outParams[returnValueParam] == ReturnCode.Completed)
                        {
                            jobSucceeded = true;
                        }
                        else
                        {
                            jobSucceeded = false;
                            errors = Utils.GetPropertyValue<String>(outParams, errorDescription);
                            Tracer.TraceError("HyperVManager.Failover failed to revert snapshot, error code {0}", outParams[returnValueParam]);
                        }
                    }
                }
            }
            // Reflects only the snapshot revert.
            return jobSucceeded;
        }

        /// <summary>
        /// Processes the test failover.
        /// </summary>
        /// <param name="settings">The desired recovery options.</param>
        /// <param name="errors">The error string.</param>
        /// <returns>True if operation was successful, false if operation fails.</returns>
        public Boolean TestFailover(ReplicationSettings settings, out String errors)
        {
            // Cleared first; the state change below may overwrite it.
            errors = String.Empty;
            if (settings == null || String.IsNullOrEmpty(settings.VirtualSystemId))
                ExceptionPolicy.RaiseException(new ArgumentException("Invalid settings", "settings"));

            Boolean jobSucceeded = false;
            using (ManagementObject guestObject = GetComputerSystem(settings.VirtualSystemId))
            {
                // Only Suspended leads to the state change here, unlike Failover, which also
                // handles Resynchronizing.
                ReplicationState state = Utils.GetPropertyValue<ReplicationState>(guestObject, replicationStateProperty);
                // The result of this state change is ignored, as in Failover.
                if (state == ReplicationState.Suspended)
                    ChangeGuestReplicationState(settings.VirtualSystemId, ReplicationState.WaitingForStartResynchronize, out errors);
                // The preflight call creates the test system from the chosen recovery point;
                // StopTestFailover later destroys it.
                using (ManagementBaseObject preflightParameters = ReplicationService.GetMethodParameters(preflightReplicaSystemMethod))
                {
                    preflightParameters["ComputerSystem"] = guestObject;
                    // The same RecoveryPoint field that Failover applies is used to build the test
                    // system.
                    preflightParameters[snapshotSettingDataProperty] = settings.RecoveryPoint;
                    using (ManagementBaseObject outParams = ReplicationService.InvokeMethod(preflightReplicaSystemMethod, preflightParameters, null))
                    {
                        if ((ReturnCode)outParams[returnValueParam] == ReturnCode.Started)
                        {
                            jobSucceeded = JobCompleted(outParams, ref errors);
                        }
                        else if ((ReturnCode)outParams[returnValueParam] == ReturnCode.Completed)
                        {
                            jobSucceeded = true;
                        }
                        else
                        {
                            jobSucceeded = false;
                            errors = Utils.GetPropertyValue<String>(outParams, errorDescription);
                            Tracer.TraceError("HyperVManager.TestFailover failed to create preflight system, error code {0}", outParams[returnValueParam]);
                        }
                    }
                }
            }
            // True only when the test system was created or its job finished successfully.
            return jobSucceeded;
        }

        /// <summary>
        /// Stops the test failover.
        /// </summary>
        /// <param name="guestId">The guest id.</param>
        /// <param name="errors">The error string.</param>
        /// <returns>True if operation was successful, false if operation fails.</returns>
        public Boolean StopTestFailover(String guestId, out String errors)
        {
            // Cleared first so success returns an empty message.
            errors = String.Empty;
            if (String.IsNullOrEmpty(guestId))
                ExceptionPolicy.RaiseException(new ArgumentException("Invalid guest id", "guestId"));

            // The guest object is only needed to find its dependent test system.
            using (ManagementObject guestObject = GetComputerSystem(guestId))
            {
                // Same lookup as in Failover: systems linked to this replica through
                // Msvm_ReplicaSystemDependency.
                using (ManagementObjectCollection guests =
                    guestObject.GetRelated("Msvm_ComputerSystem", "Msvm_ReplicaSystemDependency", null, null, null, null, false, null))
                {
                    foreach (ManagementObject guest in guests)
                    {
                        using (guest)
                        {
                            // Destroys the first related system and stops; a destroy failure
                            // returns false with its errors.
                            if (!DestroyVirtualSystemV3(guest, out errors))
                                return false;
                            break;
                        }
                    }
                }
            }
            // Also true when no related test system exists, so stopping an absent test failover
            // succeeds.
            return true;
        }
        #endregion
    }
}
