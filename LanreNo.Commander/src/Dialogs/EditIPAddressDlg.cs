/*
 * Lets the user type one IPv4 or IPv6 address, optionally followed by a slash and a prefix length,
 * and turns an accepted entry into a new MigrationNetworkSetting. On load the text box is filled
 * from any existing Settings, and OK stays disabled while the box is empty. Pressing OK runs
 * ValidateIPAddress, which splits off the prefix, checks the address through ValidateSubnet and
 * then checks that no bits are set past the prefix. On success it replaces Settings through
 * ConstructNewSettings; a failure shows the error through UIService and keeps the dialog open.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Windows.Forms;
using System.Net;
using System.Net.Sockets;

using LanreNo.Commander.AssemblyResources;
using LanreNo.Commander.Extendibility;
using LanreNo.Commander.ManagementObjectModel;

namespace LanreNo.Commander.Dialogs
{
    /// <summary>
    /// Settings must be assigned before the form loads for the box to be prefilled. After an OK
    /// result it holds the accepted entry, as a newly built object unless the text was left
    /// unchanged.
    /// </summary>
    internal class EditIPAddressDlg : Form
    {
        #region UI Members
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components;

        // Form controls
        private Panel panelFooter;
        /// <summary>
        /// Carries DialogResult.Cancel and is the form's CancelButton, so Cancel or Escape closes
        /// without validating or touching Settings.
        /// </summary>
        private Button butCancel;      
        private Button butOK;
        private Label lPrompt;
        private TextBox txtAddress;
        private Label lAddress;
        private Label lExamples;
        private Label lSamples;
      

        #endregion UI Members

        #region Initialization 
        public EditIPAddressDlg()
        {
            InitializeComponent();

        }
        #endregion Initialization

        #region Properties
        /// <summary>
        /// Gets or sets the <see cref="MigrationNetworkSetting"/> edited by the dialog.
        /// </summary>
        public MigrationNetworkSetting Settings { get; set; }
        /// <summary>
        /// Gets or sets UI service object that is used to display all the message boxes via <see cref="UIService"/> class.
        /// </summary>
        public UIService UIService { get; set; }
        #endregion Properties

        /// <summary>
        /// Called when dialog was loaded and displayed on screen.
        /// </summary>
        /// <param name="e">Event argument. <see cref="System.EventArgs"/>.</param>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            if (this.Settings != null)
            {
                // Load details from the setting
                this.txtAddress.Text = this.Settings.ToString();
            }

            // Needed when Settings is null, since then no text change fires to set the button
            // state.
            AdjustControls();
        }

        #region Private methods
        /// <summary>
        /// Updates the dialot controls.
        /// </summary>
        private void AdjustControls()
        {
            // Only emptiness is checked here; a non-empty but malformed entry is caught when OK is
            // pressed.
            this.butOK.Enabled = this.txtAddress.Text.Length > 0;
        }

        /// <summary>
        /// Validates the specified IP address.
        /// </summary>
        /// <param name="errors">If the IP address is invalid, the provided errors string is set to the error description.</param>
        /// <returns></returns>
        private bool ValidateIPAddress(out string errors)
        {
            errors = string.Empty;

            // The comparison ignores case, so IPv6 hex digits in another case still count as
            // unchanged, and Settings is kept as is rather than rebuilt.
            if ((this.Settings != null)
                && string.Equals(txtAddress.Text, Settings.ToString(), StringComparison.OrdinalIgnoreCase))
            {
                // If nothing was changed the string value will be identical, in this case just return true
                return true;
            }

            String[] ipArray = txtAddress.Text.Split('/');

            string subnet;
            string prefixLengthText;

            if(null != ipArray && ipArray.Length == 2)
            {
                subnet = ipArray[0];
                prefixLengthText = ipArray[1];
            }else{
                subnet = txtAddress.Text;
                prefixLengthText = null;
            }

            IPAddress internalSubnet;

            if(!ValidateSubnet(subnet, out internalSubnet, out errors))
                return false;

            if(null == internalSubnet)
                return false;

            byte prefixLength;
            // Without a prefix the full address length is used: 4 bytes give 32 and 16 bytes give
            // 128, so a bare address names a single host.
            if(String.IsNullOrEmpty(prefixLengthText))
            {
                prefixLength = (byte)(internalSubnet.GetAddressBytes().Length * 8);
            }
            else if(!Byte.TryParse(prefixLengthText, out prefixLength))
            {
                // Byte.TryParse rejects anything that is not a whole number from 0 to 255.
                errors = Resource.InvalidIPAddress;
                return false;
            }

            //The address family of IPv4 address is InterNetwork -- please refer to:
            //http://msdn.microsoft.com/en-us/library/system.net.sockets.addressfamily.aspx
            if (internalSubnet.AddressFamily == AddressFamily.InterNetwork && 32 == prefixLength)
            {
                // Set the subnet
                ConstructNewSettings(subnet, prefixLength);
                return true;
            }

            byte[] my_Address = internalSubnet.GetAddressBytes();

            //Reverse the bit order of each byte so that the bit array follows network order.
            int index;
            // BitArray reads each byte lowest bit first, so reversing each byte makes index i the
            // i-th bit in network order, with index 0 the top bit of the first byte.
            for(index = 0; index < my_Address.Length; index++)
            {
                my_Address[index] = Reverse(my_Address[index]);
            }

            BitArray my_BitArray = new BitArray(my_Address);
            int my_BitArrayLength = my_BitArray.Length;

            // A prefix longer than the address, such as 33 on IPv4 or 129 on IPv6, is rejected.
            if(null == my_Address || my_BitArrayLength < prefixLength)
            {
                errors = Resource.InvalidIPAddress;
                return false;
            }

            //Create the mask BitArray
            if(my_BitArrayLength == prefixLength)
            {
                ConstructNewSettings(subnet, prefixLength);
                return true;
            }
            else
            {
                // The mask is true for the first prefixLength bits and false for the rest; /24 on
                // IPv4 clears indices 24 to 31.
                BitArray my_BitArrayMask = new BitArray(my_BitArrayLength, true);

                int count;
                for(count = prefixLength; count < my_BitArrayLength; count++)
                {
                    my_BitArrayMask[count] = false;
                }

                //Validate all trailing bits against the corresponding mask bits
                int index2;
                for(index2 = 0; index2 < my_BitArrayMask.Length; index2++)
                {
                    if((false == my_BitArrayMask[index2]) && my_BitArray[index2])
                    {
                        errors = Resource.InvalidIPAddress;
                        return false;
                    }
                }

                ConstructNewSettings(subnet, prefixLength);
                return true;
            }
        }

        /// <summary>
        /// Mirrors the bit order of one byte, so 0x01 becomes 0x80 and 0xC0 becomes 0x03.
        /// </summary>
        private static byte Reverse(byte inByte)
        {
            byte outByte = 0;
            for (byte i = 0x80; i > 0; i >>= 1)
            {
                outByte >>= 1;
                if ((inByte & i) > 0)
                    outByte |= 0x80;
            }
            return outByte;
        }
 

        /// <summary>
        /// Accepts only text that parses as an IPv4 or IPv6 address. It then rejects an address
        /// equal to IPAddress.Loopback or IPAddress.IPv6Loopback, and any IPv6 link-local address,
        /// with its own error text.
        /// </summary>
        private bool ValidateSubnet(string subnet, out IPAddress address, out string errors)
        {
            address = null;
            errors = string.Empty;
            if (string.IsNullOrEmpty(subnet) 
                || !IPAddress.TryParse(subnet, out address)
                || (address.AddressFamily != AddressFamily.InterNetwork
                    && address.AddressFamily != AddressFamily.InterNetworkV6))
            {
                errors = Resource.InvalidIPAddress;
                return false;
            }

            if (address.Equals(IPAddress.Loopback)
                || address.Equals(IPAddress.IPv6Loopback)
                || address.IsIPv6LinkLocal)
            {
                errors = Resource.CannotUseLoopbackIPAddress;
                return false;
            }
            return true;
        }

        /// <summary>
        /// The subnet is stored as the text typed before the slash, not as reparsed address text.
        /// </summary>
        private void ConstructNewSettings(string subnet, byte prefixLength)
        {
            this.Settings = new MigrationNetworkSetting 
            {
                Status = DeviceStatus.Added,
                Tags = new string[] { "Microsoft:UserManaged" },
                SubnetNumber = subnet,
                PrefixLength = prefixLength
            };

        }
        #endregion

        #region UI Event handlers
        private void OnAddressChanged(object sender, EventArgs e)
        {
            AdjustControls();
        }

        private void OnAccept(object sender, EventArgs e)
        {
            string errors;
            // On failure DialogResult stays unset and the dialog stays open for correction; an
            // empty error text shows no message.
            if (!ValidateIPAddress(out errors))
            {
                if (this.UIService != null && !string.IsNullOrEmpty(errors))
                {
                    this.UIService.ShowError(errors);
                }
                return;
            }
            // Only an accepted entry closes the dialog; butOK carries no DialogResult of its own.
            this.DialogResult = DialogResult.OK;
        }
        #endregion
        #region UI Members Cleanup
        /// <summary>
        /// Releases unmanaged and - optionally - managed resources
        /// </summary>
        /// <param name="disposing"></param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #endregion

        #region Component Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.panelFooter = new System.Windows.Forms.Panel();
            this.butCancel = new System.Windows.Forms.Button();
            this.butOK = new System.Windows.Forms.Button();
            this.lPrompt = new System.Windows.Forms.Label();
            this.txtAddress = new System.Windows.Forms.TextBox();
            this.lAddress = new System.Windows.Forms.Label();
            this.lExamples = new System.Windows.Forms.Label();
            this.lSamples = new System.Windows.Forms.Label();
            this.panelFooter.SuspendLayout();
            this.SuspendLayout();
            // 
            // panelFooter
            // 
            this.panelFooter.BackColor = System.Drawing.SystemColors.Control;
            this.panelFooter.Controls.Add(this.butCancel);
            this.panelFooter.Controls.Add(this.butOK);
            this.panelFooter.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.panelFooter.Location = new System.Drawing.Point(0, 197);
            this.panelFooter.Margin = new System.Windows.Forms.Padding(0);
            this.panelFooter.Name = "panelFooter";
            this.panelFooter.Size = new System.Drawing.Size(406, 65);
            this.panelFooter.TabIndex = 5;
            // 
            // butCancel
            // 
            this.butCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.butCancel.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.butCancel.Location = new System.Drawing.Point(295, 15);
            this.butCancel.Name = "butCancel";
            this.butCancel.Size = new System.Drawing.Size(96, 32);
            this.butCancel.TabIndex = 1;
            this.butCancel.Text = "Cancel";
            this.butCancel.UseVisualStyleBackColor = true;
            // 
            // butOK
            // 
            this.butOK.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.butOK.Location = new System.Drawing.Point(188, 15);
            this.butOK.Name = "butOK";
            this.butOK.Size = new System.Drawing.Size(96, 32);
            this.butOK.TabIndex = 0;
            this.butOK.Text = "OK";
            this.butOK.UseVisualStyleBackColor = true;
            this.butOK.Click += new System.EventHandler(this.OnAccept);
            // 
            // lPrompt
            // 
            this.lPrompt.AutoSize = true;
            this.lPrompt.Location = new System.Drawing.Point(12, 9);
            this.lPrompt.Name = "lPrompt";
            this.lPrompt.Size = new System.Drawing.Size(209, 17);
            this.lPrompt.TabIndex = 0;
            this.lPrompt.Text = "Specify IP address range to use";
            // 
            // txtAddress
            // 
            this.txtAddress.Location = new System.Drawing.Point(94, 42);
            this.txtAddress.Name = "txtAddress";
            this.txtAddress.Size = new System.Drawing.Size(297, 22);
            this.txtAddress.TabIndex = 2;
            this.txtAddress.WordWrap = false;
            this.txtAddress.TextChanged += new System.EventHandler(this.OnAddressChanged);
            // 
            // lAddress
            // 
            this.lAddress.AutoSize = true;
            this.lAddress.Location = new System.Drawing.Point(12, 45);
            this.lAddress.Name = "lAddress";
            this.lAddress.Size = new System.Drawing.Size(76, 17);
            this.lAddress.TabIndex = 1;
            this.lAddress.Text = "IP Address";
            // 
            // lExamples
            // 
            this.lExamples.AutoSize = true;
            this.lExamples.Location = new System.Drawing.Point(12, 82);
            this.lExamples.Name = "lExamples";
            this.lExamples.Size = new System.Drawing.Size(72, 17);
            this.lExamples.TabIndex = 3;
            this.lExamples.Text = "Examples:";
            // 
            // lSamples
            // 
            this.lSamples.Location = new System.Drawing.Point(40, 109);
            this.lSamples.Name = "lSamples";
            this.lSamples.Size = new System.Drawing.Size(344, 73);
            this.lSamples.TabIndex = 4;
            this.lSamples.Text = "192.168.0.12\r\n192.168.1.0/24\r\n2001:8e6c:6456:1c99::/64";
            // 
            // EditIPAddressDlg
            // 
            this.AcceptButton = this.butOK;
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.SystemColors.Window;
            this.CancelButton = this.butCancel;
            this.ClientSize = new System.Drawing.Size(406, 262);
            this.Controls.Add(this.lSamples);
            this.Controls.Add(this.lExamples);
            this.Controls.Add(this.lAddress);
            this.Controls.Add(this.txtAddress);
            this.Controls.Add(this.lPrompt);
            this.Controls.Add(this.panelFooter);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "EditIPAddressDlg";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.Text = "IP Address";
            this.panelFooter.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion
    }
}
