/*
 * A user control that shows and edits a monitor configuration's warning and error alert actions
 * and its mail notification settings. On load it copies the configuration into the controls while
 * change notifications are ignored, then sets whether the credential boxes are enabled. After
 * that, every control change goes through OnConfigChanged, which rebuilds all settings from the
 * controls and writes them back. The authentication checkbox first goes through
 * OnRequiresAuthenticationChanged, which adjusts the credential boxes before saving.
 * MonitorConfiguration and CloseToCancel come from the base class.
 */
using System;
using System.Windows.Forms;
using LanreNo.Commander.Extendibility.Monitor;

namespace LanreNo.Commander.Controls.Monitor
{
	/// <summary>
	/// Edits alert actions and SMTP settings, writing each control change straight into the monitor
	/// configuration.
	/// </summary>
	internal class ActionsConfigurator : MonitorSettingConfigurator
	{
		/// <summary>
		/// True only while InitializeFromConfig fills the controls. While it is true,
		/// OnConfigChanged returns at once, but AdjustAuthenticationControls still runs.
		/// </summary>
		private bool ignoreNotifications;
		private TabControl tabControl;
		private TabPage tabWarnings;
		private CheckBox chkSendWarningEMail;
		private CheckBox chkPostWarningEventLog;
		private Label lHostMonitorView;
		private TabPage tabErrors;
		private CheckBox chkSendErrorEMail;
		private CheckBox chkPostErrorEventLog;
		private Label lErrorAlertAction;
		private TabPage tabEmail;
		private TextBox txtReceipients;
		private Label lSendTo;
		private TextBox txSMTPServerAddress;
		private Label lSMPTServer;
		private CheckBox chkEnableSSL;
		private TextBox txtPassword;
		private Label lPassword;
		private TextBox txtUserName;
		private Label lUserName;
		private CheckBox chkRequiresAuthentication;
		private TextBox txtSender;
		private Label lSender;
		private TextBox txtPort;
		private Label lPort;

