// Stand-in for the methods of Msvm_ComputerSystem: the Hyper-V host stand-in changes a virtual
// machine's state in its store.
using System.Collections.Generic;

namespace System.Management
{
    /// <summary>
    /// Methods of Msvm_ComputerSystem.
    /// </summary>
    internal static class ComputerSystem
    {
        /// <summary>
        /// The ReturnValue for a request the machine's state does not allow.
        /// </summary>
        private const uint InvalidState = 32775;

        /// <summary>
        /// The state each requested state leads to, by the states it may be requested from:
        /// 2 running, 3 off, 4 shut down, 6 saved, 9 paused, 10 starting, 11 reset,
        /// 32773 saving, 32776 pausing, 32777 resuming.
        /// </summary>
        private static readonly Dictionary<ushort, KeyValuePair<ushort, ushort[]>> transitions = new Dictionary<ushort, KeyValuePair<ushort, ushort[]>>
        {
            { 2, Transition(2, 3, 6, 9) },
            { 10, Transition(2, 3, 6) },
            { 32777, Transition(2, 9) },
            { 3, Transition(3, 2, 6, 9) },
            { 4, Transition(3, 2) },
            { 6, Transition(6, 2, 9) },
            { 32773, Transition(6, 2, 9) },
            { 9, Transition(9, 2) },
            { 32776, Transition(9, 2) },
            { 11, Transition(2, 2) }
        };

        /// <summary>
        /// RequestStateChange(RequestedState, TimeoutPeriod, out Job): moves the machine to the
        /// state the request leads to, records the time of the change, and turns its devices
        /// (integration components among them) on while it runs and off otherwise.
        /// </summary>
        [HostMethod("Msvm_ComputerSystem", "RequestStateChange")]
        private static uint RequestStateChange(MethodCall call)
        {
            KeyValuePair<ushort, ushort[]> transition;
            object requested = call.In["RequestedState"];
            if (requested == null || !transitions.TryGetValue((ushort)requested, out transition))
            {
                return 32773;
            }

            CimInstance system = call.Target;
            if (Array.IndexOf(transition.Value, (ushort)system["EnabledState"]) < 0)
            {
                return InvalidState;
            }

            system["EnabledState"] = transition.Key;
            system["TimeOfLastStateChange"] = ManagementDateTimeConverter.ToDmtfDateTime(DateTime.Now);
            foreach (CimInstance device in call.Host.Related(system, null, "Msvm_SystemDevice", "PartComponent", "GroupComponent"))
            {
                device["EnabledState"] = transition.Key == 2 ? 2 : 3;
            }
            return call.CompletedJob("Changing the state of " + system["ElementName"], system);
        }

        /// <summary>
        /// RequestReplicationStateChange(RequestedState, TimeoutPeriod, out Job): changes the
        /// replication state of the machine's primary relationship (ReplicationService.cs).
        /// </summary>
        [HostMethod("Msvm_ComputerSystem", "RequestReplicationStateChange")]
        private static uint RequestReplicationStateChange(MethodCall call)
        {
            return ReplicationService.RequestStateChange(call, call.Target, ReplicationService.Relationship(call.Host, call.Target, false), call.In["RequestedState"]);
        }

        /// <summary>
        /// RequestReplicationStateChangeEx(ReplicationRelationship, RequestedState, TimeoutPeriod,
        /// out Job): changes the replication state of the relationship named.
        /// </summary>
        [HostMethod("Msvm_ComputerSystem", "RequestReplicationStateChangeEx")]
        private static uint RequestReplicationStateChangeEx(MethodCall call)
        {
            CimInstance system;
            CimInstance relationship = ReplicationService.NamedRelationship(call, out system);
            return ReplicationService.RequestStateChange(call, system, relationship, call.In["RequestedState"]);
        }

        private static KeyValuePair<ushort, ushort[]> Transition(ushort result, params ushort[] from)
        {
            return new KeyValuePair<ushort, ushort[]>(result, from);
        }
    }
}
