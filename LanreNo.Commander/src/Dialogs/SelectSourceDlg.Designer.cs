namespace LanreNo.Commander.Dialogs
{
	internal partial class SelectSourceDlg
	{
		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.ImageList imageListCategories;
		private System.Windows.Forms.Label lHeader;
		private System.Windows.Forms.Panel panelFooter;
		private System.Windows.Forms.Button butCancel;
		private System.Windows.Forms.Label lSummary;
		private System.Windows.Forms.SplitContainer splitContainer;
		private System.Windows.Forms.ListView listCategories;
		private System.Windows.Forms.ColumnHeader columnCategories;
		private System.Windows.Forms.Button butSelect;

		protected override void Dispose(bool disposing)
		{
			if (disposing && (this.components != null))
			{
				this.components.Dispose();
			}

			base.Dispose(disposing);
		}

		#region Windows Form Designer generated code

		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(SelectSourceDlg));
			System.Windows.Forms.ListViewItem listViewItem1 = new System.Windows.Forms.ListViewItem(new string[] { "Hyper-V" }, 1, System.Drawing.Color.Empty, System.Drawing.Color.Empty, new System.Drawing.Font("Microsoft Sans Serif", 7.8F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0))));
			System.Windows.Forms.ListViewItem listViewItem2 = new System.Windows.Forms.ListViewItem(new string[] { "File System" }, 0, System.Drawing.Color.Empty, System.Drawing.Color.Empty, new System.Drawing.Font("Microsoft Sans Serif", 7.8F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0))));
			System.Windows.Forms.ListViewItem listViewItem3 = new System.Windows.Forms.ListViewItem(new string[] { "Server Management" }, 2, System.Drawing.Color.Empty, System.Drawing.Color.Empty, new System.Drawing.Font("Microsoft Sans Serif", 7.8F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0))));
			this.imageListCategories = new System.Windows.Forms.ImageList(this.components);
			this.lHeader = new System.Windows.Forms.Label();
			this.panelFooter = new System.Windows.Forms.Panel();
			this.butSelect = new System.Windows.Forms.Button();
			this.butCancel = new System.Windows.Forms.Button();
			this.lSummary = new System.Windows.Forms.Label();
			this.splitContainer = new System.Windows.Forms.SplitContainer();
			this.listCategories = new System.Windows.Forms.ListView();
			this.columnCategories = new System.Windows.Forms.ColumnHeader();
			this.panelFooter.SuspendLayout();
			this.splitContainer.Panel1.SuspendLayout();
			this.splitContainer.SuspendLayout();
			this.SuspendLayout();
			// 
			// imageListCategories
			// 
			this.imageListCategories.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imageListCategories.ImageStream")));
			this.imageListCategories.TransparentColor = System.Drawing.Color.Magenta;
			this.imageListCategories.Images.SetKeyName(0, "FileSystemImage.bmp");
			this.imageListCategories.Images.SetKeyName(1, "HyperVImage.bmp");
			this.imageListCategories.Images.SetKeyName(2, "ServerManagementImage.bmp");
			// 
			// lHeader
			// 
			this.lHeader.Dock = System.Windows.Forms.DockStyle.Top;
			this.lHeader.Font = new System.Drawing.Font("Microsoft Sans Serif", 10F);
			this.lHeader.ForeColor = System.Drawing.SystemColors.Highlight;
			this.lHeader.Location = new System.Drawing.Point(0, 0);
			this.lHeader.Name = "lHeader";
			this.lHeader.Padding = new System.Windows.Forms.Padding(10, 0, 0, 0);
			this.lHeader.Size = new System.Drawing.Size(436, 33);
			this.lHeader.TabIndex = 0;
			this.lHeader.Text = "Select View Source";
			this.lHeader.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// panelFooter
			// 
			this.panelFooter.BackColor = System.Drawing.SystemColors.Control;
			this.panelFooter.Controls.Add(this.butSelect);
			this.panelFooter.Controls.Add(this.butCancel);
			this.panelFooter.Controls.Add(this.lSummary);
			this.panelFooter.Dock = System.Windows.Forms.DockStyle.Bottom;
			this.panelFooter.Location = new System.Drawing.Point(0, 326);
			this.panelFooter.Name = "panelFooter";
			this.panelFooter.Size = new System.Drawing.Size(436, 65);
			this.panelFooter.TabIndex = 2;
			// 
			// butSelect
			// 
			this.butSelect.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.butSelect.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.butSelect.Location = new System.Drawing.Point(225, 15);
			this.butSelect.Name = "butSelect";
			this.butSelect.Size = new System.Drawing.Size(96, 32);
			this.butSelect.TabIndex = 1;
			this.butSelect.Text = "OK";
			this.butSelect.UseVisualStyleBackColor = true;
			// 
			// butCancel
			// 
			this.butCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.butCancel.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.butCancel.Location = new System.Drawing.Point(327, 15);
			this.butCancel.Name = "butCancel";
			this.butCancel.Size = new System.Drawing.Size(96, 32);
			this.butCancel.TabIndex = 2;
			this.butCancel.Text = "Cancel";
			this.butCancel.UseVisualStyleBackColor = true;
			// 
			// lSummary
			// 
			this.lSummary.AutoEllipsis = true;
			this.lSummary.Location = new System.Drawing.Point(12, 12);
			this.lSummary.Name = "lSummary";
			this.lSummary.Size = new System.Drawing.Size(194, 41);
			this.lSummary.TabIndex = 0;
			this.lSummary.Text = "Explain Current Selection";
			// 
			// splitContainer
			// 
			this.splitContainer.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
			this.splitContainer.Dock = System.Windows.Forms.DockStyle.Fill;
			this.splitContainer.Location = new System.Drawing.Point(0, 33);
			this.splitContainer.Margin = new System.Windows.Forms.Padding(0);
			this.splitContainer.Name = "splitContainer";
			// 
			// splitContainer.Panel1
			// 
			this.splitContainer.Panel1.Controls.Add(this.listCategories);
			this.splitContainer.Panel1MinSize = 120;
			this.splitContainer.Panel2MinSize = 85;
			this.splitContainer.Size = new System.Drawing.Size(436, 293);
			this.splitContainer.SplitterDistance = 120;
			this.splitContainer.SplitterWidth = 2;
			this.splitContainer.TabIndex = 1;
			this.splitContainer.TabStop = false;
			// 
			// listCategories
			// 
			this.listCategories.Activation = System.Windows.Forms.ItemActivation.OneClick;
			this.listCategories.BorderStyle = System.Windows.Forms.BorderStyle.None;
			this.listCategories.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] { this.columnCategories });
			this.listCategories.Dock = System.Windows.Forms.DockStyle.Fill;
			this.listCategories.Font = new System.Drawing.Font("Microsoft Sans Serif", 13.8F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.listCategories.FullRowSelect = true;
			this.listCategories.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.None;
			this.listCategories.HideSelection = false;
			this.listCategories.HotTracking = true;
			this.listCategories.HoverSelection = true;
			listViewItem1.ToolTipText = "Use Virtual Machines as View Source";
			listViewItem2.ToolTipText = "Use File System as View Source";
			listViewItem3.ToolTipText = "Use Server Confuguration Settings as View Source";
			this.listCategories.Items.AddRange(new System.Windows.Forms.ListViewItem[] { listViewItem1, listViewItem2, listViewItem3 });
			this.listCategories.Location = new System.Drawing.Point(0, 0);
			this.listCategories.MultiSelect = false;
			this.listCategories.Name = "listCategories";
			this.listCategories.Scrollable = false;
			this.listCategories.ShowGroups = false;
			this.listCategories.Size = new System.Drawing.Size(116, 289);
			this.listCategories.SmallImageList = this.imageListCategories;
			this.listCategories.TabIndex = 0;
			this.listCategories.TileSize = new System.Drawing.Size(1, 1);
			this.listCategories.UseCompatibleStateImageBehavior = false;
			this.listCategories.View = System.Windows.Forms.View.Details;
			this.listCategories.SelectedIndexChanged += new System.EventHandler(this.OnCategoryChanged);
			// 
			// columnCategories
			// 
			this.columnCategories.Text = LanreNo.Commander.AssemblyResources.Resource.AdditionalCopyright;
			this.columnCategories.Width = 120;
			// 
			// SelectSourceDlg
			// 
			this.AcceptButton = this.butSelect;
			this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.BackColor = System.Drawing.SystemColors.Window;
			this.CancelButton = this.butCancel;
			this.ClientSize = new System.Drawing.Size(436, 391);
			this.Controls.Add(this.splitContainer);
			this.Controls.Add(this.panelFooter);
			this.Controls.Add(this.lHeader);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "SelectSourceDlg";
			this.ShowIcon = false;
			this.ShowInTaskbar = false;
			this.panelFooter.ResumeLayout(false);
			this.splitContainer.Panel1.ResumeLayout(false);
			this.splitContainer.ResumeLayout(false);
			this.ResumeLayout(false);
		}

		#endregion
	}
}
