namespace LanreNo.Commander.Wizards.VirtualDisk
{
    partial class VHDConvertOptions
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
            this.lDescription = new System.Windows.Forms.Label();
            this.lName = new System.Windows.Forms.Label();
            this.txtName = new System.Windows.Forms.TextBox();
            this.lLocation = new System.Windows.Forms.Label();
            this.butBrowse = new System.Windows.Forms.Button();
            this.txtLocation = new System.Windows.Forms.TextBox();
            this.SuspendLayout();
            // 
            // lDescription
            // 
            this.lDescription.Location = new System.Drawing.Point(10, 20);
            this.lDescription.Margin = new System.Windows.Forms.Padding(0);
            this.lDescription.Name = "lDescription";
            this.lDescription.Size = new System.Drawing.Size(568, 49);
            this.lDescription.TabIndex = 0;
            this.lDescription.Text = "Select name and location for the fixed size disk.";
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
            this.txtName.TextChanged += new System.EventHandler(this.OnLocationChanged);
            // 
            // lLocation
            // 
            this.lLocation.AutoSize = true;
            this.lLocation.Location = new System.Drawing.Point(10, 106);
            this.lLocation.Margin = new System.Windows.Forms.Padding(0);
            this.lLocation.Name = "lLocation";
            this.lLocation.Size = new System.Drawing.Size(66, 18);
            this.lLocation.TabIndex = 3;
            this.lLocation.Text = "Location:";
            // 
            // butBrowse
            // 
            this.butBrowse.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.butBrowse.Location = new System.Drawing.Point(449, 102);
            this.butBrowse.Name = "butBrowse";
            this.butBrowse.Size = new System.Drawing.Size(84, 26);
            this.butBrowse.TabIndex = 5;
            this.butBrowse.Text = "Browse...";
            this.butBrowse.UseVisualStyleBackColor = true;
            this.butBrowse.Click += new System.EventHandler(this.OnBrowse);
            // 
            // txtLocation
            // 
            this.txtLocation.Location = new System.Drawing.Point(88, 102);
            this.txtLocation.Name = "txtLocation";
            this.txtLocation.Size = new System.Drawing.Size(353, 26);
            this.txtLocation.TabIndex = 4;
            this.txtLocation.TextChanged += new System.EventHandler(this.OnLocationChanged);
            // 
            // VHDConvertOptions
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(120F, 120F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.Controls.Add(this.lName);
            this.Controls.Add(this.txtName);
            this.Controls.Add(this.lLocation);
            this.Controls.Add(this.butBrowse);
            this.Controls.Add(this.txtLocation);
            this.Controls.Add(this.lDescription);
            this.Font = new System.Drawing.Font("Tahoma", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.Margin = new System.Windows.Forms.Padding(0);
            this.Name = "VHDConvertOptions";
            this.Size = new System.Drawing.Size(578, 400);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

        private System.Windows.Forms.Label lDescription;
        private System.Windows.Forms.Label lName;
        private System.Windows.Forms.TextBox txtName;
        private System.Windows.Forms.Label lLocation;
        private System.Windows.Forms.Button butBrowse;
        private System.Windows.Forms.TextBox txtLocation;
    }
}
