/*
 * Wizard page that collects how the primary host connects to a replica server: server name, port,
 * authentication mode (integrated or certificate), certificate thumbprint and the data compression
 * flag. OnLoad sets defaults, refuses guests with passthrough disks, and in reverse replication
 * shortens the wizard and fills the fields from the guest's current replication settings. Every
 * text change, radio toggle, certificate assignment and page activation goes through
 * UpdateControlsState, which decides whether the wizard may continue. RetrieveConfiguration
 * connects to the typed server, checks that it accepts replication from this host, and then fills
 * in the port, authentication mode and certificate.
 */
using System;
using System.Collections;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Security.Cryptography.X509Certificates;

using LanreNo.Commander.AssemblyResources;
using LanreNo.Commander.Controls;
using LanreNo.Commander.ManagementObjectModel;
using LanreNo.Diagnostic.ExceptionHandling;
using RalnoTor.UIExtensions.Wizards;

using Resource = LanreNo.Commander.AssemblyResources.Resource;

namespace LanreNo.Commander.Wizards.EnableReplication
{
    internal class SpecifyConnectionParameters : ReplicationWizardPage
    {
        #region Variables

        /// <summary>
        /// Thumbprint of the chosen certificate, or null when none is chosen. It is set by
        /// AssignCertificate and by the reverse-replication preset, and in certificate mode a
        /// non-empty value is what lets the wizard continue.
        /// </summary>
        string certificateThumbprint;
        /// <summary>
        /// Helper that lays out the certificate list columns. It stays null until the constructor
        /// has run InitializeComponent.
        /// </summary>
        ListViewHeader certificateHeader;

        private IContainer components;
        private Label lReplica;
        private Button butVerifyConfig;
        private TextBox txtLocation;
        private Label lDescription;
        private Label lPort;
        private TextBox txtPort;
        private RadioButton rbutUseCertificateAuthentication;
        private RadioButton rbutUseIntegratedAuthentication;
        private ListView lvCertificates;
        private Button butSelectCertificate;
        CheckBox chkCompressData;

        #endregion

        #region Constructor

        public SpecifyConnectionParameters()
        {
            this.Header = Resource.SpecifyReplicationConnectionParameters;

            InitializeComponent();

            // Four columns, one per resource string: issued to, issued by, expiration date and
            // intended purpose. Each item built in AssignCertificate fills them in that order.
            certificateHeader = new ListViewHeader(lvCertificates, new int[] { 2, 2, 2, 2 },
                new string[] { Resource.CertificateIssuedTo, Resource.CertificateIssuedBy, Resource.CertificateExpirationDate, Resource.CertificateIntendedPurpose });
            certificateHeader.InitializeListViewHeader();
            certificateHeader.AdjustColumnWidths();
        }

        #endregion

        #region Properties

        public String RecoveryConnection
        {
            get
            {
                // Raw server text. It is not trimmed or validated here, and after a successful
                // RetrieveConfiguration it holds the host's full DNS name.
                return this.txtLocation.Text;
            }
        }

        public UInt16 RecoveryConnectionPort
        {
            get
            {
                UInt16 port = 0;
                // TryParse leaves port at 0 when parsing fails, so "abc" or "70000" (above
                // UInt16.MaxValue) both come back as 0.
                UInt16.TryParse(txtPort.Text, out port);
                return port;
            }
        }

        public String Certificate
        {
            get
            {
                return this.certificateThumbprint;
            }
        }

        public ReplicationAuthentication AuthenticationType
        {
            get
            {
                // Any state other than the integrated radio being checked counts as certificate
                // authentication.
                return (this.rbutUseIntegratedAuthentication.Checked == true) ? ReplicationAuthentication.Integrated : ReplicationAuthentication.Certificate;
            }
        }

        public bool CommpressData
        {
            get
            {
                return chkCompressData.Checked;
            }
        }
        #endregion

        #region Events

