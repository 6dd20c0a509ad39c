using System;

using LanreNo.Commander.ManagementObjectModel;

using RalnoTor.UIExtensions.Wizards;

namespace LanreNo.Commander.Wizards.EnableReplication
{
    /// <summary>
    /// Base of the enable-replication wizard's pages: the settings they fill in are the wizard's
    /// TransientData.
    /// </summary>
    internal class ReplicationWizardPage : WizardPage
    {
        /// <summary>
        /// Gets the replication settings the wizard collects; null outside a wizard.
        /// </summary>
        protected ReplicationSettings Settings
        {
            get { return Wizard != null ? Wizard.TransientData as ReplicationSettings : null; }
        }

        /// <summary>
        /// Gets the manager of the primary server, the host of the machine.
        /// </summary>
        protected HyperVManager Manager
        {
            get { return Settings != null ? Settings.Manager : null; }
        }

        /// <summary>
        /// Leaving the connection page, which keeps its choices in its controls: they become the
        /// settings' replica server, port, authentication, certificate and compression.
        /// </summary>
        protected override void OnPageDeactivated(bool isCancelable, WizardPageEvent e)
        {
            base.OnPageDeactivated(isCancelable, e);
            SpecifyConnectionParameters connection = this as SpecifyConnectionParameters;
            if (connection != null && Settings != null)
            {
                Settings.RecoveryConnection = connection.RecoveryConnection;
                Settings.RecoveryConnectionPort = connection.RecoveryConnectionPort;
                Settings.AuthenticationType = connection.AuthenticationType;
                Settings.CertificateThumbPrint = connection.Certificate;
                Settings.CompressData = connection.CommpressData;
            }
        }

        /// <summary>
        /// Shows an error message through the wizard.
        /// </summary>
        protected void ShowErrors(string errors)
        {
            if (Wizard != null && Wizard.UIService != null)
            {
                Wizard.UIService.ShowError(errors);
            }
        }

        /// <summary>
        /// Shows the message of an exception through the wizard.
        /// </summary>
        protected void ShowErrorsFromException(Exception exception)
        {
            ShowErrors(exception.Message);
        }
    }
}
