namespace LanreNo.Commander.ManagementObjectModel {
    using System;

    /// <summary>
    /// Virtual processor settings. Values given as a percentage of the guest's processors are also
    /// shown scaled to the whole host.
    /// </summary>
    public sealed class CPU {
        private readonly UInt64 totalLogicalProcessorsOnHost;

        #region Constructors
        private CPU()
            : base() {
        }

        /// <summary>
        /// totalLogicalProcessorsOnHost cannot be changed afterwards. When it is 0, every derived
        /// host-relative value comes out as 0.
        /// </summary>
        public CPU(UInt64 logicalProcessors, UInt64 totalLogicalProcessorsOnHost)
            : this() {
            this.LogicalProcessors = logicalProcessors;
            this.totalLogicalProcessorsOnHost = totalLogicalProcessorsOnHost;
        }

        public CPU(CPU cpu)
            : this(cpu.LogicalProcessors, cpu.totalLogicalProcessorsOnHost) {
            this.Reservation = cpu.Reservation;
            this.Limit = cpu.Limit;
            this.Weight = cpu.Weight;
            this.LimitProcessorFeatures = cpu.LimitProcessorFeatures;
            this.LimitCPUID = cpu.LimitCPUID;
            this.MaxCorePerNUMANode = cpu.MaxCorePerNUMANode;
            this.MaxNodePerSocket = cpu.MaxNodePerSocket;
            this.PoolID = cpu.PoolID;
        }
        #endregion

        #region Accessors
        /// <summary>
        /// Number of logical processors
        /// </summary>
        public UInt64 LogicalProcessors { get; set; }
        
        /// <summary>
        /// As percent of Total CPUs. Percent is 100% if all CPUs are reserved.
        /// </summary>
        public UInt64 Reservation { get; set; }
        
        /// <summary>
        /// Example: a 50% reservation on 4 of the host's 16 processors gives 50*4/16 = 12. Integer
        /// division drops the fraction, so 50*3/16 gives 9.
        /// </summary>
        public UInt64 ReservationOfTotal {
            get {
                if (this.totalLogicalProcessorsOnHost != 0) {
                    return this.Reservation * this.LogicalProcessors / this.totalLogicalProcessorsOnHost;
                }
                return 0;
            }
        }
        
        /// <summary>
        /// As percent of total CPUs. Percent is 100 if no CPU limit (same as 0 -> Hyper-V 2012 R2)
        /// </summary>
        public UInt64 Limit { get; set; }

        /// <summary>
        /// Same scaling as ReservationOfTotal. A 100% limit on 8 of 16 processors gives 50.
        /// </summary>
        public UInt64 LimitOfTotal {
            get {
                if (this.totalLogicalProcessorsOnHost != 0) {
                    return this.Limit * this.LogicalProcessors / this.totalLogicalProcessorsOnHost;
                }
                return 0;
            }
        }

        /// <summary>
        /// 0 - low, 10000 - high
        /// </summary>
        public UInt32 Weight { get; set; }

        public Boolean LimitProcessorFeatures { get; set; }

        public Boolean LimitCPUID { get; set; }

        /// <summary>
        /// The share of host processors given to the guest, for example 4/16 = 0.25. Floating-point
        /// division keeps the fraction.
        /// </summary>
        public Single ScaleFactor {
            get {
                if (this.totalLogicalProcessorsOnHost != 0) {
                    return this.LogicalProcessors / (Single)this.totalLogicalProcessorsOnHost;
                }
                return 0;
            }
        }

        /// <summary>
        /// The maximum number of cores of the guest per virtual NUMA node. A value of 0 indicates that Hyper-V will automatically select a reasonable value.
        /// </summary>
        public UInt64 MaxCorePerNUMANode { get; set; }

        /// <summary>
        /// The maximum number of nodes of the guest allowed per virtual socket. A value of 0 indicates that Hyper-V will automatically select a reasonable value.
        /// </summary>
        public UInt64 MaxNodePerSocket { get; set; }

        /// <summary>
        /// Identifies the virtual processor pool  to which the virtual processor is assigned. A value of 0xFFFFFFFFFFFFFFFF indicates that no virtual processor pool is assigned.
        /// </summary>
        public String PoolID { get; set; }
        #endregion
    }
}
