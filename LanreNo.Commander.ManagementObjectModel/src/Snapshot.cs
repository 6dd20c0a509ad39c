using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace LanreNo.Commander.ManagementObjectModel
{
    /// <summary>
    /// A node of a virtual machine's snapshot tree. InstanceId is the path of the snapshot's
    /// settings; ParentInstanceId names the node it hangs under.
    /// </summary>
    public sealed class Snapshot
    {
        private readonly List<Snapshot> children;

        public Snapshot()
        {
            this.children = new List<Snapshot>();
        }

        public string Name { get; set; }

        public string InstanceId { get; set; }

        public string ParentInstanceId { get; set; }

        public string Notes { get; set; }

        public DateTime Created { get; set; }

        public SystemType SnapshotType { get; set; }

        /// <summary>
        /// True for the node that stands for the machine's current state ("Now").
        /// </summary>
        public bool IsCurrentLeaf { get; set; }

        public ReadOnlyCollection<Snapshot> Children
        {
            get { return this.children.AsReadOnly(); }
        }

        /// <summary>
        /// Hangs a node under this one.
        /// </summary>
        public void AddChildSnapshot(Snapshot child)
        {
            this.children.Add(child);
        }
    }
}
