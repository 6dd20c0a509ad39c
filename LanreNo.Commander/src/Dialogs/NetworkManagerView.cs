using System.Windows.Forms;

namespace LanreNo.Commander.Dialogs
{
    /// <summary>
    /// The page the Virtual Network Manager shows for the selected item.
    /// </summary>
    internal class NetworkManagerView : UserControl
    {
        private NetworkManagerItem item;

        /// <summary>
        /// Gets or sets the item the view shows; setting it binds the view to the item's data.
        /// </summary>
        public NetworkManagerItem NetworkManagerItem
        {
            get
            {
                return this.item;
            }
            set
            {
                this.item = value;
                this.BindToDataCore();
            }
        }

        /// <summary>
        /// Gets the manager that shows the view.
        /// </summary>
        public NetworkManager NetworkManager
        {
            get { return this.item == null ? null : this.item.NetworkManager; }
        }

        protected virtual void BindToDataCore()
        {
        }

        protected virtual void OnDataChangedCore()
        {
        }
    }
}