        /// <summary>
        /// Re-evaluates whether the wizard can continue each time the page becomes active, since
        /// field values may have changed while the user was on other pages.
        /// </summary>
        protected override void OnPageActivated(WizardPageEvent e)
        {
            base.OnPageActivated(e);
            this.UpdateControlsState();
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // Set the default check box value to be Kerberos authentication.
            this.rbutUseIntegratedAuthentication.Checked = true;
            // Set the default check box value to be Compress data transfers over the network
            this.chkCompressData.Checked = true;
            // The defaults above are applied even when the page is loaded without a wizard or
            // settings. Everything below needs all three.
            if ((this.Wizard == null) || (this.Settings == null) || (this.Wizard.UIService == null))
                return;

            // Update the wizard, so the page switching effect is complete
            this.Wizard.Update();

            // The wait cursor is restored in the finally block, including on the early return
            // after the wizard is closed.
            Cursor oldCursor = this.Wizard.UIService.Cursor;
            this.Wizard.UIService.Cursor = Cursors.WaitCursor;
            try
            {
                // Passthrough disks are checked before any title or step changes are made. A guest
                // with one gets an error and the wizard is closed.
                GuestDefinition guestDefinition = new GuestDefinition(this.Manager, Settings.VirtualSystemId, Settings.VirtualSystemName);
                // don't allow replication of guests with passthrough disks.
                if (this.GuestHasPassthruDisks(guestDefinition))
                {
                    if (this.Wizard.UIService != null)
                    {
                        this.Wizard.UIService.ShowError(Resource.CannotReplicateVMWithPassthruDisks);
                    }
                    this.Wizard.Visible = false;
                    this.Wizard.Close();
                    return;
                }

                // Extended replication takes precedence over reverse replication when choosing the
                // title format. Otherwise the plain enable format is used.
                string formatString = (Settings.IsExtendedReplication == true) ? Resource.EnableExtendedReplicationFormat :
                    ((Settings.IsReverseReplicationSettings == true) ? Resource.EnableReverseReplicationFormat : Resource.EnableReplicationFormat);
                this.Wizard.Definition.Title = String.Format(formatString, Settings.VirtualSystemName);
                this.Wizard.Text = this.Wizard.Definition.Title;

                // For reverse replication we need to shorten the wizard and initialize it with the current settings.
                if (Settings.IsReverseReplicationSettings == true)
                {
                    // Reverse replication gets a shorter step list of three pages in place of the
                    // usual ones, passed to SetSteps with 1.
                    this.Wizard.SetSteps(1, new WizardPage[] { new ConfigureRecoveryHistory(), new ChooseInitialReplicationMethod(), new Summary() });

                    // Preset values from the currently defined setting
                    if (guestDefinition.ReplicationSettings != null)
                    {
                        // Copies the guest's existing connection settings into the wizard
                        // settings, so the fields below show the current configuration. When the
                        // guest has no replication settings, the existing wizard settings are used
                        // instead.
                        Settings.PrimaryConnection = guestDefinition.ReplicationSettings.PrimaryConnection;
                        Settings.RecoveryConnectionPort = guestDefinition.ReplicationSettings.RecoveryConnectionPort;
                        Settings.AuthenticationType = guestDefinition.ReplicationSettings.AuthenticationType;
                        Settings.CertificateThumbPrint = guestDefinition.ReplicationSettings.CertificateThumbPrint;
                    }

                    if (Settings.AuthenticationType == ReplicationAuthentication.Certificate)
                    {
                        rbutUseCertificateAuthentication.Checked = true;
                        // set the certificate settings
                        if (!String.IsNullOrEmpty(Settings.CertificateThumbPrint))
                        {
                            // The thumbprint is stored even if the lookup below returns null. In
                            // that case the list stays empty, but the thumbprint still satisfies
                            // the continue check.
                            this.certificateThumbprint = Settings.CertificateThumbPrint;
                            CertificateUtils certificateUtils = new CertificateUtils(this.Manager);
                            X509Certificate2 certificate = certificateUtils.GetCertificateFromThumbprint(this.certificateThumbprint);
                            if (certificate != null)
                            {
                                this.AssignCertificate(certificate);
                            }
                        }
                    }
                    
                    // Setting these text boxes raises their TextChanged handlers, which call
                    // UpdateControlsState again.
                    this.txtPort.Text = Settings.RecoveryConnectionPort.ToString();
                    this.txtLocation.Text = Settings.PrimaryConnection;

                    this.lDescription.Text = Resource.EnableReverseReplicationWizardConnectionParametesPrompt;
                }
                else
                    this.lDescription.Text = Resource.EnableReplicationWizardConnectionParametesPrompt;
            }
            catch (Exception ee)
            {
                // The exception is rethrown only when HandleException returns true. Otherwise the
                // load ends quietly with whatever state was reached.
                if (ExceptionPolicy.HandleException(ee)) throw;
            }
            finally
            {
                this.Wizard.UIService.Cursor = oldCursor;
            }
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            // SizeChanged can fire while InitializeComponent sets the control's size, before the
            // header exists, hence the null check.
            if (certificateHeader != null)
            {
                certificateHeader.AdjustColumnWidths();
            }
        }

