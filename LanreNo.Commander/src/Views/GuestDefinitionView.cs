using System;
using System.Windows.Forms;
using LanreNo.Commander.AssemblyResources;
using LanreNo.Commander.Controls;
using LanreNo.Commander.ManagementObjectModel;
using LanreNo.Diagnostic.ExceptionHandling;

namespace LanreNo.Commander.Views
{
    /// <summary>
    /// Shows the settings of the virtual machine chosen in the master view, read through the
    /// machine's <see cref="GuestDefinition"/>, by category: the summary, a property list of
    /// name, state, processors, memory and devices, and the category pages
    /// (<see cref="ICategoryContent"/>) that edit the definition; Apply saves their changes.
    /// </summary>
    internal sealed class GuestDefinitionView : CommanderView
    {
        private readonly Label lHeader;
        private readonly ListView lvProperties;
        private readonly ListBox lbCategories;
        private readonly Button butApply;
        private GuestDefinition model;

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

            this.lbCategories = new ListBox { Dock = DockStyle.Left, Width = 140, IntegralHeight = false };
            this.lbCategories.SelectedIndexChanged += this.OnCategoryChanged;

            this.butApply = new Button { Text = "&Apply", Dock = DockStyle.Right, Enabled = false };
            this.butApply.Click += this.OnApply;
            Panel footer = new Panel { Dock = DockStyle.Bottom, Height = 30, Padding = new Padding(3) };
            footer.Controls.Add(this.butApply);

            this.Controls.Add(this.lvProperties);
            this.Controls.Add(this.lbCategories);
            this.Controls.Add(footer);
            this.Controls.Add(this.lHeader);

            this.AddCategory("Summary", this.lvProperties);
            this.AddCategory("Processor", new GuestCPU());
            this.AddCategory("Replication", new GuestStatusPart());
            this.lbCategories.SelectedIndex = 0;
        }

        /// <summary>
        /// Adds a category with the control that shows it; a page (<see cref="ICategoryContent"/>)
        /// is bound to each machine shown.
        /// </summary>
        private void AddCategory(string name, Control content)
        {
            content.Dock = DockStyle.Fill;
            content.Visible = false;
            if (!this.Controls.Contains(content))
            {
                this.Controls.Add(content);
                this.Controls.SetChildIndex(content, 0);
            }
            this.lbCategories.Items.Add(new Category { Name = name, Content = content });
        }

        private void OnCategoryChanged(object sender, EventArgs e)
        {
            foreach (Category category in this.lbCategories.Items)
            {
                category.Content.Visible = category == this.lbCategories.SelectedItem;
            }
        }

        /// <summary>
        /// Saves the changes the pages made to the machine's definition.
        /// </summary>
        private void OnApply(object sender, EventArgs e)
        {
            string errors;
            if (this.model.Save(out errors))
            {
                this.Bind(this.model);
            }
            else if (this.UIService != null)
            {
                this.UIService.ShowError(errors);
            }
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
            this.model = model;
            this.lHeader.Text = model.Name;
            // The definition is edited while the machine is off.
            model.CanAcceptChanges = model.State == GuestState.Off;
            this.butApply.Enabled = model.CanAcceptChanges;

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

                foreach (Category category in this.lbCategories.Items)
                {
                    ICategoryContent page = category.Content as ICategoryContent;
                    if (page != null)
                    {
                        page.Model = model;
                    }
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

        /// <summary>
        /// A category of the list: its name and the control that shows it.
        /// </summary>
        private sealed class Category
        {
            public string Name;
            public Control Content;

            public override string ToString()
            {
                return this.Name;
            }
        }
    }
}
