using System;
using System.Windows.Forms;

using LanreNo.Commander.Dialogs;
using LanreNo.Commander.ManagementObjectModel;
using LanreNo.Diagnostic.ExceptionHandling;

using RalnoTor.UIExtensions.Wizards;

namespace LanreNo.Commander.Wizards.EnableReplication
{
    /// <summary>
    /// The replication commands on a machine: the enable-replication wizard (forward, reverse
    /// after a failover, or extended from a replica onward), failover of a replica to a recovery
    /// point, and resuming replication.
    /// </summary>
    internal static class ReplicationCommand
    {
        /// <summary>
        /// Runs the enable-replication wizard for a machine of the manager's host.
        /// </summary>
        public static void EnableReplication(IWin32Window owner, HyperVManager manager, UIService uiService, GuestInfo guest, bool reverse, bool extended)
        {
            using (Wizard wizard = CreateWizard(manager, guest, reverse, extended, uiService))
            {
                uiService.ShowDialog(owner, wizard);
            }
        }

        /// <summary>
        /// Makes the wizard: the connection parameters, the recovery history, the initial
        /// replication method and the summary, over new settings for the machine (extended
        /// settings replicate a replica onward).
        /// </summary>
        internal static Wizard CreateWizard(HyperVManager manager, GuestInfo guest, bool reverse, bool extended, IWizardUIService uiService)
        {
            ReplicationSettings settings = new ReplicationSettings
            {
                Manager = manager,
                VirtualSystemId = guest.Id,
                VirtualSystemName = guest.Name,
                IsReverseReplicationSettings = reverse,
                IsExtendedReplication = extended,
                RecoveryConnectionPort = 80,
                AuthenticationType = ReplicationAuthentication.Integrated,
                CompressData = true,
                InitialReplicationMethod = InitialReplicationMethod.Online,
                StartTime = DateTime.Now
            };
            WizardDefinition definition = new WizardDefinition { Title = "Enable Replication", Context = manager, Finish = Finish };
            return new Wizard(definition, new SpecifyConnectionParameters(), new ConfigureRecoveryHistory(), new ChooseInitialReplicationMethod(), new Summary())
            {
                TransientData = settings,
                UIService = uiService
            };
        }

        /// <summary>
        /// Finishes the wizard: enables the replication (reverse replication for reverse settings);
        /// a failure shows its errors and keeps the wizard open.
        /// </summary>
        public static bool Finish(Wizard wizard, out object result)
        {
            result = null;
            ReplicationSettings settings = wizard != null ? wizard.TransientData as ReplicationSettings : null;
            if (settings == null || settings.Manager == null)
            {
                ExceptionPolicy.RaiseException(new InvalidOperationException("Invalid 'Enable Replication' Wizard definition."));
            }
            if (wizard.UIService == null)
            {
                ExceptionPolicy.RaiseException(new InvalidOperationException("Invalid UIService."));
            }

            string errors;
            bool enabled;
            Cursor oldCursor = wizard.UIService.Cursor;
            wizard.UIService.Cursor = Cursors.WaitCursor;
            try
            {
                enabled = settings.IsReverseReplicationSettings ? settings.Manager.EnableReverseReplication(settings, out errors) : settings.Manager.EnableReplication(settings, out errors);
            }
            finally
            {
                wizard.UIService.Cursor = oldCursor;
            }

            if (!enabled)
            {
                wizard.UIService.ShowError(String.Format("Replication of {0} could not be enabled. {1}", settings.VirtualSystemName, errors));
                return false;
            }
            result = settings;
            return true;
        }

        /// <summary>
        /// Fails a replica over to the recovery point the user chooses.
        /// </summary>
        public static void Failover(IWin32Window owner, HyperVManager manager, UIService uiService, GuestInfo guest)
        {
            ReplicationSettings settings = manager.GetReplicationSettings(guest.Id, false);
            settings.Manager = manager;
            settings.VirtualSystemName = guest.Name;
            using (FailoverDlg dialog = new FailoverDlg { UIService = uiService, ReplicationSetting = settings })
            {
                if (uiService.ShowDialog(owner, dialog) != DialogResult.OK || dialog.SelectedSnapshot == null)
                {
                    return;
                }
                settings.RecoveryPoint = dialog.SelectedSnapshot.InstanceId;
            }

            string errors;
            if (!manager.Failover(settings, out errors))
            {
                uiService.ShowError(String.Format("{0} could not be failed over. {1}", guest.Name, errors));
            }
        }

        /// <summary>
        /// Resumes the replication of a machine; a machine whose replication needs it is
        /// resynchronized.
        /// </summary>
        public static void ResumeReplication(IWin32Window owner, HyperVManager manager, UIService uiService, GuestInfo guest)
        {
            using (ResumeReplicationDlg dialog = new ResumeReplicationDlg())
            {
                ReplicationState state = manager.GetGuestReplicationState(guest.Id);
                if (state == ReplicationState.Critical || state == ReplicationState.WaitingForStartResynchronize || state == ReplicationState.ResynchronizeSuspended)
                {
                    dialog.ForceCheckResynchronize();
                }
                if (uiService.ShowDialog(owner, dialog) != DialogResult.OK)
                {
                    return;
                }

                string errors;
                if (!manager.ResumeReplication(guest.Id, dialog.Resynchronize, out errors))
                {
                    uiService.ShowError(String.Format("Replication of {0} could not be resumed. {1}", guest.Name, errors));
                }
            }
        }
    }
}
