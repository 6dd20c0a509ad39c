/*
 * Holds a minimum, default and maximum for each memory setting: virtual quantity, limit,
 * reservation, target memory buffer, weight and maximum memory blocks per NUMA node. Every member
 * is a plain auto-property with no checks between values, so the order within each triple is up to
 * whoever fills it.
 */
namespace LanreNo.Commander.ManagementObjectModel {
    using System;

    public sealed class MemoryLimits {

        #region VirtualQuantity
        public UInt64 VirtualQuantityMin { get; set; }

        public UInt64 VirtualQuantityDefault { get; set; }

        public UInt64 VirtualQuantityMax { get; set; }
        #endregion

        #region Limit
        public UInt64 LimitMin { get; set; }

        public UInt64 LimitDefault { get; set; }

        public UInt64 LimitMax { get; set; }
        #endregion

        #region Reservation
        public UInt64 ReservationMin { get; set; }

        public UInt64 ReservationDefault { get; set; }

        public UInt64 ReservationMax { get; set; }
        #endregion

        #region TargetMemoryBuffer
        /// <summary>
        /// Target memory buffer and weight use UInt32; the other settings use UInt64.
        /// </summary>
        public UInt32 TargetMemoryBufferMin { get; set; }

        public UInt32 TargetMemoryBufferDefault { get; set; }

        public UInt32 TargetMemoryBufferMax { get; set; }
        #endregion

        #region Weight
        public UInt32 WeightMin { get; set; }

        public UInt32 WeightDefault { get; set; }

        public UInt32 WeightMax { get; set; }
        #endregion

        #region MaxMemoryBlocksPerNumaNode
        public UInt64 MaxMemoryBlocksPerNumaNodeMin { get; set; }

        public UInt64 MaxMemoryBlocksPerNumaNodeDefault { get; set; }

        public UInt64 MaxMemoryBlocksPerNumaNodeMax { get; set; }
        #endregion
    }
}
