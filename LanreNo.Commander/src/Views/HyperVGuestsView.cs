using System;
using System.Windows.Forms;
using LanreNo.Commander.ManagementObjectModel;
using LanreNo.Diagnostic.ExceptionHandling;

namespace LanreNo.Commander.Views
{
    /// <summary>
    /// Lists the virtual machines of a Hyper-V host with their state. The chosen machine, a
    /// <see cref="GuestInfo"/>, is the view's state: each change is reported through
    /// <see cref="CommanderView.StateChanged"/>.
    /// </summary>
    internal sealed class HyperVGuestsView : CommanderView
    {
        private readonly Label lHeader;
        private readonly ListView lvGuests;
        private HyperVManager manager;
        private GuestInfo selectedGuest;

        public HyperVGuestsView()
        {
            this.lvGuests = new ListView
            {
                Dock = DockStyle.Fill,
                View = View.Details,
                FullRowSelect = true,
                MultiSelect = false,
                HideSelection = false
            };
            this.lvGuests.Columns.Add("Name", 250);
            this.lvGuests.Columns.Add("State", 120);
            this.lvGuests.SelectedIndexChanged += this.OnSelectedGuestChanged;

            this.lHeader = new Label { Dock = DockStyle.Top, Height = 24, TextAlign = System.Drawing.ContentAlignment.MiddleLeft };

            this.Controls.Add(this.lvGuests);
            this.Controls.Add(this.lHeader);
        }

        /// <summary>
        /// Lists the virtual machines of the host that <paramref name="context"/> is connected to
        /// or, without a connection, of the host it names, through a connection of its own.
        /// </summary>
        public override void Initialize(ViewInitializationContext context)
        {
            if (context == null || (context.Manager == null && string.IsNullOrEmpty(context.Target)))
            {
                ExceptionPolicy.RaiseException(new ArgumentException("Invalid context", "context"));
            }

            this.manager = context.Manager ?? new HyperVManager(context.Target, null, null);
            this.lHeader.Text = string.Format("Virtual machines on {0}", context.Target);
            this.RefreshGuests();
        }

        /// <summary>
        /// Lists the host's virtual machines as they now are; the machine chosen before is chosen
        /// again, and reported as the view's new state.
        /// </summary>
        public void RefreshGuests()
        {
            string selectedId = this.selectedGuest != null ? this.selectedGuest.Id : null;
            this.lvGuests.BeginUpdate();
            try
            {
                this.lvGuests.Items.Clear();
                foreach (GuestInfo guest in this.manager.GetGuest())
                {
                    ListViewItem item = new ListViewItem(guest.Name) { Tag = guest };
                    item.SubItems.Add(guest.State.ToString());
                    this.lvGuests.Items.Add(item);
                    item.Selected = guest.Id == selectedId;
                }
            }
            finally
            {
                this.lvGuests.EndUpdate();
            }
        }

        private void OnSelectedGuestChanged(object sender, EventArgs e)
        {
            GuestInfo guest = this.lvGuests.SelectedItems.Count > 0 ? this.lvGuests.SelectedItems[0].Tag as GuestInfo : null;
            // Moving the selection raises the event twice, once with nothing selected; only a
            // newly chosen machine is reported.
            if (guest == null || guest == this.selectedGuest)
            {
                return;
            }

            GuestInfo oldGuest = this.selectedGuest;
            this.selectedGuest = guest;
            this.OnStateChanged(oldGuest, guest);
        }
    }
}
