using System;

namespace LanreNo.Commander.Dialogs
{
    /// <summary>
    /// This item is used to create new virtual network
    /// </summary>
    internal sealed class NewVirtualNetworkItem : NetworkManagerItem
    {
        #region Constructor
        /// <summary>
        /// Creates new instance of type NewVirtualNetworkItem
        /// </summary>
        /// <param name="manager">Network manager</param>
        public NewVirtualNetworkItem(NetworkManager manager)
            : base(manager)
        {
            // Setup image cued to this object
            this.ImageListIndex = NetworkManagerItemImage.NewVirtual;
            // Set proper name
            this.Name = Commander.AssemblyResources.Resource.NewVirtualNetworkItem;
        }
        #endregion

        #region Overriden methods
        /// <summary>
        /// Returns type of associated view (user control)
        /// </summary>
        /// <returns>Type</returns>
        public override System.Type GetViewType()
        {
            // The item holds no network data of its own. The view builds the network from what the
            // user enters, so this type and NewVirtualNetworkView must change together.
            return typeof(LanreNo.Commander.Dialogs.NewVirtualNetworkView);
        }
        #endregion
    }
}
