/*
 * Edits one network resource pool: its name, an optional parent pool and the virtual switches it
 * uses. After binding, the view subscribes to the pool's StatusChanged and fills both check-box
 * lists from the VirtualNetworkManager, and user edits write straight back to the pool's Name,
 * Parent and Resources. The trackChanges flag stays off until OnLoad and is switched off while the
 * code sets control state itself, so the CheckedChanged and ItemChecked events that causes are
 * ignored. Parent has three states: null means no parent pool, String.Empty means the box is
 * checked but no pool is chosen, and a path names the chosen parent.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using LanreNo.Commander.AssemblyResources;
using LanreNo.Commander.Controls;
using LanreNo.Commander.ManagementObjectModel;

namespace LanreNo.Commander.Dialogs
{
    /// <summary>
    /// Specifies a resource pool.
    /// </summary>
    internal class NetworkResourcePoolView : NetworkManagerView
    {
        /// <summary>
        /// Positions in imageList: VirtualNetwork is 0 and NetworkPool is 1, in the same order as
        /// the two image keys set in InitializeComponent.
        /// </summary>
        private enum ImageIndex
        {
            VirtualNetwork,
            NetworkPool
        }

        /// <summary>
        /// When false, every handler that writes to the pool returns at once. It is off until
        /// OnLoad, and InitializeData and SetPoolParent turn it off and then set it back.
        /// </summary>
        private bool trackChanges;
        private ListViewHeader poolsHeader;
        private ListViewHeader switchesHeader;

        ///<summary>
        ///Initializes a new instance of the <see cref="NetworkResourcePoolView" /> class.
        ///</summary>
        public NetworkResourcePoolView()
        {
            InitializeComponent();

            Bitmap bm = Resource.NetworkResourcePoolImage;
            bm.MakeTransparent();
            pbImage.Image = bm;

            // Must come after InitializeComponent.
            poolsHeader   = new ListViewHeader(lvPools, new[] { 1 }, new[] { "" });
            poolsHeader.InitializeListViewHeader();
            poolsHeader.AdjustColumnWidths();

            switchesHeader = new ListViewHeader(lvSwitches, new[] { 1 }, new[] { "" });
            switchesHeader.InitializeListViewHeader();
            switchesHeader.AdjustColumnWidths();

            // Starts off so nothing done while binding, before the form loads, is written back to
            // the pool.
            trackChanges = false;
        }

        ///<summary>
        ///Gets the associated <see cref="NetworkResourcePoolItem"/>.
        ///</summary>
        public new NetworkResourcePoolItem NetworkManagerItem
        {
            get
            {
                // Null when the bound item is not a NetworkResourcePoolItem, which every null
                // check on ResourcePool depends on.
                return base.NetworkManagerItem as NetworkResourcePoolItem;
            }
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            // Setting Size inside InitializeComponent raises OnSizeChanged before the headers
            // exist, so both may still be null here.
            if (poolsHeader != null)
            {
                poolsHeader.AdjustColumnWidths();
            }
            if (switchesHeader != null)
            {
                switchesHeader.AdjustColumnWidths();
            }
        }

        ///<summary>
        /// Initializes the data for the view.
        ///</summary>
        protected override void BindToDataCore()
        {
            // Binding does nothing unless the item is a pool item with a pool. Otherwise, status
            // changes from then on reach OnStatusChanged.
            if (NetworkManagerItem == null || ResourcePool == null)
            {
                return;
            }

            ResourcePool.StatusChanged += OnStatusChanged;
            InitializeData();
        }

        ///<summary>
        ///Called when the associated <see cref="NetworkManagerItem" />.ResourcePool is changed.
        ///</summary>
        protected override void OnDataChangedCore()
        {
            InitializeData();
        }

        ///<summary>
        ///Raises the <see cref="E:Load"></see> event.
        ///</summary>
        ///<param name="e">An <see cref="T:System.EventArgs"></see> that contains the event data.</param>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            trackChanges = true;
        }

        private NetworkResourcePool ResourcePool
        {
            get
            {
                return (NetworkManagerItem == null ? null : NetworkManagerItem.ResourcePool);
            }
        }

        private void InitializeData()
        {
            // Saved and restored in finally, so the Checked and Text writes below do not write
            // back to the pool, even if one of them throws.
            var oldTrackChanges = trackChanges;
            trackChanges = false;
            try
            {
                txtName.Text = NetworkManagerItem.Name;

                // While the view is hidden, the checked-but-no-pool-chosen state (an empty Parent)
                // becomes null, so the box comes up unchecked.
                if (!Visible && ResourcePool.Parent == String.Empty)
                {
                    ResourcePool.Parent = null;
                }

                // Get the relevant data for this view from the ResourcePool
                if (ResourcePool.Parent != null)
                {
                    // Remembers the parent this display was built for. NeedReinitializeData
                    // compares the pool's Parent against it.
                    lastParent = ResourcePool.Parent;
                    chkUseResourcesFromPools.Checked = true;
                }
                else
                {
                    lastParent = null;
                    chkUseResourcesFromPools.Checked = false;
                }

                // Populate the view lists with data
                FillPools();
                FillResources();

                // Adjust some information data
                if (NetworkManager.VirtualNetworkManager.PoolHasCurrentChildren(ResourcePool))
                {
                    // When PoolHasCurrentChildren is true, a warning icon and text are shown, and
                    // both the pool list and the check box are disabled, so the parent can't be
                    // changed here.
                    var bm = Resource.WarningSmall;
                    bm.MakeTransparent();
                    pbxInfo.Image = bm;
                    pbxInfo.Visible = true;
                    lInfoTip.Visible = true;
                    lInfoTip.Text = Resource.WarningPoolHasDependencies;
                    lvPools.Enabled = false;
                    chkUseResourcesFromPools.Enabled = false;
                }
                else
                {
                    pbxInfo.Visible = false;
                    lInfoTip.Visible = false;
                    lvPools.Enabled = true;
                    chkUseResourcesFromPools.Enabled = true;
                }

                // Adjust the state of the controls accordingly
                AdjustControls();
            }
            finally
            {
                // Restores the caller's value rather than forcing true, so a call before OnLoad
                // leaves tracking off.
                trackChanges = oldTrackChanges;
            }
        }

        private void FillPools()
        {
            if (ResourcePool == null || NetworkManager == null || NetworkManager.VirtualNetworkManager == null)
            {
                return;
            }

            // BeginUpdate and EndUpdate hold redrawing until the list is rebuilt.
            lvPools.BeginUpdate();
            lvPools.Items.Clear();

            var pools = NetworkManager.VirtualNetworkManager.GetResourcePools(DeviceStatus.Unknown, DeviceStatus.LostCommunication);
            foreach (var pool in pools)
            {
                // The pool being edited is left out, so it can't be picked as its own parent.
                if (String.Equals(pool.Path, ResourcePool.Path, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                var li = new ListViewItem(pool.Name)
                {
                    ImageIndex = (int)ImageIndex.NetworkPool,
                    Tag = pool
                };

                if (String.Equals(pool.Path, ResourcePool.Parent, StringComparison.OrdinalIgnoreCase))
                {
                    // Only the current parent, matched by path ignoring case, is checked. With
                    // Parent null nothing is. This runs with tracking off, so
                    // OnParentResourcePoolChanged ignores it.
                    li.Checked = true;
                }

                lvPools.Items.Add(li);
            }

            lvPools.EndUpdate();
        }

        private void FillResources()
        {
            if (ResourcePool == null || NetworkManager == null || NetworkManager.VirtualNetworkManager == null)
            {
                return;
            }

            lvSwitches.BeginUpdate();
            lvSwitches.Items.Clear();

            var switches = NetworkManager.VirtualNetworkManager.GetVirtualNetworks(DeviceStatus.Existing, DeviceStatus.LostCommunication);

            IEnumerable<VirtualNetwork> filteredSwitches;
            // With a parent, only switches the parent has in its Resources are offered. A parent
            // that can't be found, or one with no resources, leaves the list empty.
            if (ResourcePool.Parent != null)
            {
                // If we have a parent, then we filter the virtual switches based on the
                // parent's assigned switches.

                var parentPool = NetworkManager.VirtualNetworkManager.GetPool(ResourcePool.Parent);
                if (parentPool == null ||
                    parentPool.Resources == null ||
                    parentPool.Resources.Length == 0)
                {
                    filteredSwitches = null;
                }
                else
                {
                    // Each parent resource path is matched to the first switch whose path in V2
                    // form equals it, ignoring case. Paths with no match are dropped, and the
                    // order follows the parent's Resources. For example, Resources [A, B] with
                    // only switch A present lists just A.
                    filteredSwitches = parentPool.Resources
                        .Select(r => new { path = r, s = switches.FirstOrDefault(s => String.Equals(VirtualNetwork.GetVirtualSwitchPathInV2NameSpace(s.Path), r, StringComparison.OrdinalIgnoreCase)) })
                        .Where(a => a.s != null)
                        .Select(a => a.s);
                }
            }
            else
            {
                // Without a parent, every switch that GetVirtualNetworks returns is offered.
                filteredSwitches = switches;
            }

            if (filteredSwitches != null)
            {
                foreach (var vs in filteredSwitches)
                {
                    // The Tag holds the V2-form path. OnPoolResourceChanged copies these Tags into
                    // Resources, so stored paths keep this form.
                    var path = VirtualNetwork.GetVirtualSwitchPathInV2NameSpace(vs.Path);
                    var li = new ListViewItem(vs.Name)
                    {
                        ImageIndex = (int)ImageIndex.VirtualNetwork,
                        Tag = path
                    };

                    // Checked when this pool's own Resources already hold the path, compared
                    // ignoring case.
                    if (ResourcePool.Resources != null && ResourcePool.Resources.FirstOrDefault(r => String.Equals(r, path, StringComparison.OrdinalIgnoreCase)) != null)
                    {
                        li.Checked = true;
                    }

                    lvSwitches.Items.Add(li);
                }
            }

            lvSwitches.EndUpdate();
        }

        /// <summary>
        /// Parent path as of the last InitializeData. It is null when there was no parent.
        /// </summary>
        private string lastParent;

        /// <summary>
        /// True only when Parent differs from lastParent, ignoring case. Null against null counts
        /// as equal, but null against an empty string does not, so checking the box with no pool
        /// chosen does trigger a rebuild.
        /// </summary>
        private bool NeedReinitializeData()
        {
            if (ResourcePool == null)
            {
                return false;
            }

            // This relies on the fact that path are always case insensitive on Windows, but
            // that different notations can be used to express the path and be valid.  Therefore,
            // the path format (internal) must be consistent across APIs.

            if (String.Equals(lastParent, ResourcePool.Parent, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // If we're here - the paths don't match.
            return true;
        }

        private void AdjustControls()
        {
            // The pool list is usable only when the box is checked and the pool has no current
            // children.
            lvPools.Enabled = chkUseResourcesFromPools.Checked && !NetworkManager.VirtualNetworkManager.PoolHasCurrentChildren(ResourcePool);
        }

        /// <summary>
        /// Does nothing without a pool or manager. Otherwise AdjustPoolGraph runs while the old
        /// Parent is still set, and only then is the new one stored.
        /// </summary>
        private void SetPoolParent(string parent)
        {
            if (ResourcePool == null || NetworkManager == null || NetworkManager.VirtualNetworkManager == null)
            {
                return;
            }

            // Suspend changes while we adjust the graph for the new parent.
            var oldTrackChanges = trackChanges;
            // Events raised while AdjustPoolGraph runs are ignored.
            trackChanges = false;

            // We need to adjust the graph (in case we're moving around). Do this before
            // setting Parent (since it needs to load/calculate the graph before we change it)
            NetworkManager.VirtualNetworkManager.AdjustPoolGraph(ResourcePool, parent);

            trackChanges = oldTrackChanges;
            // Assigned after tracking is restored, so a StatusChanged raised by this assignment
            // reaches OnStatusChanged.
            ResourcePool.Parent = parent;
        }

        private void OnStatusChanged(object sender, StatusChangedEventArgs e)
        {
            // Ignored before load and while the view is setting its own controls.
            if (!trackChanges)
            {
                return;
            }

            if (e == null)
            {
                return;
            }

            // The lists are rebuilt only when the parent path has changed since the last build.
            if (NeedReinitializeData())
            {
                InitializeData();
            }

            if (NetworkManager == null)
            {
                return;
            }

            // OnViewModified is not reported when the new status includes the LostCommunication
            // flag.
            if (((e.NewStatus & DeviceStatus.LostCommunication) != DeviceStatus.LostCommunication))
            {
                NetworkManager.OnViewModified(this);
            }
        }

        private void OnNameChanged(object sender, EventArgs e)
        {
            if (!trackChanges || NetworkManager == null || NetworkManagerItem == null)
            {
                return;
            }

            // Every keystroke is written straight to the item's Name.
            NetworkManagerItem.Name = txtName.Text;
        }

        private void OnRemove(object sender, EventArgs e)
        {
            if (ResourcePool == null || NetworkManager == null || NetworkManager.UIService == null || NetworkManager.VirtualNetworkManager == null)
            {
                return;
            }

            // Confirmation is asked for only when the pool has current children, and anything but
            // Yes cancels. A pool without children is removed without asking.
            if (NetworkManager.VirtualNetworkManager.PoolHasCurrentChildren(ResourcePool) &&
                NetworkManager.UIService.ShowMessage(Resource.ConfirmDeleteParentPool, Resource.DefaultCaption, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            {
                return;
            }

            NetworkManager.VirtualNetworkManager.RemoveResourcePool(ResourcePool);
        }

        private void OnUseResourcesFromPoolsChanged(object sender, EventArgs e)
        {
            if (!trackChanges || ResourcePool == null)
            {
                return;
            }

            // Unchecking clears the parent (null). Checking with no parent sets an empty Parent,
            // meaning no pool is chosen yet. If a parent is already set, only the controls are
            // updated.
            if (!chkUseResourcesFromPools.Checked)
            {
                SetPoolParent(null);
            }
            else
            {
                if (ResourcePool.Parent == null)
                {
                    SetPoolParent(String.Empty);
                }
                else
                {
                    AdjustControls();
                }
            }
        }

        private void OnParentResourcePoolChanged(object sender, ItemCheckedEventArgs e)
        {
            if (!trackChanges || ResourcePool == null)
            {
                return;
            }

            // Unchecking the chosen pool leaves the check box on with no pool chosen (an empty
            // Parent).
            if (!e.Item.Checked)
            {
                SetPoolParent(String.Empty);
                return;
            }

            // Makes the list act like radio buttons. The other items are unchecked with tracking
            // off, so their uncheck events don't reset Parent to an empty string.
            trackChanges = false;
            foreach (ListViewItem item in lvPools.CheckedItems)
            {
                if (item != e.Item)
                {
                    item.Checked = false;
                }
            }
            trackChanges = true;

            var resourcePool = e.Item.Tag as NetworkResourcePool;
            // Tag is the NetworkResourcePool that FillPools stored.
            SetPoolParent(resourcePool == null ? String.Empty : resourcePool.Path);
        }

        private void OnPoolResourceChanged(object sender, ItemCheckedEventArgs e)
        {
            if (!trackChanges || ResourcePool == null)
            {
                return;
            }

            // Rebuilds the whole Resources array from all checked items on every change, each
            // entry being that item's V2-form path Tag.
            var resources = new List<string>();
            foreach (ListViewItem item in lvSwitches.CheckedItems)
            {
                resources.Add(item.Tag as string);
            }

            ResourcePool.Resources = resources.ToArray();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the controls and connects their events: txtName to OnNameChanged,
        /// chkUseResourcesFromPools to OnUseResourcesFromPoolsChanged, lvPools to
        /// OnParentResourcePoolChanged, lvSwitches to OnPoolResourceChanged and butRemove to
        /// OnRemove.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(NetworkResourcePoolView));
            this.txtName = new System.Windows.Forms.TextBox();
            this.lName = new System.Windows.Forms.Label();
            this.pbImage = new System.Windows.Forms.PictureBox();
            this.lPrompt = new System.Windows.Forms.Label();
            this.lParentDescription = new System.Windows.Forms.Label();
            this.butRemove = new System.Windows.Forms.Button();
            this.pbxInfo = new System.Windows.Forms.PictureBox();
            this.lInfoTip = new System.Windows.Forms.Label();
            this.lvSwitches = new System.Windows.Forms.ListView();
            this.imageList = new System.Windows.Forms.ImageList(this.components);
            this.lvPools = new System.Windows.Forms.ListView();
            this.chkUseResourcesFromPools = new System.Windows.Forms.CheckBox();
            this.lSelectVirtualSwitches = new System.Windows.Forms.Label();
            ((System.ComponentModel.ISupportInitialize)(this.pbImage)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.pbxInfo)).BeginInit();
            this.SuspendLayout();
            // 
            // txtName
            // 
            this.txtName.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.txtName.Location = new System.Drawing.Point(60, 47);
            this.txtName.Name = "txtName";
            this.txtName.Size = new System.Drawing.Size(377, 22);
            this.txtName.TabIndex = 2;
            this.txtName.TextChanged += new System.EventHandler(this.OnNameChanged);
            // 
            // lName
            // 
            this.lName.AutoSize = true;
            this.lName.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.lName.Location = new System.Drawing.Point(10, 50);
            this.lName.Name = "lName";
            this.lName.Size = new System.Drawing.Size(49, 17);
            this.lName.TabIndex = 1;
            this.lName.Text = "Name:";
            // 
            // pbImage
            // 
            this.pbImage.Location = new System.Drawing.Point(10, 15);
            this.pbImage.Margin = new System.Windows.Forms.Padding(0);
            this.pbImage.Name = "pbImage";
            this.pbImage.Size = new System.Drawing.Size(20, 20);
            this.pbImage.SizeMode = System.Windows.Forms.PictureBoxSizeMode.AutoSize;
            this.pbImage.TabIndex = 18;
            this.pbImage.TabStop = false;
            // 
            // lPrompt
            // 
            this.lPrompt.AutoSize = true;
            this.lPrompt.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.lPrompt.Font = new System.Drawing.Font("Microsoft Sans Serif", 7.8F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lPrompt.Location = new System.Drawing.Point(44, 17);
            this.lPrompt.Name = "lPrompt";
            this.lPrompt.Size = new System.Drawing.Size(177, 17);
            this.lPrompt.TabIndex = 0;
            this.lPrompt.Text = "Network Resource Pool";
            // 
            // lParentDescription
            // 
            this.lParentDescription.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.lParentDescription.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.lParentDescription.Location = new System.Drawing.Point(32, 99);
            this.lParentDescription.Name = "lParentDescription";
            this.lParentDescription.Size = new System.Drawing.Size(405, 34);
            this.lParentDescription.TabIndex = 4;
            this.lParentDescription.Text = "This resource pool will only be able to access resources that have been assigned" +
                " to the selected pool:";
            this.lParentDescription.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // butRemove
            // 
            this.butRemove.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.butRemove.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.butRemove.Location = new System.Drawing.Point(346, 352);
            this.butRemove.Name = "butRemove";
            this.butRemove.Size = new System.Drawing.Size(91, 28);
            this.butRemove.TabIndex = 8;
            this.butRemove.Text = "Remove";
            this.butRemove.UseVisualStyleBackColor = true;
            this.butRemove.Click += new System.EventHandler(this.OnRemove);
            // 
            // pbxInfo
            // 
            this.pbxInfo.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.pbxInfo.Location = new System.Drawing.Point(10, 400);
            this.pbxInfo.Name = "pbxInfo";
            this.pbxInfo.Size = new System.Drawing.Size(16, 16);
            this.pbxInfo.SizeMode = System.Windows.Forms.PictureBoxSizeMode.AutoSize;
            this.pbxInfo.TabIndex = 50;
            this.pbxInfo.TabStop = false;
            // 
            // lInfoTip
            // 
            this.lInfoTip.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.lInfoTip.AutoEllipsis = true;
            this.lInfoTip.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.lInfoTip.Location = new System.Drawing.Point(32, 400);
            this.lInfoTip.Name = "lInfoTip";
            this.lInfoTip.Size = new System.Drawing.Size(405, 63);
            this.lInfoTip.TabIndex = 9;
            this.lInfoTip.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // lvSwitches
            // 
            this.lvSwitches.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.lvSwitches.CheckBoxes = true;
            this.lvSwitches.FullRowSelect = true;
            this.lvSwitches.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.None;
            this.lvSwitches.Location = new System.Drawing.Point(32, 249);
            this.lvSwitches.MultiSelect = false;
            this.lvSwitches.Name = "lvSwitches";
            this.lvSwitches.Size = new System.Drawing.Size(405, 84);
            this.lvSwitches.SmallImageList = this.imageList;
            this.lvSwitches.TabIndex = 7;
            this.lvSwitches.UseCompatibleStateImageBehavior = false;
            this.lvSwitches.View = System.Windows.Forms.View.Details;
            this.lvSwitches.ItemChecked += new System.Windows.Forms.ItemCheckedEventHandler(this.OnPoolResourceChanged);
            // 
            // imageList
            // 
            this.imageList.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imageList.ImageStream")));
            this.imageList.TransparentColor = System.Drawing.Color.Magenta;
            this.imageList.Images.SetKeyName(0, "VNetworkManager.bmp");
            this.imageList.Images.SetKeyName(1, "NetworkResourcePoolImage.bmp");
            // 
            // lvPools
            // 
            this.lvPools.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.lvPools.CheckBoxes = true;
            this.lvPools.FullRowSelect = true;
            this.lvPools.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.None;
            this.lvPools.Location = new System.Drawing.Point(32, 136);
            this.lvPools.MultiSelect = false;
            this.lvPools.Name = "lvPools";
            this.lvPools.Size = new System.Drawing.Size(405, 84);
            this.lvPools.SmallImageList = this.imageList;
            this.lvPools.TabIndex = 5;
            this.lvPools.UseCompatibleStateImageBehavior = false;
            this.lvPools.View = System.Windows.Forms.View.Details;
            this.lvPools.ItemChecked += new System.Windows.Forms.ItemCheckedEventHandler(this.OnParentResourcePoolChanged);
            // 
            // chkUseResourcesFromPools
            // 
            this.chkUseResourcesFromPools.AutoSize = true;
            this.chkUseResourcesFromPools.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.chkUseResourcesFromPools.Location = new System.Drawing.Point(10, 75);
            this.chkUseResourcesFromPools.Name = "chkUseResourcesFromPools";
            this.chkUseResourcesFromPools.Size = new System.Drawing.Size(232, 22);
            this.chkUseResourcesFromPools.TabIndex = 3;
            this.chkUseResourcesFromPools.Text = "Use resources from other pools";
            this.chkUseResourcesFromPools.UseVisualStyleBackColor = true;
            this.chkUseResourcesFromPools.CheckedChanged += new System.EventHandler(this.OnUseResourcesFromPoolsChanged);
            // 
            // lSelectVirtualSwitches
            // 
            this.lSelectVirtualSwitches.AutoSize = true;
            this.lSelectVirtualSwitches.Location = new System.Drawing.Point(10, 226);
            this.lSelectVirtualSwitches.Name = "lSelectVirtualSwitches";
            this.lSelectVirtualSwitches.Size = new System.Drawing.Size(355, 17);
            this.lSelectVirtualSwitches.TabIndex = 6;
            this.lSelectVirtualSwitches.Text = "Select the virtual switches to use for this resource pool:";
            // 
            // NetworkResourcePoolView
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(120F, 120F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.AutoScroll = true;
            this.AutoScrollMinSize = new System.Drawing.Size(340, 380);
            this.BackColor = System.Drawing.SystemColors.Window;
            this.Controls.Add(this.lSelectVirtualSwitches);
            this.Controls.Add(this.chkUseResourcesFromPools);
            this.Controls.Add(this.lvPools);
            this.Controls.Add(this.lvSwitches);
            this.Controls.Add(this.pbxInfo);
            this.Controls.Add(this.lInfoTip);
            this.Controls.Add(this.butRemove);
            this.Controls.Add(this.lParentDescription);
            this.Controls.Add(this.txtName);
            this.Controls.Add(this.lName);
            this.Controls.Add(this.pbImage);
            this.Controls.Add(this.lPrompt);
            this.Margin = new System.Windows.Forms.Padding(0);
            this.Name = "NetworkResourcePoolView";
            this.Size = new System.Drawing.Size(450, 467);
            ((System.ComponentModel.ISupportInitialize)(this.pbImage)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.pbxInfo)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        private System.ComponentModel.IContainer components;
        private TextBox txtName;
        private Label lName;
        private PictureBox pbImage;
        private Label lPrompt;
        private Label lParentDescription;
        private Button butRemove;
        private PictureBox pbxInfo;
        private Label lInfoTip;
        private ListView lvSwitches;
        private ListView lvPools;
        private ImageList imageList;
        private CheckBox chkUseResourcesFromPools;
        private Label lSelectVirtualSwitches;
    }
}
