/*
 * Shows a page for naming and adding a network resource pool. Add passes the name to the owning
 * dialog's VirtualNetworkManager, reports the change so Apply is enabled, and then tries to select
 * the new pool's item in the tree.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using LanreNo.Commander.AssemblyResources;

namespace LanreNo.Commander.Dialogs
{
    /// <summary>
    /// Page that adds a network resource pool: a name and an Add button; the new pool is then
    /// selected.
    /// </summary>
    internal class NewNetworkResourcePoolView : NetworkManagerView
    {
        private readonly TextBox txtName;
        private readonly Button butAdd;

        public NewNetworkResourcePoolView()
        {
            Bitmap image = Resource.NetworkResourcePoolImage;
            // MakeTransparent with no argument uses the bitmap's lower-left pixel colour as the
            // transparent colour.
            image.MakeTransparent();
            var pbImage = new PictureBox { Image = image, Location = new Point(10, 15), SizeMode = PictureBoxSizeMode.AutoSize };
            var lPrompt = new Label { Text = "Create Network Resource Pool", Font = new Font(this.Font, FontStyle.Bold), Location = new Point(44, 17), AutoSize = true };
            var lName = new Label { Text = "Name:", Location = new Point(44, 52), AutoSize = true };
            this.txtName = new TextBox { Location = new Point(110, 49), Width = 300, Text = Resource.NewResourcePool };
            this.butAdd = new Button { Text = "Add", Location = new Point(335, 80) };
            // Add is enabled only while the name is not empty; the default name means it starts
            // enabled.
            this.txtName.TextChanged += (sender, e) => this.butAdd.Enabled = this.txtName.Text.Length > 0;
            this.butAdd.Click += this.OnAddPool;
            this.Controls.AddRange(new Control[] { pbImage, lPrompt, lName, this.txtName, this.butAdd });
        }

        private void OnAddPool(object sender, EventArgs e)
        {
            // Does nothing until the view is bound to an item, because NetworkManager comes from
            // the item.
            if (this.NetworkManager == null || this.NetworkManager.VirtualNetworkManager == null)
            {
                return;
            }
            var pool = this.NetworkManager.VirtualNetworkManager.AddResourcePool(this.txtName.Text);
            this.NetworkManager.OnViewModified(this);
            // The pool's item is found by reference to the returned pool; if the tree holds no
            // such item yet, the selection does not change.
            this.NetworkManager.NavigateToItem<NetworkResourcePoolItem>(p => p.ResourcePool == pool);
        }
    }
}
