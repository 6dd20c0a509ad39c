namespace LanreNo.Commander.Dialogs
{
    partial class SelectNetworksDlg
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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(SelectNetworksDlg));
            this.listView = new System.Windows.Forms.ListView();
            this.chAdapter = new System.Windows.Forms.ColumnHeader();
            this.chNetwork = new System.Windows.Forms.ColumnHeader();
            this.imageList = new System.Windows.Forms.ImageList(this.components);
            this.butRemove = new System.Windows.Forms.Button();
            this.butCancel = new System.Windows.Forms.Button();
            this.lPrompt = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // listView
            // 
            this.listView.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.listView.CheckBoxes = true;
            this.listView.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.chAdapter,
            this.chNetwork});
            this.listView.FullRowSelect = true;
            this.listView.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.Nonclickable;
            this.listView.HideSelection = false;
            this.listView.Location = new System.Drawing.Point(0, 0);
            this.listView.Margin = new System.Windows.Forms.Padding(0);
            this.listView.MultiSelect = false;
            this.listView.Name = "listView";
            this.listView.Size = new System.Drawing.Size(436, 307);
            this.listView.SmallImageList = this.imageList;
            this.listView.TabIndex = 0;
            this.listView.UseCompatibleStateImageBehavior = false;
            this.listView.View = System.Windows.Forms.View.Details;
            this.listView.ItemChecked += new System.Windows.Forms.ItemCheckedEventHandler(this.OnItemChecked);
            // 
            // chAdapter
            // 
            this.chAdapter.Text = "Adapter";
            this.chAdapter.Width = 220;
            // 
            // chNetwork
            // 
            this.chNetwork.Text = "Network";
            this.chNetwork.Width = 200;
            // 
            // imageList
            // 
            this.imageList.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imageList.ImageStream")));
            this.imageList.TransparentColor = System.Drawing.Color.Magenta;
            this.imageList.Images.SetKeyName(0, "ImageNone.bmp");
            this.imageList.Images.SetKeyName(1, "GuestNeworkAdapter.bmp");
            this.imageList.Images.SetKeyName(2, "GuestLegacyNetworkAdapter.bmp");
            // 
            // butRemove
            // 
            this.butRemove.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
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
            // butCancel
            // 
            this.butCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.butCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.butCancel.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.butCancel.Location = new System.Drawing.Point(328, 337);
            this.butCancel.Name = "butCancel";
            this.butCancel.Size = new System.Drawing.Size(96, 32);
            this.butCancel.TabIndex = 3;
            this.butCancel.Text = "Cancel";
            this.butCancel.UseVisualStyleBackColor = true;
            // 
            // lPrompt
            // 
            this.lPrompt.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom 
            | System.Windows.Forms.AnchorStyles.Left)));
            this.lPrompt.AutoSize = true;
            this.lPrompt.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.lPrompt.Location = new System.Drawing.Point(12, 316);
            this.lPrompt.Name = "lPrompt";
            this.lPrompt.Size = new System.Drawing.Size(178, 17);
            this.lPrompt.TabIndex = 1;
            this.lPrompt.Text = "Select adapters to remove.";
            // 
            // SelectNetworksDlg
            // 
            this.AcceptButton = this.butRemove;
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.butCancel;
            this.ClientSize = new System.Drawing.Size(436, 386);
            this.Controls.Add(this.butRemove);
            this.Controls.Add(this.butCancel);
            this.Controls.Add(this.lPrompt);
            this.Controls.Add(this.listView);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "SelectNetworksDlg";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.Text = "Select Network Adapters";
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.ListView listView;
        private System.Windows.Forms.Button butRemove;
        private System.Windows.Forms.Button butCancel;
        private System.Windows.Forms.Label lPrompt;
        private System.Windows.Forms.ColumnHeader chAdapter;
        private System.Windows.Forms.ColumnHeader chNetwork;
        private System.Windows.Forms.ImageList imageList;
    }
}