		public ActionsConfigurator()
		{
			this.InitializeComponent();
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}
		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);
			this.InitializeFromConfig();
			// Runs after loading so the credential boxes are enabled to match the loaded checkbox.
			this.AdjustAuthenticationControls();
		}
		/// <summary>
		/// Every assignment here raises CheckedChanged or TextChanged. The flag stays set until the
		/// end so OnConfigChanged does not save a half-loaded form.
		/// </summary>
		private void InitializeFromConfig()
		{
			// Returning here also skips the port default below, so with no configuration the port
			// box stays empty.
			if (this.MonitorConfiguration == null) return;
			this.ignoreNotifications = true;
			// Each box is checked only when its bit is set in the flags. For example,
			// WarningActions of CreateEvent | SendEMail checks both warning boxes.
			this.chkPostWarningEventLog.Checked = ((this.MonitorConfiguration.WarningActions & AlertActions.CreateEvent) == AlertActions.CreateEvent);
			this.chkSendWarningEMail.Checked = ((this.MonitorConfiguration.WarningActions & AlertActions.SendEMail) == AlertActions.SendEMail);
			this.chkPostErrorEventLog.Checked = ((this.MonitorConfiguration.ErrorActions & AlertActions.CreateEvent) == AlertActions.CreateEvent);
			this.chkSendErrorEMail.Checked = ((this.MonitorConfiguration.ErrorActions & AlertActions.SendEMail) == AlertActions.SendEMail);
			if (this.MonitorConfiguration.MailNotificationConfig != null)
			{
				this.txSMTPServerAddress.Text = this.MonitorConfiguration.MailNotificationConfig.Address;
				this.txtPort.Text = this.MonitorConfiguration.MailNotificationConfig.Port.ToString();
				// This assignment fires OnRequiresAuthenticationChanged. That handler clears and
				// disables the credential boxes when the value is false, then calls
				// OnConfigChanged, which returns because the flag is set.
				this.chkRequiresAuthentication.Checked = this.MonitorConfiguration.MailNotificationConfig.RequiresAuthentication;
				// Credentials are shown only when authentication is required; otherwise the boxes
				// stay empty.
				if (this.chkRequiresAuthentication.Checked)
				{
					this.txtUserName.Text = this.MonitorConfiguration.MailNotificationConfig.UserName;
					this.txtPassword.Text = this.MonitorConfiguration.MailNotificationConfig.Password;
				}
				this.chkEnableSSL.Checked = this.MonitorConfiguration.MailNotificationConfig.SSL;
				this.txtSender.Text = this.MonitorConfiguration.MailNotificationConfig.Sender;
				this.txtReceipients.Text = this.MonitorConfiguration.MailNotificationConfig.Recipients;
			}
			// With no mail settings the port box starts at 25. The flag is still set, so this
			// default is not saved until another change.
			if (this.txtPort.Text.Length == 0)
			{
				this.txtPort.Text = "25";
			}
			this.ignoreNotifications = false;
		}
		/// <summary>
		/// Clearing the boxes raises TextChanged, so OnConfigChanged can run once for each cleared
		/// box before the caller's own save.
		/// </summary>
		private void AdjustAuthenticationControls()
		{
			if (this.chkRequiresAuthentication.Checked)
			{
				this.txtUserName.Enabled = true;
				this.txtPassword.Enabled = true;
			}
			else
			{
				this.txtUserName.Enabled = false;
				this.txtPassword.Enabled = false;
				this.txtUserName.Clear();
				this.txtPassword.Clear();
			}
		}
		/// <summary>
		/// Rebuilds all settings from every control on any single change, so all controls share
		/// this one handler.
		/// </summary>
		private void OnConfigChanged(object sender, EventArgs e)
		{
			// Changes made while loading are dropped here, as are all changes when no
			// configuration is attached.
			if (this.ignoreNotifications || this.MonitorConfiguration == null) return;
			AlertActions actions = AlertActions.None;
			// Each group starts at None; with both boxes checked it becomes CreateEvent |
			// SendEMail.
			if (this.chkPostWarningEventLog.Checked) actions = AlertActions.CreateEvent;
			if (this.chkSendWarningEMail.Checked) actions |= AlertActions.SendEMail;
			this.MonitorConfiguration.WarningActions = actions;

			actions = AlertActions.None;
			if (this.chkPostErrorEventLog.Checked) actions = AlertActions.CreateEvent;
			if (this.chkSendErrorEMail.Checked) actions |= AlertActions.SendEMail;
			this.MonitorConfiguration.ErrorActions = actions;

			// Any edit, even to an action checkbox, creates a mail configuration if none exists
			// and fills it from the current boxes.
			if (this.MonitorConfiguration.MailNotificationConfig == null) 
				this.MonitorConfiguration.MailNotificationConfig = new MailNotificationConfiguration();
			this.MonitorConfiguration.MailNotificationConfig.Address = this.txSMTPServerAddress.Text;
			short port;
			// Empty or non-numeric text is stored as port 25.
			if (!Int16.TryParse(this.txtPort.Text, out port)) port = 25;
			this.MonitorConfiguration.MailNotificationConfig.Port = port;
			this.MonitorConfiguration.MailNotificationConfig.RequiresAuthentication = this.chkRequiresAuthentication.Checked;
			if (this.MonitorConfiguration.MailNotificationConfig.RequiresAuthentication)
			{
				this.MonitorConfiguration.MailNotificationConfig.UserName = this.txtUserName.Text;
				this.MonitorConfiguration.MailNotificationConfig.Password = this.txtPassword.Text;
			}
			else
			{
				// Without authentication, no user name or password is kept in the configuration.
				this.MonitorConfiguration.MailNotificationConfig.UserName = null;
				this.MonitorConfiguration.MailNotificationConfig.Password = null;
			}
			this.MonitorConfiguration.MailNotificationConfig.SSL = this.chkEnableSSL.Checked;
			this.MonitorConfiguration.MailNotificationConfig.Sender = this.txtSender.Text;
			this.MonitorConfiguration.MailNotificationConfig.Recipients = this.txtReceipients.Text;
			// Called only after every field of the configuration has been written for this change.
			this.CloseToCancel();
		}

		private void OnRequiresAuthenticationChanged(object sender, EventArgs e)
		{
			// Clear and disable the boxes before saving, so the saved state matches what is shown.
			this.AdjustAuthenticationControls();
			this.OnConfigChanged(sender, e);
		}

		#region Generated by the Designer
		private System.ComponentModel.IContainer components = null;

		/// <summary>
		/// Builds three tabs: warning actions, error actions and mail settings. Each checkbox and
		/// text box is wired to OnConfigChanged, except the authentication checkbox, which is wired
		/// to OnRequiresAuthenticationChanged. The password box masks its text, and the recipients
		/// box is multiline with a vertical scroll bar.
		/// </summary>
		private void InitializeComponent()
		{
			this.tabControl = new System.Windows.Forms.TabControl();
			this.tabWarnings = new System.Windows.Forms.TabPage();
			this.chkSendWarningEMail = new System.Windows.Forms.CheckBox();
			this.chkPostWarningEventLog = new System.Windows.Forms.CheckBox();
			this.lHostMonitorView = new System.Windows.Forms.Label();
			this.tabErrors = new System.Windows.Forms.TabPage();
			this.chkSendErrorEMail = new System.Windows.Forms.CheckBox();
			this.chkPostErrorEventLog = new System.Windows.Forms.CheckBox();
			this.lErrorAlertAction = new System.Windows.Forms.Label();
			this.tabEmail = new System.Windows.Forms.TabPage();
			this.chkEnableSSL = new System.Windows.Forms.CheckBox();
			this.txtPassword = new System.Windows.Forms.TextBox();
			this.lPassword = new System.Windows.Forms.Label();
			this.txtUserName = new System.Windows.Forms.TextBox();
			this.lUserName = new System.Windows.Forms.Label();
			this.chkRequiresAuthentication = new System.Windows.Forms.CheckBox();
			this.txtSender = new System.Windows.Forms.TextBox();
			this.lSender = new System.Windows.Forms.Label();
			this.txtPort = new System.Windows.Forms.TextBox();
			this.lPort = new System.Windows.Forms.Label();
			this.txtReceipients = new System.Windows.Forms.TextBox();
			this.lSendTo = new System.Windows.Forms.Label();
			this.txSMTPServerAddress = new System.Windows.Forms.TextBox();
			this.lSMPTServer = new System.Windows.Forms.Label();

			this.tabControl.SuspendLayout();
			this.tabWarnings.SuspendLayout();
			this.tabErrors.SuspendLayout();
			this.tabEmail.SuspendLayout();
			this.SuspendLayout();

			this.tabControl.Controls.Add(this.tabWarnings);
			this.tabControl.Controls.Add(this.tabErrors);
			this.tabControl.Controls.Add(this.tabEmail);
			this.tabControl.Dock = System.Windows.Forms.DockStyle.Fill;
			this.tabControl.Location = new System.Drawing.Point(0, 0);
			this.tabControl.Margin = new System.Windows.Forms.Padding(0);
			this.tabControl.Name = "tabControl";
			this.tabControl.SelectedIndex = 0;
			this.tabControl.Size = new System.Drawing.Size(367, 280);
			this.tabControl.TabIndex = 0;

			this.tabWarnings.Controls.Add(this.chkSendWarningEMail);
			this.tabWarnings.Controls.Add(this.chkPostWarningEventLog);
			this.tabWarnings.Controls.Add(this.lHostMonitorView);
			this.tabWarnings.Location = new System.Drawing.Point(4, 25);
			this.tabWarnings.Margin = new System.Windows.Forms.Padding(0);
			this.tabWarnings.Name = "tabWarnings";
			this.tabWarnings.Size = new System.Drawing.Size(359, 251);
			this.tabWarnings.TabIndex = 0;
			this.tabWarnings.Text = "Warnings";
			this.tabWarnings.UseVisualStyleBackColor = true;

			this.chkSendWarningEMail.AutoSize = true;
			this.chkSendWarningEMail.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.chkSendWarningEMail.Location = new System.Drawing.Point(34, 65);
			this.chkSendWarningEMail.Margin = new System.Windows.Forms.Padding(0);
			this.chkSendWarningEMail.Name = "chkSendWarningEMail";
			this.chkSendWarningEMail.Size = new System.Drawing.Size(169, 22);
			this.chkSendWarningEMail.TabIndex = 2;
			this.chkSendWarningEMail.Text = "Send e-mail message";
			this.chkSendWarningEMail.UseVisualStyleBackColor = true;
			this.chkSendWarningEMail.CheckedChanged += new System.EventHandler(this.OnConfigChanged);

			this.chkPostWarningEventLog.AutoSize = true;
			this.chkPostWarningEventLog.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.chkPostWarningEventLog.Location = new System.Drawing.Point(34, 38);
			this.chkPostWarningEventLog.Margin = new System.Windows.Forms.Padding(0);
			this.chkPostWarningEventLog.Name = "chkPostWarningEventLog";
			this.chkPostWarningEventLog.Size = new System.Drawing.Size(294, 22);
			this.chkPostWarningEventLog.TabIndex = 1;
			this.chkPostWarningEventLog.Text = "&Create event in the Application Event Log";
			this.chkPostWarningEventLog.UseVisualStyleBackColor = true;
			this.chkPostWarningEventLog.CheckedChanged += new System.EventHandler(this.OnConfigChanged);

			this.lHostMonitorView.AutoSize = true;
			this.lHostMonitorView.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this.lHostMonitorView.Font = new System.Drawing.Font("Microsoft Sans Serif", 7.8f, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.lHostMonitorView.Location = new System.Drawing.Point(16, 16);
			this.lHostMonitorView.Name = "lHostMonitorView";
			this.lHostMonitorView.Size = new System.Drawing.Size(165, 17);
			this.lHostMonitorView.TabIndex = 0;
			this.lHostMonitorView.Text = "Warning Alert Actions";

			this.tabErrors.Controls.Add(this.chkSendErrorEMail);
			this.tabErrors.Controls.Add(this.chkPostErrorEventLog);
			this.tabErrors.Controls.Add(this.lErrorAlertAction);
			this.tabErrors.Location = new System.Drawing.Point(4, 25);
			this.tabErrors.Margin = new System.Windows.Forms.Padding(0);
			this.tabErrors.Name = "tabErrors";
			this.tabErrors.Size = new System.Drawing.Size(359, 251);
			this.tabErrors.TabIndex = 1;
			this.tabErrors.Text = "Errors";
			this.tabErrors.UseVisualStyleBackColor = true;

			this.chkSendErrorEMail.AutoSize = true;
			this.chkSendErrorEMail.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.chkSendErrorEMail.Location = new System.Drawing.Point(34, 65);
			this.chkSendErrorEMail.Margin = new System.Windows.Forms.Padding(0);
			this.chkSendErrorEMail.Name = "chkSendErrorEMail";
			this.chkSendErrorEMail.Size = new System.Drawing.Size(169, 22);
			this.chkSendErrorEMail.TabIndex = 2;
			this.chkSendErrorEMail.Text = "Send e-mail message";
			this.chkSendErrorEMail.UseVisualStyleBackColor = true;
			this.chkSendErrorEMail.CheckedChanged += new System.EventHandler(this.OnConfigChanged);

			this.chkPostErrorEventLog.AutoSize = true;
			this.chkPostErrorEventLog.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.chkPostErrorEventLog.Location = new System.Drawing.Point(34, 38);
			this.chkPostErrorEventLog.Margin = new System.Windows.Forms.Padding(0);
			this.chkPostErrorEventLog.Name = "chkPostErrorEventLog";
			this.chkPostErrorEventLog.Size = new System.Drawing.Size(294, 22);
			this.chkPostErrorEventLog.TabIndex = 1;
			this.chkPostErrorEventLog.Text = "&Create event in the Application Event Log";
			this.chkPostErrorEventLog.UseVisualStyleBackColor = true;
			this.chkPostErrorEventLog.CheckedChanged += new System.EventHandler(this.OnConfigChanged);

			this.lErrorAlertAction.AutoSize = true;
			this.lErrorAlertAction.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this.lErrorAlertAction.Font = new System.Drawing.Font("Microsoft Sans Serif", 7.8f, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.lErrorAlertAction.Location = new System.Drawing.Point(16, 16);
			this.lErrorAlertAction.Name = "lErrorAlertAction";
			this.lErrorAlertAction.Size = new System.Drawing.Size(142, 17);
			this.lErrorAlertAction.TabIndex = 0;
			this.lErrorAlertAction.Text = "Error Alert Actions";

			this.tabEmail.Controls.Add(this.chkEnableSSL);
			this.tabEmail.Controls.Add(this.txtPassword);
			this.tabEmail.Controls.Add(this.lPassword);
			this.tabEmail.Controls.Add(this.txtUserName);
			this.tabEmail.Controls.Add(this.lUserName);
			this.tabEmail.Controls.Add(this.chkRequiresAuthentication);
			this.tabEmail.Controls.Add(this.txtSender);
			this.tabEmail.Controls.Add(this.lSender);
			this.tabEmail.Controls.Add(this.txtPort);
			this.tabEmail.Controls.Add(this.lPort);
			this.tabEmail.Controls.Add(this.txtReceipients);
			this.tabEmail.Controls.Add(this.lSendTo);
			this.tabEmail.Controls.Add(this.txSMTPServerAddress);
			this.tabEmail.Controls.Add(this.lSMPTServer);
			this.tabEmail.Location = new System.Drawing.Point(4, 25);
			this.tabEmail.Margin = new System.Windows.Forms.Padding(0);
			this.tabEmail.Name = "tabEmail";
			this.tabEmail.Size = new System.Drawing.Size(359, 251);
			this.tabEmail.TabIndex = 2;
			this.tabEmail.Text = "E-Mail Configuration";
			this.tabEmail.UseVisualStyleBackColor = true;

			this.chkEnableSSL.AutoSize = true;
			this.chkEnableSSL.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.chkEnableSSL.Location = new System.Drawing.Point(16, 151);
			this.chkEnableSSL.Name = "chkEnableSSL";
			this.chkEnableSSL.Size = new System.Drawing.Size(107, 22);
			this.chkEnableSSL.TabIndex = 9;
			this.chkEnableSSL.Text = "Enable SSL";
			this.chkEnableSSL.UseVisualStyleBackColor = true;
			this.chkEnableSSL.CheckedChanged += new System.EventHandler(this.OnConfigChanged);

			this.txtPassword.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
			this.txtPassword.Location = new System.Drawing.Point(120, 122);
			this.txtPassword.Name = "txtPassword";
			this.txtPassword.Size = new System.Drawing.Size(222, 22);
			this.txtPassword.TabIndex = 8;
			this.txtPassword.UseSystemPasswordChar = true;
			this.txtPassword.TextChanged += new System.EventHandler(this.OnConfigChanged);

			this.lPassword.AutoSize = true;
			this.lPassword.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this.lPassword.Font = new System.Drawing.Font("Microsoft Sans Serif", 7.8f, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.lPassword.Location = new System.Drawing.Point(36, 125);
			this.lPassword.Name = "lPassword";
			this.lPassword.Size = new System.Drawing.Size(73, 17);
			this.lPassword.TabIndex = 7;
			this.lPassword.Text = "Password:";

			this.txtUserName.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
			this.txtUserName.Location = new System.Drawing.Point(120, 96);
			this.txtUserName.Name = "txtUserName";
			this.txtUserName.Size = new System.Drawing.Size(222, 22);
			this.txtUserName.TabIndex = 6;
			this.txtUserName.TextChanged += new System.EventHandler(this.OnConfigChanged);

			this.lUserName.AutoSize = true;
			this.lUserName.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this.lUserName.Font = new System.Drawing.Font("Microsoft Sans Serif", 7.8f, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.lUserName.Location = new System.Drawing.Point(36, 99);
			this.lUserName.Name = "lUserName";
			this.lUserName.Size = new System.Drawing.Size(83, 17);
			this.lUserName.TabIndex = 5;
			this.lUserName.Text = "User Name:";

			this.chkRequiresAuthentication.AutoSize = true;
			this.chkRequiresAuthentication.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.chkRequiresAuthentication.Location = new System.Drawing.Point(16, 68);
			this.chkRequiresAuthentication.Name = "chkRequiresAuthentication";
			this.chkRequiresAuthentication.Size = new System.Drawing.Size(272, 22);
			this.chkRequiresAuthentication.TabIndex = 4;
			this.chkRequiresAuthentication.Text = "SMPT Server Requires Authentication";
			this.chkRequiresAuthentication.UseVisualStyleBackColor = true;
			this.chkRequiresAuthentication.CheckedChanged += new System.EventHandler(this.OnRequiresAuthenticationChanged);

			this.txtSender.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
			this.txtSender.Location = new System.Drawing.Point(120, 179);
			this.txtSender.Name = "txtSender";
			this.txtSender.Size = new System.Drawing.Size(222, 22);
			this.txtSender.TabIndex = 11;
			this.txtSender.TextChanged += new System.EventHandler(this.OnConfigChanged);

			this.lSender.AutoSize = true;
			this.lSender.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this.lSender.Font = new System.Drawing.Font("Microsoft Sans Serif", 7.8f, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.lSender.Location = new System.Drawing.Point(16, 182);
			this.lSender.Name = "lSender";
			this.lSender.Size = new System.Drawing.Size(58, 17);
			this.lSender.TabIndex = 10;
			this.lSender.Text = "Sender:";

			this.txtPort.Location = new System.Drawing.Point(120, 39);
			this.txtPort.Name = "txtPort";
			this.txtPort.Size = new System.Drawing.Size(53, 22);
			this.txtPort.TabIndex = 3;
			this.txtPort.TextChanged += new System.EventHandler(this.OnConfigChanged);

			this.lPort.AutoSize = true;
			this.lPort.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this.lPort.Font = new System.Drawing.Font("Microsoft Sans Serif", 7.8f, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.lPort.Location = new System.Drawing.Point(16, 42);
			this.lPort.Name = "lPort";
			this.lPort.Size = new System.Drawing.Size(38, 17);
			this.lPort.TabIndex = 2;
			this.lPort.Text = "Port:";

			this.txtReceipients.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
			this.txtReceipients.Location = new System.Drawing.Point(120, 205);
			this.txtReceipients.Multiline = true;
			this.txtReceipients.Name = "txtReceipients";
			this.txtReceipients.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
			this.txtReceipients.Size = new System.Drawing.Size(222, 35);
			this.txtReceipients.TabIndex = 13;
			this.txtReceipients.TextChanged += new System.EventHandler(this.OnConfigChanged);

			this.lSendTo.AutoSize = true;
			this.lSendTo.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this.lSendTo.Font = new System.Drawing.Font("Microsoft Sans Serif", 7.8f, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.lSendTo.Location = new System.Drawing.Point(16, 208);
			this.lSendTo.Name = "lSendTo";
			this.lSendTo.Size = new System.Drawing.Size(78, 17);
			this.lSendTo.TabIndex = 12;
			this.lSendTo.Text = "Recipients:";

			this.txSMTPServerAddress.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
			this.txSMTPServerAddress.Location = new System.Drawing.Point(120, 13);
			this.txSMTPServerAddress.Name = "txSMTPServerAddress";
			this.txSMTPServerAddress.Size = new System.Drawing.Size(222, 22);
			this.txSMTPServerAddress.TabIndex = 1;
			this.txSMTPServerAddress.TextChanged += new System.EventHandler(this.OnConfigChanged);

			this.lSMPTServer.AutoSize = true;
			this.lSMPTServer.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this.lSMPTServer.Font = new System.Drawing.Font("Microsoft Sans Serif", 7.8f, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.lSMPTServer.Location = new System.Drawing.Point(16, 16);
			this.lSMPTServer.Name = "lSMPTServer";
			this.lSMPTServer.Size = new System.Drawing.Size(96, 17);
			this.lSMPTServer.TabIndex = 0;
			this.lSMPTServer.Text = "SMTP Server:";

			this.BackColor = System.Drawing.Color.Transparent;
			this.Controls.Add(this.tabControl);
			this.Margin = new System.Windows.Forms.Padding(0);
			this.Name = "ActionsConfigurator";
			this.Size = new System.Drawing.Size(367, 280);

			this.tabControl.ResumeLayout(false);
			this.tabWarnings.ResumeLayout(false);
			this.tabWarnings.PerformLayout();
			this.tabErrors.ResumeLayout(false);
			this.tabErrors.PerformLayout();
			this.tabEmail.ResumeLayout(false);
			this.tabEmail.PerformLayout();
			this.ResumeLayout(false);
		}
		#endregion
	}
}
