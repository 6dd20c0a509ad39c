/*
 * Modal dialog that asks for a connection name. OK and Cancel close it with DialogResult OK or
 * Cancel, and the caller reads the typed text from ConnectionName. OK stays disabled while the box
 * is empty, which is checked on load and on every text change.
 */
using System;
using System.Windows.Forms;

namespace LanreNo.Commander.Dialogs
{
    internal class NewHostVNICDlg : Form
    {
        public NewHostVNICDlg()
        {
            InitializeComponent();
        }

        public string ConnectionName
        {
            get
            {
                return txtName.Text;
            }
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            AdjustButtons();
        }

        private void AdjustButtons()
        {
            // Any text at all, even spaces only, enables OK.
            butOK.Enabled = (txtName.Text.Length > 0);
        }

        private void OnNameChanged(object sender, EventArgs e)
        {
            AdjustButtons();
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
            this.panelFooter = new System.Windows.Forms.Panel();
            this.butCancel = new System.Windows.Forms.Button();
            this.butOK = new System.Windows.Forms.Button();
            this.txtName = new System.Windows.Forms.TextBox();
            this.lPrompt = new System.Windows.Forms.Label();
            this.lSummary = new System.Windows.Forms.Label();
            this.panelFooter.SuspendLayout();
            this.SuspendLayout();
            // 
            // panelFooter
            // 
            this.panelFooter.BackColor = System.Drawing.SystemColors.Control;
            this.panelFooter.Controls.Add(this.butCancel);
            this.panelFooter.Controls.Add(this.butOK);
            this.panelFooter.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.panelFooter.Location = new System.Drawing.Point(0, 156);
            this.panelFooter.Margin = new System.Windows.Forms.Padding(0);
            this.panelFooter.Name = "panelFooter";
            this.panelFooter.Size = new System.Drawing.Size(425, 65);
            this.panelFooter.TabIndex = 3;
            // 
            // butCancel
            // 
            this.butCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.butCancel.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.butCancel.Location = new System.Drawing.Point(312, 15);
            this.butCancel.Name = "butCancel";
            this.butCancel.Size = new System.Drawing.Size(96, 32);
            this.butCancel.TabIndex = 1;
            this.butCancel.Text = "Cancel";
            this.butCancel.UseVisualStyleBackColor = true;
            // 
            // butOK
            // 
            this.butOK.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.butOK.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.butOK.Location = new System.Drawing.Point(205, 15);
            this.butOK.Name = "butOK";
            this.butOK.Size = new System.Drawing.Size(96, 32);
            this.butOK.TabIndex = 0;
            this.butOK.Text = "OK";
            this.butOK.UseVisualStyleBackColor = true;
            // 
            // txtName
            // 
            this.txtName.Location = new System.Drawing.Point(14, 108);
            this.txtName.Name = "txtName";
            this.txtName.Size = new System.Drawing.Size(394, 22);
            this.txtName.TabIndex = 2;
            this.txtName.WordWrap = false;
            this.txtName.TextChanged += new System.EventHandler(this.OnNameChanged);
            // 
            // lPrompt
            // 
            this.lPrompt.AutoSize = true;
            this.lPrompt.Location = new System.Drawing.Point(14, 82);
            this.lPrompt.Name = "lPrompt";
            this.lPrompt.Size = new System.Drawing.Size(158, 17);
            this.lPrompt.TabIndex = 1;
            this.lPrompt.Text = "Enter connection &name:";
            // 
            // lSummary
            // 
            this.lSummary.Location = new System.Drawing.Point(14, 9);
            this.lSummary.Name = "lSummary";
            this.lSummary.Size = new System.Drawing.Size(394, 73);
            this.lSummary.TabIndex = 0;
            this.lSummary.Text = "Add new parent virtual NIC to allow communications with the management operating " +
                "system.";
            // 
            // NewHostVNICDlg
            // 
            this.AcceptButton = this.butOK;
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.SystemColors.Window;
            this.CancelButton = this.butCancel;
            this.ClientSize = new System.Drawing.Size(425, 221);
            this.Controls.Add(this.lSummary);
            this.Controls.Add(this.panelFooter);
            this.Controls.Add(this.txtName);
            this.Controls.Add(this.lPrompt);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "NewHostVNICDlg";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.Text = "Add Virtual Network Interface";
            this.panelFooter.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private System.ComponentModel.IContainer components;
        private Panel panelFooter;
        private Button butCancel;
        private Button butOK;
        private TextBox txtName;
        private Label lPrompt;
        private Label lSummary;
    }
}
