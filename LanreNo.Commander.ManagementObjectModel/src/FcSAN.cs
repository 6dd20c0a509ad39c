/*
 * Describes a Fibre Channel SAN resource pool that keeps its own name, separate from the inherited
 * pool ID, and reports fixed Hyper-V allocation class, subtype and resource type values. Renaming
 * marks the pool Modified through the inherited Status setter, which also raises StatusChanged.
 * New pool instances are built from a management path, and a Manager must be set first.
 */
using System;
using LanreNo.Diagnostic;
namespace LanreNo.Commander.ManagementObjectModel
{
    /// <summary>
    /// SAN reprsentation
    /// </summary>
    public sealed class FcSAN : ResourcePool
    {
        #region Private fields

        /// <summary>
        /// Backing store for Name; it is kept apart from PoolID, so renaming an FcSAN does not
        /// change PoolID or OriginalPoolID.
        /// </summary>
        private string name;
        
        #endregion

        #region Public properties
        /// <summary>
        /// FcSAN name
        /// </summary>
        public override string Name
        {
            get
            {
                return this.name;
            }
            set
            {
                // The comparison ignores case, so "San1" to "SAN1" is not a change: the name is
                // kept as it was and no Modified flag is set.
                if (!string.Equals(this.name, value, StringComparison.OrdinalIgnoreCase))
                {
                    this.name = value;
                    // Setting Status goes through ResourcePool.Status, so StatusChanged
                    // subscribers hear of the rename.
                    this.Status |= DeviceStatus.Modified;
                }
            }
        }

        /// <summary>
        /// SAN resource allocation class
        /// </summary>
        public override string ResourceAllocationSettingDataClass
        {
            get
            {
                return "Msvm_FcPortAllocationSettingData";
            }
        }

        public override string ResourceSubtype
        {
            get
            {
                return "Microsoft:Hyper-V:FibreChannel Connection";
            }
        }

        public override ResourceType ResourceType
        {
            get
            {
                return ResourceType.FibreChannelConnection;
            }
        } 
        #endregion

        #region help methods
        protected override VirtualResource CreateResourceInstanceFromPath(string path)
        {
            throw new NotImplementedException();
        }
        /// <summary>
        /// The new instance gets only Path; its Manager, name and pool properties are left unset on
        /// it.
        /// </summary>
        protected override ResourcePool CreateInstanceFromPath(string path)
        {
            if (null == this.Manager) LanreNo.Diagnostic.ExceptionHandling.ExceptionPolicy.RaiseException(new InvalidOperationException("Invalid state"));
            FcSAN fcSAN = new FcSAN()
            {
                Path = path
            };
            return fcSAN;
        }
        #endregion
    }
}
