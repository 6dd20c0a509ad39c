using System;

namespace LanreNo.Commander.Dialogs
{
    /// <summary>
    /// The images of the Virtual Network Manager's items, in the order of the manager's image
    /// list.
    /// </summary>
    internal enum NetworkManagerItemImage
    {
        Virtual,
        NewVirtual,
        Physical,
        NewtorkResourcePool,
        NewNewtorkResourcePool,
        MacAddressRange,
        Interface,
        Connected,
        Disconnected
    }

    /// <summary>
    /// One entry of the Virtual Network Manager's item tree: its name, image, the view that shows
    /// it (GetViewType) and whether it holds changes not yet applied.
    /// </summary>
    internal abstract class NetworkManagerItem
    {
        protected NetworkManagerItem(NetworkManager manager)
        {
            this.NetworkManager = manager;
        }

        /// <summary>
        /// Gets the manager that owns the item.
        /// </summary>
        public NetworkManager NetworkManager { get; private set; }

        public virtual string Name { get; set; }

        public NetworkManagerItemImage ImageListIndex { get; set; }

        /// <summary>
        /// Gets whether the item holds changes that Apply still has to make.
        /// </summary>
        public virtual bool IsDirty { get; protected set; }

        /// <summary>
        /// Gets the type of the view (a NetworkManagerView) that shows the item.
        /// </summary>
        public abstract Type GetViewType();

        /// <summary>
        /// Makes the item's own changes (those the manager does not make for all items at once).
        /// </summary>
        public bool ApplyChanges()
        {
            return this.ApplyChangesCore();
        }

        protected virtual bool ApplyChangesCore()
        {
            return true;
        }

        public override string ToString()
        {
            return this.Name;
        }
    }
}
