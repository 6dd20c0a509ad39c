namespace LanreNo.Commander.Wizards.VirtualDisk
{
    partial class VHDExpandOptions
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
            this.lSize = new System.Windows.Forms.Label();
            this.txtSize = new System.Windows.Forms.TextBox();
            this.lSizeDescr = new System.Windows.Forms.Label();
            this.lCurrentSize = new System.Windows.Forms.Label();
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
            this.lDescription.Size = new System.Drawing.Size(356, 18);
            this.lDescription.TabIndex = 0;
            this.lDescription.Text = "What size do you want to make the virtual hard disk?";
            // 
            // lSize
            // 
            this.lSize.AutoSize = true;
            this.lSize.Location = new System.Drawing.Point(10, 98);
            this.lSize.Margin = new System.Windows.Forms.Padding(0);
            this.lSize.Name = "lSize";
            this.lSize.Size = new System.Drawing.Size(70, 18);
            this.lSize.TabIndex = 2;
            this.lSize.Text = "New size:";
            // 
            // txtSize
            // 
            this.txtSize.Location = new System.Drawing.Point(86, 94);
            this.txtSize.Name = "txtSize";
            this.txtSize.Size = new System.Drawing.Size(85, 26);
            this.txtSize.TabIndex = 3;
            this.txtSize.TextChanged += new System.EventHandler(this.OnSizeChanged);
            // 
            // lSizeDescr
            // 
            this.lSizeDescr.AutoSize = true;
            this.lSizeDescr.Location = new System.Drawing.Point(176, 98);
            this.lSizeDescr.Margin = new System.Windows.Forms.Padding(0);
            this.lSizeDescr.Name = "lSizeDescr";
            this.lSizeDescr.Size = new System.Drawing.Size(134, 18);
            this.lSizeDescr.TabIndex = 4;
            this.lSizeDescr.Text = "GB (2048 GB max)";
            // 
            // lCurrentSize
            // 
            this.lCurrentSize.AutoSize = true;
            this.lCurrentSize.Location = new System.Drawing.Point(10, 59);
            this.lCurrentSize.Margin = new System.Windows.Forms.Padding(0);
            this.lCurrentSize.Name = "lCurrentSize";
            this.lCurrentSize.Size = new System.Drawing.Size(99, 18);
            this.lCurrentSize.TabIndex = 5;
            this.lCurrentSize.Text = "Current size is";
            // 
            // errorProvider
            // 
            this.errorProvider.ContainerControl = this;
            // 
            // VHDExpandOptions
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 18F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.lCurrentSize);
            this.Controls.Add(this.lSizeDescr);
            this.Controls.Add(this.txtSize);
            this.Controls.Add(this.lSize);
            this.Controls.Add(this.lDescription);
            this.Font = new System.Drawing.Font("Tahoma", 9F);
            this.Name = "VHDExpandOptions";
            this.Size = new System.Drawing.Size(578, 400);
            ((System.ComponentModel.ISupportInitialize)(this.errorProvider)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

        private System.Windows.Forms.Label lDescription;
        private System.Windows.Forms.Label lSize;
        private System.Windows.Forms.TextBox txtSize;
        private System.Windows.Forms.Label lSizeDescr;
        private System.Windows.Forms.Label lCurrentSize;
        private System.Windows.Forms.ErrorProvider errorProvider;
    }
}
