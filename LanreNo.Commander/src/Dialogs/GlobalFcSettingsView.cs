/*
 * A settings page edits the minimum and maximum WWPN and the WWNN of a fibre channel item through
 * three masked text boxes. BindToDataCore copies the item's values into the boxes with tracking
 * switched off. After OnLoad turns tracking on, each box's TextChanged handler writes its text
 * back to the item and reports the page as modified. The trackChanges flag is the state these
 * methods share, and it is what separates binding from user edits.
 */
namespace LanreNo.Commander.Dialogs
{
    using System;
    using System.ComponentModel;
    using System.Drawing;
    using System.Windows.Forms;

    using LanreNo.Commander.AssemblyResources;

    /// <summary>
    /// Page for the WWPN range (minimum and maximum) and the WWNN. Each edit is written to the item
    /// as it is typed, with the colons removed.
    /// </summary>
    internal class GlobalFcSettingsView : StorageManagerView
    {
        private bool trackChanges;
        private IContainer components;
        private System.Windows.Forms.PictureBox pbxInfo;
        private System.Windows.Forms.Label lSummary;
        private System.Windows.Forms.Label lMax;
        private System.Windows.Forms.MaskedTextBox mtxtWWPNMax;
        private System.Windows.Forms.Label lMin;
        private System.Windows.Forms.MaskedTextBox mtxtWWPNMin;
        private System.Windows.Forms.PictureBox pbxMAC;
        private System.Windows.Forms.Label lAddress;
        private System.Windows.Forms.Label lWWPNPromt;
        private System.Windows.Forms.Label lWWNN;
        private System.Windows.Forms.MaskedTextBox mtxtWWNN;
        private System.Windows.Forms.Label lWWNNPromt;

        public GlobalFcSettingsView()
        {
            // The controls and their TextChanged hooks only exist after this call, so the image
            // setup below must follow it.
            this.InitializeComponent();
            #region Images
            Bitmap image = Resource.GlobalFcSettingsImage;
            image.MakeTransparent();
            pbxMAC.Image = image;
            image = Resource.InfoSmall;
            image.MakeTransparent();
            pbxInfo.Image = image;
            #endregion
        }

        /// <summary>
        /// Typed view of the base item. It is null when the item is not a GlobalFcSettingsItem, so
        /// every handler checks it first.
        /// </summary>
        public new GlobalFcSettingsItem StorageManagerItem
        {
            get { return base.StorageManagerItem as GlobalFcSettingsItem; }
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // Tracking starts only after load. TextChanged events raised during construction or an
            // early bind neither write back nor mark the view modified.
            this.trackChanges = true;
        }

        protected override void BindToDataCore()
        {
            // Without a typed item the boxes keep their current text and the tracking flag is not
            // touched.
            if (this.StorageManagerItem == null)
                return;

            // The old value is restored rather than set to true, so a bind that runs before OnLoad
            // leaves tracking off.
            bool oldTracking = this.trackChanges;
            this.trackChanges = false;

            // Setting Text raises TextChanged. With tracking off, binding is not counted as a user
            // edit.
            mtxtWWPNMin.Text = this.StorageManagerItem.MinWWPN;
            mtxtWWPNMax.Text = this.StorageManagerItem.MaxWWPN;
            mtxtWWNN.Text = this.StorageManagerItem.WWNN;

            this.trackChanges = oldTracking;
        }

        private void OnMinWWPNUpdated(object sender, System.EventArgs e)
        {
            if (this.trackChanges == false || this.StorageManagerItem == null)
                return;

            // The mask holds eight pairs, and the item gets them without separators. For example,
            // "12:34:56:78:9A:BC:DE:F0" is stored as "123456789ABCDEF0".
            this.StorageManagerItem.MinWWPN = this.mtxtWWPNMin.Text.Replace(":", "");

            // Tells the manager this page has unsaved changes. The same step follows each of the
            // three fields.
            if (this.StorageManager != null)
                this.StorageManager.OnViewModified(this);
        }

        private void OnMaxWWPNUpdated(object sender, System.EventArgs e)
        {
            if (this.trackChanges == false || this.StorageManagerItem == null)
                return;

            // Each A in the mask is one alphanumeric position, so a full value is sixteen
            // characters between seven colons, stored here without the colons.
            this.StorageManagerItem.MaxWWPN = this.mtxtWWPNMax.Text.Replace(":", "");

            // The page is reported modified only after the item holds the new value.
            if (this.StorageManager != null)
                this.StorageManager.OnViewModified(this);
        }

