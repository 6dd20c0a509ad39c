/*
 * Shows a checkbox list of the Fibre Channel adapters in Source, each with its virtual SAN, and
 * returns the checked ones through SelectedAdapters. OnLoad sizes the columns, fills the list from
 * Source, then enables Remove only while at least one item is checked; ItemChecked keeps that up
 * to date. Source is read only at load, so it must be set before the dialog is shown. Clicking
 * Remove gathers the checked adapters and closes the dialog with OK.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using LanreNo.Commander.AssemblyResources;
using LanreNo.Commander.ManagementObjectModel;

namespace LanreNo.Commander.Dialogs
{
	/// <summary />
	internal class SelectFcAdapterDlg : Form
	{
		private readonly List<FcAdapter> selectedAdapters;
		private IContainer components;
		private ListView listView;
		private Button butRemove;
		private Button butCancel;
		private Label lPrompt;
		private ColumnHeader chAdapter;
		private ColumnHeader chNetwork;
		private ImageList imageList;

		/// <summary />
		public SelectFcAdapterDlg()
		{
			selectedAdapters = new List<FcAdapter>();

			InitializeComponent();
		}

		/// <summary />
		public FcAdapter[] Source { get; set; }

		/// <summary />
		public ReadOnlyCollection<FcAdapter> SelectedAdapters
		{
			get { return selectedAdapters.AsReadOnly(); }
		}

		/// <summary>Handle external notification that the form is being shown.</summary>
		/// <param name="e"/>
		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);

			AutoSizeColumns();
			LoadData();
			AdjustControls();
		}

		protected override void OnSizeChanged(EventArgs e)
		{
			base.OnSizeChanged(e);

			AutoSizeColumns();
		}

		private void AutoSizeColumns()
		{
			// Weights split the width 3:2; a client width of 404 leaves 400, giving columns of 240
			// and 160.
			int[] UnitWidths = new int[] { 3, 2 };

			int totalWeight = UnitWidths.Sum();

			// Sizing is skipped if the column count and the weight count differ.
			if (listView.Columns.Count != UnitWidths.Length || totalWeight == 0) return;

			int availableWidth = listView.ClientSize.Width - 4;
			listView.SuspendLayout();
			for (int i = 0; i < UnitWidths.Length; ++i)
			{
				listView.Columns[i].Width = availableWidth * UnitWidths[i] / totalWeight;
			}
			listView.ResumeLayout(true);
		}

		private void LoadData()
		{
			listView.SuspendLayout();
			try
			{
				listView.SelectedIndices.Clear();
				listView.Items.Clear();

				// With a null Source the list stays empty and Remove stays disabled.
				if (Source == null) return;
				foreach (FcAdapter fcAdapter in Source)
				{
					// Unnamed adapters are skipped, since the name is both the item text and its
					// key.
					if (string.IsNullOrEmpty(fcAdapter.Name)) continue;

					// Adapters flagged Deleted are not listed.
					if ((fcAdapter.Status & DeviceStatus.Deleted) != DeviceStatus.Deleted)
					{
						ListViewItem item = new ListViewItem(fcAdapter.Name) { Name = fcAdapter.Name };

						string virtualSan = fcAdapter.FcSwitchName;
						item.SubItems.Add(new ListViewItem.ListViewSubItem
						{
							Name = "SAN",
							Text = string.IsNullOrEmpty(virtualSan) ? Resource.NotConnected : virtualSan
						});

						// The tag lets OnRemove get back the adapter object from the checked row.
						item.Tag = fcAdapter;
						// The enum value is the slot in imageList: 0 is the blank image, 1 the
						// adapter image.
						item.ImageIndex = (int)ImageIndexes.FcAdapter;
						listView.Items.Add(item);
					}
				}
			}
			finally
			{
				listView.ResumeLayout();
			}
		}

		private void AdjustControls()
		{
			// Remove button is enabled IFF 1 or more items are checked.
			butRemove.Enabled = (listView.CheckedItems.Count > 0);
		}

		private void OnItemChecked(object sender, ItemCheckedEventArgs e)
		{
			AdjustControls();
		}

		private void OnRemove(object sender, EventArgs e)
		{
			// Clearing first means each click rebuilds the result from the current checks, in list
			// order.
			selectedAdapters.Clear();
			foreach (ListViewItem item in listView.Items)
			{
				if (item.Checked)
				{
					FcAdapter fcAdapter = item.Tag as FcAdapter;
					if (fcAdapter != null)
					{
						selectedAdapters.Add(fcAdapter);
					}
				}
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
			components = new Container();
			ComponentResourceManager resources = new ComponentResourceManager(typeof(SelectFcAdapterDlg));
			listView = new ListView();
			chAdapter = new ColumnHeader();
			chNetwork = new ColumnHeader();
			imageList = new ImageList(components);
			butRemove = new Button();
			butCancel = new Button();
			lPrompt = new Label();
			SuspendLayout();
			//
			// listView
			//
			listView.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			listView.CheckBoxes = true;
			listView.Columns.AddRange(new ColumnHeader[] { chAdapter, chNetwork });
			listView.FullRowSelect = true;
			listView.HeaderStyle = ColumnHeaderStyle.Nonclickable;
			listView.HideSelection = false;
			listView.Location = new Point(0, 0);
			listView.Margin = new Padding(0);
			listView.MultiSelect = false;
			listView.Name = "listView";
			listView.Size = new Size(436, 307);
			listView.SmallImageList = imageList;
			listView.TabIndex = 0;
			listView.UseCompatibleStateImageBehavior = false;
			listView.View = View.Details;
			listView.ItemChecked += OnItemChecked;
			//
			// chAdapter
			//
			chAdapter.Text = "Adapter";
			chAdapter.Width = 220;
			//
			// chNetwork
			//
			chNetwork.Text = "Virtual SAN";
			chNetwork.Width = 200;
			//
			// imageList
			//
			imageList.ImageStream = (ImageListStreamer)resources.GetObject("imageList.ImageStream");
			imageList.TransparentColor = Color.Magenta;
			imageList.Images.SetKeyName(0, "ImageNone.bmp");
			imageList.Images.SetKeyName(1, "FibreChannelAdapter.bmp");
			//
			// butRemove
			//
			butRemove.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
			butRemove.DialogResult = DialogResult.OK;
			butRemove.FlatStyle = FlatStyle.System;
			butRemove.Location = new Point(226, 337);
			butRemove.Name = "butRemove";
			butRemove.Size = new Size(96, 32);
			butRemove.TabIndex = 2;
			butRemove.Text = "Remove";
			butRemove.UseVisualStyleBackColor = true;
			butRemove.Click += OnRemove;
			//
			// butCancel
			//
			butCancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
			butCancel.DialogResult = DialogResult.Cancel;
			butCancel.FlatStyle = FlatStyle.System;
			butCancel.Location = new Point(328, 337);
			butCancel.Name = "butCancel";
			butCancel.Size = new Size(96, 32);
			butCancel.TabIndex = 3;
			butCancel.Text = "Cancel";
			butCancel.UseVisualStyleBackColor = true;
			//
			// lPrompt
			//
			lPrompt.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
			lPrompt.AutoSize = true;
			lPrompt.FlatStyle = FlatStyle.System;
			lPrompt.Location = new Point(12, 316);
			lPrompt.Name = "lPrompt";
			lPrompt.Size = new Size(178, 17);
			lPrompt.TabIndex = 1;
			lPrompt.Text = "Select adapters to remove.";
			//
			// SelectFcAdapterDlg
			//
			AcceptButton = butRemove;
			AutoScaleDimensions = new SizeF(8F, 16F);
			AutoScaleMode = AutoScaleMode.Font;
			CancelButton = butCancel;
			ClientSize = new Size(436, 386);
			Controls.Add(butRemove);
			Controls.Add(butCancel);
			Controls.Add(lPrompt);
			Controls.Add(listView);
			MaximizeBox = false;
			MinimizeBox = false;
			Name = "SelectFcAdapterDlg";
			ShowIcon = false;
			ShowInTaskbar = false;
			Text = "Select Fibre Channel Adapters";
			ResumeLayout(false);
			PerformLayout();
		}

		/// <summary>
		/// Member order must match the image list slots set in InitializeComponent.
		/// </summary>
		private enum ImageIndexes
		{
			None,
			FcAdapter
		}
	}
}
