using System;
using System.Windows.Forms;
using LanreNo.Commander.AssemblyResources;
using LanreNo.Commander.ManagementObjectModel;
using LanreNo.Diagnostic.ExceptionHandling;

namespace LanreNo.Commander.Views
{
    /// <summary>
    /// Shows the settings of the virtual machine chosen in the master view as a property list:
    /// name, state, processors, memory and devices, read through the machine's
    /// <see cref="GuestDefinition"/>.
    /// </summary>
    internal sealed class GuestDefinitionView : CommanderView
    {
        private readonly Label lHeader;
        private readonly ListView lvProperties;

        public GuestDefinitionView()
        {
            this.lvProperties = new ListView
            {
                Dock = DockStyle.Fill,
                View = View.Details,
                FullRowSelect = true
            };
            this.lvProperties.Columns.Add("Property", 200);
            this.lvProperties.Columns.Add("Value", 260);

            this.lHeader = new Label { Dock = DockStyle.Top, Height = 24, TextAlign = System.Drawing.ContentAlignment.MiddleLeft, Text = "Choose a virtual machine to see its settings." };

            this.Controls.Add(this.lvProperties);
            this.Controls.Add(this.lHeader);
        }

        /// <summary>
        /// Shows the machine that the master view's new state, a <see cref="GuestInfo"/>, names.
        /// </summary>
        public override void OnMasterStateChanged(ViewStateChangedEventArgs e)
        {
            GuestInfo guest = e.NewState as GuestInfo;
            if (guest != null)
            {
                this.Bind(new GuestDefinition(guest));
            }
        }

        private void Bind(GuestDefinition model)
        {
            this.lHeader.Text = model.Name;

            Cursor oldCursor = Cursors.Default;
            if (this.UIService != null)
            {
                oldCursor = this.UIService.Cursor;
                this.UIService.Cursor = Cursors.WaitCursor;
            }

            this.lvProperties.BeginUpdate();
            try
            {
                this.lvProperties.Items.Clear();
                // Rows are added as they are read, so a failed read keeps the rows before it.
                this.AddRow("Name", model.Name);
                this.AddRow("State", model.State.ToString());
                this.AddRow("Processors", Convert.ToString(model.CPU.LogicalProcessors));
                this.AddRow("Memory", string.Format("{0} MB", model.Memory.VirtualQuantity));
                this.AddControllers("IDE", model.IDEControllers);
                this.AddControllers("SCSI", model.SCSIControllers);
                foreach (NetworkAdapter adapter in model.NetworkAdapters ?? new NetworkAdapter[0])
                {
                    this.AddRow(adapter.Name, string.IsNullOrEmpty(adapter.VirtualSwitchName) ? Resource.NotConnected : adapter.VirtualSwitchName);
                }
            }
            catch (Exception error)
            {
                if (ExceptionPolicy.HandleException(error))
                {
                    throw;
                }

                if (this.UIService != null)
                {
                    this.UIService.Cursor = oldCursor;
                    this.UIService.ShowError(error);
                }
            }
            finally
            {
                this.lvProperties.EndUpdate();
                if (this.UIService != null)
                {
                    this.UIService.Cursor = oldCursor;
                }
            }
        }

        /// <summary>
        /// Adds a row per controller and, below it, a row per drive attached to it.
        /// </summary>
        private void AddControllers(string kind, Controller[] controllers)
        {
            foreach (Controller controller in controllers ?? new Controller[0])
            {
                this.AddRow(string.Format("{0} controller {1}", kind, controller.Address), controller.Name);
                foreach (DiskDrive disk in controller.Disks)
                {
                    this.AddRow("    " + disk.Name, string.IsNullOrEmpty(disk.Connection) ? Resource.NotConnected : disk.Connection);
                }
            }
        }

        private void AddRow(string name, string value)
        {
            this.lvProperties.Items.Add(new ListViewItem(new[] { name, value }));
        }
    }
}