        private bool GuestHasPassthruDisks(GuestDefinition guestDefinition)
        {
            if (guestDefinition == null)
            {
                return false;
            }
            // A guest counts as having passthrough disks if any IDE or SCSI controller holds one.
            // A null guest counts as having none.
            if (FindPassthru(guestDefinition.IDEControllers) || FindPassthru(guestDefinition.SCSIControllers))
            {
                return true;
            }

            return false;
        }

        private static bool FindPassthru(LanreNo.Commander.ManagementObjectModel.Controller[] controllers)
        {
            if (controllers == null || controllers.Length == 0)
            {
                return false;
            }
            // A controller matches when its Disks contain a GuestHardDiskDrive whose
            // IsPhysicalDisk is true. Controllers or disk lists that are null are skipped rather
            // than dereferenced.
            var found = controllers.FirstOrDefault(c => c.Disks != null && c.Disks.FirstOrDefault(d => d is GuestHardDiskDrive && d.IsPhysicalDisk) != null);

            return found != null;
        }

        private static int GetPortValue(string text)
        {
            ushort port;
            // Returns -1 for text that is not a valid ushort. For example, "443" gives 443, "abc"
            // gives -1 and "70000" gives -1 (overflow), while "0" gives 0 and is rejected by the
            // caller's > 0 test.
            if (ushort.TryParse(text, out port))
            {
                return port;
            }
            return -1;
        }

        private void UpdateControlsState()
        {
            if (this.Wizard == null)
                return;

            bool allowContinue = false;
            // Continuing needs a non-empty server name and a port from 1 to 65535. In addition,
            // either integrated authentication must be selected or a thumbprint must be present.
            if ((txtLocation.Text.Length > 0) && (SpecifyConnectionParameters.GetPortValue(txtPort.Text) > 0))
            {
                if ((this.rbutUseIntegratedAuthentication.Checked == true) || (String.IsNullOrEmpty(this.certificateThumbprint) == false))
                {
                    allowContinue = true;
                }
            }
            this.Wizard.SetCanContinue(allowContinue, allowContinue);

            // The certificate list and select button are usable only in certificate mode. Retrieve
            // Configuration only needs a server name.
            bool enableControls = rbutUseCertificateAuthentication.Checked;

            lvCertificates.Enabled = enableControls;
            butSelectCertificate.Enabled = enableControls;
            butVerifyConfig.Enabled = (txtLocation.Text.Length > 0);
        }

