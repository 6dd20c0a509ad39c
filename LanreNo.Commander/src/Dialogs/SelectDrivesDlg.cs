/*
 * Lets the user tick virtual controllers and drives to remove, and reports the choice through
 * SelectedControllers and SelectedDisks. The caller sets Source before showing the form. OnLoad
 * builds a two-level tree of controllers and their drives, skipping anything marked deleted, and
 * enables Remove only while some node is checked. The check events stop IDE controllers from being
 * ticked, so only their drives can be picked, while a SCSI controller can be taken whole. On
 * Remove, the checked tree is walked and turned into the two lists, which the caller reads after
 * the dialog closes.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using LanreNo.Commander.ManagementObjectModel;

namespace LanreNo.Commander.Dialogs
{
    internal partial class SelectDrivesDlg : Form
    {
        /// <summary>
        /// Values are positions in the designer's image list: blank, SCSI, IDE, hard disk, DVD.
        /// Reordering either side means changing both.
        /// </summary>
        private enum ImageIndexes
        {
            None = 0,
            SCSIController = 1,
            IDEController = 2,
            HardDrive = 3,
            DVDDrive = 4
        }
        public SelectDrivesDlg()
        {
            selectedControllers = new List<Controller>();
            selectedDrives = new List<DiskDrive>();
            InitializeComponent();
        }

        /// <summary>
        /// Filled only by GetSelected and exposed through the read-only wrappers below; AsReadOnly
        /// wraps the list, so a wrapper also shows items added later.
        /// </summary>
        readonly List<Controller> selectedControllers;
        readonly List<DiskDrive> selectedDrives;

        /// <summary>
        /// LoadData reads this once, in OnLoad, so it must be set before the form is shown; a null
        /// value leaves the tree untouched.
        /// </summary>
        public Controller[] Source
        {
            get;
            set;
        }

        public System.Collections.ObjectModel.ReadOnlyCollection<Controller> SelectedControllers
        {
            get { return this.selectedControllers.AsReadOnly(); }
        }

        public System.Collections.ObjectModel.ReadOnlyCollection<DiskDrive> SelectedDisks
        {
            get { return this.selectedDrives.AsReadOnly(); }
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            LoadData();
            AdjustControls();
        }

        private void LoadData()
        {
            var dataSource = Source;
            if (dataSource == null)
                return;

            this.treeView.BeginUpdate();
            try
            {
                this.treeView.Nodes.Clear();
                foreach (var controller in dataSource)
                {
                    // Deleted is a flag bit, so a controller is skipped whenever that bit is set,
                    // whatever other bits it carries. Its drives are then not listed either.
                    if ((controller.Status & DeviceStatus.Deleted) == DeviceStatus.Deleted)
                        continue;

                    var imageIndex = GetControllerImageIndex(controller);
                    // Tag holds the model object so GetSelected can map checked nodes back to
                    // controllers and drives. A controller whose drives are all deleted still gets
                    // a node, with no children.
                    var node = new TreeNode(controller.Name, imageIndex, imageIndex) { Tag = controller };

                    foreach (var disk in controller.Disks)
                    {
                        if ((disk.Status & DeviceStatus.Deleted) == DeviceStatus.Deleted)
                            continue;

                        imageIndex = GetDiskImageIndex(disk);
                        node.Nodes.Add(new TreeNode(GetDiskName(disk), imageIndex, imageIndex) { Tag = disk });
                    }

                    this.treeView.Nodes.Add(node);
                }

                // The designer turns off lines and plus/minus glyphs, so the user cannot expand
                // nodes; expanding everything here is what makes the drive nodes visible.
                this.treeView.ExpandAll();
            }
            finally
            {
                this.treeView.EndUpdate();
            }
        }

        private void AdjustControls()
        {
            this.butRemove.Enabled = HasCheckedItems(this.treeView.Nodes);
        }

        /// <summary>
        /// Controller kinds other than IDE and SCSI get the blank image.
        /// </summary>
        private static int GetControllerImageIndex(Controller controller)
        {
            if (controller is GuestIDEController)
                return (int)ImageIndexes.IDEController;

            if (controller is GuestSCSIController)
                return (int)ImageIndexes.SCSIController;

            return (int)ImageIndexes.None;
        }

        /// <summary>
        /// The label is the drive name plus a bracketed host resource. That resource is the part of
        /// Connection after its last backslash, or HostResource when Connection is empty. For
        /// example, Connection "a\b\disk.vhd" gives "Name [disk.vhd]"; with neither value set, only
        /// Name is shown.
        /// </summary>
        private static string GetDiskName(DiskDrive disk)
        {
            if (disk == null)
                return string.Empty;

            var hostResource = string.Empty;
            if (!string.IsNullOrEmpty(disk.Connection))
            {
                var index = disk.Connection.LastIndexOf('\\');
                if (index >= 0)
                {
                    hostResource = disk.Connection.Substring(index + 1);
                }
                else
                {
                    hostResource = disk.Connection;
                }
            }
            else if (!string.IsNullOrEmpty(disk.HostResource))
            {
                hostResource = disk.HostResource;
            }

            if (string.IsNullOrEmpty(hostResource))
                return disk.Name;

            return string.Format("{0} [{1}]", disk.Name, hostResource);
        }

        private static int GetDiskImageIndex(DiskDrive disk)
        {
            if (disk is GuestHardDiskDrive)
                return (int)ImageIndexes.HardDrive;
            if (disk is GuestDVDDrive)
                return (int)ImageIndexes.DVDDrive;
            return (int)ImageIndexes.None;
        }

        /// <summary>
        /// Searches depth-first and returns true at the first checked node at any level, so a
        /// single ticked drive is enough to enable Remove.
        /// </summary>
        private bool HasCheckedItems(TreeNodeCollection nodes)
        {
            if (nodes == null)
                return false;
            foreach (TreeNode node in nodes)
            {
                if (node.Checked || HasCheckedItems(node.Nodes))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Looks only at the direct children of root, adding each checked node whose Tag is a
        /// DiskDrive.
        /// </summary>
        private void GetSelectedDrives(TreeNode root)
        {
            if (root == null)
                return;
            foreach (TreeNode node in root.Nodes)
            {
                if (node.Checked)
                {
                    var disk = node.Tag as DiskDrive;
                    if (disk != null)
                        this.selectedDrives.Add(disk);
                }
            }
        }

        /// <summary>
        /// An IDE controller contributes only its checked drives. A checked SCSI controller is
        /// taken whole and its drives are not collected separately; an unchecked one contributes
        /// its checked drives. Controllers of any other type are ignored. The lists are appended
        /// to, not cleared, and the result is true when anything was collected.
        /// </summary>
        private bool GetSelected()
        {
            foreach (TreeNode node in this.treeView.Nodes)
            {
                if (node.Tag is GuestIDEController)
                {
                    GetSelectedDrives(node);
                }
                else if (node.Tag is GuestSCSIController)
                {
                    if (node.Checked)
                    {
                        selectedControllers.Add(node.Tag as Controller);
                    }
                    else
                    {
                        GetSelectedDrives(node);
                    }
                }
            }
            return (selectedControllers.Count > 0) || (selectedDrives.Count > 0);
        }

        private void OnBeforeCheck(object sender, System.Windows.Forms.TreeViewCancelEventArgs e)
        {
            // Can't remove IDE controller itself, only their drives
            if ((e.Node == null) || !(e.Node.Tag is GuestIDEController))
                return;

            // Cancelling here keeps the tick from appearing on an IDE controller node.
            e.Cancel = true;
        }

        /// <summary>
        /// Unchecks an IDE controller node that still ended up checked, backing up OnBeforeCheck.
        /// The Remove button is then refreshed on every check change.
        /// </summary>
        private void OnAfterCheck(object sender, TreeViewEventArgs e)
        {
            // Can't remove IDE controller itself, only their drives
            if ((e.Node != null) && (e.Node.Tag is GuestIDEController))
                e.Node.Checked = false;

            AdjustControls();
        }

        /// <summary>
        /// Builds the result lists from the checked nodes. The button's own DialogResult is OK in
        /// the designer, so the dialog closes with OK after the click.
        /// </summary>
        private void OnRemove(object sender, EventArgs e)
        {
            if (GetSelected())
                this.DialogResult = DialogResult.OK;
        }
    }
}
