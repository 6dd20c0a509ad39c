/*
 * Hosts a dialog that edits a Hyper-V host's storage setup. It shows a two-level tree of groups
 * whose children carry StorageManagerItem objects in their Tag, beside a panel with the selected
 * item's view. Rebuild fills the tree from StoragePoolManager and runs again whenever that manager
 * raises Changed, placing one kept Fibre Channel settings item each time; selecting a node creates
 * and binds a fresh view. Views report edits through OnViewModified to enable Apply, Apply has
 * every dirty item apply before the pool manager makes its own changes, and OK closes only when
 * nothing is pending or Apply succeeds.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using LanreNo.Commander.AssemblyResources;
using LanreNo.Commander.ManagementObjectModel;

namespace LanreNo.Commander.Dialogs
{
    /// <summary>
    /// The Storage Manager: a tree of the host's Fibre Channel settings, virtual SANs and storage
    /// pools; the selected item's view on the right; OK, Cancel and Apply below. Changes are held
    /// until Apply (or OK) makes them.
    /// </summary>
    internal sealed class StorageManager : Form
    {
        private readonly TreeView tree;
        private readonly Panel viewPanel;
        private readonly Button butApply;
        /// <summary>
        /// Every item placed by the last Rebuild, in tree order; Apply takes the dirty ones from
        /// it.
        /// </summary>
        private readonly List<StorageManagerItem> items = new List<StorageManagerItem>();
        /// <summary>
        /// Kept across rebuilds so that its unapplied edits survive them; Apply replaces it with a
        /// new instance.
        /// </summary>
        private GlobalFcSettingsItem globalFcSettingsItem;
        /// <summary>
        /// True while Rebuild refills the tree, so the AfterSelect events raised meanwhile create
        /// no views.
        /// </summary>
        private bool rebuilding;

        public StorageManager(HyperVManager manager, UIService uiService)
        {
            this.Manager = manager;
            this.UIService = uiService;
            this.StoragePoolManager = new StoragePoolManager(manager);

            this.Text = "Storage Manager - " + manager.HyperVHost;
            this.ClientSize = new Size(800, 480);
            this.StartPosition = FormStartPosition.CenterParent;
            this.MinimizeBox = false;

            var images = new ImageList { ColorDepth = ColorDepth.Depth32Bit };
            // The five bitmaps follow the order of the StorageManagerItemImage values, so an enum
            // value cast to int is its index here.
            foreach (Bitmap image in new[] { Resource.GlobalFcSettingsImage, Resource.NewStorageResourcePoolImage, Resource.GlobalFcSettingsImage, Resource.NewStorageResourcePoolImage, Resource.NewStorageResourcePoolImage })
            {
                images.Images.Add(image);
            }
            this.tree = new TreeView { Dock = DockStyle.Left, Width = 240, ImageList = images, HideSelection = false };
            this.tree.AfterSelect += this.OnItemSelected;
            this.viewPanel = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
            var footer = new Panel { Dock = DockStyle.Bottom, Size = new Size(this.ClientSize.Width, 40) };
            var butOK = new Button { Text = "OK", Anchor = AnchorStyles.Right | AnchorStyles.Top, Location = new Point(545, 8) };
            var butCancel = new Button { Text = "Cancel", Anchor = AnchorStyles.Right | AnchorStyles.Top, Location = new Point(630, 8), DialogResult = DialogResult.Cancel };
            this.butApply = new Button { Text = "Apply", Anchor = AnchorStyles.Right | AnchorStyles.Top, Location = new Point(715, 8), Enabled = false };
            butOK.Click += this.OnOK;
            this.butApply.Click += (sender, e) => this.Apply();
            footer.Controls.AddRange(new Control[] { butOK, butCancel, this.butApply });
            this.CancelButton = butCancel;
            // The Fill panel is added first because docking lays out the last added control first:
            // the footer takes the bottom, the tree the left and the panel the rest.
            this.Controls.Add(this.viewPanel);
            this.Controls.Add(this.tree);
            this.Controls.Add(footer);

            // Created before the first Rebuild, which places it in the tree.
            this.globalFcSettingsItem = new GlobalFcSettingsItem(this);
            // Each change the manager reports refills the tree; the |= only turns Apply on, never
            // off.
            this.StoragePoolManager.Changed += (sender, e) => { this.Rebuild(); this.butApply.Enabled |= this.StoragePoolManager.IsDirty; };
            this.Rebuild();
        }

        public HyperVManager Manager { get; private set; }

        public UIService UIService { get; private set; }

        public StoragePoolManager StoragePoolManager { get; private set; }

        public StorageManagerView CurrentView
        {
            get { return this.viewPanel.Controls.OfType<StorageManagerView>().FirstOrDefault(); }
        }

        /// <summary>
        /// Called by a view whose item changed: the item's name is shown again and Apply is
        /// enabled.
        /// </summary>
        public void OnViewModified(StorageManagerView view)
        {
            // The node is found by reference to the view's item; if no node holds that item, only
            // Apply is enabled.
            TreeNode node = this.FindNode(n => n.Tag == view.StorageManagerItem);
            if (node != null)
            {
                node.Text = view.StorageManagerItem.Name;
            }
            this.butApply.Enabled = true;
        }

        /// <summary>
        /// Selects the first item of type T that matches.
        /// </summary>
        public void NavigateToItem<T>(Predicate<T> match) where T : StorageManagerItem
        {
            // The type test guards the cast; selecting the node raises AfterSelect, which replaces
            // the view, and no match leaves the selection unchanged.
            TreeNode node = this.FindNode(n => n.Tag is T && match((T)n.Tag));
            if (node != null)
            {
                this.tree.SelectedNode = node;
            }
        }

        /// <summary>
        /// Makes the changes of the pools and the items. Returns whether all succeeded.
        /// </summary>
        public bool Apply()
        {
            bool done = true;
            // Dirty items of every group are applied, each even after another fails, because &=
            // does not short-circuit.
            foreach (StorageManagerItem item in this.items.Where(i => i.IsDirty).ToList())
            {
                done &= item.ApplyChanges();
            }
            // A fresh settings item drops the old instance's state; the tree keeps showing the old
            // instance until the next Rebuild.
            this.globalFcSettingsItem = new GlobalFcSettingsItem(this);
            string errors;
            // The pool manager's changes are made even when an item failed; its error text is
            // shown, or a generic message when that text is empty.
            if (!this.StoragePoolManager.ApplyChanges(out errors))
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
            // succeeds.
            if (!this.butApply.Enabled || this.Apply())
            {
                this.DialogResult = DialogResult.OK;
            }
        }

        private void Rebuild()
        {
            // The previous selection is read before Clear, because clearing the nodes drops it.
            StorageManagerItem selected = this.tree.SelectedNode == null ? null : this.tree.SelectedNode.Tag as StorageManagerItem;
            this.items.Clear();
            this.rebuilding = true;
            this.tree.BeginUpdate();
            this.tree.Nodes.Clear();
            this.AddGroup("Global Fibre Channel Settings", StorageManagerItemImage.GlobalFcSettingsImage, new[] { this.globalFcSettingsItem });
            var sans = new List<StorageManagerItem> { new NewFcSANItem(this) };
            // SANs are wrapped in the same StorageResourcePoolItem type as pools, so reselection
            // tells them apart by their ResourcePool.
            sans.AddRange(this.StoragePoolManager.GetSANs().Select(s => new StorageResourcePoolItem(this, s)));
            this.AddGroup("Virtual SANs", StorageManagerItemImage.FcSANImage, sans);
            var pools = new List<StorageManagerItem> { new NewStorageResourcePoolItem(this) };
            pools.AddRange(this.StoragePoolManager.GetPools().Select(p => new StorageResourcePoolItem(this, p)));
            this.AddGroup("Storage Resource Pools", StorageManagerItemImage.StorageResourcePoolImage, pools);
            this.tree.ExpandAll();
            this.tree.EndUpdate();
            this.rebuilding = false;
            // Picks the node of the same item type and, for SAN or pool items, the same
            // ResourcePool by ==. Other types match on type alone, since each of them occurs once.
            // Failing that, the first item, the Fibre Channel settings entry, is chosen. Example:
            // after a selected pool is removed, the settings entry is shown.
            this.tree.SelectedNode = this.FindNode(n => selected != null && n.Tag.GetType() == selected.GetType() &&
                    (n.Tag is StorageResourcePoolItem ? ((StorageResourcePoolItem)n.Tag).ResourcePool == ((StorageResourcePoolItem)selected).ResourcePool : true))
                ?? this.FindNode(n => true);
        }

        private void AddGroup(string text, StorageManagerItemImage image, IEnumerable<StorageManagerItem> groupItems)
        {
            // Group nodes get no Tag, so OnItemSelected ignores them, and FindNode never looks at
            // them.
            TreeNode group = this.tree.Nodes.Add(text, text, (int)image, (int)image);
            foreach (StorageManagerItem item in groupItems)
            {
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

        private void OnItemSelected(object sender, TreeViewEventArgs e)
        {
            var item = e.Node == null ? null : e.Node.Tag as StorageManagerItem;
            // Nothing happens while the tree is rebuilding or when a group node is selected.
            if (this.rebuilding || item == null)
            {
                return;
            }
            // ToList copies the controls first because removing from the collection while
            // enumerating it would fail; the old view is disposed.
            foreach (Control old in this.viewPanel.Controls.Cast<Control>().ToList())
            {
                this.viewPanel.Controls.Remove(old);
                old.Dispose();
            }
            // GetViewType must name a StorageManagerView type with a public parameterless
            // constructor, or this line throws.
            var view = (StorageManagerView)Activator.CreateInstance(item.GetViewType());
            view.Dock = DockStyle.Fill;
            this.viewPanel.Controls.Add(view);
            // The item is set last, so BindToDataCore runs with the view already docked in the
            // panel.
            view.StorageManagerItem = item;
        }
    }
}
