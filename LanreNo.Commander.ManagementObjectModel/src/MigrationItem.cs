/*
 * Describes one item to transfer during a migration: its display text, type, current Path,
 * destination NewPath and the source object it came from.
 */
namespace LanreNo.Commander.ManagementObjectModel {
    
    public sealed class MigrationItem {

        public string DisplayName { get; set; }

        public string Description { get; set; }
        
        public MigrationItemType Type { get; set; }

        public string Path { get; set; }

        public string NewPath { get; set; }

        public object SourceObject { get; set; }
    }
}
