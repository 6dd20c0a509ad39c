using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

using LanreNo.Diagnostic.ExceptionHandling;

namespace LanreNo.Commander.FileBrowser
{
    /// <summary>
    /// What SelectFileDlg lets the user pick.
    /// </summary>
    enum SelectFileOptions
    {
        SelectDirectory,
        SelectFile
    }

    /// <summary>
    /// Modal dialog that picks a folder or a file on a host: the host's drives and folders in a
    /// tree and, when a file is picked, the files of the chosen folder that match the chosen
    /// filter. The host is read through its WMI (RemoteFileBrowser), so the path picked is the
    /// host's own; without a TargetConnection this machine is browsed (LocalFileBrowser).
    /// </summary>
    internal sealed class SelectFileDlg : Form
    {
        private readonly List<FilterEntry> filters = new List<FilterEntry>();
        private FileBrowser browser;

        private TreeView treeFolders;
        private ListView listFiles;
        private ComboBox comboFilter;
        private TextBox txtPath;
        private Button butOK;
        private Button butCancel;

        public SelectFileDlg()
        {
            InitializeComponent();
        }

        /// <summary>
        /// A folder or a file; set before the dialog is shown.
        /// </summary>
        public SelectFileOptions Options
        {
            get;
            set;
        }

        /// <summary>
        /// The host to browse; null browses this machine.
        /// </summary>
        public TargetConnection TargetConnection
        {
            get;
            set;
        }

        /// <summary>
        /// The filters offered for files, e.g. "Virtual Hard Disks" with ".vhd;.vhdx". With none,
        /// every file is listed.
        /// </summary>
        public List<FilterEntry> Filters
        {
            get { return this.filters; }
        }

        /// <summary>
        /// The full path of the folder or file picked, set when the dialog closes with OK.
        /// </summary>
        public string SelectedEntry
        {
            get;
            private set;
        }

        #region Helpers

        private bool SelectsFile
        {
            get { return this.Options == SelectFileOptions.SelectFile; }
        }

        /// <summary>
        /// The filter string of the chosen filter; empty (every file) when there is none.
        /// </summary>
        private string CurrentFilter
        {
            get { return this.comboFilter.SelectedItem is FilterEntry ? ((FilterEntry)this.comboFilter.SelectedItem).Filter : string.Empty; }
        }

        /// <summary>
        /// Adds a node for each entry; folders get a placeholder child so that they can be
        /// expanded, and are filled when they are.
        /// </summary>
        private static void AddFolderNodes(TreeNodeCollection nodes, IEnumerable<FileSystemEntry> entries)
        {
            foreach (var entry in entries)
            {
                var node = new TreeNode(entry.Name) { Tag = entry };
                node.Nodes.Add(new TreeNode());
                nodes.Add(node);
            }
        }

        /// <summary>
        /// Lists the files of the chosen folder that match the chosen filter.
        /// </summary>
        private void FillFiles()
        {
            this.listFiles.Items.Clear();
            var folder = this.treeFolders.SelectedNode != null ? this.treeFolders.SelectedNode.Tag as FileSystemEntry : null;
            if (!this.SelectsFile || folder == null)
            {
                return;
            }

            foreach (var file in this.browser.GetChildren(folder, FileBrowserOptions.Files, this.CurrentFilter))
            {
                var item = new ListViewItem(new[] { file.Name, file.GetSizeAsString(), file.GetMTimeAsString() }) { Tag = file };
                this.listFiles.Items.Add(item);
            }
        }

        private void AdjustButtons()
        {
            this.butOK.Enabled = this.txtPath.Text.Length > 0;
        }

        #endregion

        #region Event Handlers

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            this.Text = this.SelectsFile ? "Select File" : "Select Folder";
            this.listFiles.Visible = this.comboFilter.Visible = this.SelectsFile;
            this.comboFilter.Items.Clear();
            foreach (var filter in this.filters)
            {
                this.comboFilter.Items.Add(filter);
            }
            if (this.comboFilter.Items.Count > 0)
            {
                this.comboFilter.SelectedIndex = 0;
            }

