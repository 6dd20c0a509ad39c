using System;
using System.Windows.Forms;
using LanreNo.Diagnostic.ExceptionHandling;

namespace LanreNo.Commander.Views
{
    /// <summary>
    /// Lists the management categories of a server. The chosen category is the view's state, and
    /// the <see cref="ServerManagementResultView"/> in the other pane shows it.
    /// </summary>
    internal sealed class ServerManagementView : CommanderView
    {
        /// <summary>
        /// What the server management view offers.
        /// </summary>
        public enum Category
        {
            Security,
            Events
        }

        private readonly Label lHeader;
        private readonly ListView lvCategories;
        private object selected;

        public ServerManagementView()
        {
            this.lvCategories = new ListView
            {
                Dock = DockStyle.Fill,
                View = View.Details,
                FullRowSelect = true,
                MultiSelect = false,
                HideSelection = false
            };
            this.lvCategories.Columns.Add("Category", 250);
            this.lvCategories.Items.Add(new ListViewItem("Security") { Tag = Category.Security });
            this.lvCategories.Items.Add(new ListViewItem("Events") { Tag = Category.Events });
            this.lvCategories.SelectedIndexChanged += this.OnSelectedCategoryChanged;

            this.lHeader = new Label { Dock = DockStyle.Top, Height = 24, TextAlign = System.Drawing.ContentAlignment.MiddleLeft };

            this.Controls.Add(this.lvCategories);
            this.Controls.Add(this.lHeader);
        }

        /// <summary>
        /// The server the view manages.
        /// </summary>
        public string Target { get; private set; }

        public override void Initialize(ViewInitializationContext context)
        {
            if (context == null || string.IsNullOrEmpty(context.Target))
            {
                ExceptionPolicy.RaiseException(new ArgumentException("Invalid context", "context"));
            }

            this.Target = context.Target;
            this.lHeader.Text = string.Format("Server management of {0}", this.Target);
        }

        private void OnSelectedCategoryChanged(object sender, EventArgs e)
        {
            // Moving the selection raises the event twice, once with nothing selected; only a
            // newly chosen category is reported.
            object category = this.lvCategories.SelectedItems.Count > 0 ? this.lvCategories.SelectedItems[0].Tag : null;
            if (category == null || category.Equals(this.selected))
            {
                return;
            }

            object old = this.selected;
            this.selected = category;
            this.OnStateChanged(old, category);
        }
    }
}