        private static String GetThumbprint(X509Certificate2 certificate)
        {
            if (certificate != null)
            {
                // Returns null for a null certificate, so AssignCertificate(null) clears both the
                // thumbprint and the list.
                return certificate.Thumbprint;
            }
            return null;
        }

        private void AssignCertificate(X509Certificate2 certificate)
        {
            this.certificateThumbprint = SpecifyConnectionParameters.GetThumbprint(certificate);

            // Builds a single row whose four cells match the column order set up in the
            // constructor.
            ListViewItem item = (certificate == null ? null :
                new ListViewItem(new String[] { CertificateUtils.ExtractName(certificate.Subject), CertificateUtils.ExtractName(certificate.Issuer), certificate.GetExpirationDateString(), CertificateUtils.GetExtendedUsage(certificate) }));

            // The list never holds more than one certificate: it is cleared before the new row is
            // added.
            lvCertificates.BeginUpdate();
            lvCertificates.Items.Clear();
            if (item != null)
            {
                lvCertificates.Items.Add(item);
            }
            lvCertificates.EndUpdate();

            // Re-checks continue permission, because the thumbprint has just changed.
            this.UpdateControlsState();
        }

        private void RetrieveConfiguration()
        {
            // Nothing is retrieved until a server name is typed. The button is also disabled in
            // that state by UpdateControlsState.
            if ((this.Wizard == null) || (this.Wizard.UIService == null) || (txtLocation.Text.Length == 0))
                return;

            Cursor oldCursor = this.Wizard.UIService.Cursor;
            this.Wizard.UIService.Cursor = Cursors.WaitCursor;
            try
            {
                // Connects to the typed server. The using block disposes the connection on every
                // return path, including the early error returns.
                using (HyperVManager manager = new HyperVManager(txtLocation.Text, null, null))
                {
                    // Refuses the host this wizard is managing, compared by HostId.
                    if (manager.HostId == this.Manager.HostId)
                    {
                        this.ShowErrors(Resource.ReplicationIsNotAllowedToSameHost);
                        return;
                    }

                    if (manager.IsServer == false)
                    {
                        this.ShowErrors(Resource.ReplicationIsNotEnabled);
                        return;
                    }

                    // Keys name the replication service properties to fetch. RecoveryServerEnabled
                    // is later cast straight to bool, so it must hold a boxed bool after the call;
                    // any cast failure lands in the catch below.
                    Hashtable properties = new Hashtable();
                    properties.Add("RecoveryServerEnabled", false);
                    properties.Add("AllowedAuthenticationType", 0);
                    properties.Add("HttpPort", 0);
                    properties.Add("HttpsPort", 0);
                    properties.Add("CertificateThumbPrint", null);

                    if (manager.GetReplicationServiceSetting(properties) == false)
                    {
                        this.ShowErrors(Resource.FailedToObtainReplicationConfiguration);
                        return;
                    }

                    if ((bool)properties["RecoveryServerEnabled"] == false)
                    {
                        this.ShowErrors(Resource.ReplicationIsNotEnabled);
                        return;
                    }

                    ReadOnlyCollection<ReplicationAuthorizationSetting> settings = manager.GetReplicationAuthorizationSettings();
                    if (settings == null)
                    {
                        this.ShowErrors(Resource.ReplicationIsNotEnabled);
                        return;
                    }

                    // Check the settings provided match the primary guest.
                    if (Settings.Manager.IsHostAllowed(settings) == false)
                    {
                        this.ShowErrors(Resource.ReplicationIsNotEnabled);
                        return;
                    }

                    // Replaces the typed name with the host's full DNS name. This raises
                    // OnLocationChanged.
                    txtLocation.Text = manager.GetFullDNSName();

                    // Extract the first listener of the proper type
                    UInt16 authenticationType = Utils.GetPropertyValue<UInt16>(properties, "AllowedAuthenticationType");
                    // AllowedAuthenticationType is a bit set, so both flags can be true at once.
                    // In that case integrated is preferred whenever HttpPort is non-empty.
                    bool enableIntegratedAuthentication = (authenticationType & (int)ReplicationAuthentication.Integrated) != 0;         // Kerberos authentication type
                    bool enableCertificateAuthentication = (authenticationType & (int)ReplicationAuthentication.Certificate) != 0;     // Certificate authentication type

                    string port = null;
                    if (enableIntegratedAuthentication == true)
                    {
                        port = Utils.GetPropertyValue<string>(properties, "HttpPort");
                    }
                    // Falls back to certificate mode only when no HTTP port was found. If
                    // HttpsPort is empty too, neither mode is selected and the port stays null.
                    if (String.IsNullOrEmpty(port) == true)
                    {
                        // if the port number for the authentication mechanism is not specified, skip setting it
                        // and configure the remaining fields if possible.
                        if (enableCertificateAuthentication == true)
                        {
                            // if the port number is not defined and we have enabled the integrated authentication
                            // as the default for the replication, we need to configure HTTPS and certificate thumbprint
                            enableIntegratedAuthentication = false;
                            port = Utils.GetPropertyValue<string>(properties, "HttpsPort");
                            // If the port for https is not defined, disabled it is a viable choice
                            if (String.IsNullOrEmpty(port) == true)
                            {
                                enableCertificateAuthentication = false;
                            }
                        }
                    }

                    // The certificate is looked up on the replica host by its configured
                    // thumbprint. If it is not found, the current certificate selection is left
                    // unchanged.
                    if (enableCertificateAuthentication == true)
                    {
                        CertificateUtils utils = new CertificateUtils(manager);
                        X509Certificate2 certificate = utils.GetCertificateFromThumbprint(Utils.GetPropertyValue<string>(properties, "CertificateThumbPrint"));
                        if (certificate != null)
                        {
                            this.AssignCertificate(certificate);
                        }
                    }

                    // A null port becomes an empty box, which GetPortValue turns into -1, so the
                    // wizard cannot continue until a port is typed.
                    txtPort.Text = port ?? String.Empty;
                    // If neither flag survived, the radio buttons keep whatever state they already
                    // had.
                    if (enableIntegratedAuthentication == true)
                    {
                        rbutUseIntegratedAuthentication.Checked = true;
                    }
                    else if (enableCertificateAuthentication == true)
                    {
                        rbutUseCertificateAuthentication.Checked = true;
                    }
                }
            }
            catch (Exception ee)
            {
                // The return value of HandleException is ignored here. The error is always shown
                // on the page and never rethrown.
                ExceptionPolicy.HandleException(ee);
                this.ShowErrorsFromException(ee);
            }
            finally
            {
                // Restores the cursor saved before the wait cursor was set, whether the method
                // returned early, finished or caught an exception.
                this.Wizard.UIService.Cursor = oldCursor;
            }
        }

