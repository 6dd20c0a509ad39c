// Stand-in for the methods of Msvm_ReplicationService: the Hyper-V host stand-in keeps Hyper-V
// Replica's state in the stores of the two hosts involved (the primary and the replica server
// that its settings name): relationships, replica machines, recovery snapshots and statistics.
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace System.Management
{
    /// <summary>
    /// Methods of Msvm_ReplicationService, and the replication state they share with
    /// Msvm_ComputerSystem's replication methods.
    /// </summary>
    internal static class ReplicationService
    {
        /// <summary>
        /// The ReturnValue for a parameter that names nothing.
        /// </summary>
        private const uint InvalidParameter = 32773;

        /// <summary>
        /// The ReturnValue for a request the machine's replication state does not allow.
        /// </summary>
        private const uint InvalidState = 32775;

        /// <summary>
        /// The associations a copy of a machine keeps (devices, settings and their pools).
        /// </summary>
        private static readonly string[] machineLinks =
        {
            "Msvm_SystemDevice", "Msvm_SettingsDefineState", "Msvm_ElementSettingData", "Msvm_VirtualSystemSettingDataComponent", "Msvm_ElementAllocatedFromPool"
        };

        /// <summary>
        /// ModifyServiceSettings(SettingData): copies the values the embedded instance sets into
        /// the service's Msvm_ReplicationServiceSettingData.
        /// </summary>
        [HostMethod("Msvm_ReplicationService", "ModifyServiceSettings")]
        private static uint ModifyServiceSettings(MethodCall call)
        {
            CimInstance changes = Embedded(call, "SettingData");
            CimInstance settings = call.Host.Related(call.Target, "Msvm_ReplicationServiceSettingData", "Msvm_ElementSettingData", null, null).FirstOrDefault();
            if (changes == null || settings == null)
            {
                return Refused(call, InvalidParameter);
            }
            CopyValues(changes, settings);
            return call.CompletedJob("Modifying the replication service settings", settings);
        }

        /// <summary>
        /// AddAuthorizationEntry(AuthorizationEntry): stores a new entry for a primary server
        /// that has none yet.
        /// </summary>
        [HostMethod("Msvm_ReplicationService", "AddAuthorizationEntry")]
        private static uint AddAuthorizationEntry(MethodCall call)
        {
            CimInstance entry = Embedded(call, "AuthorizationEntry");
            if (entry == null || string.IsNullOrEmpty((string)entry["AllowedPrimaryHostSystem"]) || FindEntry(call, (string)entry["AllowedPrimaryHostSystem"]) != null)
            {
                return Refused(call, InvalidParameter);
            }
            entry["InstanceID"] = "Microsoft:" + Guid.NewGuid().ToString().ToUpperInvariant();
            entry.Namespace = call.Namespace;
            call.Host.Add(entry);
            return call.CompletedJob("Adding an authorization entry", entry);
        }

        /// <summary>
        /// ModifyAuthorizationEntry(AuthorizationEntry): updates the stored entry the embedded
        /// instance names.
        /// </summary>
        [HostMethod("Msvm_ReplicationService", "ModifyAuthorizationEntry")]
        private static uint ModifyAuthorizationEntry(MethodCall call)
        {
            CimInstance entry = Embedded(call, "AuthorizationEntry");
            CimInstance stored = entry == null || entry.RelativePath == null ? null : call.Resolve(entry.RelativePath);
            if (stored == null)
            {
                return Refused(call, InvalidParameter);
            }
            CopyValues(entry, stored);
            return call.CompletedJob("Modifying an authorization entry", stored);
        }

        /// <summary>
        /// RemoveAuthorizationEntry(AllowedPrimaryHostSystem): removes the entry of a primary
        /// server.
        /// </summary>
        [HostMethod("Msvm_ReplicationService", "RemoveAuthorizationEntry")]
        private static uint RemoveAuthorizationEntry(MethodCall call)
        {
            CimInstance stored = FindEntry(call, (string)call.In["AllowedPrimaryHostSystem"]);
            if (stored == null)
            {
                return Refused(call, InvalidParameter);
            }
            call.Host.Remove(stored);
            return call.CompletedJob("Removing an authorization entry");
        }

        /// <summary>
        /// CreateReplicationRelationship(ComputerSystem, ReplicationSettingData): takes the
        /// settings into the machine's relationship they belong to (the extended one, \1, only of a
        /// replica), makes the machine a primary ready to replicate, and makes its replica machine
        /// on the recovery server, which must accept this host.
        /// </summary>
        [HostMethod("Msvm_ReplicationService", "CreateReplicationRelationship")]
        private static uint CreateReplicationRelationship(MethodCall call)
        {
            CimInstance system = call.Resolve((string)call.In["ComputerSystem"]);
            CimInstance wanted = Embedded(call, "ReplicationSettingData");
            if (system == null || wanted == null)
            {
                return Refused(call, InvalidParameter);
            }
            CimInstance relationship = Relationships(call.Host, system)
                .FirstOrDefault(r => string.Equals((string)SettingsOf(call.Host, r)["InstanceID"], (string)wanted["InstanceID"], StringComparison.OrdinalIgnoreCase));
            bool extended = relationship != null && ((string)relationship["InstanceID"]).EndsWith(@"\1", StringComparison.Ordinal);
            if (relationship == null || (ushort)relationship["ReplicationState"] != 0 || (extended && (ushort)system["ReplicationMode"] != 2))
            {
                return Refused(call, InvalidState);
            }
            return Connect(call, system, relationship, wanted, extended ? (ushort)4 : (ushort)2, "Enabling replication of " + system["ElementName"]);
        }

        /// <summary>
        /// ReverseReplicationRelationship(ComputerSystem, ReplicationSettingData): turns a replica
        /// that was failed over into the primary, replicating to the server its new settings name
        /// (the former primary, as a replica again).
        /// </summary>
        [HostMethod("Msvm_ReplicationService", "ReverseReplicationRelationship")]
        private static uint ReverseReplicationRelationship(MethodCall call)
        {
            CimInstance system = call.Resolve((string)call.In["ComputerSystem"]);
            CimInstance wanted = Embedded(call, "ReplicationSettingData");
            CimInstance relationship = system == null ? null : Relationship(call.Host, system, false);
            if (relationship == null || wanted == null)
            {
                return Refused(call, InvalidParameter);
            }
            ushort state = (ushort)relationship["ReplicationState"];
            if ((ushort)system["ReplicationMode"] == 1 || (state != 5 && state != 6))
            {
                return Refused(call, InvalidState);
            }
            return Connect(call, system, relationship, wanted, 2, "Reversing replication of " + system["ElementName"]);
        }

        /// <summary>
        /// ModifyReplicationSettings(ComputerSystem, ReplicationSettingData): updates the stored
        /// settings of one of the machine's relationships.
        /// </summary>
        [HostMethod("Msvm_ReplicationService", "ModifyReplicationSettings")]
        private static uint ModifyReplicationSettings(MethodCall call)
        {
            CimInstance system = call.Resolve((string)call.In["ComputerSystem"]);
            CimInstance wanted = Embedded(call, "ReplicationSettingData");
            CimInstance stored = system == null || wanted == null ? null : Relationships(call.Host, system)
                .Select(r => SettingsOf(call.Host, r)).FirstOrDefault(s => s != null && string.Equals((string)s["InstanceID"], (string)wanted["InstanceID"], StringComparison.OrdinalIgnoreCase));
            if (stored == null)
            {
                return Refused(call, InvalidParameter);
            }
            CopyValues(wanted, stored);
            return call.CompletedJob("Modifying the replication settings of " + system["ElementName"], system);
        }

        /// <summary>
        /// StartReplication(ComputerSystem, InitialReplicationType, InitialReplicationExportLocation,
        /// StartTime): a scheduled start, a backup or an export (the machine's definition and
        /// disks written to the export folder) leave both sides waiting for the initial replica;
        /// over the network the replica gets its first recovery point at once.
        /// </summary>
        [HostMethod("Msvm_ReplicationService", "StartReplication")]
        private static uint StartReplication(MethodCall call)
        {
            CimInstance system = call.Resolve((string)call.In["ComputerSystem"]);
            CimInstance relationship = system == null ? null : Relationship(call.Host, system, (ushort)system["ReplicationMode"] != 1);
            if (relationship == null)
            {
                return Refused(call, InvalidParameter);
            }
            if ((ushort)relationship["ReplicationState"] != 1 && (ushort)relationship["ReplicationState"] != 2)
            {
                return Refused(call, InvalidState);
            }

            object type = call.In["InitialReplicationType"];
            string location = (string)call.In["InitialReplicationExportLocation"];
            if (call.In["StartTime"] != null || type == null || (ushort)type != 1)
            {
                if (type != null && (ushort)type == 2)
                {
                    if (string.IsNullOrEmpty(location))
                    {
                        return Refused(call, InvalidParameter);
                    }
                    Export(call, system, call.Host.MapPath(location));
                }
                SetState(call.Host, system, relationship, 2);
                var replica = Partner(call.Host, system, relationship);
                if (replica.Value != null)
                {
                    SetState(replica.Key, replica.Value, Relationship(replica.Key, replica.Value, (ushort)replica.Value["ReplicationMode"] == 4), 2);
                }
                return call.CompletedJob("Starting replication of " + system["ElementName"], system);
            }
            Replicate(call.Host, system, relationship, "Microsoft:Hyper-V:Snapshot:Replica:Standard");
            return call.CompletedJob("Replicating " + system["ElementName"], system);
        }

        /// <summary>
        /// ImportInitialReplica(ComputerSystem, InitialReplicationImportLocation): on the replica
        /// server, reads the initial replica exported by the primary from the folder (the
        /// machine's definition file must be there) and completes the initial replication.
        /// </summary>
        [HostMethod("Msvm_ReplicationService", "ImportInitialReplica")]
        private static uint ImportInitialReplica(MethodCall call)
        {
            CimInstance system = call.Resolve((string)call.In["ComputerSystem"]);
            CimInstance relationship = system == null ? null : Relationship(call.Host, system, false);
            string location = (string)call.In["InitialReplicationImportLocation"];
            if (relationship == null || string.IsNullOrEmpty(location))
            {
                return Refused(call, InvalidParameter);
            }
            if ((ushort)system["ReplicationMode"] == 1 || (ushort)relationship["ReplicationState"] != 2)
            {
                return Refused(call, InvalidState);
            }
            string folder = call.Host.MapPath(location);
            string definition = (string)system["Name"] + ".xml";
            if (!Directory.Exists(folder) || Directory.GetFiles(folder, definition, SearchOption.AllDirectories).Length == 0)
            {
                return Failed(call, "The initial replica of " + system["ElementName"] + " was not found in " + location + ".", system);
            }
            var primary = Partner(call.Host, system, relationship);
            if (primary.Value == null)
            {
                return Refused(call, InvalidState);
            }
            Replicate(primary.Key, primary.Value, Relationship(primary.Key, primary.Value, (ushort)primary.Value["ReplicationMode"] != 1), "Microsoft:Hyper-V:Snapshot:Replica:Standard");
            return call.CompletedJob("Importing the initial replica of " + system["ElementName"], system);
        }

        /// <summary>
        /// RemoveReplicationRelationship(ComputerSystem): the machine stops replicating; its
        /// relationship goes back to idle.
        /// </summary>
        [HostMethod("Msvm_ReplicationService", "RemoveReplicationRelationship")]
        private static uint RemoveReplicationRelationship(MethodCall call)
        {
            CimInstance system = call.Resolve((string)call.In["ComputerSystem"]);
            CimInstance relationship = system == null ? null : Relationship(call.Host, system, false);
            if (relationship == null)
            {
                return Refused(call, InvalidParameter);
            }
            if ((ushort)system["ReplicationMode"] == 0)
            {
                return Refused(call, InvalidState);
            }
            SetState(call.Host, system, relationship, 0);
            system["ReplicationMode"] = 0;
            return call.CompletedJob("Removing replication of " + system["ElementName"], system);
        }

        /// <summary>
        /// RemoveReplicationRelationshipEx(ComputerSystem, ReplicationRelationship): the given
        /// (extended) relationship goes back to idle.
        /// </summary>
        [HostMethod("Msvm_ReplicationService", "RemoveReplicationRelationshipEx")]
        private static uint RemoveReplicationRelationshipEx(MethodCall call)
        {
            CimInstance system;
            CimInstance relationship = NamedRelationship(call, out system);
            if (relationship == null)
            {
                return Refused(call, InvalidParameter);
            }
            if ((ushort)relationship["ReplicationState"] == 0)
            {
                return Refused(call, InvalidState);
            }
            SetState(call.Host, system, relationship, 0);
            return call.CompletedJob("Removing extended replication of " + system["ElementName"], system);
        }

        /// <summary>
        /// Resynchronize(ComputerSystem, StartTime): brings the replica up to date again (a new
        /// recovery point) and the machine back to replicating.
        /// </summary>
        [HostMethod("Msvm_ReplicationService", "Resynchronize")]
        private static uint Resynchronize(MethodCall call)
        {
            CimInstance system = call.Resolve((string)call.In["ComputerSystem"]);
            CimInstance relationship = system == null ? null : Relationship(call.Host, system, (ushort)system["ReplicationMode"] != 1);
            if (relationship == null)
            {
                return Refused(call, InvalidParameter);
            }
            if ((ushort)relationship["ReplicationState"] == 0)
            {
                return Refused(call, InvalidState);
            }
            Replicate(call.Host, system, relationship, "Microsoft:Hyper-V:Snapshot:Replica:Standard");
            return call.CompletedJob("Resynchronizing " + system["ElementName"], system);
        }

        /// <summary>
        /// InitiateFailover(ComputerSystem, SnapshotSettingData): fails a replica over to a
        /// recovery point (the latest when none is named); the machine's settings record it as
        /// their parent, and the replica waits for the failover to be committed or reverted.
        /// </summary>
        [HostMethod("Msvm_ReplicationService", "InitiateFailover")]
        private static uint InitiateFailover(MethodCall call)
        {
            CimInstance system = call.Resolve((string)call.In["ComputerSystem"]);
            CimInstance relationship = system == null ? null : Relationship(call.Host, system, false);
            if (relationship == null)
            {
                return Refused(call, InvalidParameter);
            }
            CimInstance point = null;
            if (!IsReplica(system) || !FindRecoveryPoint(call, system, out point))
            {
                return Refused(call, point == null && IsReplica(system) && call.In["SnapshotSettingData"] != null ? InvalidParameter : InvalidState);
            }
            CimInstance settings = VirtualSystemDefinitions.SettingsOf(call.Host, system);
            settings["Parent"] = point.Path;
            SetState(call.Host, system, relationship, 5);
            return call.CompletedJob("Failing over " + system["ElementName"], system);
        }

        /// <summary>
        /// RevertFailover(ComputerSystem): cancels a failover that was not committed; the replica
        /// replicates again.
        /// </summary>
        [HostMethod("Msvm_ReplicationService", "RevertFailover")]
        private static uint RevertFailover(MethodCall call)
        {
            CimInstance system = call.Resolve((string)call.In["ComputerSystem"]);
            CimInstance relationship = system == null ? null : Relationship(call.Host, system, false);
            if (relationship == null)
            {
                return Refused(call, InvalidParameter);
            }
            if ((ushort)relationship["ReplicationState"] != 5)
            {
                return Refused(call, InvalidState);
            }
            VirtualSystemDefinitions.SettingsOf(call.Host, system)["Parent"] = null;
            SetState(call.Host, system, relationship, 3);
            return call.CompletedJob("Cancelling the failover of " + system["ElementName"], system);
        }

        /// <summary>
        /// CommitFailover(ComputerSystem): keeps the failed-over state; the recovery points are
        /// merged away.
        /// </summary>
        [HostMethod("Msvm_ReplicationService", "CommitFailover")]
        private static uint CommitFailover(MethodCall call)
        {
            CimInstance system = call.Resolve((string)call.In["ComputerSystem"]);
            CimInstance relationship = system == null ? null : Relationship(call.Host, system, false);
            if (relationship == null)
            {
                return Refused(call, InvalidParameter);
            }
            if ((ushort)relationship["ReplicationState"] != 5)
            {
                return Refused(call, InvalidState);
            }
            foreach (CimInstance point in RecoveryPoints(call.Host, system))
            {
                call.Host.Remove(point);
            }
            VirtualSystemDefinitions.SettingsOf(call.Host, system)["Parent"] = null;
            SetState(call.Host, system, relationship, 6);
            return call.CompletedJob("Committing the failover of " + system["ElementName"], system);
        }

        /// <summary>
        /// TestReplicaSystem(ComputerSystem, SnapshotSettingData): makes a test machine from a
        /// recovery point of a replica (a copy with its own identifier, linked to the replica by
        /// Msvm_ReplicaSystemDependency) and records the time of the test.
        /// </summary>
        [HostMethod("Msvm_ReplicationService", "TestReplicaSystem")]
        private static uint TestReplicaSystem(MethodCall call)
        {
            CimInstance system = call.Resolve((string)call.In["ComputerSystem"]);
            CimInstance relationship = system == null ? null : Relationship(call.Host, system, false);
            if (relationship == null)
            {
                return Refused(call, InvalidParameter);
            }
            CimInstance point;
            if (!IsReplica(system) || call.Host.Related(system, "Msvm_ComputerSystem", "Msvm_ReplicaSystemDependency", null, null).Count > 0 || !FindRecoveryPoint(call, system, out point))
            {
                return Refused(call, InvalidState);
            }

            CimInstance test = CopySystem(call.Host, system, call.Host, Guid.NewGuid().ToString().ToUpperInvariant());
            test["ElementName"] = system["ElementName"] + " - Test";
            test["ReplicationMode"] = 3;
            test["ReplicationState"] = 0;
            test["EnabledState"] = 3;
            VirtualSystemDefinitions.SettingsOf(call.Host, test)["ElementName"] = test["ElementName"];
            VirtualSystemDefinitions.SettingsOf(call.Host, test)["Parent"] = point.Path;
            CimInstance dependency = call.Create("Msvm_ReplicaSystemDependency");
            dependency["Antecedent"] = system.Path;
            dependency["Dependent"] = test.Path;
            call.Host.Add(dependency);
            Statistics(call.Host, relationship)["LastTestFailoverTime"] = ManagementDateTimeConverter.ToDmtfDateTime(DateTime.Now);
            call.Out["ReplicaSystem"] = test.Path;
            return call.CompletedJob("Testing the failover of " + system["ElementName"], test);
        }

        /// <summary>
        /// ChangeReplicationModeToPrimary(ComputerSystem, ReplicationRelationship): a replica
        /// whose failover was committed becomes a primary, ready to replicate.
        /// </summary>
        [HostMethod("Msvm_ReplicationService", "ChangeReplicationModeToPrimary")]
        private static uint ChangeReplicationModeToPrimary(MethodCall call)
        {
            CimInstance system;
            CimInstance named = NamedRelationship(call, out system);
            CimInstance relationship = system == null ? null : Relationship(call.Host, system, false);
            if (named == null || relationship == null)
            {
                return Refused(call, InvalidParameter);
            }
            if (!IsReplica(system) || (ushort)relationship["ReplicationState"] != 6)
            {
                return Refused(call, InvalidState);
            }
            system["ReplicationMode"] = 1;
            SetState(call.Host, system, relationship, 1);
            return call.CompletedJob("Changing " + system["ElementName"] + " to a primary", system);
        }

        /// <summary>
        /// GetReplicationStatistics(ComputerSystem, out ReplicationStatistics): the statistics of
        /// the machine's relationship as CIM-XML text, from the start of the statistics to now.
        /// </summary>
        [HostMethod("Msvm_ReplicationService", "GetReplicationStatistics")]
        private static uint GetReplicationStatistics(MethodCall call)
        {
            CimInstance system = call.Resolve((string)call.In["ComputerSystem"]);
            CimInstance relationship = system == null ? null : Relationship(call.Host, system, false);
            if (relationship == null)
            {
                return Refused(call, InvalidParameter);
            }
            call.Out["ReplicationStatistics"] = new[] { StatisticsText(call.Host, relationship) };
            return 0;
        }

        /// <summary>
        /// GetReplicationStatisticsEx(ComputerSystem, ReplicationRelationship, out
        /// ReplicationStatistics): the statistics of the given relationship.
        /// </summary>
        [HostMethod("Msvm_ReplicationService", "GetReplicationStatisticsEx")]
        private static uint GetReplicationStatisticsEx(MethodCall call)
        {
            CimInstance system;
            CimInstance relationship = NamedRelationship(call, out system);
            if (relationship == null)
            {
                return Refused(call, InvalidParameter);
            }
            call.Out["ReplicationStatistics"] = new[] { StatisticsText(call.Host, relationship) };
            return 0;
        }

        /// <summary>
        /// ResetReplicationStatistics(ComputerSystem): the counters start again from now.
        /// </summary>
        [HostMethod("Msvm_ReplicationService", "ResetReplicationStatistics")]
        private static uint ResetReplicationStatistics(MethodCall call)
        {
            CimInstance system = call.Resolve((string)call.In["ComputerSystem"]);
            CimInstance relationship = system == null ? null : Relationship(call.Host, system, false);
            if (relationship == null)
            {
                return Refused(call, InvalidParameter);
            }
            ResetStatistics(call.Host, relationship);
            return 0;
        }

        /// <summary>
        /// ResetReplicationStatisticsEx(ComputerSystem, ReplicationRelationship): the counters of
        /// the given relationship start again from now.
        /// </summary>
        [HostMethod("Msvm_ReplicationService", "ResetReplicationStatisticsEx")]
        private static uint ResetReplicationStatisticsEx(MethodCall call)
        {
            CimInstance system;
            CimInstance relationship = NamedRelationship(call, out system);
            if (relationship == null)
            {
                return Refused(call, InvalidParameter);
            }
            ResetStatistics(call.Host, relationship);
            return 0;
        }

        /// <summary>
        /// Changes the replication state of a machine's relationship (and of the machine, for its
        /// primary relationship). Synced replication (4) sends the last changes to the replica as
        /// a planned-failover recovery point; resuming (3) from waiting replicates at once.
        /// </summary>
        internal static uint RequestStateChange(MethodCall call, CimInstance system, CimInstance relationship, object requested)
        {
            if (relationship == null || requested == null)
            {
                return Refused(call, InvalidParameter);
            }
            ushort state = (ushort)requested;
            if (state != 2 && state != 3 && state != 4 && state != 7 && state != 9)
            {
                return Refused(call, InvalidParameter);
            }
            if ((ushort)system["ReplicationMode"] == 0 && (ushort)relationship["ReplicationState"] == 0 && state != 2)
            {
                return Refused(call, InvalidState);
            }
            if (state == 4)
            {
                Replicate(call.Host, system, relationship, "Microsoft:Hyper-V:Snapshot:Replica:PlannedFailover");
            }
            SetState(call.Host, system, relationship, state);
            return call.CompletedJob("Changing the replication state of " + system["ElementName"], system);
        }

        /// <summary>
        /// Gets a machine's primary (\0) or extended (\1) relationship.
        /// </summary>
        internal static CimInstance Relationship(WmiHost host, CimInstance system, bool extended)
        {
            return Relationships(host, system).FirstOrDefault(r => ((string)r["InstanceID"]).EndsWith(extended ? @"\1" : @"\0", StringComparison.Ordinal));
        }

        /// <summary>
        /// Finds the machine's relationship that the ReplicationRelationship parameter names.
        /// </summary>
        internal static CimInstance NamedRelationship(MethodCall call, out CimInstance system)
        {
            system = call.Target != null && call.Target.Class.IsA("Msvm_ComputerSystem") ? call.Target : call.Resolve((string)call.In["ComputerSystem"]);
            string text = (string)call.In["ReplicationRelationship"];
            if (system == null || string.IsNullOrEmpty(text))
            {
                return null;
            }
            string id = (string)CimXml.Parse(text)["InstanceID"];
            return Relationships(call.Host, system).FirstOrDefault(r => string.Equals((string)r["InstanceID"], id, StringComparison.OrdinalIgnoreCase));
        }

        private static List<CimInstance> Relationships(WmiHost host, CimInstance system)
        {
            return host.Related(system, "Msvm_ReplicationRelationship", "Msvm_SystemReplicationRelationship", null, null);
        }

        private static CimInstance SettingsOf(WmiHost host, CimInstance relationship)
        {
            return host.Related(relationship, "Msvm_ReplicationSettingData", "Msvm_ElementSettingData", null, null).FirstOrDefault();
        }

        private static bool IsReplica(CimInstance system)
        {
            return (ushort)system["ReplicationMode"] == 2 || (ushort)system["ReplicationMode"] == 4;
        }

        private static CimInstance Embedded(MethodCall call, string parameter)
        {
            string text = (string)call.In[parameter];
            return string.IsNullOrEmpty(text) ? null : CimXml.Parse(text);
        }

        /// <summary>
        /// Copies the values an instance sets (all but its InstanceID) into another.
        /// </summary>
        private static void CopyValues(CimInstance source, CimInstance target)
        {
            foreach (CimProperty property in source.Class.Properties.Where(p => p.Name != "InstanceID" && source[p.Name] != null))
            {
                target[property.Name] = source[property.Name];
            }
        }

        private static CimInstance FindEntry(MethodCall call, string server)
        {
            return call.InstancesOf("Msvm_ReplicationAuthorizationSettingData")
                .FirstOrDefault(e => string.Equals((string)e["AllowedPrimaryHostSystem"], server, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Records a failed job (JobState 10) with its error code and description, and returns
        /// 4096.
        /// </summary>
        private static uint Failed(MethodCall call, string error, params CimInstance[] affected)
        {
            return Failed(call, 32768, error, affected);
        }

        private static uint Failed(MethodCall call, uint code, string error, params CimInstance[] affected)
        {
            uint result = call.CompletedJob(error, affected);
            CimInstance job = call.Resolve((string)call.Out["Job"]);
            job["JobState"] = 10;
            job["ErrorCode"] = code;
            job["ErrorDescription"] = error;
            job["Status"] = "Error";
            return result;
        }

        /// <summary>
        /// Refuses a request with a failed job: invalid parameter or invalid state.
        /// </summary>
        private static uint Refused(MethodCall call, uint code)
        {
            return Failed(call, code, code == InvalidState ? "The replication state of the virtual machine does not allow this operation." : "The request names no replication object of this host.");
        }

        /// <summary>
        /// Takes settings into a relationship and sets up the replica on the recovery server the
        /// settings name, which must be another host that is enabled as a replica server, accepts
        /// the authentication type and authorizes this host.
        /// </summary>
        private static uint Connect(MethodCall call, CimInstance system, CimInstance relationship, CimInstance wanted, ushort replicaMode, string description)
        {
            string recoveryName = (string)wanted["RecoveryConnectionPoint"];
            if (string.IsNullOrEmpty(recoveryName))
            {
                return Refused(call, InvalidParameter);
            }
            WmiHost recovery = WmiHost.Get(recoveryName);
            string error = recovery == call.Host ? "The replica server cannot be the primary server." : Authorize(recovery, call.Host.Name, wanted["AuthenticationType"]);
            if (error != null)
            {
                return Failed(call, error, system);
            }

            CimInstance settings = SettingsOf(call.Host, relationship);
            CopyValues(wanted, settings);
            settings["PrimaryConnectionPoint"] = call.Host.Name;
            settings["RecoveryHostSystem"] = recovery.Name;
            if (!((string)relationship["InstanceID"]).EndsWith(@"\1", StringComparison.Ordinal))
            {
                system["ReplicationMode"] = 1;
            }
            SetState(call.Host, system, relationship, 1);

            string ns = system.Namespace;
            CimInstance replica = FindSystem(recovery, ns, (string)system["Name"]);
            if (replica == null)
            {
                replica = CopySystem(call.Host, system, recovery, (string)system["Name"]);
                replica["EnabledState"] = 3;
            }
            replica["ReplicationMode"] = replicaMode;
            foreach (string suffix in replicaMode == 2 ? new[] { @"\0", @"\1" } : new[] { @"\0" })
            {
                CimInstance replicaRelationship = Relationship(recovery, replica, suffix == @"\1") ?? NewRelationship(recovery, replica, suffix);
                if (suffix == @"\0")
                {
                    CopyValues(settings, SettingsOf(recovery, replicaRelationship));
                    SetState(recovery, replica, replicaRelationship, 1);
                }
            }
            return call.CompletedJob(description, system);
        }

        /// <summary>
        /// Tells why a recovery server refuses a primary: not enabled, the authentication type not
        /// allowed, or no authorization entry for the primary ("*" allows any); null when it
        /// accepts it.
        /// </summary>
        private static string Authorize(WmiHost recovery, string primaryName, object authenticationType)
        {
            CimInstance service = recovery.InstancesOf(@"root\virtualization\v2", "Msvm_ReplicationServiceSettingData").FirstOrDefault();
            if (service == null || !true.Equals(service["RecoveryServerEnabled"]))
            {
                return "The server " + recovery.Name + " is not enabled as a replica server.";
            }
            if (((ushort)service["AllowedAuthenticationType"] & Convert.ToUInt16(authenticationType ?? 0)) == 0)
            {
                return "The replica server " + recovery.Name + " does not allow this authentication type.";
            }
            bool allowed = recovery.InstancesOf(@"root\virtualization\v2", "Msvm_ReplicationAuthorizationSettingData")
                .Select(e => (string)e["AllowedPrimaryHostSystem"])
                .Any(name => name == "*" || string.Equals(name, primaryName, StringComparison.OrdinalIgnoreCase));
            return allowed ? null : "The replica server " + recovery.Name + " is not authorized to receive replication from " + primaryName + ".";
        }

        private static CimInstance FindSystem(WmiHost host, string ns, string name)
        {
            return host.InstancesOf(ns, "Msvm_ComputerSystem").FirstOrDefault(s => string.Equals((string)s["Name"], name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Gets the other side of a relationship: the recovery server's replica of a primary, or
        /// the primary server's machine of a replica.
        /// </summary>
        private static KeyValuePair<WmiHost, CimInstance> Partner(WmiHost host, CimInstance system, CimInstance relationship)
        {
            CimInstance settings = SettingsOf(host, relationship);
            string name = (string)settings[(ushort)system["ReplicationMode"] == 1 || ((string)relationship["InstanceID"]).EndsWith(@"\1", StringComparison.Ordinal) ? "RecoveryHostSystem" : "PrimaryConnectionPoint"];
            if (string.IsNullOrEmpty(name))
            {
                return new KeyValuePair<WmiHost, CimInstance>(null, null);
            }
            WmiHost other = WmiHost.Get(name);
            return new KeyValuePair<WmiHost, CimInstance>(other, other == host ? null : FindSystem(other, system.Namespace, (string)system["Name"]));
        }

        /// <summary>
        /// Gives a machine (not replicating, where it has no mode yet) a relationship, idle, with
        /// its settings: \0 primary, \1 extended.
        /// </summary>
        internal static CimInstance NewRelationship(WmiHost host, CimInstance system, string suffix)
        {
            system["ReplicationMode"] = system["ReplicationMode"] ?? 0;
            string id = "Microsoft:" + system["Name"] + suffix;
            var relationship = new CimInstance(Seed.GetClass("Msvm_ReplicationRelationship"), host, system.Namespace);
            relationship["InstanceID"] = id;
            relationship["ElementName"] = "Replication Relationship";
            relationship["ReplicationState"] = 0;
            relationship["ReplicationHealth"] = 0;
            var settings = new CimInstance(Seed.GetClass("Msvm_ReplicationSettingData"), host, system.Namespace);
            settings["InstanceID"] = id + @"\ReplicationSettingData";
            settings["VirtualSystemIdentifier"] = system["Name"];
            settings["AuthenticationType"] = 1;
            settings["RecoveryServerPortNumber"] = 80;
            settings["ApplicationConsistentSnapshotInterval"] = 0;
            settings["CompressionEnabled"] = true;
            settings["RecoveryHistory"] = 0;
            settings["IncludedDisks"] = new string[0];
            settings["ReplicationInterval"] = 300;
            settings["AutoResynchronizeEnabled"] = true;
            settings["AutoResynchronizeIntervalStart"] = "00000000183000.000000:000";
            settings["AutoResynchronizeIntervalEnd"] = "00000000060000.000000:000";
            host.Add(relationship);
            host.Add(settings);
            Link(host, "Msvm_SystemReplicationRelationship", system, relationship);
            Link(host, "Msvm_ElementSettingData", relationship, settings);
            return relationship;
        }

        /// <summary>
        /// Links two instances by an association whose references are taken in declared order.
        /// </summary>
        private static void Link(WmiHost host, string className, CimInstance first, CimInstance second)
        {
            var link = new CimInstance(Seed.GetClass(className), host, first.Namespace);
            var roles = link.Class.Properties.Where(p => p.Type == CimType.Reference).ToList();
            link[roles[0].Name] = first.Path;
            link[roles[1].Name] = second.Path;
            host.Add(link);
        }

        /// <summary>
        /// Sets the state (and the health it implies) of a relationship, and of its machine when it
        /// is the primary relationship.
        /// </summary>
        private static void SetState(WmiHost host, CimInstance system, CimInstance relationship, ushort state)
        {
            ushort health = (ushort)(state == 0 ? 0 : state == 8 ? 3 : state == 7 || state == 9 || state == 11 ? 2 : 1);
            relationship["ReplicationState"] = state;
            relationship["ReplicationHealth"] = health;
            if (((string)relationship["InstanceID"]).EndsWith(@"\0", StringComparison.Ordinal))
            {
                system["ReplicationState"] = state;
                system["ReplicationHealth"] = health;
            }
        }

        /// <summary>
        /// One replication cycle from a primary (or from the replica side of a relationship): both
        /// sides replicate, the replica gets a recovery point of the given type, and both count a
        /// successful cycle at the time of the cycle.
        /// </summary>
        private static void Replicate(WmiHost host, CimInstance system, CimInstance relationship, string pointType)
        {
            var partner = Partner(host, system, relationship);
            if (partner.Value == null)
            {
                return;
            }
            bool isPrimary = (ushort)system["ReplicationMode"] == 1 || ((string)relationship["InstanceID"]).EndsWith(@"\1", StringComparison.Ordinal);
            WmiHost replicaHost = isPrimary ? partner.Key : host;
            CimInstance replica = isPrimary ? partner.Value : system;
            CimInstance replicaRelationship = isPrimary ? Relationship(partner.Key, partner.Value, false) : relationship;

            string now = ManagementDateTimeConverter.ToDmtfDateTime(DateTime.Now);
            foreach (var side in new[] { new { Host = host, System = system, Relationship = relationship }, new { Host = partner.Key, System = partner.Value, Relationship = isPrimary ? replicaRelationship : Relationship(partner.Key, partner.Value, (ushort)partner.Value["ReplicationMode"] != 1) } })
            {
                SetState(side.Host, side.System, side.Relationship, 3);
                side.System["LastReplicationTime"] = now;
                side.Relationship["LastReplicationTime"] = now;
                CimInstance statistics = Statistics(side.Host, side.Relationship);
                statistics["ReplicationSuccessCount"] = (uint)statistics["ReplicationSuccessCount"] + 1;
                statistics["ReplicationSize"] = (ulong)statistics["ReplicationSize"] + DiskBytes(side.Host, side.System);
            }

            CimInstance point = VirtualSystemDefinitions.SettingsOf(replicaHost, replica).Clone();
            CimInstance latest = RecoveryPoints(replicaHost, replica).OrderBy(p => (string)p["CreationTime"]).LastOrDefault();
            point["InstanceID"] = "Microsoft:" + Guid.NewGuid().ToString().ToUpperInvariant();
            point["VirtualSystemType"] = pointType;
            point["ElementName"] = replica["ElementName"] + " - Recovery point (" + DateTime.Now.ToString("G", Globalization.CultureInfo.InvariantCulture) + ")";
            point["CreationTime"] = now;
            point["Parent"] = latest == null ? null : latest.Path;
            replicaHost.Add(point);
            Link(replicaHost, "Msvm_SnapshotOfVirtualSystem", replica, point);
        }

        /// <summary>
        /// Gets the size of the disk files of a machine that exist on the host's drives.
        /// </summary>
        private static ulong DiskBytes(WmiHost host, CimInstance system)
        {
            CimInstance settings = VirtualSystemDefinitions.SettingsOf(host, system);
            return (ulong)host.Related(settings, "Msvm_StorageAllocationSettingData", "Msvm_VirtualSystemSettingDataComponent", null, null)
                .SelectMany(disk => (string[])disk["HostResource"] ?? new string[0])
                .Select(path => host.MapPath(path))
                .Where(File.Exists)
                .Sum(path => new FileInfo(path).Length);
        }

        private static List<CimInstance> RecoveryPoints(WmiHost host, CimInstance system)
        {
            return host.Related(system, "Msvm_VirtualSystemSettingData", "Msvm_SnapshotOfVirtualSystem", null, null)
                .Where(s => ((string)s["VirtualSystemType"] ?? string.Empty).StartsWith("Microsoft:Hyper-V:Snapshot:Replica:", StringComparison.Ordinal)).ToList();
        }

        /// <summary>
        /// Finds the recovery point a SnapshotSettingData parameter names, or the latest one when
        /// it names none; false (point null) when it names another, false (point set) when there
        /// is none yet.
        /// </summary>
        private static bool FindRecoveryPoint(MethodCall call, CimInstance system, out CimInstance point)
        {
            var points = RecoveryPoints(call.Host, system);
            string path = (string)call.In["SnapshotSettingData"];
            if (string.IsNullOrEmpty(path))
            {
                point = points.OrderBy(p => (string)p["CreationTime"]).LastOrDefault();
                return point != null;
            }
            CimInstance named = call.Resolve(path);
            point = points.Contains(named) ? named : null;
            return point != null;
        }

        /// <summary>
        /// Gets the stored statistics of a relationship, starting them now when it has none.
        /// </summary>
        private static CimInstance Statistics(WmiHost host, CimInstance relationship)
        {
            CimInstance statistics = host.InstancesOf(relationship.Namespace, "Msvm_ReplicationStatistics")
                .FirstOrDefault(s => string.Equals((string)s["InstanceID"], (string)relationship["InstanceID"], StringComparison.OrdinalIgnoreCase));
            if (statistics == null)
            {
                statistics = new CimInstance(Seed.GetClass("Msvm_ReplicationStatistics"), host, relationship.Namespace);
                statistics["InstanceID"] = relationship["InstanceID"];
                ResetCounters(statistics);
                host.Add(statistics);
            }
            return statistics;
        }

        private static void ResetStatistics(WmiHost host, CimInstance relationship)
        {
            ResetCounters(Statistics(host, relationship));
        }

        private static void ResetCounters(CimInstance statistics)
        {
            statistics["StartStatisticTime"] = ManagementDateTimeConverter.ToDmtfDateTime(DateTime.Now);
            foreach (string counter in new[] { "ApplicationConsistentSnapshotErrorCount", "NetworkErrorCount", "ReplicationSuccessCount", "ReplicationErrorCount", "ReplicationMissCount", "ReplicationLatency", "ReplicationSize" })
            {
                statistics[counter] = 0;
            }
        }

        /// <summary>
        /// Writes a relationship's statistics up to now, with its current health, as CIM-XML.
        /// </summary>
        private static string StatisticsText(WmiHost host, CimInstance relationship)
        {
            CimInstance statistics = Statistics(host, relationship).Clone();
            statistics["EndStatisticTime"] = ManagementDateTimeConverter.ToDmtfDateTime(DateTime.Now);
            statistics["ReplicationHealth"] = relationship["ReplicationHealth"];
            return CimXml.Write(statistics, null, null);
        }

        /// <summary>
        /// Exports a machine for offline initial replication: its definition (Name.xml, the
        /// machine as CIM-XML) and the disk files it has on the host's drives.
        /// </summary>
        private static void Export(MethodCall call, CimInstance system, string folder)
        {
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, (string)system["Name"] + ".xml"), CimXml.Write(system, null, null));
            CimInstance settings = VirtualSystemDefinitions.SettingsOf(call.Host, system);
            foreach (string disk in call.Host.Related(settings, "Msvm_StorageAllocationSettingData", "Msvm_VirtualSystemSettingDataComponent", null, null)
                .SelectMany(d => (string[])d["HostResource"] ?? new string[0]).Select(call.Host.MapPath).Where(File.Exists))
            {
                File.Copy(disk, Path.Combine(folder, Path.GetFileName(disk)), true);
            }
        }

        /// <summary>
        /// Copies a machine with its devices, settings and their links to a host (the same host or
        /// another), under an identifier (its own for a replica, a new one for a test machine).
        /// Links to instances outside the machine go to the target host's instance of the same
        /// path (its pools), or are left out when it has none.
        /// </summary>
        private static CimInstance CopySystem(WmiHost source, CimInstance system, WmiHost target, string id)
        {
            var members = new List<CimInstance> { system };
            members.AddRange(source.Related(system, null, "Msvm_SystemDevice", null, null));
            foreach (CimInstance settings in source.Related(system, "Msvm_VirtualSystemSettingData", "Msvm_SettingsDefineState", null, null))
            {
                members.Add(settings);
                members.AddRange(source.Related(settings, null, "Msvm_VirtualSystemSettingDataComponent", null, null));
            }

            string oldId = (string)system["Name"];
            var copies = new Dictionary<CimInstance, CimInstance>();
            foreach (CimInstance member in members.Distinct())
            {
                CimInstance copy = member.Clone();
                copy.Host = target;
                foreach (CimProperty property in copy.Class.Properties.Where(p => p.Type == CimType.String && !p.IsArray && copy[p.Name] != null))
                {
                    copy[property.Name] = ((string)copy[property.Name]).Replace(oldId, id);
                }
                copies.Add(member, copy);
            }

            var links = new List<CimInstance>();
            foreach (CimInstance association in members.SelectMany(m => source.AssociationsOf(m, null, null)).Select(end => end.Key).Distinct()
                .Where(a => machineLinks.Any(name => a.Class.IsA(name))))
            {
                CimInstance link = association.Clone();
                link.Host = target;
                foreach (CimProperty role in WmiHost.ReferencesOf(association))
                {
                    CimInstance end = source.Resolve((string)association[role.Name], association.Namespace);
                    CimInstance mapped = end == null ? null : copies.ContainsKey(end) ? copies[end] : target.Find(end.Namespace, new ManagementPath(end.RelativePath));
                    if (mapped == null)
                    {
                        link = null;
                        break;
                    }
                    link[role.Name] = mapped.Path;
                }
                if (link != null)
                {
                    links.Add(link);
                }
            }
            foreach (CimInstance copy in copies.Values.Concat(links))
            {
                target.Add(copy);
            }
            return copies[system];
        }
    }
}
