/*
 * Modal dialog that lets the user pick a recovery point for failing over a replica virtual
 * machine. The caller sets UIService and ReplicationSetting before showing it. OnLoad fills the
 * snapshot list through GetRecoveryPoints, then either shows the preflight notice or removes its
 * controls, depending on HasTestReplica. After the dialog closes, SelectedSnapshot gives the
 * user's choice.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using LanreNo.Commander.AssemblyResources;
using LanreNo.Commander.ManagementObjectModel;
using LanreNo.Diagnostic.ExceptionHandling;

namespace LanreNo.Commander.Dialogs
{
	/// <summary />
	internal class FailoverDlg : Form
	{
		private IContainer components;
		private Panel panelFooter;
		private Button butCancel;
		private Button butOK;
		private Label lDescription;
		private ComboBox cbxSnapshots;
		private PictureBox pbxWarning;
		private Label lWarning;
		private Label lPreflightWarning;
		private PictureBox pbxInfo;

		/// <summary />
		public FailoverDlg()
		{
			InitializeComponent();

			var image = Resource.WarningSmall;
			image.MakeTransparent();
			pbxWarning.Image = image;
		}

		/// <summary />
		public UIService UIService { get; set; }

		/// <summary />
		public ReplicationSettings ReplicationSetting { get; set; }

		/// <summary />
		public Snapshot SelectedSnapshot
		{
			// Null when nothing is selected; the synthetic first entry has a null InstanceId,
			// which marks the latest recovery point rather than a stored snapshot.
			get { return cbxSnapshots.SelectedItem as Snapshot; }
		}

		/// <summary>Handle external notification that the form is being shown.</summary>
		/// <param name="e"/>
		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);

			// Immediately update appearance
			Update();

			// Load snapshots
			GetRecoveryPoints();

			// Check for Test VM before failing over
			if (ReplicationSetting != null && ReplicationSetting.HasTestReplica)
			{
				lPreflightWarning.Visible = true;
				lPreflightWarning.Text = Resource.PreflightVMWillBeDeleted;

				var image = Resource.InfoSmall;
				image.MakeTransparent();
				pbxInfo.Image = image;

				pbxInfo.Visible = true;
			}
			else
			{
				Utils.RemoveControls(this, lWarning, new Control[] { pbxInfo, lPreflightWarning });
			}
		}

		private void GetRecoveryPoints()
		{
			// Without these, the list stays empty and SelectedSnapshot returns null.
			if (ReplicationSetting == null || ReplicationSetting.Manager == null || UIService == null) return;

			// The previous cursor is restored in the finally block, even when the query throws.
			Cursor oldCursor = UIService.Cursor;
			UIService.Cursor = Cursors.WaitCursor;
			cbxSnapshots.BeginUpdate();
			cbxSnapshots.Items.Clear();
			try
			{
				IEnumerable<Snapshot> snapshots =
					ReplicationSetting.Manager.GetRecoveryPoints(ReplicationSetting.VirtualSystemId);

				// Makes the combo box show each Snapshot's Name.
				cbxSnapshots.DisplayMember = "Name";

				// First Item is always the latest recovery point.
				cbxSnapshots.Items.Add(new Snapshot
				{
					InstanceId = null,
					Name = string.Format(Resource.LatestRecoveryPointFormat, ReplicationSetting.VirtualSystemName)
				});

				if (snapshots != null)
				{
					// Newest first, so the real snapshots follow the synthetic entry from most to
					// least recent Created time.
					foreach (Snapshot snapshot in
						from s in snapshots
						orderby s.Created descending
						select s)
					{
						cbxSnapshots.Items.Add(snapshot);
					}
				}

				// True whenever the synthetic entry was added, so the latest recovery point is
				// selected by default.
				if (cbxSnapshots.Items.Count > 0)
				{
					cbxSnapshots.SelectedIndex = 0;
				}
			}
			catch (Exception ex)
			{
				// Errors go to ExceptionPolicy instead of escaping OnLoad; the dialog still opens
				// with whatever items were added before the failure.
				ExceptionPolicy.HandleException(ex);
			}
			finally
			{
				cbxSnapshots.EndUpdate();
				UIService.Cursor = oldCursor;
			}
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
			lDescription = new Label();
			cbxSnapshots = new ComboBox();
			pbxWarning = new PictureBox();
			lWarning = new Label();
			lPreflightWarning = new Label();
			pbxInfo = new PictureBox();
			panelFooter.SuspendLayout();
			((ISupportInitialize)pbxWarning).BeginInit();
			((ISupportInitialize)pbxInfo).BeginInit();
			SuspendLayout();
			//
			// panelFooter
			//
			panelFooter.BackColor = SystemColors.Control;
			panelFooter.Controls.Add(butCancel);
			panelFooter.Controls.Add(butOK);
			panelFooter.Dock = DockStyle.Bottom;
			panelFooter.Location = new Point(0, 212);
			panelFooter.Margin = new Padding(0);
			panelFooter.Name = "panelFooter";
			panelFooter.Size = new Size(472, 65);
			panelFooter.TabIndex = 0;
			//
			// butCancel
			//
			butCancel.Anchor = AnchorStyles.Top | AnchorStyles.Right;
			butCancel.DialogResult = DialogResult.Cancel;
			butCancel.FlatStyle = FlatStyle.System;
			butCancel.Location = new Point(362, 15);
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
			butOK.Location = new Point(255, 15);
			butOK.Name = "butOK";
			butOK.Size = new Size(96, 32);
			butOK.TabIndex = 0;
			butOK.Text = "Fail Over";
			butOK.UseVisualStyleBackColor = true;
			//
			// lDescription
			//
			lDescription.Location = new Point(9, 9);
			lDescription.Margin = new Padding(0);
			lDescription.Name = "lDescription";
			lDescription.Size = new Size(449, 45);
			lDescription.TabIndex = 0;
			lDescription.Text = "Specify a snapshot to use for this replica virtual machine as the recovery point for Failover:";
			//
			// cbxSnapshots
			//
			cbxSnapshots.DropDownStyle = ComboBoxStyle.DropDownList;
			cbxSnapshots.FlatStyle = FlatStyle.System;
			cbxSnapshots.FormattingEnabled = true;
			cbxSnapshots.Location = new Point(9, 58);
			cbxSnapshots.Name = "cbxSnapshots";
			cbxSnapshots.Size = new Size(446, 24);
			cbxSnapshots.TabIndex = 1;
			//
			// pbxWarning
			//
			pbxWarning.Location = new Point(9, 101);
			pbxWarning.Name = "pbxWarning";
			pbxWarning.Size = new Size(16, 16);
			pbxWarning.SizeMode = PictureBoxSizeMode.AutoSize;
			pbxWarning.TabIndex = 52;
			pbxWarning.TabStop = false;
			//
			// lWarning
			//
			lWarning.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
			lWarning.BackColor = SystemColors.Window;
			lWarning.FlatStyle = FlatStyle.System;
			lWarning.Location = new Point(41, 101);
			lWarning.Name = "lWarning";
			lWarning.Size = new Size(417, 53);
			lWarning.TabIndex = 2;
			lWarning.Text = "Do not fail over replica virtual machine unless the primary virtual machine has failed. Data loss is possible if this replica virtual machine does not have the latest replication data.";
			//
			// lPreflightWarning
			//
			lPreflightWarning.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
			lPreflightWarning.BackColor = SystemColors.Window;
			lPreflightWarning.FlatStyle = FlatStyle.System;
			lPreflightWarning.Location = new Point(41, 163);
			lPreflightWarning.Name = "lPreflightWarning";
			lPreflightWarning.Size = new Size(417, 39);
			lPreflightWarning.TabIndex = 3;
			//
			// pbxInfo
			//
			pbxInfo.Location = new Point(9, 163);
			pbxInfo.Name = "pbxInfo";
			pbxInfo.Size = new Size(16, 16);
			pbxInfo.SizeMode = PictureBoxSizeMode.AutoSize;
			pbxInfo.TabIndex = 54;
			pbxInfo.TabStop = false;
			//
			// FailoverDlg
			//
			AcceptButton = butOK;
			AutoScaleDimensions = new SizeF(8F, 16F);
			AutoScaleMode = AutoScaleMode.Font;
			BackColor = SystemColors.Window;
			CancelButton = butCancel;
			ClientSize = new Size(472, 277);
			Controls.Add(pbxInfo);
			Controls.Add(lPreflightWarning);
			Controls.Add(pbxWarning);
			Controls.Add(lWarning);
			Controls.Add(cbxSnapshots);
			Controls.Add(lDescription);
			Controls.Add(panelFooter);
			MaximizeBox = false;
			MinimizeBox = false;
			Name = "FailoverDlg";
			ShowIcon = false;
			ShowInTaskbar = false;
			Text = "Failover";
			panelFooter.ResumeLayout(false);
			((ISupportInitialize)pbxWarning).EndInit();
			((ISupportInitialize)pbxInfo).EndInit();
			ResumeLayout(false);
			PerformLayout();
		}
	}
}
