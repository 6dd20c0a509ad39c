using System;
using System.Windows.Forms;
using LanreNo.Commander.FileBrowser;
using LanreNo.Diagnostic.ExceptionHandling;

namespace LanreNo.Commander.Views
{
    /// <summary>
    /// Shows a machine's drives, folders and files: this machine's through
    /// <see cref="LocalFileBrowser"/>, a remote host's through <see cref="RemoteFileBrowser"/>.
    /// Opening a folder (double click or Enter) lists it, ".." goes back up, and the open folder
    /// is the view's state.
    /// </summary>
    internal sealed class FileSystemView : CommanderView
    {
        private readonly Label lHeader;
        private readonly ListView lvEntries;
        private FileBrowser.FileBrowser browser;
        private string target;
        private FileSystemEntry current;

        public FileSystemView()
        {
            this.lvEntries = new ListView
            {
                Dock = DockStyle.Fill,
                View = View.Details,
                FullRowSelect = true,
                MultiSelect = false,
                HideSelection = false
            };
            this.lvEntries.Columns.Add("Name", 220);
            this.lvEntries.Columns.Add("Size", 90, HorizontalAlignment.Right);
            this.lvEntries.Columns.Add("Type", 120);
            this.lvEntries.Columns.Add("Date modified", 130);
            this.lvEntries.ItemActivate += this.OnItemActivate;

            this.lHeader = new Label { Dock = DockStyle.Top, Height = 24, TextAlign = System.Drawing.ContentAlignment.MiddleLeft };

            this.Controls.Add(this.lvEntries);
            this.Controls.Add(this.lHeader);
        }

        /// <summary>
        /// Opens the drives of the machine that <paramref name="context"/> names; a remote host is
        /// reached with the connection options of the context's Hyper-V connection, if any.
        /// </summary>
        public override void Initialize(ViewInitializationContext context)
        {
            if (context == null || string.IsNullOrEmpty(context.Target))
            {
                ExceptionPolicy.RaiseException(new ArgumentException("Invalid context", "context"));
            }

            this.target = context.Target;
            var options = FileBrowserOptions.Directories | FileBrowserOptions.Files;
            this.browser = RemoteFileBrowser.IsLocalHyperVServer(this.target) ?
                (FileBrowser.FileBrowser)new LocalFileBrowser(options) :
                new RemoteFileBrowser(options, new TargetConnection(this.target, context.Manager != null && context.Manager.Scope != null ? context.Manager.Scope.Options : null));
            this.Open(null);
        }

        /// <summary>
        /// Lists a folder, or the drives for null, and reports it as the view's new state.
        /// </summary>
        private void Open(FileSystemEntry folder)
        {
            this.lvEntries.BeginUpdate();
            try
            {
                this.lvEntries.Items.Clear();
                if (folder != null)
                {
                    this.lvEntries.Items.Add(new ListViewItem("..") { Tag = folder.Parent });
                }

                foreach (FileSystemEntry entry in folder == null ? this.browser.GetRoots() : this.browser.GetChildren(folder))
                {
                    var item = new ListViewItem(new[] { entry.Name, entry.IsRoot ? Utils.FormatSize((ulong)entry.Size, UOM.GB) : entry.GetSizeAsString(), entry.Type, entry.GetMTimeAsString() }) { Tag = entry };
                    this.lvEntries.Items.Add(item);
                }
            }
            finally
            {
                this.lvEntries.EndUpdate();
            }

            this.lHeader.Text = folder == null ? string.Format("Drives on {0}", this.target) : folder.FullName;
            FileSystemEntry old = this.current;
            this.current = folder;
            this.OnStateChanged(old, folder);
        }

        private void OnItemActivate(object sender, EventArgs e)
        {
            if (this.lvEntries.SelectedItems.Count == 0)
            {
                return;
            }

            ListViewItem item = this.lvEntries.SelectedItems[0];
            var entry = item.Tag as FileSystemEntry;
            // ".." carries the parent folder, which is null above a drive.
            if (item.Text == ".." || (entry != null && entry.IsDirectory))
            {
                this.Open(entry);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && this.browser != null)
            {
                this.browser.Dispose();
                this.browser = null;
            }

            base.Dispose(disposing);
        }
    }
}
