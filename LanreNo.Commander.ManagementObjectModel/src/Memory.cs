using System;
using System.Management;

namespace LanreNo.Commander.ManagementObjectModel
{
    /// <summary>
    /// This class represents the memory allocated by Hyper-V to a VM.
    /// </summary>
    public sealed class Memory
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="Memory" /> class.
        /// </summary>
        public Memory()
        {

        }

        #region public properties


        /// <summary>
        /// Gets or sets if memory is dynamic.
        /// </summary>
        /// <value>If memory is dynamic or not</value>
        public bool DynamicMemoryEnabled
        {
            get;
            set;
        }



        /// <summary>
        /// Gets or sets the Memory startup
        /// </summary>
        /// <value>The Memory startup</value>
        public UInt64 VirtualQuantity
        {
            // Holds the startup memory amount; Limit holds the maximum.
            get;
            set;
        }
        /// <summary>
        /// Gets or sets the memory max
        /// </summary>
        /// <value>The memory max</value>
        public UInt64 Limit
        {
            get;
            set;
        }



        /// <summary>
        /// Gets or sets the memory buffer percentage, represented as percentage 
        /// of demanded or available memory
        /// </summary>
        /// <value>The memory buffer percentage</value>
        public UInt32 TargetMemoryBuffer
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the target memory weight, represetned as percentage 
        /// of cumulative memory weights
        /// </summary>
        /// <value>The memory target memory weight</value>
        public UInt32 Weight
        {
            get;
            set;
        }

        /// <summary>
        /// Gets the current (or last) memory usage in MB
        /// </summary>
        /// <value>The current (or last) memory at runtime</value>
        public UInt64 MemoryUsage
        {
            get;
            set;
        }

        /// <summary>
        /// Gets the current (or last) available memory in MB
        /// </summary>
        /// <value>The current (or last) avialable memory at runtime</value>
        public int MemoryAvailable
        {
            get;
            set;
        }


        /// <summary>
        /// Gets or sets the startup memory buffer
        /// </summary>
        /// <value>The startup memory buffer</value>
        public UInt64 Reservation
        {
            // Holds the startup memory buffer, going by the property's own description.
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the max memory per Numa node
        /// </summary>
        /// <value>The max memory per Numa node</value>
        public UInt64 MaxMemoryBlocksPerNumaNode
        {
            get;
            set;
        }
        #endregion
    }
}
