/*
 * Shows and edits the MAC address range held by a MacAddressRangeItem in a Windows Forms view.
 * BindToDataCore copies the item's minimum and maximum into two masked text boxes while isUpdating
 * is set, so the TextChanged handler ignores those writes. User edits go through OnRangeChanged,
 * which strips the mask's dashes, stores both ends on the item and then tells the NetworkManager,
 * if one is set, that the view changed.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.ComponentModel;

using LanreNo.Diagnostic.ExceptionHandling;
using LanreNo.Commander.AssemblyResources;

namespace LanreNo.Commander.Dialogs
{
    class MacAddressRangeView : NetworkManagerView
    {
        public MacAddressRangeView()
        {
            InitializeComponent();

            Bitmap iResource = Resource.MacAddressRangeImage;
            // MakeTransparent with no argument makes the bitmap's default transparent colour
            // see-through, so the icon blends with the window-coloured background.
            iResource.MakeTransparent();
            this.pbxMAC.Image = iResource;

            iResource = Resource.InfoSmall;
            iResource.MakeTransparent();
            this.pbxInfo.Image = iResource;
        }

        /// <summary>
        /// True only while BindToDataCore fills the boxes, so that loading data is not written back
        /// or reported as a user change.
        /// </summary>
        private bool isUpdating;

        public MacAddressRangeItem NetworkManagerItem
        {
            get
            {
                // The cast yields null when the base item is of another type, and then both
                // binding and change handling do nothing.
                return base.NetworkManagerItem as MacAddressRangeItem;
            }
            set
            {
                base.NetworkManagerItem = value;
            }
        }

        protected override void BindToDataCore()
        {
            if (this.NetworkManagerItem == null)
            {
                return;
            }

            this.isUpdating = true;
            try
            {
                try
                {
                    this.mtxtMACMin.Text = this.NetworkManagerItem.MACMin;
                    this.mtxtMACMax.Text = this.NetworkManagerItem.MACMax;
                }
                catch (Exception exception)
                {
                    // The policy decides whether to rethrow; when it returns false the error is
                    // dropped and the boxes keep whatever text was already set.
                    if (ExceptionPolicy.HandleException(exception)) throw;
                }
            }
            finally
            {
                this.isUpdating = false;
            }
        }

        private void OnRangeChanged(object sender, EventArgs e)
        {
            if (this.NetworkManagerItem == null || this.isUpdating)
            {
                return;
            }

            // The mask text includes its literal dashes, so for example 0A-1B-2C-3D-4E-5F is
            // stored as 0A1B2C3D4E5F.
            this.NetworkManagerItem.MACMin = this.mtxtMACMin.Text.Replace("-", "");
            this.NetworkManagerItem.MACMax = this.mtxtMACMax.Text.Replace("-", "");

            // The notice is sent after both ends are stored, so the manager sees the full new
            // range.
            if (this.NetworkManager != null)
            {
                this.NetworkManager.OnViewModified(this);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private IContainer components = null;
        private Label lMax;
        private MaskedTextBox mtxtMACMax;
        private Label lMin;
        private MaskedTextBox mtxtMACMin;
        private PictureBox pbxMAC;
        private Label lMAC;
        private Label lMACPrompt;
        private PictureBox pbxInfo;
        private Label lSummary;

        private void InitializeComponent()
        {
            this.lMax = new Label();
            this.mtxtMACMax = new MaskedTextBox();
            this.lMin = new Label();
            this.mtxtMACMin = new MaskedTextBox();
            this.pbxMAC = new PictureBox();
            this.lMAC = new Label();
            this.lMACPrompt = new Label();
            this.pbxInfo = new PictureBox();
            this.lSummary = new Label();
            ((ISupportInitialize)(this.pbxMAC)).BeginInit();
            ((ISupportInitialize)(this.pbxInfo)).BeginInit();
            this.SuspendLayout();
            //
            // lMax
            //
            this.lMax.AutoSize = true;
            this.lMax.FlatStyle = FlatStyle.System;
            this.lMax.Location = new Point(28, 178);
            this.lMax.Name = "lMax";
            this.lMax.Size = new Size(70, 17);
            this.lMax.TabIndex = 4;
            this.lMax.Text = "Maximum:";
            //
            // mtxtMACMax
            //
            this.mtxtMACMax.Font = new Font("Microsoft Sans Serif", 7.8f);
            this.mtxtMACMax.Location = new Point(112, 175);
            this.mtxtMACMax.Mask = "AA-AA-AA-AA-AA-AA";
            this.mtxtMACMax.Name = "mtxtMACMax";
            this.mtxtMACMax.Size = new Size(124, 22);
            this.mtxtMACMax.TabIndex = 5;
            this.mtxtMACMax.TextChanged += this.OnRangeChanged;
            //
            // lMin
            //
            this.lMin.AutoSize = true;
            this.lMin.FlatStyle = FlatStyle.System;
            this.lMin.Location = new Point(28, 136);
            this.lMin.Name = "lMin";
            this.lMin.Size = new Size(67, 17);
            this.lMin.TabIndex = 2;
            this.lMin.Text = "Minimum:";
            //
            // mtxtMACMin
            //
            this.mtxtMACMin.Font = new Font("Microsoft Sans Serif", 7.8f, FontStyle.Regular, GraphicsUnit.Point, ((Byte)(0)));
            this.mtxtMACMin.Location = new Point(112, 133);
            this.mtxtMACMin.Mask = "AA-AA-AA-AA-AA-AA";
            this.mtxtMACMin.Name = "mtxtMACMin";
            this.mtxtMACMin.Size = new Size(124, 22);
            this.mtxtMACMin.TabIndex = 3;
            this.mtxtMACMin.TextChanged += this.OnRangeChanged;
            //
            // pbxMAC
            //
            this.pbxMAC.Location = new Point(10, 15);
            this.pbxMAC.Name = "pbxMAC";
            this.pbxMAC.Size = new Size(16, 16);
            this.pbxMAC.SizeMode = PictureBoxSizeMode.AutoSize;
            this.pbxMAC.TabIndex = 46;
            this.pbxMAC.TabStop = false;
            //
            // lMAC
            //
            this.lMAC.AutoSize = true;
            this.lMAC.FlatStyle = FlatStyle.System;
            this.lMAC.Font = new Font("Microsoft Sans Serif", 7.8f, FontStyle.Bold, GraphicsUnit.Point, ((Byte)(0)));
            this.lMAC.Location = new Point(44, 17);
            this.lMAC.Name = "lMAC";
            this.lMAC.Size = new Size(156, 17);
            this.lMAC.TabIndex = 0;
            this.lMAC.Text = "MAC Address Range";
            this.lMAC.TextAlign = ContentAlignment.TopCenter;
            //
            // lMACPrompt
            //
            this.lMACPrompt.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.lMACPrompt.FlatStyle = FlatStyle.System;
            this.lMACPrompt.Location = new Point(28, 50);
            this.lMACPrompt.Name = "lMACPrompt";
            this.lMACPrompt.Size = new Size(401, 68);
            this.lMACPrompt.TabIndex = 1;
            this.lMACPrompt.Text = "You can define the range of media access control (MAC) addresses that can be assigned dynamically to virtual network adapters.";
            //
            // pbxInfo
            //
            this.pbxInfo.Location = new Point(28, 237);
            this.pbxInfo.Name = "pbxInfo";
            this.pbxInfo.Size = new Size(16, 16);
            this.pbxInfo.SizeMode = PictureBoxSizeMode.AutoSize;
            this.pbxInfo.TabIndex = 48;
            this.pbxInfo.TabStop = false;
            //
            // lSummary
            //
            this.lSummary.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.lSummary.AutoEllipsis = true;
            this.lSummary.FlatStyle = FlatStyle.System;
            this.lSummary.Location = new Point(59, 237);
            this.lSummary.Name = "lSummary";
            this.lSummary.Size = new Size(370, 84);
            this.lSummary.TabIndex = 6;
            this.lSummary.Text = "Changing this setting does not affect network adapters that aready configured.";
            this.lSummary.TextAlign = ContentAlignment.MiddleLeft;
            //
            // MacAddressRangeView
            //
            this.AutoScaleDimensions = new SizeF(120f, 120f);
            this.AutoScaleMode = AutoScaleMode.Dpi;
            this.BackColor = SystemColors.Window;
            this.Controls.Add(this.pbxInfo);
            this.Controls.Add(this.lSummary);
            this.Controls.Add(this.lMax);
            this.Controls.Add(this.mtxtMACMax);
            this.Controls.Add(this.lMin);
            this.Controls.Add(this.mtxtMACMin);
            this.Controls.Add(this.pbxMAC);
            this.Controls.Add(this.lMAC);
            this.Controls.Add(this.lMACPrompt);
            this.Margin = new Padding(0);
            this.Name = "MacAddressRangeView";
            this.Size = new Size(450, 338);
            ((ISupportInitialize)(this.pbxMAC)).EndInit();
            ((ISupportInitialize)(this.pbxInfo)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
    }
}
