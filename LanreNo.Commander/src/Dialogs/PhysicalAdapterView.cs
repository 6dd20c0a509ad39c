/*
 * A user control that shows read-only details of a physical network adapter in two tables. The
 * first table holds the device name, state, MAC address and speed; the second holds the connection
 * name, DNS suffix and IPv4/IPv6 addresses. The constructor builds the controls and sets the icon,
 * and BindToDataCore later fills the labels from the bound item. The connection name is a link
 * label that starts disabled and is enabled only when the owning NetworkManager says it can
 * navigate to that name. Clicking the link asks the manager to navigate there.
 */
using System;
using System.Windows.Forms;

namespace LanreNo.Commander.Dialogs
{
    internal class PhysicalAdapterView : NetworkManagerView
    {
        #region Private Members

        /// <summary>
        /// The item kept from the last BindToDataCore; it is null when the bound item is not a
        /// PhysicalAdapterItem.
        /// </summary>
        private PhysicalAdapterItem item;

        #endregion

        public PhysicalAdapterView()
        {
            InitializeComponent();

            System.Drawing.Bitmap bmp = AssemblyResources.Resource.PhysicalNIC;
            // MakeTransparent() with no argument makes the colour of the bitmap's lower-left pixel
            // transparent, so the icon blends with the window background.
            bmp.MakeTransparent();
            pbImage.Image = bmp;
        }


        protected override void BindToDataCore()
        {
            item = NetworkManagerItem as PhysicalAdapterItem;
            // If the item is missing or of another type, every label keeps whatever text it
            // already had.
            if (item == null) return;

            // setup view
            lName.Text = item.Name;
            lState.Text = item.ConnectionStatus;
            lPhysicalAddress.Text = item.MACAddress;
            lConnectionName.Text = item.ConnectionName;
            lDataRate.Text = item.Speed;
            lDNSSuffix.Text = item.DNSDomain;
            lIPv4Address.Text = item.IPv4Address;
            lIPv6Address.Text = item.IPv6Address;

            // handle navigation
            if ((NetworkManager != null) && NetworkManager.CanNavigateToItem(item.ConnectionName))
                lConnectionName.Enabled = true;
        }

        #region Event Handlers

        /// <summary>
        /// This handler can fire only once binding has enabled the link. It passes the displayed
        /// connection name, which is the same text CanNavigateToItem was asked about.
        /// </summary>
        private void OnNavigateToConnection(object sender, LinkLabelLinkClickedEventArgs e)
        {
            if (NetworkManager != null)
                NetworkManager.NavigateToItem(lConnectionName.Text);
        }

        #endregion