            try
            {
                this.browser = this.TargetConnection == null ?
                    (FileBrowser)new LocalFileBrowser(FileBrowserOptions.Directories) :
                    new RemoteFileBrowser(FileBrowserOptions.Directories, this.TargetConnection);
                AddFolderNodes(this.treeFolders.Nodes, this.browser.GetRoots());
            }
            catch (Exception ex)
            {
                if (ExceptionPolicy.HandleException(ex))
                {
                    throw;
                }
                MessageBox.Show(this, ex.Message, this.Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

            AdjustButtons();
        }

        private void OnBeforeExpand(object sender, TreeViewCancelEventArgs e)
        {
            // The placeholder child is replaced by the folder's subfolders on first expansion.
            if (e.Node.Nodes.Count == 1 && e.Node.Nodes[0].Tag == null)
            {
                e.Node.Nodes.Clear();
                AddFolderNodes(e.Node.Nodes, this.browser.GetChildren((FileSystemEntry)e.Node.Tag));
            }
        }

        private void OnFolderSelected(object sender, TreeViewEventArgs e)
        {
            var folder = (FileSystemEntry)e.Node.Tag;
            this.txtPath.Text = this.SelectsFile ? string.Empty : folder.FullName;
            FillFiles();
        }

        private void OnFileSelected(object sender, EventArgs e)
        {
            if (this.listFiles.SelectedItems.Count > 0)
            {
                this.txtPath.Text = ((FileSystemEntry)this.listFiles.SelectedItems[0].Tag).FullName;
            }
        }

        private void OnFilterChanged(object sender, EventArgs e)
        {
            FillFiles();
        }

        private void OnPathChanged(object sender, EventArgs e)
        {
            AdjustButtons();
        }

        private void OnOK(object sender, EventArgs e)
        {
            this.SelectedEntry = this.txtPath.Text;
        }

        #endregion

        #region Destruction

        protected override void Dispose(bool disposing)
        {
            if (disposing && this.browser != null)
            {
                this.browser.Dispose();
                this.browser = null;
            }
            base.Dispose(disposing);
        }

        #endregion

        private void InitializeComponent()
        {
            this.treeFolders = new TreeView { Dock = DockStyle.Fill, HideSelection = false };
            this.listFiles = new ListView { Dock = DockStyle.Bottom, Height = 160, View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false };
            this.listFiles.Columns.Add("Name", 220);
            this.listFiles.Columns.Add("Size", 90, HorizontalAlignment.Right);
            this.listFiles.Columns.Add("Date modified", 130);
            this.comboFilter = new ComboBox { Dock = DockStyle.Bottom, DropDownStyle = ComboBoxStyle.DropDownList, DisplayMember = "Name" };
            this.txtPath = new TextBox { Dock = DockStyle.Bottom };
            this.butOK = new Button { Text = "OK", DialogResult = DialogResult.OK, Anchor = AnchorStyles.Right | AnchorStyles.Bottom, Location = new Point(280, 8) };
            this.butCancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Anchor = AnchorStyles.Right | AnchorStyles.Bottom, Location = new Point(365, 8) };
            var footer = new Panel { Dock = DockStyle.Bottom, Size = new Size(450, 40) };
            footer.Controls.Add(this.butOK);
            footer.Controls.Add(this.butCancel);

            this.treeFolders.BeforeExpand += OnBeforeExpand;
            this.treeFolders.AfterSelect += OnFolderSelected;
            this.listFiles.SelectedIndexChanged += OnFileSelected;
            this.comboFilter.SelectedIndexChanged += OnFilterChanged;
            this.txtPath.TextChanged += OnPathChanged;
            this.butOK.Click += OnOK;

            this.Controls.Add(this.treeFolders);
            this.Controls.Add(this.listFiles);
            this.Controls.Add(this.comboFilter);
            this.Controls.Add(this.txtPath);
            this.Controls.Add(footer);
            this.AcceptButton = this.butOK;
            this.CancelButton = this.butCancel;
            this.ClientSize = new Size(450, 360);
            this.FormBorderStyle = FormBorderStyle.SizableToolWindow;
            this.MinimizeBox = this.MaximizeBox = false;
            this.ShowInTaskbar = false;
        }
    }
}
