/*
 * A NetworkManagerItem for a new network resource pool. It sets a fixed image index and a default
 * name from resources, and GetViewType gives NewNetworkResourcePoolView as the view to show for
 * it.
 */
using System;
using System.Windows.Forms;
using LanreNo.Commander.AssemblyResources;

namespace LanreNo.Commander.Dialogs
{
    internal class NewNetworkResourcePoolItem : NetworkManagerItem
    {
        public NewNetworkResourcePoolItem(NetworkManager manager) : base(manager)
        {
            ImageListIndex = NetworkManagerItemImage.NewNewtorkResourcePool;
            Name = Resource.NewResourcePool;
        }

        public override Type GetViewType()
        {
            return typeof(NewNetworkResourcePoolView);
        }
    }
}
