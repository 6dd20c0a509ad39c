using System;

namespace LanreNo.Commander.Dialogs
{
    /// <summary>
    /// The images of the Storage Manager's items, in the order of the manager's image list.
    /// </summary>
    internal enum StorageManagerItemImage
    {
        GlobalFcSettingsImage,
        NewFcSANImage,
        FcSANImage,
        NewStorageResourcePoolImage,
        StorageResourcePoolImage
    }

    /// <summary>
    /// One entry of the Storage Manager's item tree: its name, image, the view that shows it
    /// (GetViewType) and whether it holds changes not yet applied.
    /// </summary>
    internal abstract class StorageManagerItem
    {
        protected StorageManagerItem(StorageManager storageManager)
        {
            this.StorageManager = storageManager;
        }

        public StorageManager StorageManager { get; private set; }

        public virtual string Name { get; set; }

        public StorageManagerItemImage ImageListIndex { get; set; }

        public virtual bool IsDirty { get; protected set; }

        public abstract Type GetViewType();

        /// <summary>
        /// Makes the item's own changes (those the pool manager does not make).
        /// </summary>
        public virtual bool ApplyChanges()
        {
            return true;
        }
    }
}