        private void OnWWNNUpdated(object sender, System.EventArgs e)
        {
            if (this.trackChanges == false || this.StorageManagerItem == null)
                return;

            // Same conversion as the two WWPN boxes, so all three values are stored in one format.
            this.StorageManagerItem.WWNN = this.mtxtWWNN.Text.Replace(":", "");

            if (this.StorageManager != null)
                this.StorageManager.OnViewModified(this);
        }

        protected override void Dispose(bool disposing)
        {
            // The container is released only on an explicit Dispose, not on the finalizer path
            // where disposing is false.
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the controls, lays them out and wires each masked box to its handler. Sizes are
        /// given at 120 DPI and scaled by DPI, so at 96 DPI the 450 by 365 page becomes 360 by 292.
        /// </summary>
        private void InitializeComponent()
        {
            this.pbxInfo = new System.Windows.Forms.PictureBox();
            this.lSummary = new System.Windows.Forms.Label();
            this.lMax = new System.Windows.Forms.Label();
            this.mtxtWWPNMax = new System.Windows.Forms.MaskedTextBox();
            this.lMin = new System.Windows.Forms.Label();
            this.mtxtWWPNMin = new System.Windows.Forms.MaskedTextBox();
            this.pbxMAC = new System.Windows.Forms.PictureBox();
            this.lAddress = new System.Windows.Forms.Label();
            this.lWWPNPromt = new System.Windows.Forms.Label();
            this.lWWNN = new System.Windows.Forms.Label();
            this.mtxtWWNN = new System.Windows.Forms.MaskedTextBox();
            this.lWWNNPromt = new System.Windows.Forms.Label();
            ((System.ComponentModel.ISupportInitialize)(this.pbxInfo)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.pbxMAC)).BeginInit();
            this.SuspendLayout();
            // 
            // pbxInfo
            // 
            this.pbxInfo.Location = new System.Drawing.Point(28, 306);
            this.pbxInfo.Name = "pbxInfo";
            this.pbxInfo.Size = new System.Drawing.Size(16, 16);
            this.pbxInfo.SizeMode = System.Windows.Forms.PictureBoxSizeMode.AutoSize;
            this.pbxInfo.TabIndex = 57;
            this.pbxInfo.TabStop = false;
            // 
            // lSummary
            // 
            this.lSummary.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.lSummary.AutoEllipsis = true;
            this.lSummary.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.lSummary.Location = new System.Drawing.Point(59, 306);
            this.lSummary.Name = "lSummary";
            this.lSummary.Size = new System.Drawing.Size(370, 54);
            this.lSummary.TabIndex = 9;
            this.lSummary.Text = "Changing this setting does not affect fibre channel ports that have already been configured.";
            this.lSummary.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // lMax
            // 
            this.lMax.AutoSize = true;
            this.lMax.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.lMax.Location = new System.Drawing.Point(28, 158);
            this.lMax.Name = "lMax";
            this.lMax.Size = new System.Drawing.Size(70, 17);
            this.lMax.TabIndex = 4;
            this.lMax.Text = "Maximum:";
            // 
            // mtxtWWPNMax
            // 
            this.mtxtWWPNMax.Font = new System.Drawing.Font("Microsoft Sans Serif", 7.8F);
            this.mtxtWWPNMax.Location = new System.Drawing.Point(112, 155);
            this.mtxtWWPNMax.Mask = "AA:AA:AA:AA:AA:AA:AA:AA";
            this.mtxtWWPNMax.Name = "mtxtWWPNMax";
            this.mtxtWWPNMax.Size = new System.Drawing.Size(154, 22);
            this.mtxtWWPNMax.TabIndex = 5;
            this.mtxtWWPNMax.TextChanged += new System.EventHandler(this.OnMaxWWPNUpdated);
            // 
            // lMin
            // 
            this.lMin.AutoSize = true;
            this.lMin.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.lMin.Location = new System.Drawing.Point(28, 127);
            this.lMin.Name = "lMin";
            this.lMin.Size = new System.Drawing.Size(67, 17);
            this.lMin.TabIndex = 2;
            this.lMin.Text = "Minimum:";
            // 
            // mtxtWWPNMin
            // 
            this.mtxtWWPNMin.Font = new System.Drawing.Font("Microsoft Sans Serif", 7.8F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.mtxtWWPNMin.Location = new System.Drawing.Point(112, 124);
            this.mtxtWWPNMin.Mask = "AA:AA:AA:AA:AA:AA:AA:AA";
            this.mtxtWWPNMin.Name = "mtxtWWPNMin";
            this.mtxtWWPNMin.Size = new System.Drawing.Size(154, 22);
            this.mtxtWWPNMin.TabIndex = 3;
            this.mtxtWWPNMin.TextChanged += new System.EventHandler(this.OnMinWWPNUpdated);
            // 
            // pbxMAC
            // 
            this.pbxMAC.Location = new System.Drawing.Point(10, 15);
            this.pbxMAC.Name = "pbxMAC";
            this.pbxMAC.Size = new System.Drawing.Size(16, 16);
            this.pbxMAC.SizeMode = System.Windows.Forms.PictureBoxSizeMode.AutoSize;
            this.pbxMAC.TabIndex = 56;
            this.pbxMAC.TabStop = false;
            // 
            // lAddress
            // 
            this.lAddress.AutoSize = true;
            this.lAddress.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.lAddress.Font = new System.Drawing.Font("Microsoft Sans Serif", 7.8F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lAddress.Location = new System.Drawing.Point(44, 17);
            this.lAddress.Name = "lAddress";
            this.lAddress.Size = new System.Drawing.Size(197, 17);
            this.lAddress.TabIndex = 0;
            this.lAddress.Text = "WWN Address Generation";
            this.lAddress.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            // 
            // lWWPNPromt
            // 
            this.lWWPNPromt.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.lWWPNPromt.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.lWWPNPromt.Location = new System.Drawing.Point(28, 50);
            this.lWWPNPromt.Name = "lWWPNPromt";
            this.lWWPNPromt.Size = new System.Drawing.Size(401, 68);
            this.lWWPNPromt.TabIndex = 1;
            this.lWWPNPromt.Text = "You can define the range of World Wide Port Name (WWPN) addresses that can be ass" +
                "igned dynamically to a virtual Fibre Channel Port.";
            // 
            // lWWNN
            // 
            this.lWWNN.AutoSize = true;
            this.lWWNN.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.lWWNN.Location = new System.Drawing.Point(28, 258);
            this.lWWNN.Name = "lWWNN";
            this.lWWNN.Size = new System.Drawing.Size(58, 17);
            this.lWWNN.TabIndex = 7;
            this.lWWNN.Text = "WWNN:";
            // 
            // mtxtWWNN
            // 
            this.mtxtWWNN.Font = new System.Drawing.Font("Microsoft Sans Serif", 7.8F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.mtxtWWNN.Location = new System.Drawing.Point(112, 255);
            this.mtxtWWNN.Mask = "AA:AA:AA:AA:AA:AA:AA:AA";
            this.mtxtWWNN.Name = "mtxtWWNN";
            this.mtxtWWNN.Size = new System.Drawing.Size(154, 22);
            this.mtxtWWNN.TabIndex = 8;
            this.mtxtWWNN.TextChanged += new System.EventHandler(this.OnWWNNUpdated);
            // 
            // lWWNNPromt
            // 
            this.lWWNNPromt.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.lWWNNPromt.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.lWWNNPromt.Location = new System.Drawing.Point(28, 190);
            this.lWWNNPromt.Name = "lWWNNPromt";
            this.lWWNNPromt.Size = new System.Drawing.Size(401, 58);
            this.lWWNNPromt.TabIndex = 6;
            this.lWWNNPromt.Text = "Define the World Wide Node Name (WWNN) address that can be assigned dynamically t" +
                "o a virtual Fibre Channel Port.";
            // 
            // GlobalFcSettingsView
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(120F, 120F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.BackColor = System.Drawing.SystemColors.Window;
            this.Controls.Add(this.lWWNN);
            this.Controls.Add(this.mtxtWWNN);
            this.Controls.Add(this.lWWNNPromt);
            this.Controls.Add(this.pbxInfo);
            this.Controls.Add(this.lSummary);
            this.Controls.Add(this.lMax);
            this.Controls.Add(this.mtxtWWPNMax);
            this.Controls.Add(this.lMin);
            this.Controls.Add(this.mtxtWWPNMin);
            this.Controls.Add(this.pbxMAC);
            this.Controls.Add(this.lAddress);
            this.Controls.Add(this.lWWPNPromt);
            this.Margin = new System.Windows.Forms.Padding(0);
            this.Name = "GlobalFcSettingsView";
            this.Size = new System.Drawing.Size(450, 365);
            ((System.ComponentModel.ISupportInitialize)(this.pbxInfo)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.pbxMAC)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
