/*
 * Builds a storage manager page that shows either a Fibre Channel virtual SAN or another storage
 * resource pool, and writes edits straight into the shown ResourcePool. BindToDataCore fills the
 * name and then either the host's adapter list, with an adapter checked where the pool's Resources
 * hold its port path, or the folder text. It does this with trackChanges off, so filling the
 * controls records no edits. After that, name, check and text events copy into Pool and call
 * OnViewModified on the storage manager. With no pool, the page creates a SAN from the typed name
 * and checked adapters; with a pool, the same button removes it.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using LanreNo.Commander.AssemblyResources;
using LanreNo.Commander.ManagementObjectModel;

namespace LanreNo.Commander.Dialogs
{
    /// <summary>
    /// Page of a storage pool. For a virtual SAN: its name and the host's Fibre Channel adapters
    /// (checked when the SAN holds them); for a pool of virtual hard disk storage: its name and its
    /// folders, one a line. Shown for NewFcSANItem, it creates a SAN.
    /// </summary>
    internal class FcSANView : StorageManagerView
    {
        private readonly Label lPrompt;
        private readonly TextBox txtName;
        private readonly Label lResources;
        /// <summary>
        /// clbAdapters and txtFolders share one location and size; BindToDataCore makes exactly one
        /// of them visible, the list for a SAN or a new SAN and the text box for any other pool.
        /// </summary>
        private readonly CheckedListBox clbAdapters;
        private readonly TextBox txtFolders;
        private readonly Button butAction;
        /// <summary>
        /// Off while BindToDataCore fills the controls, so the TextChanged and ItemCheck events it
        /// raises do not write back into the pool or mark the page modified.
        /// </summary>
        private bool trackChanges;

        public FcSANView()
        {
            Bitmap image = Resource.NewStorageResourcePoolImage;
            image.MakeTransparent(Color.Magenta);
            var pbImage = new PictureBox { Image = image, Location = new Point(10, 15), SizeMode = PictureBoxSizeMode.AutoSize };
            this.lPrompt = new Label { Font = new Font(this.Font, FontStyle.Bold), Location = new Point(44, 17), AutoSize = true };
            var lName = new Label { Text = "Name:", Location = new Point(44, 52), AutoSize = true };
            this.txtName = new TextBox { Location = new Point(120, 49), Width = 300 };
            this.lResources = new Label { Location = new Point(44, 85), AutoSize = true };
            this.clbAdapters = new CheckedListBox { Location = new Point(44, 107), Size = new Size(440, 120), CheckOnClick = true };
            this.txtFolders = new TextBox { Location = new Point(44, 107), Size = new Size(440, 120), Multiline = true, ScrollBars = ScrollBars.Vertical };
            this.butAction = new Button { Location = new Point(409, 240) };
            this.txtName.TextChanged += this.OnNameChanged;
            // ItemCheck is raised before the item's check state changes, so the event args are
            // passed on to let CheckedAdapters count the new state of that one item.
            this.clbAdapters.ItemCheck += (sender, e) => this.OnResourcesChanged(e);
            // Null means no check is in progress; the folder branch of OnResourcesChanged ignores
            // it anyway.
            this.txtFolders.TextChanged += (sender, e) => this.OnResourcesChanged(null);
            this.butAction.Click += this.OnAction;
            this.Controls.AddRange(new Control[] { pbImage, this.lPrompt, lName, this.txtName, this.lResources, this.clbAdapters, this.txtFolders, this.butAction });
        }

        /// <summary>
        /// Gets the pool shown; null for a SAN not yet created.
        /// </summary>
        private ResourcePool Pool
        {
            get
            {
                // Any item that is not a StorageResourcePoolItem, such as the item for a new SAN,
                // yields null, and null puts every handler below into create mode.
                var item = this.StorageManagerItem as StorageResourcePoolItem;
                return item == null ? null : item.ResourcePool;
            }
        }

        protected override void BindToDataCore()
        {
            // No item has been bound yet, so the controls keep whatever they show.
            if (this.StorageManagerItem == null)
            {
                return;
            }
            this.trackChanges = false;
            ResourcePool pool = this.Pool;
            // A missing pool counts as a SAN because the only page without a pool is the one that
            // creates a SAN.
            bool isSan = pool == null || pool is FcSAN;
            this.lPrompt.Text = pool == null ? "Create Virtual SAN" : (isSan ? "Virtual SAN" : "Storage Resource Pool");
            this.txtName.Text = pool == null ? Resource.NewSAN : pool.Name;
            this.lResources.Text = isSan ? "Fibre Channel adapters of the host in this SAN:" : "Folders of the pool, one a line:";
            this.clbAdapters.Visible = isSan;
            this.txtFolders.Visible = !isSan;
            this.butAction.Text = pool == null ? "Create" : "Remove";
            // Both a new SAN and a pool whose Resources are null read as an empty list, so
            // Contains below never sees null.
            string[] resources = pool == null ? new string[0] : pool.Resources ?? new string[0];
            if (isSan)
            {
                this.clbAdapters.Items.Clear();
                foreach (FcPort port in this.StorageManager.Manager.GetHBAPorts())
                {
                    // An adapter is checked when its port path appears in the pool's resources,
                    // ignoring case; for example, a resource list holding a path in upper case
                    // still checks the port reported in lower case.
                    this.clbAdapters.Items.Add(new PortEntry(port), resources.Contains(port.Path, StringComparer.OrdinalIgnoreCase));
                }
            }
            else
            {
                this.txtFolders.Text = string.Join(Environment.NewLine, resources);
            }
            // Turned back on only after every control is filled, so later user edits are tracked.
            this.trackChanges = true;
        }

        private void OnNameChanged(object sender, EventArgs e)
        {
            // Runs before the trackChanges guard, so it also takes effect while binding: in create
            // mode an empty name disables Create, while an existing pool always allows Remove.
            this.butAction.Enabled = this.Pool != null || this.txtName.Text.Length > 0;
            if (!this.trackChanges || this.Pool == null)
            {
                return;
            }
            // The name is written to the pool on every keystroke; the manager is told of the
            // change so it can be applied later.
            this.Pool.Name = this.txtName.Text;
            this.StorageManager.OnViewModified(this);
        }

        /// <summary>
        /// Stores the checked adapters (with the one being checked or unchecked) or the folders as
        /// the pool's resources.
        /// </summary>
        private void OnResourcesChanged(ItemCheckEventArgs check)
        {
            if (!this.trackChanges || this.Pool == null)
            {
                return;
            }
            // For folders, lines are trimmed and blank ones dropped; for example, lines "a", "  b
            // " and "" become the resources "a" and "b".
            this.Pool.Resources = this.Pool is FcSAN
                ? this.CheckedAdapters(check)
                : this.txtFolders.Lines.Where(l => l.Trim().Length > 0).Select(l => l.Trim()).ToArray();
            this.StorageManager.OnViewModified(this);
        }

        /// <summary>
        /// Creates the SAN with the checked adapters, or removes the pool shown.
        /// </summary>
        private void OnAction(object sender, EventArgs e)
        {
            if (this.StorageManager == null)
            {
                return;
            }
            StorageManager storageManager = this.StorageManager;
            // With a pool shown, the button removes it and reports the change instead of creating
            // anything.
            if (this.Pool != null)
            {
                storageManager.StoragePoolManager.RemovePool(this.Pool);
                storageManager.OnViewModified(this);
                return;
            }
            // The checked adapters are read before AddSAN, while this page still holds the list
            // the user set.
            string[] adapters = this.CheckedAdapters(null);
            FcSAN san = storageManager.StoragePoolManager.AddSAN(this.txtName.Text);
            san.Resources = adapters;
            // Navigation moves to the item wrapping the new SAN, so the manager's current view may
            // now be a different page from this one.
            storageManager.NavigateToItem<StorageResourcePoolItem>(p => p.ResourcePool == san);
            if (storageManager.CurrentView != null)
            {
                // The view now shown, not this one, is marked modified, since it is the one
                // holding the new SAN.
                storageManager.OnViewModified(storageManager.CurrentView);
            }
        }

        /// <summary>
        /// The paths of the checked adapters; a check in progress counts with its new state.
        /// </summary>
        private string[] CheckedAdapters(ItemCheckEventArgs check)
        {
            // For example, with items 0 and 1 checked and an event unchecking item 1, only index 0
            // passes and one path is returned; with check null, each item's current state is used.
            return Enumerable.Range(0, this.clbAdapters.Items.Count)
                .Where(i => check != null && i == check.Index ? check.NewValue == CheckState.Checked : this.clbAdapters.GetItemChecked(i))
                .Select(i => ((PortEntry)this.clbAdapters.Items[i]).Port.Path).ToArray();
        }

        /// <summary>
        /// A host adapter as the list shows it: its port names and notes.
        /// </summary>
        private sealed class PortEntry
        {
            public PortEntry(FcPort port)
            {
                this.Port = port;
            }

            public FcPort Port { get; private set; }

            /// <summary>
            /// Gives, for example, "WWNN x, WWPN y - notes", with the dash part left out when the
            /// port has no status notes.
            /// </summary>
            public override string ToString()
            {
                return string.Format("WWNN {0}, WWPN {1}{2}", this.Port.WWNN, this.Port.WWPN, string.IsNullOrEmpty(this.Port.StatusNotes) ? string.Empty : " - " + this.Port.StatusNotes);
            }
        }
    }
}
