/*
 * Hosts a dialog that edits a Hyper-V host's network setup. It shows a two-level tree of group
 * nodes whose children carry NetworkManagerItem objects in their Tag, next to a panel that holds
 * the selected item's view. Rebuild fills the tree from VirtualNetworkManager and the cached
 * HostItems, and runs again whenever that manager raises Changed; selecting a node creates a fresh
 * view and binds it to the item. Views report edits through OnViewModified, which enables Apply.
 * Apply has each dirty host item make its changes and then has VirtualNetworkManager make its own,
 * and OK closes only when nothing is pending or Apply succeeds.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using LanreNo.Commander.AssemblyResources;
using LanreNo.Commander.ManagementObjectModel;
using LanreNo.Commander.NetworkConfigurator;
using LanreNo.Diagnostic.ExceptionHandling;

namespace LanreNo.Commander.Dialogs
{
    /// <summary>
    /// The Virtual Network Manager: a tree of the host's switches, global network settings,
    /// network resource pools, connections and physical adapters; the selected item's view on the
    /// right; OK, Cancel and Apply below. Changes are held until Apply (or OK) makes them.
    /// </summary>
    internal sealed class NetworkManager : Form
    {
        private readonly TreeView tree;
        private readonly Panel viewPanel;
        private readonly Button butApply;
        /// <summary>
        /// Flat list of every item that the last Rebuild placed under a group, in tree order;
        /// CanNavigateToItem searches it.
        /// </summary>
        private readonly List<NetworkManagerItem> items = new List<NetworkManagerItem>();
        /// <summary>
        /// Cache behind HostItems; null means the connections are read again on the next access,
        /// which Apply forces.
        /// </summary>
        private List<NetworkManagerItem> hostItems;
        /// <summary>
        /// True while Rebuild clears and refills the tree, so the AfterSelect events raised
        /// meanwhile create no views.
        /// </summary>
        private bool rebuilding;

        public NetworkManager(HyperVManager manager, UIService uiService)
        {
            this.Manager = manager;
            this.UIService = uiService;
            // Both helpers are built for the same host; VirtualNetworkManager holds switch and
            // pool changes until its ApplyChanges, and the Configurator supplies the host's
            // connections.
            this.VirtualNetworkManager = new VirtualNetworkManager(manager);
            this.NetworkConfigurator = new Configurator(manager.HyperVHost);

            this.Text = "Virtual Network Manager - " + manager.HyperVHost;
            this.ClientSize = new Size(860, 560);
            this.StartPosition = FormStartPosition.CenterParent;
            this.MinimizeBox = false;

            var images = new ImageList { ColorDepth = ColorDepth.Depth32Bit };
            // The bitmaps are added in the order of the NetworkManagerItemImage values, so casting
            // an enum value to int gives its index here; reordering them would show the wrong
            // images.
            foreach (Bitmap image in new[] { Resource.VNetworkManager, Resource.NewVirtualNetworkImage, Resource.PhysicalNIC, Resource.NetworkResourcePoolImage, Resource.NetworkResourcePoolImage, Resource.MacAddressRangeImage, Resource.PhysicalNIC, Resource.PhysicalNIC, Resource.StatusWarningImage })
            {
                images.Images.Add(image);
            }
            this.tree = new TreeView { Dock = DockStyle.Left, Width = 260, ImageList = images, HideSelection = false };
            this.tree.AfterSelect += this.OnItemSelected;
            this.viewPanel = new Panel { Dock = DockStyle.Fill, AutoScroll = true };

            var footer = new Panel { Dock = DockStyle.Bottom, Size = new Size(this.ClientSize.Width, 40) };
            var butOK = new Button { Text = "OK", Anchor = AnchorStyles.Right | AnchorStyles.Top, Location = new Point(605, 8) };
            var butCancel = new Button { Text = "Cancel", Anchor = AnchorStyles.Right | AnchorStyles.Top, Location = new Point(690, 8), DialogResult = DialogResult.Cancel };
            this.butApply = new Button { Text = "Apply", Anchor = AnchorStyles.Right | AnchorStyles.Top, Location = new Point(775, 8), Enabled = false };
            butOK.Click += this.OnOK;
            this.butApply.Click += (sender, e) => this.Apply();
            footer.Controls.AddRange(new Control[] { butOK, butCancel, this.butApply });
            // Esc or a click on Cancel closes the dialog with DialogResult.Cancel without applying
            // anything.
            this.CancelButton = butCancel;

            // The Fill panel is added first and the footer last because docking lays out the last
            // added control first: the footer takes the bottom, the tree the left and the panel
            // the rest.
            this.Controls.Add(this.viewPanel);
            this.Controls.Add(this.tree);
            this.Controls.Add(footer);

            // Each change the manager reports refills the tree; the |= only ever turns Apply on
            // here, so a change that leaves the manager clean does not undo an enable made by a
            // view.
            this.VirtualNetworkManager.Changed += (sender, e) => { this.Rebuild(); this.butApply.Enabled |= this.VirtualNetworkManager.IsDirty; };
            this.Rebuild();
        }

        /// <summary>
        /// Reads the items that belong to the host rather than to its switches and pools: the MAC
        /// address range, the network connections and the physical adapters.
        /// </summary>
        private List<NetworkManagerItem> HostItems
        {
            get
            {
                // Filled once and reused by every Rebuild, so host items keep their unapplied
                // edits across rebuilds. Example: three connections, two of them physical, give 1
                // + 3 + 2 = 6 items.
                if (this.hostItems == null)
                {
                    var connections = this.NetworkConfigurator.GetConnections();
                    this.hostItems = new List<NetworkManagerItem> { new MacAddressRangeItem(this) };
                    this.hostItems.AddRange(connections.Select(c => new NetworkInterfaceItem(this, c)));
                    // Each physical connection gets a second item, built on a new PhysicalNIC
                    // whose fields are set from the connection.
                    this.hostItems.AddRange(connections.Where(c => c.IsPhysical).Select(c => new PhysicalAdapterItem(this, new PhysicalNIC
                    {
                        Name = c.DeviceName, ConnectionName = c.ConnectionName, Speed = c.LinkSpeed, NetConnectionStatus = c.NetConnectionStatus,
                        MACAddress = c.MACAddress, DNSDomain = c.DNSDomain, IPv4Address = c.IPv4Address, IPv6Address = c.IPv6Address
                    })));
                }
                return this.hostItems;
            }
        }

        public HyperVManager Manager { get; private set; }

        public UIService UIService { get; private set; }

        public VirtualNetworkManager VirtualNetworkManager { get; private set; }

        public Configurator NetworkConfigurator { get; private set; }

        /// <summary>
        /// Gets the view showing the selected item.
        /// </summary>
        public NetworkManagerView CurrentView
        {
            // Returns null while no view is shown; a background cover is a Label, so OfType skips
            // it.
            get { return this.viewPanel.Controls.OfType<NetworkManagerView>().FirstOrDefault(); }
        }

        /// <summary>
        /// Called by a view whose item changed: the item's name is shown again and Apply is
        /// enabled.
        /// </summary>
        public void OnViewModified(NetworkManagerView view)
        {
            // The node is found by reference to the view's item; if no node holds that item any
            // more, only Apply is enabled.
            TreeNode node = this.FindNode(n => n.Tag == view.NetworkManagerItem);
            if (node != null)
            {
                node.Text = view.NetworkManagerItem.Name;
            }
            this.butApply.Enabled = true;
        }

        /// <summary>
        /// Covers the view with a "please wait" message until HideBackgroundMessage.
        /// </summary>
        public Control ShowBackgroundMessage()
        {
            var cover = new Label { Text = "Please wait...", TextAlign = ContentAlignment.MiddleCenter, Dock = DockStyle.Fill, BackColor = SystemColors.Window };
            this.viewPanel.Controls.Add(cover);
            cover.BringToFront();
            // Refresh paints the label at once, so it shows even while the caller keeps the UI
            // thread busy before passing the returned control to HideBackgroundMessage.
            cover.Refresh();
            return cover;
        }

        public void HideBackgroundMessage(Control cover)
        {
            // The cover is taken out of the panel before it is disposed, so the panel stops laying
            // it out.
            this.viewPanel.Controls.Remove(cover);
            cover.Dispose();
        }

        /// <summary>
        /// Tells whether there is a network connection of the given name to go to.
        /// </summary>
        public bool CanNavigateToItem(string name)
        {
            // Only connection items from the last Rebuild count, and names are compared
            // case-insensitively.
            return this.items.OfType<NetworkInterfaceItem>().Any(i => string.Equals(i.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Selects the network connection of the given name.
        /// </summary>
        public void NavigateToItem(string name)
        {
            // Uses the same case-insensitive rule as CanNavigateToItem; when no connection
            // matches, the selection stays as it is.
            this.NavigateToItem<NetworkInterfaceItem>(i => string.Equals(i.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Selects the first item of type T that matches.
        /// </summary>
        public void NavigateToItem<T>(Predicate<T> match) where T : NetworkManagerItem
        {
            // The type test comes first, so match is only called with a T; selecting the node
            // raises AfterSelect, which replaces the view.
            TreeNode node = this.FindNode(n => n.Tag is T && match((T)n.Tag));
            if (node != null)
            {
                this.tree.SelectedNode = node;
            }
        }

        /// <summary>
        /// Makes the changes held by the manager and the items. Returns whether all succeeded.
        /// </summary>
        public bool Apply()
        {
            bool done = true;
            // ToList takes the dirty items before any of them applies; &= does not short-circuit,
            // so every dirty item is tried even after one fails.
            foreach (NetworkManagerItem item in this.HostItems.Where(i => i.IsDirty).ToList())
            {
                done &= item.ApplyChanges();
            }
            // Dropping the cache makes the next HostItems read query the connections again, so
            // later rebuilds show the host as it is after the changes.
            this.hostItems = null;
            string errors;
            // The manager's changes are made even when an item failed; its error text is shown, or
            // a generic message when that text is empty.
            if (!this.VirtualNetworkManager.ApplyChanges(out errors))
            {
                done = false;
                this.UIService.ShowError(string.IsNullOrEmpty(errors) ? "The changes could not be applied." : errors);
            }
            // Apply stays enabled after a failure so that it can be retried.
            this.butApply.Enabled = !done;
            return done;
        }

        private void OnOK(object sender, EventArgs e)
        {
            // With nothing pending the dialog closes at once; otherwise it closes only when Apply
            // succeeds and stays open on failure.
            if (!this.butApply.Enabled || this.Apply())
            {
                this.DialogResult = DialogResult.OK;
            }
        }

        /// <summary>
        /// Fills the tree again and selects the item shown before (or the first switch).
        /// </summary>
        private void Rebuild()
        {
            // The previous selection is read before Clear, because clearing the nodes drops it.
            NetworkManagerItem selected = this.tree.SelectedNode == null ? null : this.tree.SelectedNode.Tag as NetworkManagerItem;
            this.items.Clear();
            this.rebuilding = true;
            this.tree.BeginUpdate();
            this.tree.Nodes.Clear();
            try
            {
                // New item objects are made on every rebuild, which is why reselection uses
                // SameItem rather than reference equality; the new-switch entry always heads the
                // group.
                var switches = new List<NetworkManagerItem> { new NewVirtualNetworkItem(this) };
                switches.AddRange(this.VirtualNetworkManager.GetVirtualNetworks(DeviceStatus.Unknown, DeviceStatus.Deleted).Select(n => new VirtualNetworkItem(this, n)));
                this.AddGroup("Virtual Switches", NetworkManagerItemImage.Virtual, switches);
                // Host items come from the cache, so the same instances return each time until
                // Apply clears it.
                this.AddGroup("Global Network Settings", NetworkManagerItemImage.MacAddressRange, this.HostItems.OfType<MacAddressRangeItem>());
                var pools = new List<NetworkManagerItem> { new NewNetworkResourcePoolItem(this) };
                pools.AddRange(this.VirtualNetworkManager.GetResourcePools(DeviceStatus.Unknown, DeviceStatus.Deleted).Select(p => new NetworkResourcePoolItem(this, p)));
                this.AddGroup("Network Resource Pools", NetworkManagerItemImage.NewtorkResourcePool, pools);
                this.AddGroup("Network Connections", NetworkManagerItemImage.Interface, this.HostItems.OfType<NetworkInterfaceItem>());
                this.AddGroup("Physical Adapters", NetworkManagerItemImage.Physical, this.HostItems.OfType<PhysicalAdapterItem>());
            }
            catch (Exception ex)
            {
                // When the policy returns true, the exception goes on to the caller; otherwise its
                // message is shown and the tree keeps the groups that were added before the
                // failure.
                if (ExceptionPolicy.HandleException(ex))
                {
                    throw;
                }
                this.UIService.ShowError(ex.Message);
            }
            finally
            {
                // Runs on success and failure alike, so drawing always resumes and AfterSelect is
                // handled again.
                this.tree.ExpandAll();
                this.tree.EndUpdate();
                this.rebuilding = false;
            }
            // Reselects, in order, the item matching the earlier selection, then the first switch,
            // then the first item of all, which is the new-switch entry. This runs after
            // rebuilding is cleared, so a view is shown. Example: a deleted switch no longer
            // matches, so the first remaining switch is shown.
            this.tree.SelectedNode = this.FindNode(n => n.Tag != null && selected != null && SameItem((NetworkManagerItem)n.Tag, selected))
                ?? this.FindNode(n => n.Tag is VirtualNetworkItem) ?? this.FindNode(n => n.Tag != null);
        }

        /// <summary>
        /// Decides whether an item from an earlier rebuild stands for the same thing: the types
        /// must match, switches and pools are compared by their wrapped object with ==, and any
        /// other item by exact, case-sensitive name.
        /// </summary>
        private static bool SameItem(NetworkManagerItem item, NetworkManagerItem other)
        {
            if (item.GetType() != other.GetType())
            {
                return false;
            }
            if (item is VirtualNetworkItem)
            {
                return ((VirtualNetworkItem)item).VirtualNetwork == ((VirtualNetworkItem)other).VirtualNetwork;
            }
            if (item is NetworkResourcePoolItem)
            {
                return ((NetworkResourcePoolItem)item).ResourcePool == ((NetworkResourcePoolItem)other).ResourcePool;
            }
            return string.Equals(item.Name, other.Name, StringComparison.Ordinal);
        }

        private void AddGroup(string text, NetworkManagerItemImage image, IEnumerable<NetworkManagerItem> groupItems)
        {
            // Group nodes get no Tag, so OnItemSelected ignores them, and FindNode never looks at
            // them.
            TreeNode group = this.tree.Nodes.Add(text, text, (int)image, (int)image);
            foreach (NetworkManagerItem item in groupItems)
            {
                // Each item is added both to items and to the tree, which keeps the two in the
                // same order.
                this.items.Add(item);
                group.Nodes.Add(new TreeNode(item.Name, (int)item.ImageListIndex, (int)item.ImageListIndex) { Tag = item });
            }
        }

        private TreeNode FindNode(Func<TreeNode, bool> match)
        {
            // Searches only the children of the top-level groups, in tree order, and returns null
            // when none match.
            return this.tree.Nodes.Cast<TreeNode>().SelectMany(g => g.Nodes.Cast<TreeNode>()).FirstOrDefault(match);
        }

        /// <summary>
        /// Shows the view of the selected item.
        /// </summary>
        private void OnItemSelected(object sender, TreeViewEventArgs e)
        {
            var item = e.Node == null ? null : e.Node.Tag as NetworkManagerItem;
            // Nothing happens while the tree is rebuilding or when a group node is selected, so
            // the current view stays.
            if (this.rebuilding || item == null)
            {
                return;
            }
            // ToList copies the controls first because removing from the collection while
            // enumerating it would fail; the old view and any cover are both disposed.
            foreach (Control old in this.viewPanel.Controls.Cast<Control>().ToList())
            {
                this.viewPanel.Controls.Remove(old);
                old.Dispose();
            }
            // GetViewType must name a NetworkManagerView type with a public parameterless
            // constructor, or this line throws.
            var view = (NetworkManagerView)Activator.CreateInstance(item.GetViewType());
            view.Dock = DockStyle.Fill;
            this.viewPanel.Controls.Add(view);
            // The item is set last, so BindToDataCore runs with the view already docked in the
            // panel.
            view.NetworkManagerItem = item;
        }
    }
}
