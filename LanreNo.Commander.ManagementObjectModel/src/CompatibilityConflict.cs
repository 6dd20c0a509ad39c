/*
 * Describes one compatibility conflict: its category, message, proposed value and whether it is
 * fixed. It also holds an internal id and source, and an optional FixUp delegate that receives the
 * manager, the conflict and the planned system and reports errors through an out string.
 */
namespace LanreNo.Commander.ManagementObjectModel {

    public class CompatibilityConflict {

        internal delegate bool FixUp(HyperVManager manager, CompatibilityConflict conflict, PlannedSystem context, out string errors);

        public CompatibilityCategory Category { get; set; }

        public string Message { get; set; }

        public object ProposedValue { get; set; }

        public bool IsFixed { get; set; }

        #region V2
        internal CompatibilityErrorId Id { get; set; }

        internal string Source { get; set; }

        internal FixUp FixUpMethod { get; set; }
        #endregion
    }
}
