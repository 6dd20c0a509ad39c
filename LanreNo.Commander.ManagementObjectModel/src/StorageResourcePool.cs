using System;
using LanreNo.Diagnostic.ExceptionHandling;

namespace LanreNo.Commander.ManagementObjectModel
{
    /// <summary>
    /// A resource pool of virtual hard disk storage: its resources are the host folders that hold
    /// the pool's virtual hard disks.
    /// </summary>
    public sealed class StorageResourcePool : ResourcePool
    {
        protected override VirtualResource CreateResourceInstanceFromPath(string path)
        {
            throw new NotSupportedException();
        }

        protected override ResourcePool CreateInstanceFromPath(string path)
        {
            if (this.Manager == null)
            {
                ExceptionPolicy.RaiseException(new InvalidOperationException("Invalid state"));
            }

            return new StorageResourcePool { Path = path };
        }

        public override string ResourceAllocationSettingDataClass
        {
            get { return "Msvm_StorageAllocationSettingData"; }
        }

        public override string ResourceSubtype
        {
            get { return @"Microsoft:Hyper-V:Virtual Hard Disk"; }
        }

        public override ResourceType ResourceType
        {
            get { return ResourceType.HardDiskImage; }
        }
    }
}
