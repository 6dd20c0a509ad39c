using System;
using LanreNo.Commander.ManagementObjectModel;

namespace LanreNo.Commander.Dialogs
{
    /// <summary>
    /// A storage pool of the host: a virtual SAN (FcSAN) or a pool of virtual hard disk storage
    /// (StorageResourcePool), shown in FcSANView.
    /// </summary>
    internal sealed class StorageResourcePoolItem : StorageManagerItem
    {
        public StorageResourcePoolItem(StorageManager storageManager, ResourcePool pool)
            : base(storageManager)
        {
            this.ResourcePool = pool;
            this.ImageListIndex = pool is FcSAN ? StorageManagerItemImage.FcSANImage : StorageManagerItemImage.StorageResourcePoolImage;
        }

        public ResourcePool ResourcePool { get; private set; }

        public override string Name
        {
            get { return this.ResourcePool.Name; }
            set { this.ResourcePool.Name = value; }
        }

        public override Type GetViewType()
        {
            return typeof(FcSANView);
        }
    }
}
