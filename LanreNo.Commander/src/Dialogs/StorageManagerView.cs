using System.Windows.Forms;

namespace LanreNo.Commander.Dialogs
{
    /// <summary>
    /// The page the Storage Manager shows for the selected item.
    /// </summary>
    internal class StorageManagerView : UserControl
    {
        private StorageManagerItem item;

        /// <summary>
        /// Gets or sets the item the view shows; setting it binds the view to the item's data.
        /// </summary>
        public StorageManagerItem StorageManagerItem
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

        public StorageManager StorageManager
        {
            get { return this.item == null ? null : this.item.StorageManager; }
        }

        protected virtual void BindToDataCore()
        {
        }
    }
}
