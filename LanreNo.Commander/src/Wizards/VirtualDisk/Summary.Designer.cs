namespace LanreNo.Commander.Wizards.VirtualDisk
{
    partial class Summary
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
            this.lvSettings = new System.Windows.Forms.ListView();
            this.setting = new System.Windows.Forms.ColumnHeader();
            this.value = new System.Windows.Forms.ColumnHeader();
            this.lPrompt = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // lDescription
            // 
            this.lDescription.Location = new System.Drawing.Point(10, 20);
            this.lDescription.Margin = new System.Windows.Forms.Padding(0);
            this.lDescription.Name = "lDescription";
            this.lDescription.Size = new System.Drawing.Size(554, 72);
            this.lDescription.TabIndex = 0;
            this.lDescription.Text = "You have successfully completed the Virtual Disk Manager Wizard.  Please review and confirm actions for the virtual disk";
            // 
            // lvSettings
            // 
            this.lvSettings.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.lvSettings.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.setting,
            this.value});
            this.lvSettings.Font = new System.Drawing.Font("Tahoma", 8F);
            this.lvSettings.FullRowSelect = true;
            this.lvSettings.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.None;
            this.lvSettings.Location = new System.Drawing.Point(10, 95);
            this.lvSettings.MultiSelect = false;
            this.lvSettings.Name = "lvSettings";
            this.lvSettings.Size = new System.Drawing.Size(540, 112);
            this.lvSettings.TabIndex = 1;
            this.lvSettings.UseCompatibleStateImageBehavior = false;
            this.lvSettings.View = System.Windows.Forms.View.Details;
            // 
            // setting
            // 
            this.setting.Text = "Setting";
            this.setting.Width = 120;
            // 
            // value
            // 
            this.value.Text = "Value";
            this.value.Width = 300;
            // 
            // lPrompt
            // 
            this.lPrompt.AutoSize = true;
            this.lPrompt.Location = new System.Drawing.Point(10, 242);
            this.lPrompt.Margin = new System.Windows.Forms.Padding(0);
            this.lPrompt.Name = "lPrompt";
            this.lPrompt.Size = new System.Drawing.Size(374, 18);
            this.lPrompt.TabIndex = 2;
            this.lPrompt.Text = "Click 'Finish' to complete the action and close the wizard.";
            // 
            // Summary
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(120F, 120F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.Controls.Add(this.lPrompt);
            this.Controls.Add(this.lvSettings);
            this.Controls.Add(this.lDescription);
            this.Font = new System.Drawing.Font("Tahoma", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.Margin = new System.Windows.Forms.Padding(0);
            this.Name = "Summary";
            this.Size = new System.Drawing.Size(578, 400);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

        private System.Windows.Forms.Label lDescription;
        private System.Windows.Forms.ListView lvSettings;
        private System.Windows.Forms.ColumnHeader setting;
        private System.Windows.Forms.ColumnHeader value;
        private System.Windows.Forms.Label lPrompt;
    }
}
