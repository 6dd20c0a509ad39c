/*
 * Shows a two-column list of network adapters taken from Source and lets the user check the ones
 * to remove. On load the columns are sized, the list is filled and the Remove button state is set;
 * each resize re-splits the column widths. Each list item keeps its adapter in Tag, and OnRemove
 * rebuilds selectedAdapters from the checked items, which callers read through SelectedAdapters.
 * Source must be set before the form loads, because LoadData reads it only then.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Forms;
using LanreNo.Commander.AssemblyResources;
using LanreNo.Commander.ManagementObjectModel;

namespace LanreNo.Commander.Dialogs
{
    internal partial class SelectNetworksDlg : Form
    {
        /// <summary>
        /// Cast to int and used as each item's ImageIndex; LoadData never assigns None.
        /// </summary>
        private enum ImageIndexes
        {
            None = 0,
            NetworkAdapter = 1,
            LegacyNetworkAdapter = 2
        }
        public SelectNetworksDlg()
        {
            selectedAdapters = new List<ManagementObjectModel.NetworkAdapter>();
            InitializeComponent();
        }

        readonly List<ManagementObjectModel.NetworkAdapter> selectedAdapters;

        public ManagementObjectModel.NetworkAdapter[] Source
        {
            get;
            set;
        }

        public System.Collections.ObjectModel.ReadOnlyCollection<ManagementObjectModel.NetworkAdapter> SelectedAdapters
        {
            get { return this.selectedAdapters.AsReadOnly(); }
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            AutoSizeColumns();
            LoadData();
            AdjustControls();
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);

            AutoSizeColumns();
        }

        private void AutoSizeColumns()
        {
            // Columns split 3:2 of the usable width, e.g. a client width of 504 leaves 500, giving
            // 300 and 200; the guard skips sizing unless exactly two columns exist.
            var weight = new[] { 3, 2 };
            var totalWeight = weight.Sum();
            if ((this.listView.Columns.Count != weight.Length) || (totalWeight == 0))
                return;

            // 4 = borders+scrollbar buffer
            var availableWidth = (this.listView.ClientSize.Width - 4);

            this.listView.SuspendLayout();
            for (var i = 0; i < weight.Length; i++)
            {
                this.listView.Columns[i].Width = (availableWidth * weight[i]) / totalWeight;
            }
            this.listView.ResumeLayout(true);
        }

        private void LoadData()
        {
            this.listView.SuspendLayout();
            try
            {
                this.listView.SelectedIndices.Clear();
                this.listView.Items.Clear();
                if (Source == null)
                    return;
                ListViewItem item;
                string networkName;
                foreach (var adapter in Source)
                {
                    // Unnamed adapters and those whose status has the Deleted flag are left out;
                    // the name also becomes the item key, so duplicate names share a key.
                    if (string.IsNullOrEmpty(adapter.Name))
                        continue;
                    if ((adapter.Status & DeviceStatus.Deleted) == DeviceStatus.Deleted)
                        continue;

                    item = new ListViewItem(adapter.Name) { Name = adapter.Name };
                    networkName = null;
                    // No pool ID shows the switch name, a pool ID without a host resource shows
                    // the pool ID, and both present shows the switch name; an empty result shows
                    // the not-connected text.
                    if (string.IsNullOrEmpty(adapter.PoolID))
                        networkName = adapter.VirtualSwitchName;
                    else if (string.IsNullOrEmpty(adapter.HostResource))
                        networkName = adapter.PoolID;
                    else
                        networkName = adapter.VirtualSwitchName;
                    item.SubItems.Add(new ListViewItem.ListViewSubItem()
                    {
                        Name = "network",
                        Text = string.IsNullOrEmpty(networkName) ?
                                Resource.NotConnected :
                                networkName
                    });
                    item.Tag = adapter;
                    // GuestNetworkAdapter instances get the NetworkAdapter icon and every other
                    // adapter type gets the legacy icon.
                    item.ImageIndex = (adapter is GuestNetworkAdapter) ?
                        (int)ImageIndexes.NetworkAdapter :
                        (int)ImageIndexes.LegacyNetworkAdapter;
                    this.listView.Items.Add(item);
                }
            }
            finally
            {
                // Runs even on the early return for a null Source, so layout is always resumed.
                this.listView.ResumeLayout();
            }
        }

        private void AdjustControls()
        {
            // Called at load and on every check change, so Remove is enabled only while at least
            // one item is checked.
            this.butRemove.Enabled = (this.listView.CheckedItems.Count > 0);
        }

        private void OnItemChecked(object sender, ItemCheckedEventArgs e)
        {
            AdjustControls();
        }

        private void OnRemove(object sender, EventArgs e)
        {
            // Cleared first so repeated clicks replace rather than accumulate; checked items whose
            // Tag is not a NetworkAdapter are skipped.
            this.selectedAdapters.Clear();
            ManagementObjectModel.NetworkAdapter adapter;
            foreach (ListViewItem item in listView.Items)
            {
                if (item.Checked)
                {
                    adapter = item.Tag as ManagementObjectModel.NetworkAdapter;
                    if (adapter != null)
                        this.selectedAdapters.Add(adapter);
                }
            }
        }
    }
}