        private void OnLocationChanged(object sender, EventArgs e)
        {
            this.UpdateControlsState();
        }

        private void OnPortChanged(object sender, EventArgs e)
        {
            this.UpdateControlsState();
        }

        private void OnAuthenticationMethodChanged(object sender, EventArgs e)
        {
            this.UpdateControlsState();
        }

        private void OnSelectCertificate(object sender, EventArgs e)
        {
            // Without a manager there is no certificate store to pick from, so the click does
            // nothing.
            if (this.Manager == null)
                return;

            CertificateUtils utils = new CertificateUtils(this.Manager);

            // The page handle is passed as the owner window for the selection dialog. Cancelling
            // returns null and leaves the current certificate in place.
            X509Certificate2 certificate = utils.SelectCertificate(this.Handle);
            if (certificate == null)
                return;

            this.AssignCertificate(certificate);
        }

        private void OnVerifyConfiguration(object sender, EventArgs e)
        {
            // The Retrieve Configuration button runs the full remote check and fills in the
            // fields.
            this.RetrieveConfiguration();
        }
        #endregion

        #region Windows Designer Generated Code

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.lReplica = new System.Windows.Forms.Label();
            this.butVerifyConfig = new System.Windows.Forms.Button();
            this.txtLocation = new System.Windows.Forms.TextBox();
            this.lDescription = new System.Windows.Forms.Label();
            this.lPort = new System.Windows.Forms.Label();
            this.txtPort = new System.Windows.Forms.TextBox();
            this.rbutUseCertificateAuthentication = new System.Windows.Forms.RadioButton();
            this.rbutUseIntegratedAuthentication = new System.Windows.Forms.RadioButton();
            this.lvCertificates = new System.Windows.Forms.ListView();
            this.butSelectCertificate = new System.Windows.Forms.Button();
            this.chkCompressData = new System.Windows.Forms.CheckBox();
            this.SuspendLayout();
            // 
            // lReplica
            // 
            this.lReplica.AutoSize = true;
            this.lReplica.Location = new System.Drawing.Point(10, 52);
            this.lReplica.Margin = new System.Windows.Forms.Padding(0);
            this.lReplica.Name = "lReplica";
            this.lReplica.Size = new System.Drawing.Size(103, 18);
            this.lReplica.TabIndex = 1;
            this.lReplica.Text = "Replica server:";
            // 
            // butVerifyConfig
            // 
            this.butVerifyConfig.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.butVerifyConfig.Location = new System.Drawing.Point(392, 48);
            this.butVerifyConfig.Name = "butVerifyConfig";
            this.butVerifyConfig.Size = new System.Drawing.Size(166, 26);
            this.butVerifyConfig.TabIndex = 3;
            this.butVerifyConfig.Text = "Retrieve Configuration";
            this.butVerifyConfig.UseVisualStyleBackColor = true;
            this.butVerifyConfig.Click += new System.EventHandler(this.OnVerifyConfiguration);
            // 
            // txtLocation
            // 
            this.txtLocation.Location = new System.Drawing.Point(116, 48);
            this.txtLocation.Name = "txtLocation";
            this.txtLocation.Size = new System.Drawing.Size(270, 26);
            this.txtLocation.TabIndex = 2;
            this.txtLocation.TextChanged += new System.EventHandler(this.OnLocationChanged);
            // 
            // lDescription
            // 
            this.lDescription.AutoSize = true;
            this.lDescription.Location = new System.Drawing.Point(10, 20);
            this.lDescription.Margin = new System.Windows.Forms.Padding(0);
            this.lDescription.Name = "lDescription";
            this.lDescription.Size = new System.Drawing.Size(459, 18);
            this.lDescription.TabIndex = 0;
            this.lDescription.Text = "Specify the connection parameters for replicating this virtual machine.";
            // 
            // lPort
            // 
            this.lPort.AutoSize = true;
            this.lPort.Location = new System.Drawing.Point(10, 88);
            this.lPort.Margin = new System.Windows.Forms.Padding(0);
            this.lPort.Name = "lPort";
            this.lPort.Size = new System.Drawing.Size(39, 18);
            this.lPort.TabIndex = 4;
            this.lPort.Text = "Port:";
            // 
            // txtPort
            // 
            this.txtPort.Location = new System.Drawing.Point(116, 84);
            this.txtPort.Name = "txtPort";
            this.txtPort.Size = new System.Drawing.Size(57, 26);
            this.txtPort.TabIndex = 5;
            this.txtPort.TextChanged += new System.EventHandler(this.OnPortChanged);
            // 
            // rbutUseCertificateAuthentication
            // 
            this.rbutUseCertificateAuthentication.AutoSize = true;
            this.rbutUseCertificateAuthentication.Location = new System.Drawing.Point(10, 152);
            this.rbutUseCertificateAuthentication.Name = "rbutUseCertificateAuthentication";
            this.rbutUseCertificateAuthentication.Size = new System.Drawing.Size(323, 22);
            this.rbutUseCertificateAuthentication.TabIndex = 7;
            this.rbutUseCertificateAuthentication.TabStop = true;
            this.rbutUseCertificateAuthentication.Text = "Use certificate-based authentication (HTTPS)";
            this.rbutUseCertificateAuthentication.UseVisualStyleBackColor = true;
            this.rbutUseCertificateAuthentication.CheckedChanged += new System.EventHandler(this.OnAuthenticationMethodChanged);
            // 
            // rbutUseIntegratedAuthentication
            // 
            this.rbutUseIntegratedAuthentication.AutoSize = true;
            this.rbutUseIntegratedAuthentication.Location = new System.Drawing.Point(10, 120);
            this.rbutUseIntegratedAuthentication.Name = "rbutUseIntegratedAuthentication";
            this.rbutUseIntegratedAuthentication.Size = new System.Drawing.Size(340, 22);
            this.rbutUseIntegratedAuthentication.TabIndex = 6;
            this.rbutUseIntegratedAuthentication.TabStop = true;
            this.rbutUseIntegratedAuthentication.Text = "Use Integrated Windows authentication (HTTP)";
            this.rbutUseIntegratedAuthentication.UseVisualStyleBackColor = true;
            this.rbutUseIntegratedAuthentication.CheckedChanged += new System.EventHandler(this.OnAuthenticationMethodChanged);
            // 
            // lvCertificates
            // 
            this.lvCertificates.FullRowSelect = true;
            this.lvCertificates.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.Nonclickable;
            this.lvCertificates.Location = new System.Drawing.Point(39, 184);
            this.lvCertificates.MultiSelect = false;
            this.lvCertificates.Name = "lvCertificates";
            this.lvCertificates.Size = new System.Drawing.Size(519, 77);
            this.lvCertificates.TabIndex = 8;
            this.lvCertificates.UseCompatibleStateImageBehavior = false;
            this.lvCertificates.View = System.Windows.Forms.View.Details;
            // 
            // butSelectCertificate
            // 
            this.butSelectCertificate.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.butSelectCertificate.Location = new System.Drawing.Point(392, 271);
            this.butSelectCertificate.Name = "butSelectCertificate";
            this.butSelectCertificate.Size = new System.Drawing.Size(166, 26);
            this.butSelectCertificate.TabIndex = 9;
            this.butSelectCertificate.Text = "Select Certificate...";
            this.butSelectCertificate.UseVisualStyleBackColor = true;
            this.butSelectCertificate.Click += new System.EventHandler(this.OnSelectCertificate);
            // 
            // chkCompressData
            // 
            this.chkCompressData.AutoSize = true;
            this.chkCompressData.Location = new System.Drawing.Point(10, 307);
            this.chkCompressData.Name = "chkCompressData";
            this.chkCompressData.Size = new System.Drawing.Size(395, 22);
            this.chkCompressData.TabIndex = 10;
            this.chkCompressData.Text = "Compress the data that is transmitted over the network";
            this.chkCompressData.UseVisualStyleBackColor = true;
            // 
            // SpecifyConnectionParameters
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(120F, 120F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.Controls.Add(this.chkCompressData);
            this.Controls.Add(this.butSelectCertificate);
            this.Controls.Add(this.lvCertificates);
            this.Controls.Add(this.rbutUseCertificateAuthentication);
            this.Controls.Add(this.rbutUseIntegratedAuthentication);
            this.Controls.Add(this.txtPort);
            this.Controls.Add(this.lPort);
            this.Controls.Add(this.lReplica);
            this.Controls.Add(this.butVerifyConfig);
            this.Controls.Add(this.txtLocation);
            this.Controls.Add(this.lDescription);
            this.Font = new System.Drawing.Font("Tahoma", 9F);
            this.Name = "SpecifyConnectionParameters";
            this.Size = new System.Drawing.Size(578, 400);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion
    }
}
