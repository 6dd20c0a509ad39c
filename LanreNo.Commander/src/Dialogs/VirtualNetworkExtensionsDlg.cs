/*
 * Shows the extensions of the switch in VirtualNetwork as checkable rows. When OK is clicked, it
 * writes each row's check state back to its extension and flags the switch Modified only if some
 * state actually changed. Cancel leaves the extensions untouched.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using LanreNo.Commander.ManagementObjectModel;

namespace LanreNo.Commander.Dialogs
{
    /// <summary>
    /// Lists a switch's extensions (checked when enabled); OK enables and disables them on the
    /// switch, marking it modified for the manager to apply.
    /// </summary>
    internal sealed class VirtualNetworkExtensionsDlg : Form
    {
        private readonly ListView lvExtensions;

        public VirtualNetworkExtensionsDlg()
        {
            this.Text = "Virtual Switch Extensions";
            this.ClientSize = new Size(560, 280);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MinimizeBox = false;
            this.MaximizeBox = false;
            // CheckBoxes makes each row's check mark stand for its extension's enabled state,
            // which OnOK reads back.
            this.lvExtensions = new ListView { View = View.Details, CheckBoxes = true, FullRowSelect = true, Location = new Point(12, 12), Size = new Size(536, 220) };
            this.lvExtensions.Columns.Add("Extension", 250);
            this.lvExtensions.Columns.Add("Type", 90);
            this.lvExtensions.Columns.Add("Vendor", 90);
            this.lvExtensions.Columns.Add("Version", 100);
            var butOK = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(392, 245) };
            var butCancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(473, 245) };
            // Only OK is wired to OnOK, so closing with Cancel or the close box writes nothing
            // back.
            butOK.Click += this.OnOK;
            this.Controls.AddRange(new Control[] { this.lvExtensions, butOK, butCancel });
            this.AcceptButton = butOK;
            this.CancelButton = butCancel;
        }

        /// <summary>
        /// Must be set before the dialog is shown, since OnLoad reads its Extensions with no null
        /// check.
        /// </summary>
        public VirtualNetwork VirtualNetwork { get; set; }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            foreach (VirtualSwitchExtension extension in this.VirtualNetwork.Extensions)
            {
                this.lvExtensions.Items.Add(new ListViewItem(new[] { extension.Name, extension.ExtensionType.ToString(), extension.Vendor, extension.Version })
                {
                    // The extension is kept on its row so that OnOK can write the state back
                    // without a lookup.
                    Tag = extension,
                    Checked = extension.EnabledState == EnabledState.Enabled,
                    ToolTipText = extension.Description
                });
            }
        }

        /// <summary>
        /// Sets each extension's state from its check box.
        /// </summary>
        private void OnOK(object sender, EventArgs e)
        {
            bool changed = false;
            foreach (ListViewItem item in this.lvExtensions.Items)
            {
                var extension = (VirtualSwitchExtension)item.Tag;
                EnabledState state = item.Checked ? EnabledState.Enabled : EnabledState.Disabled;
                // changed stays false when every box matches its extension's state, so an OK with
                // no edits does not flag the switch.
                changed |= extension.EnabledState != state;
                extension.EnabledState = state;
            }
            if (changed)
            {
                // OR-ing in Modified keeps other flags, such as Added on a switch that is not yet
                // on the host.
                this.VirtualNetwork.Status |= DeviceStatus.Modified;
            }
        }
    }
}
