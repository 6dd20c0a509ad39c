/*
 * Lists the ports of the switch in VirtualNetwork. It lets the user add a host port, named through
 * NewHostVNICDlg, or remove the selected port. Add and Remove act on the switch at once through
 * AddPort and RemovePort, and the list is rebuilt from the switch after each one. OK and Cancel
 * only close the dialog, so Cancel does not undo them.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using LanreNo.Commander.ManagementObjectModel;

namespace LanreNo.Commander.Dialogs
{
    /// <summary>
    /// Lists a switch's ports (name, connection, VLAN); adds host ports (NewHostVNICDlg) and
    /// removes ports. The changes are held on the switch until the manager applies them.
    /// </summary>
    internal sealed class VirtualNetworkPortsDlg : Form
    {
        private readonly ListView lvPorts;

        public VirtualNetworkPortsDlg()
        {
            this.Text = "Virtual Switch Ports";
            this.ClientSize = new Size(560, 320);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MinimizeBox = false;
            this.MaximizeBox = false;
            this.lvPorts = new ListView { View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false, Location = new Point(12, 12), Size = new Size(536, 250) };
            this.lvPorts.Columns.Add("Port", 180);
            this.lvPorts.Columns.Add("Connection", 100);
            this.lvPorts.Columns.Add("Connected to", 190);
            this.lvPorts.Columns.Add("VLAN", 50);
            var butAdd = new Button { Text = "Add...", Location = new Point(12, 280) };
            var butRemove = new Button { Text = "Remove", Location = new Point(93, 280) };
            var butOK = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(392, 280) };
            var butCancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(473, 280) };
            butAdd.Click += this.OnAddHostPort;
            butRemove.Click += this.OnRemovePort;
            this.Controls.AddRange(new Control[] { this.lvPorts, butAdd, butRemove, butOK, butCancel });
            this.AcceptButton = butOK;
            this.CancelButton = butCancel;
        }

        /// <summary>
        /// Used only to report a refused removal, so it must be set before Remove is clicked.
        /// </summary>
        public UIService UIService { get; set; }

        /// <summary>
        /// Must be set before the dialog is shown, since OnLoad and every handler read its Ports.
        /// </summary>
        public VirtualNetwork VirtualNetwork { get; set; }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            this.FillPorts();
        }

        /// <summary>
        /// Shows the ports not marked for removal.
        /// </summary>
        private void FillPorts()
        {
            // Clearing first lets FillPorts run again after each add or remove without duplicating
            // rows.
            this.lvPorts.Items.Clear();
            // Ports marked Deleted stay in the switch's list for the apply step but are hidden
            // here.
            foreach (VirtualSwitchPort port in this.VirtualNetwork.Ports.Where(p => (p.Status & DeviceStatus.Deleted) != DeviceStatus.Deleted))
            {
                // The Tag carries the port so that OnRemovePort can hand the same object back to
                // RemovePort.
                var item = new ListViewItem(new[] { port.Name, port.ConnectionType.ToString(), port.ConnectionEndPoint, port.VLanId.ToString() }) { Tag = port };
                this.lvPorts.Items.Add(item);
            }
        }

        private void OnAddHostPort(object sender, EventArgs e)
        {
            using (var dlg = new NewHostVNICDlg())
            {
                if (dlg.ShowDialog(this) == DialogResult.OK)
                {
                    // CreateHostPort builds the port from the chosen connection name, AddPort
                    // holds it on the switch, and FillPorts shows it.
                    this.VirtualNetwork.AddPort(this.VirtualNetwork.CreateHostPort(dlg.ConnectionName));
                    this.FillPorts();
                }
            }
        }

        private void OnRemovePort(object sender, EventArgs e)
        {
            // MultiSelect is off, so at most one row is selected; with none, nothing is removed.
            var port = this.lvPorts.SelectedItems.Count == 0 ? null : (VirtualSwitchPort)this.lvPorts.SelectedItems[0].Tag;
            if (port == null)
            {
                return;
            }
            // RemovePort may refuse a port with an ArgumentException. Its message is shown, and
            // the list is refilled either way.
            try
            {
                this.VirtualNetwork.RemovePort(port);
            }
            catch (ArgumentException ex)
            {
                this.UIService.ShowError(ex.Message);
            }
            this.FillPorts();
        }
    }
}