        #region Windows Form Designer generated code

        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Label lAdapter;
        private System.Windows.Forms.Label lConnection;
        private System.Windows.Forms.TableLayoutPanel tlpAdapter;
        private System.Windows.Forms.TableLayoutPanel tlpConnections;
        private System.Windows.Forms.Label lName;
        private System.Windows.Forms.Label lNameLabel;
        private System.Windows.Forms.Label lStateLabel;
        private System.Windows.Forms.Label lState;
        private System.Windows.Forms.Label lPhysicalAddress;
        private System.Windows.Forms.Label lPhysicalAddressLabel;
        private System.Windows.Forms.Label lDataRateLabel;
        private System.Windows.Forms.Label lDataRate;
        private System.Windows.Forms.Label lDNSSuffixLabel;
        private System.Windows.Forms.Label lIPv4AddressLabel;
        private System.Windows.Forms.Label lConnectionNameLabel;
        private System.Windows.Forms.Label lIPv6AddressLabel;
        private System.Windows.Forms.Label lDNSSuffix;
        private System.Windows.Forms.Label lIPv4Address;
        private System.Windows.Forms.Label lIPv6Address;
        private System.Windows.Forms.PictureBox pbImage;
        private System.Windows.Forms.LinkLabel lConnectionName;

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
            this.lAdapter = new System.Windows.Forms.Label();
            this.lConnection = new System.Windows.Forms.Label();
            this.tlpAdapter = new System.Windows.Forms.TableLayoutPanel();
            this.lDataRateLabel = new System.Windows.Forms.Label();
            this.lName = new System.Windows.Forms.Label();
            this.lNameLabel = new System.Windows.Forms.Label();
            this.lPhysicalAddressLabel = new System.Windows.Forms.Label();
            this.lPhysicalAddress = new System.Windows.Forms.Label();
            this.lStateLabel = new System.Windows.Forms.Label();
            this.lDataRate = new System.Windows.Forms.Label();
            this.lState = new System.Windows.Forms.Label();
            this.tlpConnections = new System.Windows.Forms.TableLayoutPanel();
            this.lConnectionNameLabel = new System.Windows.Forms.Label();
            this.lDNSSuffixLabel = new System.Windows.Forms.Label();
            this.lDNSSuffix = new System.Windows.Forms.Label();
            this.lIPv4AddressLabel = new System.Windows.Forms.Label();
            this.lIPv4Address = new System.Windows.Forms.Label();
            this.lIPv6AddressLabel = new System.Windows.Forms.Label();
            this.lIPv6Address = new System.Windows.Forms.Label();
            this.lConnectionName = new System.Windows.Forms.LinkLabel();
            this.pbImage = new System.Windows.Forms.PictureBox();
            this.tlpAdapter.SuspendLayout();
            this.tlpConnections.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pbImage)).BeginInit();
            this.SuspendLayout();
            // 
            // lAdapter
            // 
            this.lAdapter.AutoSize = true;
            this.lAdapter.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.lAdapter.Font = new System.Drawing.Font("Microsoft Sans Serif", 7.8F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lAdapter.Location = new System.Drawing.Point(44, 17);
            this.lAdapter.Name = "lAdapter";
            this.lAdapter.Size = new System.Drawing.Size(65, 17);
            this.lAdapter.TabIndex = 0;
            this.lAdapter.Text = "Adapter";
            // 
            // lConnection
            // 
            this.lConnection.AutoSize = true;
            this.lConnection.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.lConnection.Font = new System.Drawing.Font("Microsoft Sans Serif", 7.8F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lConnection.Location = new System.Drawing.Point(10, 175);
            this.lConnection.Name = "lConnection";
            this.lConnection.Size = new System.Drawing.Size(89, 17);
            this.lConnection.TabIndex = 1;
            this.lConnection.Text = "Connection";
            // 
            // tlpAdapter
            // 
            this.tlpAdapter.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.tlpAdapter.BackColor = System.Drawing.SystemColors.ControlLight;
            this.tlpAdapter.CellBorderStyle = System.Windows.Forms.TableLayoutPanelCellBorderStyle.Single;
            this.tlpAdapter.ColumnCount = 2;
            this.tlpAdapter.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 150F));
            this.tlpAdapter.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            this.tlpAdapter.Controls.Add(this.lDataRateLabel, 0, 3);
            this.tlpAdapter.Controls.Add(this.lName, 1, 0);
            this.tlpAdapter.Controls.Add(this.lNameLabel, 0, 0);
            this.tlpAdapter.Controls.Add(this.lPhysicalAddressLabel, 0, 1);
            this.tlpAdapter.Controls.Add(this.lPhysicalAddress, 1, 1);
            this.tlpAdapter.Controls.Add(this.lStateLabel, 0, 2);
            this.tlpAdapter.Controls.Add(this.lDataRate, 1, 3);
            this.tlpAdapter.Controls.Add(this.lState, 1, 2);
            this.tlpAdapter.Location = new System.Drawing.Point(30, 45);
            this.tlpAdapter.Name = "tlpAdapter";
            this.tlpAdapter.RowCount = 4;
            this.tlpAdapter.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 14.28571F));
            this.tlpAdapter.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 14.28571F));
            this.tlpAdapter.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 14.28571F));
            this.tlpAdapter.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 14.28571F));
            this.tlpAdapter.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 14.28571F));
            this.tlpAdapter.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 14.28571F));
            this.tlpAdapter.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 14.28571F));
            this.tlpAdapter.Size = new System.Drawing.Size(398, 105);
            this.tlpAdapter.TabIndex = 2;
            // 
            // lDataRateLabel
            // 
            this.lDataRateLabel.AutoSize = true;
            this.lDataRateLabel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lDataRateLabel.Location = new System.Drawing.Point(4, 79);
            this.lDataRateLabel.Name = "lDataRateLabel";
            this.lDataRateLabel.Size = new System.Drawing.Size(144, 25);
            this.lDataRateLabel.TabIndex = 2;
            this.lDataRateLabel.Text = "Data Rate:";
            this.lDataRateLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // lName
            // 
            this.lName.AutoEllipsis = true;
            this.lName.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lName.Location = new System.Drawing.Point(155, 1);
            this.lName.Name = "lName";
            this.lName.Size = new System.Drawing.Size(242, 25);
            this.lName.TabIndex = 1;
            this.lName.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // lNameLabel
            // 
            this.lNameLabel.AutoSize = true;
            this.lNameLabel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lNameLabel.Location = new System.Drawing.Point(4, 1);
            this.lNameLabel.Name = "lNameLabel";
            this.lNameLabel.Size = new System.Drawing.Size(144, 25);
            this.lNameLabel.TabIndex = 0;
            this.lNameLabel.Text = "Device Name:";
            this.lNameLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // lPhysicalAddressLabel
            // 
            this.lPhysicalAddressLabel.AutoSize = true;
            this.lPhysicalAddressLabel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lPhysicalAddressLabel.Location = new System.Drawing.Point(4, 27);
            this.lPhysicalAddressLabel.Name = "lPhysicalAddressLabel";
            this.lPhysicalAddressLabel.Size = new System.Drawing.Size(144, 25);
            this.lPhysicalAddressLabel.TabIndex = 4;
            this.lPhysicalAddressLabel.Text = "Physical Address:";
            this.lPhysicalAddressLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // lPhysicalAddress
            // 
            this.lPhysicalAddress.AutoEllipsis = true;
            this.lPhysicalAddress.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lPhysicalAddress.Location = new System.Drawing.Point(155, 27);
            this.lPhysicalAddress.Name = "lPhysicalAddress";
            this.lPhysicalAddress.Size = new System.Drawing.Size(242, 25);
            this.lPhysicalAddress.TabIndex = 5;
            this.lPhysicalAddress.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // lStateLabel
            // 
            this.lStateLabel.AutoSize = true;
            this.lStateLabel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lStateLabel.Location = new System.Drawing.Point(4, 53);
            this.lStateLabel.Name = "lStateLabel";
            this.lStateLabel.Size = new System.Drawing.Size(144, 25);
            this.lStateLabel.TabIndex = 2;
            this.lStateLabel.Text = "State:";
            this.lStateLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // lDataRate
            // 
            this.lDataRate.AutoEllipsis = true;
            this.lDataRate.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lDataRate.Location = new System.Drawing.Point(155, 79);
            this.lDataRate.Name = "lDataRate";
            this.lDataRate.Size = new System.Drawing.Size(242, 25);
            this.lDataRate.TabIndex = 3;
            this.lDataRate.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // lState
            // 
            this.lState.AutoEllipsis = true;
            this.lState.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lState.Location = new System.Drawing.Point(155, 53);
            this.lState.Name = "lState";
            this.lState.Size = new System.Drawing.Size(242, 25);
            this.lState.TabIndex = 3;
            this.lState.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // tlpConnections
            // 
            this.tlpConnections.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.tlpConnections.BackColor = System.Drawing.SystemColors.ControlLight;
            this.tlpConnections.CellBorderStyle = System.Windows.Forms.TableLayoutPanelCellBorderStyle.Single;
            this.tlpConnections.ColumnCount = 2;
            this.tlpConnections.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 150F));
            this.tlpConnections.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            this.tlpConnections.Controls.Add(this.lConnectionNameLabel, 0, 0);
            this.tlpConnections.Controls.Add(this.lDNSSuffixLabel, 0, 1);
            this.tlpConnections.Controls.Add(this.lDNSSuffix, 1, 1);
            this.tlpConnections.Controls.Add(this.lIPv4AddressLabel, 0, 2);
            this.tlpConnections.Controls.Add(this.lIPv4Address, 1, 2);
            this.tlpConnections.Controls.Add(this.lIPv6AddressLabel, 0, 3);
            this.tlpConnections.Controls.Add(this.lIPv6Address, 1, 3);
            this.tlpConnections.Controls.Add(this.lConnectionName, 1, 0);
            this.tlpConnections.Location = new System.Drawing.Point(30, 205);
            this.tlpConnections.Name = "tlpConnections";
            this.tlpConnections.RowCount = 5;
            this.tlpConnections.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 25F));
            this.tlpConnections.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 25F));
            this.tlpConnections.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 25F));
            this.tlpConnections.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 25F));
            this.tlpConnections.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 25F));
            this.tlpConnections.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 25F));
            this.tlpConnections.Size = new System.Drawing.Size(398, 105);
            this.tlpConnections.TabIndex = 3;
            // 
            // lConnectionNameLabel
            // 
            this.lConnectionNameLabel.AutoSize = true;
            this.lConnectionNameLabel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lConnectionNameLabel.Location = new System.Drawing.Point(4, 1);
            this.lConnectionNameLabel.Name = "lConnectionNameLabel";
            this.lConnectionNameLabel.Size = new System.Drawing.Size(144, 25);
            this.lConnectionNameLabel.TabIndex = 0;
            this.lConnectionNameLabel.Text = "Connection Name:";
            this.lConnectionNameLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // lDNSSuffixLabel
            // 
            this.lDNSSuffixLabel.AutoSize = true;
            this.lDNSSuffixLabel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lDNSSuffixLabel.Location = new System.Drawing.Point(4, 27);
            this.lDNSSuffixLabel.Name = "lDNSSuffixLabel";
            this.lDNSSuffixLabel.Size = new System.Drawing.Size(144, 25);
            this.lDNSSuffixLabel.TabIndex = 4;
            this.lDNSSuffixLabel.Text = "DNS suffix:";
            this.lDNSSuffixLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // lDNSSuffix
            // 
            this.lDNSSuffix.AutoEllipsis = true;
            this.lDNSSuffix.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lDNSSuffix.Location = new System.Drawing.Point(155, 27);
            this.lDNSSuffix.Name = "lDNSSuffix";
            this.lDNSSuffix.Size = new System.Drawing.Size(242, 25);
            this.lDNSSuffix.TabIndex = 5;
            this.lDNSSuffix.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // lIPv4AddressLabel
            // 
            this.lIPv4AddressLabel.AutoSize = true;
            this.lIPv4AddressLabel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lIPv4AddressLabel.Location = new System.Drawing.Point(4, 53);
            this.lIPv4AddressLabel.Name = "lIPv4AddressLabel";
            this.lIPv4AddressLabel.Size = new System.Drawing.Size(144, 25);
            this.lIPv4AddressLabel.TabIndex = 6;
            this.lIPv4AddressLabel.Text = "IPv4 address:";
            this.lIPv4AddressLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // lIPv4Address
            // 
            this.lIPv4Address.AutoSize = true;
            this.lIPv4Address.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lIPv4Address.Location = new System.Drawing.Point(155, 53);
            this.lIPv4Address.Name = "lIPv4Address";
            this.lIPv4Address.Size = new System.Drawing.Size(242, 25);
            this.lIPv4Address.TabIndex = 7;
            this.lIPv4Address.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // lIPv6AddressLabel
            // 
            this.lIPv6AddressLabel.AutoSize = true;
            this.lIPv6AddressLabel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lIPv6AddressLabel.Location = new System.Drawing.Point(4, 79);
            this.lIPv6AddressLabel.Name = "lIPv6AddressLabel";
            this.lIPv6AddressLabel.Size = new System.Drawing.Size(144, 25);
            this.lIPv6AddressLabel.TabIndex = 8;
            this.lIPv6AddressLabel.Text = "IPv6 address:";
            this.lIPv6AddressLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // lIPv6Address
            // 
            this.lIPv6Address.AutoSize = true;
            this.lIPv6Address.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lIPv6Address.Location = new System.Drawing.Point(155, 79);
            this.lIPv6Address.Name = "lIPv6Address";
            this.lIPv6Address.Size = new System.Drawing.Size(242, 25);
            this.lIPv6Address.TabIndex = 9;
            this.lIPv6Address.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // lConnectionName
            // 
            this.lConnectionName.AutoEllipsis = true;
            this.lConnectionName.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lConnectionName.Enabled = false;
            this.lConnectionName.Location = new System.Drawing.Point(155, 1);
            this.lConnectionName.Name = "lConnectionName";
            this.lConnectionName.Size = new System.Drawing.Size(242, 25);
            this.lConnectionName.TabIndex = 10;
            this.lConnectionName.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.lConnectionName.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.OnNavigateToConnection);
            // 
            // pbImage
            // 
            this.pbImage.Location = new System.Drawing.Point(10, 15);
            this.pbImage.Margin = new System.Windows.Forms.Padding(0);
            this.pbImage.Name = "pbImage";
            this.pbImage.Size = new System.Drawing.Size(20, 20);
            this.pbImage.SizeMode = System.Windows.Forms.PictureBoxSizeMode.AutoSize;
            this.pbImage.TabIndex = 6;
            this.pbImage.TabStop = false;
            // 
            // PhysicalAdapterView
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.SystemColors.Window;
            this.Controls.Add(this.pbImage);
            this.Controls.Add(this.tlpConnections);
            this.Controls.Add(this.tlpAdapter);
            this.Controls.Add(this.lConnection);
            this.Controls.Add(this.lAdapter);
            this.Margin = new System.Windows.Forms.Padding(0);
            this.Name = "PhysicalAdapterView";
            this.Size = new System.Drawing.Size(450, 338);
            this.tlpAdapter.ResumeLayout(false);
            this.tlpAdapter.PerformLayout();
            this.tlpConnections.ResumeLayout(false);
            this.tlpConnections.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pbImage)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion
    }
}
