/*
 * A storage-manager list entry with the new-SAN caption and icon, whose GetViewType names
 * FcSANView as the view to show for it.
 */
namespace LanreNo.Commander.Dialogs
{
    using System;
    using LanreNo.Commander.AssemblyResources;

    internal sealed class NewFcSANItem : StorageManagerItem
    {
        public NewFcSANItem(StorageManager storageManager)
            : base(storageManager)
        {
            this.Name = Resource.NewSAN;
            this.ImageListIndex = StorageManagerItemImage.NewFcSANImage;
        }

        public override Type GetViewType()
        {
            return typeof(FcSANView);
        }
    }
}
