/*
 * A control that lets the user name a new virtual network, choose External, Internal or Private,
 * and add it through the owning NetworkManager. The constructor must run InitializeComponent
 * before InitializeDefaults, because the defaults write to controls that InitializeComponent
 * creates. Each edit of the name goes through OnNameChanged to AdjustButtons, so Add is enabled
 * only while the name is non-empty. Clicking Add builds a VirtualNetwork, binds it, hands it to
 * VirtualNetworkManager, moves the selection to the new item if one comes back, and then resets
 * the form.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

using ManagementObjectModel = LanreNo.Commander.ManagementObjectModel;

namespace LanreNo.Commander.Dialogs
{
    /// <summary>
    /// This control is used to view new virtual network dialog
    /// </summary>
    internal class NewVirtualNetworkView : NetworkManagerView
    {
        #region Constructor
        /// <summary>
        /// Creates a new instance of type NewVirtualNetworkView
        /// </summary>
        public NewVirtualNetworkView()
        {
            // Initialize component
            InitializeComponent();
            // Set image
            Bitmap image = Commander.AssemblyResources.Resource.NewVirtualNetworkImage;
            // Transparency is set before the bitmap goes to pbImage, so the icon shows against the
            // Window background color this control uses.
            image.MakeTransparent();
            this.pbImage.Image = image;
            // Initialize fields to its default state
            InitializeDefaults();
        }
        #endregion

        #region Private methods        
        /// <summary>
        /// Initialize field to their default state
        /// </summary>
        private void InitializeDefaults()
        {
            // Set default network type
            this.rbutExternal.Checked = true;
            // Set name to default
            this.txtName.Text = Commander.AssemblyResources.Resource.DefaultNewVirtualNetworkName;
            // Update buttons
            this.AdjustButtons();
        }
        /// <summary>
        /// Enable or disable buttons depending on user input
        /// </summary>
        private void AdjustButtons()
        {
            // Only the length is checked: one character, even a space, enables Add, while an empty
            // box (length 0) disables it.
            this.butAdd.Enabled = (this.txtName.Text.Length > 0);
        }
        #endregion

        #region Event handlers
        /// <summary>
        /// Process name changed event
        /// </summary>
        /// <param name="sender">Sender</param>
        /// <param name="e">Event args</param>
        private void OnNameChanged(object sender, EventArgs e)
        {
            // InitializeComponent wires this handler to txtName.TextChanged, so the button state
            // follows typing and also the text reset done in InitializeDefaults.
            this.AdjustButtons();
        }
        /// <summary>
        /// Process add virtual network event
        /// </summary>
        /// <param name="sender">Sender</param>
        /// <param name="e">Event args</param>
        private void OnAddVirtualNetwork(object sender, EventArgs e)
        {
            // If any of the three references is null, the click does nothing and the user's input
            // stays in place; Manager is needed both to build the network and to list external
            // ports.
            if ((this.NetworkManager != null) && (this.NetworkManager.VirtualNetworkManager != null) && (this.NetworkManager.Manager != null))
            {
                // Create virtual network
                ManagementObjectModel.VirtualNetwork network = new ManagementObjectModel.VirtualNetwork(this.NetworkManager.Manager);
                // The connection type passed to the binding info below is External or Internal for
                // those buttons, and None when Private is chosen, since neither of the other two
                // is then checked.
                network.Name = this.txtName.Text;

                // Now panic... We need to find out a device to bind that network to
                // If user selected external network, we are pretty lucky because we 
                // have a physical device to bind network to
                // If any other network type is selected we need to provide a default logical device
                ManagementObjectModel.SwitchEthernetPort logicalDevice = null;
                // This flag mantains information about whether we found a device or
                // not
                bool found = false;
                // If user selected external network
                if (this.rbutExternal.Checked)
                {
                    // The port lookup runs only for External. For example, with three external
                    // adapters the one at index 0 is bound; with a null or empty list,
                    // logicalDevice stays null, found stays false, and the network is still added.
                    System.Collections.ObjectModel.ReadOnlyCollection<ManagementObjectModel.SwitchEthernetPort> ports = this.NetworkManager.Manager.GetExternalEthernetPortAdapters();
                    // If we have physical ports
                    if ((ports != null) && (ports.Count > 0))
                    {
                        // Use first port
                        logicalDevice = ports[0];
                        // We found it
                        found = true;
                    }
                }

                // Update bind info
                network.UpdateBindInfo(new LanreNo.Commander.ManagementObjectModel.VirtualNetwork.VirtualNetworkBindingInfo(/*The network*/network.Name,
                    /*Network type*/this.rbutExternal.Checked ? ManagementObjectModel.VPortConnectionType.External : (this.rbutInternal.Checked ? ManagementObjectModel.VPortConnectionType.Internal : ManagementObjectModel.VPortConnectionType.None),
                    /*Found device?*/found,
                    /*No VLAN*/(ushort)0,
                    /*Logical device*/ logicalDevice,
                    /*All physical devices*/null)
                );
                // Update status
                network.Status = LanreNo.Commander.ManagementObjectModel.DeviceStatus.Added;
                // Add virtual network
                ManagementObjectModel.VirtualNetwork newNetwork = this.NetworkManager.VirtualNetworkManager.AddVirtualNetwork(network);
                // If add network succeded
                if (newNetwork != null)
                {
                    // Navigate to it
                    this.NetworkManager.NavigateToItem<VirtualNetworkItem>(delegate(VirtualNetworkItem n)
                    {
                        // This compares references, so it matches only the item that wraps the
                        // exact object AddVirtualNetwork returned, not one that merely has the
                        // same name.
                        return (n.VirtualNetwork == newNetwork);
                    }
                    );
                }
                // Initialize defaults again
                this.InitializeDefaults();
            }
        }
        #endregion

        #region Dispose
        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            // A value of true means the call came from Dispose(); on the finalizer path (false),
            // managed components are not touched.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            // The base call still runs when components is null, so the child controls added in
            // InitializeComponent are released either way.
            base.Dispose(disposing);
        }
        #endregion

        #region Windows Form Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.lPrompt = new System.Windows.Forms.Label();
            this.pbImage = new System.Windows.Forms.PictureBox();
            this.lNetworkType = new System.Windows.Forms.Label();
            this.rbutExternal = new System.Windows.Forms.RadioButton();
            this.lExternalNetworkDescription = new System.Windows.Forms.Label();
            this.lInternalNetworkDescription = new System.Windows.Forms.Label();
            this.rbutInternal = new System.Windows.Forms.RadioButton();
            this.lPrivateNetworkDescription = new System.Windows.Forms.Label();
            this.rbutPrivate = new System.Windows.Forms.RadioButton();
            this.lName = new System.Windows.Forms.Label();
            this.txtName = new System.Windows.Forms.TextBox();
            this.butAdd = new System.Windows.Forms.Button();
            ((System.ComponentModel.ISupportInitialize)(this.pbImage)).BeginInit();
            this.SuspendLayout();
            // 
            // lPrompt
            // 
            this.lPrompt.AutoSize = true;
            this.lPrompt.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.lPrompt.Font = new System.Drawing.Font("Microsoft Sans Serif", 7.8F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lPrompt.Location = new System.Drawing.Point(44, 17);
            this.lPrompt.Name = "lPrompt";
            this.lPrompt.Size = new System.Drawing.Size(171, 17);
            this.lPrompt.TabIndex = 0;
            this.lPrompt.Text = "Create Virtual Network";
            // 
            // pbImage
            // 
            this.pbImage.Location = new System.Drawing.Point(10, 15);
            this.pbImage.Margin = new System.Windows.Forms.Padding(0);
            this.pbImage.Name = "pbImage";
            this.pbImage.Size = new System.Drawing.Size(20, 20);
            this.pbImage.SizeMode = System.Windows.Forms.PictureBoxSizeMode.AutoSize;
            this.pbImage.TabIndex = 5;
            this.pbImage.TabStop = false;
            // 
            // lNetworkType
            // 
            this.lNetworkType.AutoSize = true;
            this.lNetworkType.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.lNetworkType.Location = new System.Drawing.Point(10, 98);
            this.lNetworkType.Name = "lNetworkType";
            this.lNetworkType.Size = new System.Drawing.Size(325, 17);
            this.lNetworkType.TabIndex = 3;
            this.lNetworkType.Text = "Select a type of virtual network you want to create:";
            // 
            // rbutExternal
            // 
            this.rbutExternal.AutoSize = true;
            this.rbutExternal.Location = new System.Drawing.Point(13, 118);
            this.rbutExternal.Name = "rbutExternal";
            this.rbutExternal.Size = new System.Drawing.Size(80, 21);
            this.rbutExternal.TabIndex = 4;
            this.rbutExternal.TabStop = true;
            this.rbutExternal.Text = "External";
            this.rbutExternal.UseVisualStyleBackColor = true;
            // 
            // lExternalNetworkDescription
            // 
            this.lExternalNetworkDescription.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.lExternalNetworkDescription.AutoEllipsis = true;
            this.lExternalNetworkDescription.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.lExternalNetworkDescription.Location = new System.Drawing.Point(33, 142);
            this.lExternalNetworkDescription.MinimumSize = new System.Drawing.Size(403, 33);
            this.lExternalNetworkDescription.Name = "lExternalNetworkDescription";
            this.lExternalNetworkDescription.Size = new System.Drawing.Size(403, 33);
            this.lExternalNetworkDescription.TabIndex = 5;
            this.lExternalNetworkDescription.Text = "Virtual network binds to the physical network adapter so that virtual machines can" +
                " access a physical network.";
            // 
            // lInternalNetworkDescription
            // 
            this.lInternalNetworkDescription.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.lInternalNetworkDescription.AutoEllipsis = true;
            this.lInternalNetworkDescription.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.lInternalNetworkDescription.Location = new System.Drawing.Point(34, 204);
            this.lInternalNetworkDescription.MinimumSize = new System.Drawing.Size(403, 38);
            this.lInternalNetworkDescription.Name = "lInternalNetworkDescription";
            this.lInternalNetworkDescription.Size = new System.Drawing.Size(403, 38);
            this.lInternalNetworkDescription.TabIndex = 7;
            this.lInternalNetworkDescription.Text = "Virtual network can be used by the virtual machines and between the virtual machi" +
                "nes and the physical computer.";
            // 
            // rbutInternal
            // 
            this.rbutInternal.AutoSize = true;
            this.rbutInternal.Location = new System.Drawing.Point(14, 180);
            this.rbutInternal.Name = "rbutInternal";
            this.rbutInternal.Size = new System.Drawing.Size(76, 21);
            this.rbutInternal.TabIndex = 6;
            this.rbutInternal.TabStop = true;
            this.rbutInternal.Text = "Internal";
            this.rbutInternal.UseVisualStyleBackColor = true;
            // 
            // lPrivateNetworkDescription
            // 
            this.lPrivateNetworkDescription.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.lPrivateNetworkDescription.Location = new System.Drawing.Point(33, 266);
            this.lPrivateNetworkDescription.MinimumSize = new System.Drawing.Size(403, 27);
            this.lPrivateNetworkDescription.Name = "lPrivateNetworkDescription";
            this.lPrivateNetworkDescription.Size = new System.Drawing.Size(403, 27);
            this.lPrivateNetworkDescription.TabIndex = 9;
            this.lPrivateNetworkDescription.Text = "Virtual network can be used only by the virtual machines.";
            // 
            // rbutPrivate
            // 
            this.rbutPrivate.AutoSize = true;
            this.rbutPrivate.Location = new System.Drawing.Point(13, 242);
            this.rbutPrivate.Name = "rbutPrivate";
            this.rbutPrivate.Size = new System.Drawing.Size(73, 21);
            this.rbutPrivate.TabIndex = 8;
            this.rbutPrivate.TabStop = true;
            this.rbutPrivate.Text = "Private";
            this.rbutPrivate.UseVisualStyleBackColor = true;
            // 
            // lName
            // 
            this.lName.AutoSize = true;
            this.lName.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.lName.Location = new System.Drawing.Point(11, 50);
            this.lName.Name = "lName";
            this.lName.Size = new System.Drawing.Size(49, 17);
            this.lName.TabIndex = 1;
            this.lName.Text = "Name:";
            // 
            // txtName
            // 
            this.txtName.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.txtName.Location = new System.Drawing.Point(60, 47);
            this.txtName.Name = "txtName";
            this.txtName.Size = new System.Drawing.Size(377, 22);
            this.txtName.TabIndex = 2;
            this.txtName.TextChanged += new System.EventHandler(this.OnNameChanged);
            // 
            // butAdd
            // 
            this.butAdd.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.butAdd.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.butAdd.Location = new System.Drawing.Point(355, 300);
            this.butAdd.Name = "butAdd";
            this.butAdd.Size = new System.Drawing.Size(81, 28);
            this.butAdd.TabIndex = 10;
            this.butAdd.Text = "Add";
            this.butAdd.UseVisualStyleBackColor = true;
            this.butAdd.Click += new System.EventHandler(this.OnAddVirtualNetwork);
            // 
            // NewVirtualNetworkView
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.SystemColors.Window;
            this.Controls.Add(this.butAdd);
            this.Controls.Add(this.txtName);
            this.Controls.Add(this.lName);
            this.Controls.Add(this.lPrivateNetworkDescription);
            this.Controls.Add(this.rbutPrivate);
            this.Controls.Add(this.lInternalNetworkDescription);
            this.Controls.Add(this.rbutInternal);
            this.Controls.Add(this.lExternalNetworkDescription);
            this.Controls.Add(this.rbutExternal);
            this.Controls.Add(this.lNetworkType);
            this.Controls.Add(this.pbImage);
            this.Controls.Add(this.lPrompt);
            this.Margin = new System.Windows.Forms.Padding(0);
            this.Name = "NewVirtualNetworkView";
            this.Size = new System.Drawing.Size(450, 338);
            ((System.ComponentModel.ISupportInitialize)(this.pbImage)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion

        #region Fields
        /// <summary>
        /// Container for components
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.Label lPrompt;
        private System.Windows.Forms.PictureBox pbImage;
        private System.Windows.Forms.Label lNetworkType;
        /// <summary>
        /// This button is checked by default and is the only choice that triggers the external port
        /// lookup.
        /// </summary>
        private System.Windows.Forms.RadioButton rbutExternal;
        private System.Windows.Forms.Label lExternalNetworkDescription;
        private System.Windows.Forms.Label lInternalNetworkDescription;
        private System.Windows.Forms.RadioButton rbutInternal;
        private System.Windows.Forms.Label lPrivateNetworkDescription;
        /// <summary>
        /// This field is never read. Private is inferred when neither rbutExternal nor rbutInternal
        /// is checked.
        /// </summary>
        private System.Windows.Forms.RadioButton rbutPrivate;
        private System.Windows.Forms.Label lName;
        /// <summary>
        /// This text box's text becomes the network name, and its length controls whether butAdd is
        /// enabled.
        /// </summary>
        private System.Windows.Forms.TextBox txtName;
        /// <summary>
        /// This button's Click event runs OnAddVirtualNetwork, and AdjustButtons sets its Enabled
        /// state.
        /// </summary>
        private System.Windows.Forms.Button butAdd;
        #endregion
    }
}
