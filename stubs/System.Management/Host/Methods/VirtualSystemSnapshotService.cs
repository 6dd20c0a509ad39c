// Stand-in for the methods of Msvm_VirtualSystemSnapshotService: the Hyper-V host stand-in keeps
// a snapshot as a copy of the machine's settings and resource settings in its store.
using System.Collections.Generic;
using System.Linq;

namespace System.Management
{
    /// <summary>
    /// Methods of Msvm_VirtualSystemSnapshotService.
    /// </summary>
    internal static class VirtualSystemSnapshotService
    {
        private const uint InvalidParameter = 32773;
        private const uint InvalidState = 32775;
        private const string Realized = "Microsoft:Hyper-V:System:Realized";
        private const string SnapshotType = "Microsoft:Hyper-V:Snapshot:Realized";
        private const string Component = "Msvm_VirtualSystemSettingDataComponent";

        /// <summary>
        /// CreateSnapshot(AffectedSystem, SnapshotSettings, SnapshotType, out ResultingSnapshot,
        /// out Job): copies the machine's current settings into a new snapshot, a child of the
        /// snapshot the machine was last at, which becomes the machine's parent.
        /// </summary>
        [HostMethod("Msvm_VirtualSystemSnapshotService", "CreateSnapshot")]
        private static uint CreateSnapshot(MethodCall call)
        {
            CimInstance system = call.Resolve((string)call.In["AffectedSystem"]);
            CimInstance current = system == null ? null : Settings(call, (string)system["Name"]).FirstOrDefault(s => (string)s["VirtualSystemType"] == Realized);
            if (current == null)
            {
                return InvalidParameter;
            }

            string id = Guid.NewGuid().ToString().ToUpperInvariant();
            CimInstance snapshot = current.Clone();
            snapshot["InstanceID"] = "Microsoft:" + id;
            snapshot["ConfigurationID"] = id;
            snapshot["VirtualSystemType"] = SnapshotType;
            snapshot["ElementName"] = system["ElementName"] + " - (" + DateTime.Now.ToString("G") + ")";
            snapshot["CreationTime"] = ManagementDateTimeConverter.ToDmtfDateTime(DateTime.Now);
            snapshot["IsSaved"] = (ushort)system["EnabledState"] == 2;
            call.Host.Add(snapshot);
            CopyResources(call, current, snapshot);
            Link(call, "Msvm_SnapshotOfVirtualSystem", "Antecedent", system, "Dependent", snapshot);
            current["Parent"] = snapshot.Path;

            call.Out["ResultingSnapshot"] = snapshot.Path;
            return call.CompletedJob("Creating a snapshot of " + system["ElementName"], system, snapshot);
        }

        /// <summary>
        /// ApplySnapshot(Snapshot, out Job): gives the machine (off or saved) the snapshot's
        /// resource settings; the machine's parent becomes the snapshot, and a snapshot of a
        /// running machine leaves it saved.
        /// </summary>
        [HostMethod("Msvm_VirtualSystemSnapshotService", "ApplySnapshot")]
        private static uint ApplySnapshot(MethodCall call)
        {
            CimInstance snapshot = call.Resolve((string)call.In["Snapshot"]);
            if (snapshot == null)
            {
                return InvalidParameter;
            }
            string systemId = (string)snapshot["VirtualSystemIdentifier"];
            CimInstance system = call.InstancesOf("Msvm_ComputerSystem").FirstOrDefault(s => string.Equals((string)s["Name"], systemId, StringComparison.OrdinalIgnoreCase));
            CimInstance current = Settings(call, systemId).FirstOrDefault(s => (string)s["VirtualSystemType"] == Realized);
            if (system == null || current == null)
            {
                return InvalidParameter;
            }
            ushort state = (ushort)system["EnabledState"];
            if (state != 3 && state != 6)
            {
                return InvalidState;
            }

            foreach (CimInstance resource in call.Host.Related(current, null, Component, "PartComponent", "GroupComponent"))
            {
                call.Host.Remove(resource);
            }
            CopyResources(call, snapshot, current);
            current["Parent"] = snapshot.Path;
            current["IsSaved"] = snapshot["IsSaved"];
            system["EnabledState"] = (bool)snapshot["IsSaved"] ? (ushort)6 : (ushort)3;
            system["TimeOfLastStateChange"] = ManagementDateTimeConverter.ToDmtfDateTime(DateTime.Now);
            return call.CompletedJob("Applying " + snapshot["ElementName"], system);
        }

        /// <summary>
        /// DestroySnapshot(AffectedSnapshot, out Job): removes a snapshot and its resource
        /// settings; its children (and the machine, when at it) hang under its parent instead.
        /// </summary>
        [HostMethod("Msvm_VirtualSystemSnapshotService", "DestroySnapshot")]
        private static uint DestroySnapshot(MethodCall call)
        {
            CimInstance snapshot = call.Resolve((string)call.In["AffectedSnapshot"]);
            if (snapshot == null || (string)snapshot["VirtualSystemType"] == Realized)
            {
                return InvalidParameter;
            }

            foreach (CimInstance child in Settings(call, (string)snapshot["VirtualSystemIdentifier"]).Where(s => snapshot.IsNamedBy((string)s["Parent"])))
            {
                child["Parent"] = snapshot["Parent"];
            }
            foreach (CimInstance resource in call.Host.Related(snapshot, null, Component, "PartComponent", "GroupComponent"))
            {
                call.Host.Remove(resource);
            }
            call.Host.Remove(snapshot);
            return call.CompletedJob("Deleting " + snapshot["ElementName"]);
        }

        /// <summary>
        /// Gets the setting data (current and snapshots) of a machine.
        /// </summary>
        private static IEnumerable<CimInstance> Settings(MethodCall call, string systemId)
        {
            return call.InstancesOf("Msvm_VirtualSystemSettingData").Where(s => string.Equals((string)s["VirtualSystemIdentifier"], systemId, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Copies the resource settings of one setting data to another: each copy's InstanceID
        /// takes the target's prefix, and Parent references point at the copies.
        /// </summary>
        private static void CopyResources(MethodCall call, CimInstance from, CimInstance to)
        {
            string fromPrefix = (string)from["InstanceID"];
            string toPrefix = (string)to["InstanceID"];
            var copies = new Dictionary<CimInstance, CimInstance>();
            foreach (CimInstance resource in call.Host.Related(from, null, Component, "PartComponent", "GroupComponent"))
            {
                CimInstance copy = resource.Clone();
                string id = (string)resource["InstanceID"];
                copy["InstanceID"] = id.StartsWith(fromPrefix, StringComparison.OrdinalIgnoreCase) ? toPrefix + id.Substring(fromPrefix.Length) : toPrefix + "\\" + Guid.NewGuid().ToString().ToUpperInvariant();
                copies.Add(resource, copy);
            }
            foreach (var pair in copies)
            {
                CimInstance parent = copies.Keys.FirstOrDefault(r => r.IsNamedBy((string)pair.Value["Parent"]));
                if (parent != null)
                {
                    pair.Value["Parent"] = copies[parent].Path;
                }
            }
            foreach (CimInstance copy in copies.Values)
            {
                call.Host.Add(copy);
                Link(call, Component, "GroupComponent", to, "PartComponent", copy);
            }
        }

        private static void Link(MethodCall call, string className, string fromRole, CimInstance from, string toRole, CimInstance to)
        {
            CimInstance link = call.Create(className);
            link[fromRole] = from.Path;
            link[toRole] = to.Path;
            call.Host.Add(link);
        }
    }
}
