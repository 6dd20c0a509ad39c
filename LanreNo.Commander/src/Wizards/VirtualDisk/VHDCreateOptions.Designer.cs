namespace LanreNo.Commander.Wizards.VirtualDisk
{
    partial class VHDCreateOptions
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

        #region Component Designer generated code

        /// <summary>
        /// Required method for Designer support.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.lDescription = new System.Windows.Forms.Label();
            this.lName = new System.Windows.Forms.Label();
            this.txtName = new System.Windows.Forms.TextBox();
            this.lFormat = new System.Windows.Forms.Label();
            this.cbFormat = new System.Windows.Forms.ComboBox();
            this.lType = new System.Windows.Forms.Label();
            this.cbType = new System.Windows.Forms.ComboBox();
            this.lSize = new System.Windows.Forms.Label();
            this.txtSize = new System.Windows.Forms.TextBox();
            this.lSizeDescr = new System.Windows.Forms.Label();
            this.lParent = new System.Windows.Forms.Label();
            this.txtParent = new System.Windows.Forms.TextBox();
            this.butBrowse = new System.Windows.Forms.Button();
            this.errorProvider = new System.Windows.Forms.ErrorProvider(this.components);
            ((System.ComponentModel.ISupportInitialize)(this.errorProvider)).BeginInit();
            this.SuspendLayout();
            // 
            // lDescription
            // 
            this.lDescription.AutoSize = true;
            this.lDescription.Location = new System.Drawing.Point(10, 20);
            this.lDescription.Margin = new System.Windows.Forms.Padding(0);
            this.lDescription.Name = "lDescription";
            this.lDescription.Size = new System.Drawing.Size(420, 18);
            this.lDescription.TabIndex = 0;
            this.lDescription.Text = "Specify the name, format, type and size of the new virtual hard disk.";
            // 
            // lName
            // 
            this.lName.AutoSize = true;
            this.lName.Location = new System.Drawing.Point(10, 63);
            this.lName.Margin = new System.Windows.Forms.Padding(0);
            this.lName.Name = "lName";
            this.lName.Size = new System.Drawing.Size(52, 18);
            this.lName.TabIndex = 1;
            this.lName.Text = "Name:";
            // 
            // txtName
            // 
            this.txtName.Location = new System.Drawing.Point(88, 59);
            this.txtName.Name = "txtName";
            this.txtName.Size = new System.Drawing.Size(353, 26);
            this.txtName.TabIndex = 2;
            this.txtName.TextChanged += new System.EventHandler(this.OnSettingsChanged);
            // 
            // lFormat
            // 
            this.lFormat.AutoSize = true;
            this.lFormat.Location = new System.Drawing.Point(10, 102);
            this.lFormat.Margin = new System.Windows.Forms.Padding(0);
            this.lFormat.Name = "lFormat";
            this.lFormat.Size = new System.Drawing.Size(58, 18);
            this.lFormat.TabIndex = 3;
            this.lFormat.Text = "Format:";
            // 
            // cbFormat
            // 
            this.cbFormat.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbFormat.Items.AddRange(new object[] { "VHD", "VHDX" });
            this.cbFormat.Location = new System.Drawing.Point(88, 98);
            this.cbFormat.Name = "cbFormat";
            this.cbFormat.Size = new System.Drawing.Size(120, 26);
            this.cbFormat.TabIndex = 4;
            this.cbFormat.SelectedIndexChanged += new System.EventHandler(this.OnSettingsChanged);
            // 
            // lType
            // 
            this.lType.AutoSize = true;
            this.lType.Location = new System.Drawing.Point(10, 141);
            this.lType.Margin = new System.Windows.Forms.Padding(0);
            this.lType.Name = "lType";
            this.lType.Size = new System.Drawing.Size(44, 18);
            this.lType.TabIndex = 5;
            this.lType.Text = "Type:";
            // 
            // cbType
            // 
            this.cbType.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbType.Location = new System.Drawing.Point(88, 137);
            this.cbType.Name = "cbType";
            this.cbType.Size = new System.Drawing.Size(200, 26);
            this.cbType.TabIndex = 6;
            this.cbType.SelectedIndexChanged += new System.EventHandler(this.OnSettingsChanged);
            // 
            // lSize
            // 
            this.lSize.AutoSize = true;
            this.lSize.Location = new System.Drawing.Point(10, 180);
            this.lSize.Margin = new System.Windows.Forms.Padding(0);
            this.lSize.Name = "lSize";
            this.lSize.Size = new System.Drawing.Size(39, 18);
            this.lSize.TabIndex = 7;
            this.lSize.Text = "Size:";
            // 
            // txtSize
            // 
            this.txtSize.Location = new System.Drawing.Point(88, 176);
            this.txtSize.Name = "txtSize";
            this.txtSize.Size = new System.Drawing.Size(85, 26);
            this.txtSize.TabIndex = 8;
            this.txtSize.TextChanged += new System.EventHandler(this.OnSettingsChanged);
            // 
            // lSizeDescr
            // 
            this.lSizeDescr.AutoSize = true;
            this.lSizeDescr.Location = new System.Drawing.Point(196, 180);
            this.lSizeDescr.Margin = new System.Windows.Forms.Padding(0);
            this.lSizeDescr.Name = "lSizeDescr";
            this.lSizeDescr.Size = new System.Drawing.Size(134, 18);
            this.lSizeDescr.TabIndex = 9;
            this.lSizeDescr.Text = "GB (2048 GB max)";
            // 
            // lParent
            // 
            this.lParent.AutoSize = true;
            this.lParent.Location = new System.Drawing.Point(10, 219);
            this.lParent.Margin = new System.Windows.Forms.Padding(0);
            this.lParent.Name = "lParent";
            this.lParent.Size = new System.Drawing.Size(54, 18);
            this.lParent.TabIndex = 10;
            this.lParent.Text = "Parent:";
            // 
            // txtParent
            // 
            this.txtParent.Location = new System.Drawing.Point(88, 215);
            this.txtParent.Name = "txtParent";
            this.txtParent.Size = new System.Drawing.Size(353, 26);
            this.txtParent.TabIndex = 11;
            this.txtParent.TextChanged += new System.EventHandler(this.OnSettingsChanged);
            // 
            // butBrowse
            // 
            this.butBrowse.Location = new System.Drawing.Point(449, 214);
            this.butBrowse.Name = "butBrowse";
            this.butBrowse.Size = new System.Drawing.Size(84, 28);
            this.butBrowse.TabIndex = 12;
            this.butBrowse.Text = "Browse...";
            this.butBrowse.UseVisualStyleBackColor = true;
            this.butBrowse.Click += new System.EventHandler(this.OnBrowse);
            // 
            // errorProvider
            // 
            this.errorProvider.ContainerControl = this;
            // 
            // VHDCreateOptions
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 18F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.lDescription);
            this.Controls.Add(this.lName);
            this.Controls.Add(this.txtName);
            this.Controls.Add(this.lFormat);
            this.Controls.Add(this.cbFormat);
            this.Controls.Add(this.lType);
            this.Controls.Add(this.cbType);
            this.Controls.Add(this.lSize);
            this.Controls.Add(this.txtSize);
            this.Controls.Add(this.lSizeDescr);
            this.Controls.Add(this.lParent);
            this.Controls.Add(this.txtParent);
            this.Controls.Add(this.butBrowse);
            this.Font = new System.Drawing.Font("Tahoma", 9F);
            this.Name = "VHDCreateOptions";
            this.Size = new System.Drawing.Size(578, 400);
            ((System.ComponentModel.ISupportInitialize)(this.errorProvider)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

        private System.Windows.Forms.Label lDescription;
        private System.Windows.Forms.Label lName;
        private System.Windows.Forms.TextBox txtName;
        private System.Windows.Forms.Label lFormat;
        private System.Windows.Forms.ComboBox cbFormat;
        private System.Windows.Forms.Label lType;
        private System.Windows.Forms.ComboBox cbType;
        private System.Windows.Forms.Label lSize;
        private System.Windows.Forms.TextBox txtSize;
        private System.Windows.Forms.Label lSizeDescr;
        private System.Windows.Forms.Label lParent;
        private System.Windows.Forms.TextBox txtParent;
        private System.Windows.Forms.Button butBrowse;
        private System.Windows.Forms.ErrorProvider errorProvider;
    }
}
