namespace LanreNo.Commander.Dialogs
#pragma warning restore CA1014 // Mark assemblies with CLSCompliantAttribute
{
    partial class EventFilterDlg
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
            this.panelFooter = new System.Windows.Forms.Panel();
            this.butCancel = new System.Windows.Forms.Button();
            this.butOK = new System.Windows.Forms.Button();
            this.lHeader = new System.Windows.Forms.Label();
            this.panelHeader = new System.Windows.Forms.Panel();
            this.pbx = new System.Windows.Forms.PictureBox();
            this.lLevels = new System.Windows.Forms.Label();
            this.chkCritical = new System.Windows.Forms.CheckBox();
            this.chkError = new System.Windows.Forms.CheckBox();
            this.chkInformation = new System.Windows.Forms.CheckBox();
            this.chkWarning = new System.Windows.Forms.CheckBox();
            this.chkVerbose = new System.Windows.Forms.CheckBox();
            this.lEventIds = new System.Windows.Forms.Label();
            this.txtIDs = new System.Windows.Forms.TextBox();
            this.lEventsDescription = new System.Windows.Forms.Label();
            this.lTimePeriod = new System.Windows.Forms.Label();
            this.nupPeriod = new System.Windows.Forms.NumericUpDown();
            this.cbxUnits = new System.Windows.Forms.ComboBox();
            this.panelFooter.SuspendLayout();
            this.panelHeader.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pbx)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.nupPeriod)).BeginInit();
            this.SuspendLayout();
            // 
            // panelFooter
            // 
            this.panelFooter.BackColor = System.Drawing.SystemColors.Control;
            this.panelFooter.Controls.Add(this.butCancel);
            this.panelFooter.Controls.Add(this.butOK);
            this.panelFooter.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.panelFooter.Location = new System.Drawing.Point(0, 331);
            this.panelFooter.Margin = new System.Windows.Forms.Padding(0);
            this.panelFooter.Name = "panelFooter";
            this.panelFooter.Size = new System.Drawing.Size(571, 65);
            this.panelFooter.TabIndex = 13;
            // 
            // butCancel
            // 
            this.butCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.butCancel.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.butCancel.Location = new System.Drawing.Point(454, 15);
            this.butCancel.Name = "butCancel";
            this.butCancel.Size = new System.Drawing.Size(96, 32);
            this.butCancel.TabIndex = 1;
            this.butCancel.Text = "Cancel";
            this.butCancel.UseVisualStyleBackColor = true;
            // 
            // butOK
            // 
            this.butOK.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.butOK.Location = new System.Drawing.Point(347, 15);
            this.butOK.Name = "butOK";
            this.butOK.Size = new System.Drawing.Size(96, 32);
            this.butOK.TabIndex = 0;
            this.butOK.Text = "OK";
            this.butOK.UseVisualStyleBackColor = true;
            this.butOK.Click += new System.EventHandler(this.OnOK);
            // 
            // lHeader
            // 
            this.lHeader.Font = new System.Drawing.Font("Microsoft Sans Serif", 10F);
            this.lHeader.ForeColor = System.Drawing.SystemColors.Highlight;
            this.lHeader.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.lHeader.Location = new System.Drawing.Point(53, 0);
            this.lHeader.Name = "lHeader";
            this.lHeader.Padding = new System.Windows.Forms.Padding(5, 0, 0, 0);
            this.lHeader.Size = new System.Drawing.Size(535, 45);
            this.lHeader.TabIndex = 0;
            this.lHeader.Text = "Select the criteria to use for filtering events";
            this.lHeader.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // panelHeader
            // 
            this.panelHeader.Controls.Add(this.pbx);
            this.panelHeader.Controls.Add(this.lHeader);
            this.panelHeader.Dock = System.Windows.Forms.DockStyle.Top;
            this.panelHeader.Location = new System.Drawing.Point(0, 0);
            this.panelHeader.Name = "panelHeader";
            this.panelHeader.Size = new System.Drawing.Size(571, 45);
            this.panelHeader.TabIndex = 0;
            // 
            // pbx
            // 
            this.pbx.Location = new System.Drawing.Point(10, 3);
            this.pbx.Margin = new System.Windows.Forms.Padding(0);
            this.pbx.Name = "pbx";
            this.pbx.Size = new System.Drawing.Size(40, 40);
            this.pbx.SizeMode = System.Windows.Forms.PictureBoxSizeMode.CenterImage;
            this.pbx.TabIndex = 17;
            this.pbx.TabStop = false;
            // 
            // lLevels
            // 
            this.lLevels.AutoSize = true;
            this.lLevels.Location = new System.Drawing.Point(10, 74);
            this.lLevels.Name = "lLevels";
            this.lLevels.Size = new System.Drawing.Size(53, 17);
            this.lLevels.TabIndex = 1;
            this.lLevels.Text = "Levels:";
            // 
            // chkCritical
            // 
            this.chkCritical.AutoSize = true;
            this.chkCritical.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.chkCritical.Location = new System.Drawing.Point(104, 74);
            this.chkCritical.Name = "chkCritical";
            this.chkCritical.Size = new System.Drawing.Size(75, 22);
            this.chkCritical.TabIndex = 2;
            this.chkCritical.Text = "Critical";
            this.chkCritical.UseVisualStyleBackColor = true;
            // 
            // chkError
            // 
            this.chkError.AutoSize = true;
            this.chkError.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.chkError.Location = new System.Drawing.Point(104, 102);
            this.chkError.Name = "chkError";
            this.chkError.Size = new System.Drawing.Size(65, 22);
            this.chkError.TabIndex = 3;
            this.chkError.Text = "Error";
            this.chkError.UseVisualStyleBackColor = true;
            // 
            // chkInformation
            // 
            this.chkInformation.AutoSize = true;
            this.chkInformation.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.chkInformation.Location = new System.Drawing.Point(200, 102);
            this.chkInformation.Name = "chkInformation";
            this.chkInformation.Size = new System.Drawing.Size(103, 22);
            this.chkInformation.TabIndex = 5;
            this.chkInformation.Text = "Information";
            this.chkInformation.UseVisualStyleBackColor = true;
            // 
            // chkWarning
            // 
            this.chkWarning.AutoSize = true;
            this.chkWarning.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.chkWarning.Location = new System.Drawing.Point(200, 74);
            this.chkWarning.Name = "chkWarning";
            this.chkWarning.Size = new System.Drawing.Size(86, 22);
            this.chkWarning.TabIndex = 4;
            this.chkWarning.Text = "Warning";
            this.chkWarning.UseVisualStyleBackColor = true;
            // 
            // chkVerbose
            // 
            this.chkVerbose.AutoSize = true;
            this.chkVerbose.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.chkVerbose.Location = new System.Drawing.Point(307, 74);
            this.chkVerbose.Name = "chkVerbose";
            this.chkVerbose.Size = new System.Drawing.Size(86, 22);
            this.chkVerbose.TabIndex = 6;
            this.chkVerbose.Text = "Verbose";
            this.chkVerbose.UseVisualStyleBackColor = true;
            // 
            // lEventIds
            // 
            this.lEventIds.AutoSize = true;
            this.lEventIds.Location = new System.Drawing.Point(10, 165);
            this.lEventIds.Name = "lEventIds";
            this.lEventIds.Size = new System.Drawing.Size(72, 17);
            this.lEventIds.TabIndex = 7;
            this.lEventIds.Text = "Event IDs:";
            // 
            // txtIDs
            // 
            this.txtIDs.Location = new System.Drawing.Point(104, 162);
            this.txtIDs.Name = "txtIDs";
            this.txtIDs.Size = new System.Drawing.Size(446, 22);
            this.txtIDs.TabIndex = 8;
            // 
            // lEventsDescription
            // 
            this.lEventsDescription.Location = new System.Drawing.Point(104, 188);
            this.lEventsDescription.Name = "lEventsDescription";
            this.lEventsDescription.Size = new System.Drawing.Size(446, 60);
            this.lEventsDescription.TabIndex = 9;
            this.lEventsDescription.Text = "Enter ID numbers and/or ID ranges separated by commas. To exclude criteria, type" +
    " a minus sign first.";
            // 
            // lTimePeriod
            // 
            this.lTimePeriod.AutoSize = true;
            this.lTimePeriod.Location = new System.Drawing.Point(10, 256);
            this.lTimePeriod.Name = "lTimePeriod";
            this.lTimePeriod.Size = new System.Drawing.Size(88, 17);
            this.lTimePeriod.TabIndex = 10;
            this.lTimePeriod.Text = "Time Period:";
            // 
            // nupPeriod
            // 
            this.nupPeriod.Location = new System.Drawing.Point(104, 253);
            this.nupPeriod.Maximum = new decimal(new int[] {
            24,
            0,
            0,
            0});
            this.nupPeriod.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.nupPeriod.Name = "nupPeriod";
            this.nupPeriod.Size = new System.Drawing.Size(65, 22);
            this.nupPeriod.TabIndex = 11;
            this.nupPeriod.Value = new decimal(new int[] {
            1,
            0,
            0,
            0});
            // 
            // cbxUnits
            // 
            this.cbxUnits.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbxUnits.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.cbxUnits.FormattingEnabled = true;
            this.cbxUnits.Location = new System.Drawing.Point(176, 252);
            this.cbxUnits.Name = "cbxUnits";
            this.cbxUnits.Size = new System.Drawing.Size(135, 24);
            this.cbxUnits.TabIndex = 12;
            // 
            // EventFilterDlg
            // 
            this.AcceptButton = this.butOK;
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.SystemColors.Window;
            this.CancelButton = this.butCancel;
            this.ClientSize = new System.Drawing.Size(571, 396);
            this.Controls.Add(this.cbxUnits);
            this.Controls.Add(this.nupPeriod);
            this.Controls.Add(this.lTimePeriod);
            this.Controls.Add(this.lEventsDescription);
            this.Controls.Add(this.txtIDs);
            this.Controls.Add(this.lEventIds);
            this.Controls.Add(this.chkVerbose);
            this.Controls.Add(this.chkInformation);
            this.Controls.Add(this.chkWarning);
            this.Controls.Add(this.chkError);
            this.Controls.Add(this.chkCritical);
            this.Controls.Add(this.lLevels);
            this.Controls.Add(this.panelHeader);
            this.Controls.Add(this.panelFooter);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "EventFilterDlg";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.Text = "Filter Events";
            this.panelFooter.ResumeLayout(false);
            this.panelHeader.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.pbx)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.nupPeriod)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.Panel panelFooter;
        private System.Windows.Forms.Button butCancel;
        private System.Windows.Forms.Button butOK;
        private System.Windows.Forms.Label lHeader;
        private System.Windows.Forms.Panel panelHeader;
        private System.Windows.Forms.PictureBox pbx;
        private System.Windows.Forms.Label lLevels;
        private System.Windows.Forms.CheckBox chkCritical;
        private System.Windows.Forms.CheckBox chkError;
        private System.Windows.Forms.CheckBox chkInformation;
        private System.Windows.Forms.CheckBox chkWarning;
        private System.Windows.Forms.CheckBox chkVerbose;
        private System.Windows.Forms.Label lEventIds;
        private System.Windows.Forms.TextBox txtIDs;
        private System.Windows.Forms.Label lEventsDescription;
        private System.Windows.Forms.Label lTimePeriod;
        private System.Windows.Forms.NumericUpDown nupPeriod;
        private System.Windows.Forms.ComboBox cbxUnits;
    }
}
