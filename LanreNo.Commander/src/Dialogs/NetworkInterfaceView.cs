/*
 * Shows one host network connection from a NetworkInterfaceItem: a text block of its details, a
 * checked list of its component bindings and a spinner for its place in the binding order.
 * BindToDataCore fills all three with trackChanges off. After that, a check or a new order is
 * passed to the item and reported to the network manager through OnViewModified. The Properties
 * button opens the selected component's dialog through the item and, when the binding changes,
 * fills the page again.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using LanreNo.Commander.AssemblyResources;
using LanreNo.Commander.NetworkConfigurator;

namespace LanreNo.Commander.Dialogs
{
    /// <summary>
    /// Page of a host network connection: its device, state and addresses, the components bound
    /// to it (checked when bound, with their properties) and its place in the binding order.
    /// </summary>
    internal class NetworkInterfaceView : NetworkManagerView
    {
        private readonly Label lDetails;
        private readonly CheckedListBox clbBindings;
        private readonly Button butProperties;
        private readonly NumericUpDown nupOrder;
        /// <summary>
        /// Off while BindToDataCore clears and fills the list and sets the spinner, so those
        /// changes are not passed to the item as edits.
        /// </summary>
        private bool trackChanges;

        public NetworkInterfaceView()
        {
            Bitmap image = Resource.PhysicalNIC;
            image.MakeTransparent();
            var pbImage = new PictureBox { Image = image, Location = new Point(10, 15), SizeMode = PictureBoxSizeMode.AutoSize };
            this.lDetails = new Label { Location = new Point(44, 15), Size = new Size(480, 130) };
            var lBindings = new Label { Text = "This connection uses the following items:", Location = new Point(44, 150), AutoSize = true };
            this.clbBindings = new CheckedListBox { Location = new Point(44, 172), Size = new Size(400, 110), CheckOnClick = true };
            this.butProperties = new Button { Text = "Properties", Location = new Point(369, 290) };
            var lOrder = new Label { Text = "Place in the binding order:", Location = new Point(44, 330), AutoSize = true };
            this.nupOrder = new NumericUpDown { Location = new Point(220, 327), Width = 60 };
            this.clbBindings.ItemCheck += this.OnBindingChecked;
            this.butProperties.Click += this.OnProperties;
            this.nupOrder.ValueChanged += this.OnOrderChanged;
            this.Controls.AddRange(new Control[] { pbImage, this.lDetails, lBindings, this.clbBindings, this.butProperties, lOrder, this.nupOrder });
        }

        private NetworkInterfaceItem Item
        {
            get { return this.NetworkManagerItem as NetworkInterfaceItem; }
        }

        protected override void BindToDataCore()
        {
            if (this.Item == null)
            {
                return;
            }
            this.trackChanges = false;
            // Each "\n" starts a new line in the label, with a blank line after the connection's
            // name.
            this.lDetails.Text = string.Format("{0}\n\nDevice: {1}\nStatus: {2}\nSpeed: {3}\nPhysical address: {4}\nDNS suffix: {5}\nIPv4 address: {6}\nIPv6 address: {7}",
                this.Item.Name, this.Item.DeviceName, LanreNo.Commander.Utils.GetConnectionStatusAsString(this.Item.NetConnectionStatus), this.Item.Speed,
                this.Item.MACAddress, this.Item.DNSDomain, this.Item.IPv4Address, this.Item.IPv6Address);
            this.clbBindings.Items.Clear();
            foreach (BindingInfo binding in this.Item.Bindings)
            {
                this.clbBindings.Items.Add(new BindingEntry(binding), binding.IsEnabled);
            }
            // For example, with three connections the maximum is 2; taking the larger value with
            // CurrentIndex keeps the Value assignment below within range, since NumericUpDown
            // rejects a value above its maximum.
            this.nupOrder.Maximum = Math.Max(this.Item.CurrentIndex, this.NetworkManager.NetworkConfigurator.GetConnections().Count - 1);
            this.nupOrder.Value = this.Item.CurrentIndex;
            this.trackChanges = true;
        }

        private void OnBindingChecked(object sender, ItemCheckEventArgs e)
        {
            if (!this.trackChanges)
            {
                return;
            }
            // ItemCheck is raised before the check state changes, so the new state is read from
            // e.NewValue and not from the list.
            this.Item.EnableBinding(((BindingEntry)this.clbBindings.Items[e.Index]).Binding, e.NewValue == CheckState.Checked);
            this.NetworkManager.OnViewModified(this);
        }

        private void OnProperties(object sender, EventArgs e)
        {
            var entry = this.clbBindings.SelectedItem as BindingEntry;
            // Nothing happens when no item is selected or when the dialog leaves the binding
            // unchanged.
            if (entry != null && this.Item.UpdateComponentProperty(this.Handle, entry.Binding))
            {
                // The page is filled again so the list shows the changed binding; trackChanges is
                // off during that refill, so it does not call EnableBinding a second time.
                this.BindToDataCore();
                this.NetworkManager.OnViewModified(this);
            }
        }

        private void OnOrderChanged(object sender, EventArgs e)
        {
            if (!this.trackChanges)
            {
                return;
            }
            // The spinner's decimal value is cast to int; its default minimum of 0 keeps it
            // non-negative.
            this.Item.CurrentIndex = (int)this.nupOrder.Value;
            this.NetworkManager.OnViewModified(this);
        }

        /// <summary>
        /// A binding as the list shows it, by the component's name.
        /// </summary>
        private sealed class BindingEntry
        {
            public BindingEntry(BindingInfo binding)
            {
                this.Binding = binding;
            }

            public BindingInfo Binding { get; private set; }

            public override string ToString()
            {
                // The list shows only the component's display name; its id and state are not part
                // of the text.
                return this.Binding.DisplayName;
            }
        }
    }
}
