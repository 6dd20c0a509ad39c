/*
 * A form for naming and adding a storage resource pool. The constructor builds the controls,
 * prepares both icons, then fills in the default name. Add sends the name to the pool manager,
 * jumps to the new pool's entry on success, and resets the name. The Add button is enabled only
 * while the name is non-empty.
 */
namespace LanreNo.Commander.Dialogs
{
    using System;
    using System.ComponentModel;
    using System.Drawing;
    using System.Windows.Forms;

    using LanreNo.Commander.AssemblyResources;
    using LanreNo.Commander.ManagementObjectModel;

    internal class NewStorageResourcePoolView : StorageManagerView
    {
        private IContainer components;
        private System.Windows.Forms.PictureBox pbxInfo;
        private System.Windows.Forms.Label lSummary;
        private System.Windows.Forms.Button butAdd;
        private System.Windows.Forms.TextBox txtName;
        private System.Windows.Forms.Label lName;
        private System.Windows.Forms.PictureBox pbImage;
        private System.Windows.Forms.Label lPrompt;

        public NewStorageResourcePoolView()
        {
            this.InitializeComponent();
            #region Images
            Bitmap image = Resource.NewStorageResourcePoolImage;
            image.MakeTransparent(System.Drawing.Color.Magenta);
            pbImage.Image = image;
            image = Resource.InfoSmall;
            // With no argument, MakeTransparent treats the bitmap's lower-left pixel colour as
            // transparent.
            image.MakeTransparent();
            pbxInfo.Image = image;
            #endregion
            // This must run after InitializeComponent because txtName has to exist first. Setting
            // Text also raises TextChanged, which enables Add.
            this.InitializeDefaults();
        }

        private void InitializeDefaults()
        {
            this.txtName.Text = Resource.NewResourcePool;
        }

        private void OnAddPool(object sender, EventArgs e)
        {
            // Nothing happens until the view has a manager that provides a pool manager.
            if (this.StorageManager == null || this.StorageManager.StoragePoolManager == null) return;

            StorageResourcePool newPool = this.StorageManager.StoragePoolManager.AddPool(this.txtName.Text);

            if (newPool != null)
            {
                // Selects the entry whose ResourcePool equals the pool returned by AddPool. A null
                // result skips navigation.
                this.StorageManager.NavigateToItem<StorageResourcePoolItem>(p => p.ResourcePool == newPool);
            }

            this.InitializeDefaults();
        }

        private void OnNameChanged(object sender, EventArgs e)
        {
            this.butAdd.Enabled = this.txtName.Text.Length > 0;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.pbxInfo = new System.Windows.Forms.PictureBox();
            this.lSummary = new System.Windows.Forms.Label();
            this.butAdd = new System.Windows.Forms.Button();
            this.txtName = new System.Windows.Forms.TextBox();
            this.lName = new System.Windows.Forms.Label();
            this.pbImage = new System.Windows.Forms.PictureBox();
            this.lPrompt = new System.Windows.Forms.Label();
            ((System.ComponentModel.ISupportInitialize)(this.pbxInfo)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.pbImage)).BeginInit();
            this.SuspendLayout();
            // 
            // pbxInfo
            // 
            this.pbxInfo.Location = new System.Drawing.Point(11, 100);
            this.pbxInfo.Name = "pbxInfo";
            this.pbxInfo.Size = new System.Drawing.Size(16, 16);
            this.pbxInfo.SizeMode = System.Windows.Forms.PictureBoxSizeMode.AutoSize;
            this.pbxInfo.TabIndex = 57;
            this.pbxInfo.TabStop = false;
            // 
            // lSummary
            // 
            this.lSummary.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.lSummary.AutoEllipsis = true;
            this.lSummary.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.lSummary.Location = new System.Drawing.Point(44, 100);
            this.lSummary.Name = "lSummary";
            this.lSummary.Size = new System.Drawing.Size(393, 84);
            this.lSummary.TabIndex = 3;
            this.lSummary.Text = "Resource pools allow you to group and abstract physical resources. This makes it " +
                "easier to manage physical resources and to move virtual machines between differe" +
                "nt physical computers.";
            this.lSummary.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // butAdd
            // 
            this.butAdd.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.butAdd.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.butAdd.Location = new System.Drawing.Point(356, 200);
            this.butAdd.Name = "butAdd";
            this.butAdd.Size = new System.Drawing.Size(81, 28);
            this.butAdd.TabIndex = 4;
            this.butAdd.Text = "Add";
            this.butAdd.UseVisualStyleBackColor = true;
            this.butAdd.Click += new System.EventHandler(this.OnAddPool);
            // 
            // txtName
            // 
            this.txtName.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.txtName.Location = new System.Drawing.Point(60, 47);
            this.txtName.Name = "txtName";
            this.txtName.Size = new System.Drawing.Size(377, 22);
            this.txtName.TabIndex = 2;
            this.txtName.TextChanged += new System.EventHandler(this.OnNameChanged);
            // 
            // lName
            // 
            this.lName.AutoSize = true;
            this.lName.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.lName.Location = new System.Drawing.Point(11, 50);
            this.lName.Name = "lName";
            this.lName.Size = new System.Drawing.Size(49, 17);
            this.lName.TabIndex = 1;
            this.lName.Text = "Name:";
            // 
            // pbImage
            // 
            this.pbImage.Location = new System.Drawing.Point(10, 15);
            this.pbImage.Margin = new System.Windows.Forms.Padding(0);
            this.pbImage.Name = "pbImage";
            this.pbImage.Size = new System.Drawing.Size(20, 20);
            this.pbImage.SizeMode = System.Windows.Forms.PictureBoxSizeMode.AutoSize;
            this.pbImage.TabIndex = 56;
            this.pbImage.TabStop = false;
            // 
            // lPrompt
            // 
            this.lPrompt.AutoSize = true;
            this.lPrompt.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.lPrompt.Font = new System.Drawing.Font("Microsoft Sans Serif", 7.8F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lPrompt.Location = new System.Drawing.Point(44, 17);
            this.lPrompt.Name = "lPrompt";
            this.lPrompt.Size = new System.Drawing.Size(229, 17);
            this.lPrompt.TabIndex = 0;
            this.lPrompt.Text = "Create Storage Resource Pool";
            // 
            // NewStorageResourcePoolView
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.SystemColors.Window;
            this.Controls.Add(this.pbxInfo);
            this.Controls.Add(this.lSummary);
            this.Controls.Add(this.butAdd);
            this.Controls.Add(this.txtName);
            this.Controls.Add(this.lName);
            this.Controls.Add(this.pbImage);
            this.Controls.Add(this.lPrompt);
            this.Margin = new System.Windows.Forms.Padding(0);
            this.Name = "NewStorageResourcePoolView";
            this.Size = new System.Drawing.Size(450, 338);
            ((System.ComponentModel.ISupportInitialize)(this.pbxInfo)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.pbImage)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
    }
}
