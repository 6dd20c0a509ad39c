namespace LanreNo.Commander.Controls
{
    partial class Security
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
            this.pbImage = new System.Windows.Forms.PictureBox();
            this.dataPanel = new System.Windows.Forms.TableLayoutPanel();
            this.lFirewallData = new System.Windows.Forms.Label();
            this.lFirewall = new System.Windows.Forms.Label();
            this.lUpdates = new System.Windows.Forms.Label();
            this.lUpdatesData = new System.Windows.Forms.Label();
            this.lLastCheckedData = new System.Windows.Forms.Label();
            this.lLastInstalled = new System.Windows.Forms.Label();
            this.lLastChecked = new System.Windows.Forms.Label();
            this.lLastInstalledData = new System.Windows.Forms.Label();
            ((System.ComponentModel.ISupportInitialize)(this.pbImage)).BeginInit();
            this.dataPanel.SuspendLayout();
            this.SuspendLayout();
            // 
            // pbImage
            // 
            this.pbImage.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.pbImage.Location = new System.Drawing.Point(351, 3);
            this.pbImage.Margin = new System.Windows.Forms.Padding(0);
            this.pbImage.Name = "pbImage";
            this.pbImage.Size = new System.Drawing.Size(16, 16);
            this.pbImage.SizeMode = System.Windows.Forms.PictureBoxSizeMode.AutoSize;
            this.pbImage.TabIndex = 3;
            this.pbImage.TabStop = false;
            // 
            // dataPanel
            // 
            this.dataPanel.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.dataPanel.ColumnCount = 2;
            this.dataPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 140F));
            this.dataPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            this.dataPanel.Controls.Add(this.lFirewallData, 1, 0);
            this.dataPanel.Controls.Add(this.lFirewall, 0, 0);
            this.dataPanel.Controls.Add(this.lUpdates, 0, 1);
            this.dataPanel.Controls.Add(this.lUpdatesData, 1, 1);
            this.dataPanel.Controls.Add(this.lLastCheckedData, 1, 2);
            this.dataPanel.Controls.Add(this.lLastInstalled, 0, 3);
            this.dataPanel.Controls.Add(this.lLastChecked, 0, 2);
            this.dataPanel.Controls.Add(this.lLastInstalledData, 1, 3);
            this.dataPanel.Location = new System.Drawing.Point(10, 10);
            this.dataPanel.Name = "dataPanel";
            this.dataPanel.RowCount = 2;
            this.dataPanel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 24.99999F));
            this.dataPanel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 25F));
            this.dataPanel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 25F));
            this.dataPanel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 25F));
            this.dataPanel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 20F));
            this.dataPanel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 20F));
            this.dataPanel.Size = new System.Drawing.Size(335, 68);
            this.dataPanel.TabIndex = 6;
            // 
            // lFirewallData
            // 
            this.lFirewallData.AutoEllipsis = true;
            this.lFirewallData.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lFirewallData.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.lFirewallData.Location = new System.Drawing.Point(143, 0);
            this.lFirewallData.Name = "lFirewallData";
            this.lFirewallData.Size = new System.Drawing.Size(189, 16);
            this.lFirewallData.TabIndex = 1;
            this.lFirewallData.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // lFirewall
            // 
            this.lFirewall.AutoSize = true;
            this.lFirewall.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.lFirewall.Location = new System.Drawing.Point(3, 0);
            this.lFirewall.Name = "lFirewall";
            this.lFirewall.Size = new System.Drawing.Size(106, 15);
            this.lFirewall.TabIndex = 0;
            this.lFirewall.Text = "Windows Firewall:";
            this.lFirewall.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // lUpdates
            // 
            this.lUpdates.AutoSize = true;
            this.lUpdates.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.lUpdates.Location = new System.Drawing.Point(3, 16);
            this.lUpdates.Name = "lUpdates";
            this.lUpdates.Size = new System.Drawing.Size(109, 15);
            this.lUpdates.TabIndex = 2;
            this.lUpdates.Text = "Windows Updates:";
            this.lUpdates.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // lUpdatesData
            // 
            this.lUpdatesData.AutoEllipsis = true;
            this.lUpdatesData.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lUpdatesData.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.lUpdatesData.Location = new System.Drawing.Point(143, 16);
            this.lUpdatesData.Name = "lUpdatesData";
            this.lUpdatesData.Size = new System.Drawing.Size(189, 17);
            this.lUpdatesData.TabIndex = 3;
            this.lUpdatesData.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // lLastCheckedData
            // 
            this.lLastCheckedData.AutoEllipsis = true;
            this.lLastCheckedData.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lLastCheckedData.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.lLastCheckedData.Location = new System.Drawing.Point(143, 33);
            this.lLastCheckedData.Name = "lLastCheckedData";
            this.lLastCheckedData.Size = new System.Drawing.Size(189, 17);
            this.lLastCheckedData.TabIndex = 5;
            this.lLastCheckedData.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // lLastInstalled
            // 
            this.lLastInstalled.AutoSize = true;
            this.lLastInstalled.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.lLastInstalled.Location = new System.Drawing.Point(3, 50);
            this.lLastInstalled.Name = "lLastInstalled";
            this.lLastInstalled.Size = new System.Drawing.Size(127, 15);
            this.lLastInstalled.TabIndex = 6;
            this.lLastInstalled.Text = "Updates last installed:";
            this.lLastInstalled.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // lLastChecked
            // 
            this.lLastChecked.AutoSize = true;
            this.lLastChecked.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.lLastChecked.Location = new System.Drawing.Point(3, 33);
            this.lLastChecked.Name = "lLastChecked";
            this.lLastChecked.Size = new System.Drawing.Size(127, 15);
            this.lLastChecked.TabIndex = 4;
            this.lLastChecked.Text = "Updates last checked:";
            this.lLastChecked.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // lLastInstalledData
            // 
            this.lLastInstalledData.AutoEllipsis = true;
            this.lLastInstalledData.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lLastInstalledData.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.lLastInstalledData.Location = new System.Drawing.Point(143, 50);
            this.lLastInstalledData.Name = "lLastInstalledData";
            this.lLastInstalledData.Size = new System.Drawing.Size(189, 18);
            this.lLastInstalledData.TabIndex = 7;
            this.lLastInstalledData.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // Security
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.SystemColors.ControlLight;
            this.Controls.Add(this.dataPanel);
            this.Controls.Add(this.pbImage);
            this.Font = new System.Drawing.Font("Microsoft Sans Serif", 7.2F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.MinimumSize = new System.Drawing.Size(370, 0);
            this.Name = "Security";
            this.Size = new System.Drawing.Size(370, 88);
            ((System.ComponentModel.ISupportInitialize)(this.pbImage)).EndInit();
            this.dataPanel.ResumeLayout(false);
            this.dataPanel.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.PictureBox pbImage;
        private System.Windows.Forms.TableLayoutPanel dataPanel;
        private System.Windows.Forms.Label lFirewallData;
        private System.Windows.Forms.Label lFirewall;
        private System.Windows.Forms.Label lUpdates;
        private System.Windows.Forms.Label lUpdatesData;
        private System.Windows.Forms.Label lLastCheckedData;
        private System.Windows.Forms.Label lLastInstalled;
        private System.Windows.Forms.Label lLastChecked;
        private System.Windows.Forms.Label lLastInstalledData;
    }
}
