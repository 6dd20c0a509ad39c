namespace LanreNo.Commander.Dialogs
{
    partial class SelectDrivesDlg
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(SelectDrivesDlg));
            this.lPrompt = new System.Windows.Forms.Label();
            this.butCancel = new System.Windows.Forms.Button();
            this.butRemove = new System.Windows.Forms.Button();
            this.treeView = new System.Windows.Forms.TreeView();
            this.imageList = new System.Windows.Forms.ImageList(this.components);
            this.SuspendLayout();
            // 
            // lPrompt
            // 
            this.lPrompt.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom 
            | System.Windows.Forms.AnchorStyles.Left)));
            this.lPrompt.AutoSize = true;
            this.lPrompt.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.lPrompt.Location = new System.Drawing.Point(12, 316);
            this.lPrompt.Name = "lPrompt";
            this.lPrompt.Size = new System.Drawing.Size(155, 17);
            this.lPrompt.TabIndex = 1;
            this.lPrompt.Text = "Select items to remove.";
            // 
            // butCancel
            // 
            this.butCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.butCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.butCancel.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.butCancel.Location = new System.Drawing.Point(328, 337);
            this.butCancel.Name = "butCancel";
            this.butCancel.Size = new System.Drawing.Size(96, 32);
            this.butCancel.TabIndex = 3;
            this.butCancel.Text = "Cancel";
            this.butCancel.UseVisualStyleBackColor = true;
            // 
            // butRemove
            // 
            this.butRemove.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.butRemove.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.butRemove.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.butRemove.Location = new System.Drawing.Point(226, 337);
            this.butRemove.Name = "butRemove";
            this.butRemove.Size = new System.Drawing.Size(96, 32);
            this.butRemove.TabIndex = 2;
            this.butRemove.Text = "Remove";
            this.butRemove.UseVisualStyleBackColor = true;
            this.butRemove.Click += new System.EventHandler(this.OnRemove);
            // 
            // treeView
            // 
            this.treeView.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.treeView.CheckBoxes = true;
            this.treeView.FullRowSelect = true;
            this.treeView.ImageIndex = 0;
            this.treeView.ImageList = this.imageList;
            this.treeView.Location = new System.Drawing.Point(0, 0);
            this.treeView.Margin = new System.Windows.Forms.Padding(0);
            this.treeView.Name = "treeView";
            this.treeView.SelectedImageIndex = 0;
            this.treeView.ShowLines = false;
            this.treeView.ShowPlusMinus = false;
            this.treeView.ShowRootLines = false;
            this.treeView.Size = new System.Drawing.Size(436, 307);
            this.treeView.TabIndex = 0;
            this.treeView.BeforeCheck += new System.Windows.Forms.TreeViewCancelEventHandler(this.OnBeforeCheck);
            this.treeView.AfterCheck += new System.Windows.Forms.TreeViewEventHandler(this.OnAfterCheck);
            // 
            // imageList
            // 
            this.imageList.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imageList.ImageStream")));
            this.imageList.TransparentColor = System.Drawing.Color.Magenta;
            this.imageList.Images.SetKeyName(0, "ImageNone.bmp");
            this.imageList.Images.SetKeyName(1, "SCSIDevice.bmp");
            this.imageList.Images.SetKeyName(2, "IDEDevice.bmp");
            this.imageList.Images.SetKeyName(3, "GuestHDD.bmp");
            this.imageList.Images.SetKeyName(4, "GuestDVD.bmp");
            // 
            // SelectDrivesDlg
            // 
            this.AcceptButton = this.butRemove;
            this.AutoScaleDimensions = new System.Drawing.SizeF(120F, 120F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.CancelButton = this.butCancel;
            this.ClientSize = new System.Drawing.Size(436, 386);
            this.Controls.Add(this.treeView);
            this.Controls.Add(this.butRemove);
            this.Controls.Add(this.butCancel);
            this.Controls.Add(this.lPrompt);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "SelectDrivesDlg";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.Text = "Select Items";
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.Label lPrompt;
        private System.Windows.Forms.Button butCancel;
        private System.Windows.Forms.Button butRemove;
        private System.Windows.Forms.TreeView treeView;
        private System.Windows.Forms.ImageList imageList;

    }
}
