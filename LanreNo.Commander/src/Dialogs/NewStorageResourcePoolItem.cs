/*
 * A storage-manager list entry for creating a resource pool: the constructor sets its caption and
 * icon, and GetViewType returns NewStorageResourcePoolView, the form that does the creation.
 */
namespace LanreNo.Commander.Dialogs
{
    using System;
    using LanreNo.Commander.AssemblyResources;

    internal sealed class NewStorageResourcePoolItem : StorageManagerItem
    {
        public NewStorageResourcePoolItem(StorageManager storageManager)
            : base(storageManager)
        {
            this.Name = Resource.NewResourcePool;
            this.ImageListIndex = StorageManagerItemImage.NewStorageResourcePoolImage;
        }

        public override Type GetViewType()
        {
            return typeof(NewStorageResourcePoolView);
        }
    }
}
