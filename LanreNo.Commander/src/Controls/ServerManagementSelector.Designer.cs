namespace LanreNo.Commander.Controls
{
    partial class ServerManagementSelector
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
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.pbx = new System.Windows.Forms.PictureBox();
            this.lTitle = new System.Windows.Forms.Label();
            this.lPrompt = new System.Windows.Forms.Label();
            this.pbxWarning = new System.Windows.Forms.PictureBox();
            this.lWarning = new System.Windows.Forms.Label();
            ((System.ComponentModel.ISupportInitialize)(this.pbx)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.pbxWarning)).BeginInit();
            this.SuspendLayout();
            // 
            // pbx
            // 
            this.pbx.Location = new System.Drawing.Point(3, 9);
            this.pbx.Name = "pbx";
            this.pbx.Size = new System.Drawing.Size(48, 48);
            this.pbx.SizeMode = System.Windows.Forms.PictureBoxSizeMode.AutoSize;
            this.pbx.TabIndex = 0;
            this.pbx.TabStop = false;
            // 
            // lTitle
            // 
            this.lTitle.Location = new System.Drawing.Point(58, 9);
            this.lTitle.Name = "lTitle";
            this.lTitle.Size = new System.Drawing.Size(228, 48);
            this.lTitle.TabIndex = 1;
            this.lTitle.Text = "Get an overview of the local server status.";
            // 
            // lPrompt
            // 
            this.lPrompt.AutoSize = true;
            this.lPrompt.Location = new System.Drawing.Point(3, 207);
            this.lPrompt.Name = "lPrompt";
            this.lPrompt.Size = new System.Drawing.Size(255, 17);
            this.lPrompt.TabIndex = 2;
            this.lPrompt.Text = "Click \'Select\' button to display this view.";
            // 
            // pbxWarning
            // 
            this.pbxWarning.Location = new System.Drawing.Point(3, 104);
            this.pbxWarning.Name = "pbxWarning";
            this.pbxWarning.Size = new System.Drawing.Size(16, 16);
            this.pbxWarning.SizeMode = System.Windows.Forms.PictureBoxSizeMode.AutoSize;
            this.pbxWarning.TabIndex = 21;
            this.pbxWarning.TabStop = false;
            this.pbxWarning.Visible = false;
            // 
            // lWarning
            // 
            this.lWarning.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right));
            this.lWarning.AutoEllipsis = true;
            this.lWarning.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.lWarning.Location = new System.Drawing.Point(25, 98);
            this.lWarning.Name = "lWarning";
            this.lWarning.Size = new System.Drawing.Size(264, 68);
            this.lWarning.TabIndex = 20;
            this.lWarning.Text = "This view is optimized for Windows or Hyper-V Server 2008 R2.";
            this.lWarning.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.lWarning.Visible = false;
            // 
            // ServerManagementSelector
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.SystemColors.Window;
            this.Controls.Add(this.pbxWarning);
            this.Controls.Add(this.lWarning);
            this.Controls.Add(this.lPrompt);
            this.Controls.Add(this.lTitle);
            this.Controls.Add(this.pbx);
            this.Name = "ServerManagementSelector";
            this.Size = new System.Drawing.Size(300, 294);
            ((System.ComponentModel.ISupportInitialize)(this.pbx)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.pbxWarning)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.PictureBox pbx;
        private System.Windows.Forms.Label lTitle;
        private System.Windows.Forms.Label lPrompt;
        private System.Windows.Forms.PictureBox pbxWarning;
        private System.Windows.Forms.Label lWarning;
    }
}
