/*
 * Asks whether replication should resume with resynchronization of the primary and replica
 * machines. Before showing the dialog, the caller may lock the checkbox on or off with
 * ForceCheckResynchronize or DisableResynchronize. It then reads Resynchronize after the dialog
 * closes.
 */
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace LanreNo.Commander.Dialogs
{
	/// <summary />
	internal class ResumeReplicationDlg : Form
	{
		private IContainer components;
		private Panel panelFooter;
		private Button butCancel;
		private Button butOK;
		private CheckBox chkResynchronize;
		private Label lNote;

		/// <summary />
		public ResumeReplicationDlg()
		{
			InitializeComponent();
		}

		/// <summary />
		public bool Resynchronize { get { return chkResynchronize.Checked; } }

		/// <summary />
		public void ForceCheckResynchronize()
		{
			// The check state is set before disabling, so Resynchronize reports true and the user
			// cannot clear it.
			chkResynchronize.Checked = true;
			chkResynchronize.Enabled = false;
		}

		/// <summary />
		public void DisableResynchronize()
		{
			chkResynchronize.Checked = false;
			chkResynchronize.Enabled = false;
		}

		/// <summary>Clean up any resources being used.</summary>
		/// <param name="disposing"/>
		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			panelFooter = new Panel();
			butCancel = new Button();
			butOK = new Button();
			chkResynchronize = new CheckBox();
			lNote = new Label();
			panelFooter.SuspendLayout();
			SuspendLayout();
			//
			// panelFooter
			//
			panelFooter.BackColor = SystemColors.Control;
			panelFooter.Controls.Add(butCancel);
			panelFooter.Controls.Add(butOK);
			panelFooter.Dock = DockStyle.Bottom;
			panelFooter.Location = new Point(0, 145);
			panelFooter.Margin = new Padding(0);
			panelFooter.Name = "panelFooter";
			panelFooter.Size = new Size(448, 65);
			panelFooter.TabIndex = 2;
			//
			// butCancel
			//
			butCancel.Anchor = AnchorStyles.Top | AnchorStyles.Right;
			butCancel.DialogResult = DialogResult.Cancel;
			butCancel.FlatStyle = FlatStyle.System;
			butCancel.Location = new Point(338, 15);
			butCancel.Name = "butCancel";
			butCancel.Size = new Size(96, 32);
			butCancel.TabIndex = 1;
			butCancel.Text = "Cancel";
			butCancel.UseVisualStyleBackColor = true;
			//
			// butOK
			//
			butOK.Anchor = AnchorStyles.Top | AnchorStyles.Right;
			butOK.DialogResult = DialogResult.OK;
			butOK.FlatStyle = FlatStyle.System;
			butOK.Location = new Point(231, 15);
			butOK.Name = "butOK";
			butOK.Size = new Size(96, 32);
			butOK.TabIndex = 0;
			butOK.Text = "OK";
			butOK.UseVisualStyleBackColor = true;
			//
			// chkResynchronize
			//
			chkResynchronize.AutoSize = true;
			chkResynchronize.FlatStyle = FlatStyle.System;
			chkResynchronize.Location = new Point(12, 98);
			chkResynchronize.Name = "chkResynchronize";
			chkResynchronize.Size = new Size(382, 22);
			chkResynchronize.TabIndex = 1;
			chkResynchronize.Text = "Resynchronize the primary and replica virtual machines";
			chkResynchronize.UseVisualStyleBackColor = true;
			//
			// lNote
			//
			lNote.Location = new Point(9, 9);
			lNote.Margin = new Padding(0);
			lNote.Name = "lNote";
			lNote.Size = new Size(425, 77);
			lNote.TabIndex = 0;
			lNote.Text = "Check box below if the primary and replica virtual machines should be resynchronized. Resynchronization requires significant host resources and should be performed during off-peak hours.";
			//
			// ResumeReplicationDlg
			//
			AcceptButton = butOK;
			AutoScaleDimensions = new SizeF(8F, 16F);
			AutoScaleMode = AutoScaleMode.Font;
			BackColor = SystemColors.Window;
			CancelButton = butCancel;
			ClientSize = new Size(448, 210);
			Controls.Add(lNote);
			Controls.Add(chkResynchronize);
			Controls.Add(panelFooter);
			MaximizeBox = false;
			MinimizeBox = false;
			Name = "ResumeReplicationDlg";
			ShowIcon = false;
			ShowInTaskbar = false;
			Text = "Resume Replication";
			panelFooter.ResumeLayout(false);
			ResumeLayout(false);
			PerformLayout();
		}
	}
}
