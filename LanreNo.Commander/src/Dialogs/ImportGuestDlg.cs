/*
 * Modal dialog that collects a folder path and import options for importing a virtual machine. The
 * caller reads Path, CreateNewId and CreateDuplicate from the control state after the dialog
 * closes. The Import button is enabled only while the path box holds text, and this is re-checked
 * on every text change. Manager must be set before Browse is pressed, because OnBrowse reads its
 * host and scope to open the remote folder picker.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

using LanreNo.Commander.AssemblyResources;
using LanreNo.Commander.FileBrowser;
using LanreNo.Diagnostic.ExceptionHandling;
using LanreNo.Commander.ManagementObjectModel;

namespace LanreNo.Commander.Dialogs {
    /// <summary>
    /// This modal dialog allows to specify path and some settings for import tool.
    /// </summary>
    internal class ImportGuestDlg : Form {
        /// <summary>
        /// Initializes a new instance of the ImportGuestDlg class.
        /// </summary>
        public ImportGuestDlg() {
            InitializeComponent();
            // Move is the default choice, so CreateNewId stays false unless the user picks the
            // copy option.
            this.rbutMove.Checked = true;

            Bitmap image = Resource.InfoSmall;
            // With no argument, MakeTransparent treats the bitmap's lower-left pixel colour as
            // transparent, so the icon blends into the white window background.
            image.MakeTransparent();

            this.pbx.Image = image;

            // Run once after construction so Import starts disabled while the path box is empty.
            AdjustButtons();
        }

        /// <summary>
        /// Gets and sets Manager of HyperV on host.
        /// </summary>
        public HyperVManager Manager { get; set; }

        /// <summary>
        /// Gets path to import.
        /// </summary>
        public string Path {
            get { return txtPath.Text; }
        }

        /// <summary>
        /// Gets value indicating create new unique Id or not.
        /// </summary>
        public bool CreateNewId {
            // Both radio buttons sit directly on the form, so they are mutually exclusive and this
            // is true only when the copy option is chosen.
            get { return rbutCopy.Checked; }
        }

        /// <summary>
        /// Gets value indicating to duplicate all files so the same machine can be imported again.
        /// </summary>
        public bool CreateDuplicate {
            get { return cbxDuplicate.Checked; }
        }

        #region Private Members

        /// <summary>
        /// Components container.
        /// </summary>
        private IContainer components;
        private Button butBrowse;
        private Label lLocation;
        private Panel panelFooter;
        private Button butCancel;
        private Button butOK;
        private TextBox txtPath;
        private Label lPrompt;
        private Label lSettings;
        private RadioButton rbutMove;
        private RadioButton rbutCopy;
        private CheckBox cbxDuplicate;
        private Label lNote;
        private PictureBox pbx;

        private void AdjustButtons() {
            // Text is not trimmed, so an empty box disables Import but a single space enables it.
            butOK.Enabled = txtPath.Text.Length > 0;
        }

        #endregion

        #region Event Handlers

        private void OnTextChanged(object sender, EventArgs e) {
            AdjustButtons();
        }

        private void OnBrowse(object sender, EventArgs e) {
            SelectFileDlg dialog = new SelectFileDlg();
            dialog.Options = SelectFileOptions.SelectDirectory;
            // The picker browses the manager's host and reuses its scope options, or passes null
            // options when there is no scope.
            dialog.TargetConnection = new TargetConnection(this.Manager.HyperVHost,
                this.Manager.Scope != null ? this.Manager.Scope.Options : null);
            dialog.StartPosition = FormStartPosition.CenterParent;
            // The path is replaced only on OK, and the TextChanged handler then re-evaluates the
            // Import button.
            if (dialog.ShowDialog(this) == DialogResult.OK) {
                txtPath.Text = dialog.SelectedEntry;
            }
        }

        #endregion

        #region Verbatim Code

        /// <summary>
        /// Releases the unmanaged resources used by the Form and 
        /// optionally releases the managed resources.
        /// </summary>
        protected override void Dispose(bool disposing) {
            if (disposing && this.components != null) {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent() {
            this.butBrowse = new System.Windows.Forms.Button();
            this.lLocation = new System.Windows.Forms.Label();
            this.panelFooter = new System.Windows.Forms.Panel();
            this.butCancel = new System.Windows.Forms.Button();
            this.butOK = new System.Windows.Forms.Button();
            this.txtPath = new System.Windows.Forms.TextBox();
            this.lPrompt = new System.Windows.Forms.Label();
            this.lSettings = new System.Windows.Forms.Label();
            this.rbutMove = new System.Windows.Forms.RadioButton();
            this.rbutCopy = new System.Windows.Forms.RadioButton();
            this.cbxDuplicate = new System.Windows.Forms.CheckBox();
            this.lNote = new System.Windows.Forms.Label();
            this.pbx = new System.Windows.Forms.PictureBox();
            this.panelFooter.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pbx)).BeginInit();
            this.SuspendLayout();
            // 
            // butBrowse
            // 
            this.butBrowse.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.butBrowse.Location = new System.Drawing.Point(444, 41);
            this.butBrowse.Name = "butBrowse";
            this.butBrowse.Size = new System.Drawing.Size(96, 32);
            this.butBrowse.TabIndex = 3;
            this.butBrowse.Text = "Browse...";
            this.butBrowse.UseVisualStyleBackColor = true;
            this.butBrowse.Click += new System.EventHandler(this.OnBrowse);
            // 
            // lLocation
            // 
            this.lLocation.AutoSize = true;
            this.lLocation.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.lLocation.Location = new System.Drawing.Point(21, 49);
            this.lLocation.Name = "lLocation";
            this.lLocation.Size = new System.Drawing.Size(66, 17);
            this.lLocation.TabIndex = 1;
            this.lLocation.Text = "Location:";
            // 
            // panelFooter
            // 
            this.panelFooter.BackColor = System.Drawing.SystemColors.Control;
            this.panelFooter.Controls.Add(this.butCancel);
            this.panelFooter.Controls.Add(this.butOK);
            this.panelFooter.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.panelFooter.Location = new System.Drawing.Point(0, 272);
            this.panelFooter.Margin = new System.Windows.Forms.Padding(0);
            this.panelFooter.Name = "panelFooter";
            this.panelFooter.Size = new System.Drawing.Size(579, 65);
            this.panelFooter.TabIndex = 9;
            // 
            // butCancel
            // 
            this.butCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.butCancel.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.butCancel.Location = new System.Drawing.Point(444, 15);
            this.butCancel.Name = "butCancel";
            this.butCancel.Size = new System.Drawing.Size(96, 32);
            this.butCancel.TabIndex = 1;
            this.butCancel.Text = "Cancel";
            this.butCancel.UseVisualStyleBackColor = true;
            // 
            // butOK
            // 
            this.butOK.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.butOK.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.butOK.Location = new System.Drawing.Point(337, 15);
            this.butOK.Name = "butOK";
            this.butOK.Size = new System.Drawing.Size(96, 32);
            this.butOK.TabIndex = 0;
            this.butOK.Text = "Import";
            this.butOK.UseVisualStyleBackColor = true;
            // 
            // txtPath
            // 
            this.txtPath.Location = new System.Drawing.Point(93, 46);
            this.txtPath.Name = "txtPath";
            this.txtPath.Size = new System.Drawing.Size(345, 22);
            this.txtPath.TabIndex = 2;
            this.txtPath.WordWrap = false;
            this.txtPath.TextChanged += new System.EventHandler(this.OnTextChanged);
            // 
            // lPrompt
            // 
            this.lPrompt.AutoSize = true;
            this.lPrompt.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.lPrompt.Location = new System.Drawing.Point(21, 14);
            this.lPrompt.Name = "lPrompt";
            this.lPrompt.Size = new System.Drawing.Size(452, 17);
            this.lPrompt.TabIndex = 0;
            this.lPrompt.Text = "Specify the location of the folder that contains the virtual machine files.";
            // 
            // lSettings
            // 
            this.lSettings.AutoSize = true;
            this.lSettings.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.lSettings.Font = new System.Drawing.Font("Microsoft Sans Serif", 7.8F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lSettings.Location = new System.Drawing.Point(21, 84);
            this.lSettings.Name = "lSettings";
            this.lSettings.Size = new System.Drawing.Size(117, 17);
            this.lSettings.TabIndex = 4;
            this.lSettings.Text = "Import Settings";
            // 
            // rbutMove
            // 
            this.rbutMove.AutoSize = true;
            this.rbutMove.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.rbutMove.Location = new System.Drawing.Point(44, 111);
            this.rbutMove.Name = "rbutMove";
            this.rbutMove.Size = new System.Drawing.Size(429, 22);
            this.rbutMove.TabIndex = 5;
            this.rbutMove.TabStop = true;
            this.rbutMove.Text = "Move or restore the virtual machine (use the existing unique Id)";
            this.rbutMove.UseVisualStyleBackColor = true;
            // 
            // rbutCopy
            // 
            this.rbutCopy.AutoSize = true;
            this.rbutCopy.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.rbutCopy.Location = new System.Drawing.Point(44, 138);
            this.rbutCopy.Name = "rbutCopy";
            this.rbutCopy.Size = new System.Drawing.Size(344, 22);
            this.rbutCopy.TabIndex = 6;
            this.rbutCopy.TabStop = true;
            this.rbutCopy.Text = "Copy the virtual machine (create a new unique Id)";
            this.rbutCopy.UseVisualStyleBackColor = true;
            // 
            // cbxDuplicate
            // 
            this.cbxDuplicate.AutoSize = true;
            this.cbxDuplicate.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.cbxDuplicate.Location = new System.Drawing.Point(44, 176);
            this.cbxDuplicate.Name = "cbxDuplicate";
            this.cbxDuplicate.Size = new System.Drawing.Size(446, 22);
            this.cbxDuplicate.TabIndex = 7;
            this.cbxDuplicate.Text = "Duplicate all the files so the same machine can be imported again";
            this.cbxDuplicate.UseVisualStyleBackColor = true;
            // 
            // lNote
            // 
            this.lNote.Location = new System.Drawing.Point(69, 202);
            this.lNote.Margin = new System.Windows.Forms.Padding(0);
            this.lNote.Name = "lNote";
            this.lNote.Size = new System.Drawing.Size(471, 67);
            this.lNote.TabIndex = 8;
            this.lNote.Text = "The same virtual machine cannot be imported again if you do not select this optio" +
                "n unless you have backed them up to another location first.";
            // 
            // pbx
            // 
            this.pbx.Location = new System.Drawing.Point(44, 202);
            this.pbx.Name = "pbx";
            this.pbx.Size = new System.Drawing.Size(16, 16);
            this.pbx.SizeMode = System.Windows.Forms.PictureBoxSizeMode.AutoSize;
            this.pbx.TabIndex = 20;
            this.pbx.TabStop = false;
            // 
            // ImportGuestDlg
            // 
            this.AcceptButton = this.butOK;
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.SystemColors.Window;
            this.CancelButton = this.butCancel;
            this.ClientSize = new System.Drawing.Size(579, 337);
            this.Controls.Add(this.lNote);
            this.Controls.Add(this.pbx);
            this.Controls.Add(this.cbxDuplicate);
            this.Controls.Add(this.rbutCopy);
            this.Controls.Add(this.rbutMove);
            this.Controls.Add(this.lSettings);
            this.Controls.Add(this.butBrowse);
            this.Controls.Add(this.lLocation);
            this.Controls.Add(this.panelFooter);
            this.Controls.Add(this.txtPath);
            this.Controls.Add(this.lPrompt);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "ImportGuestDlg";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.Text = "Import Virtual Machine";
            this.panelFooter.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.pbx)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion
    }
}
