using System.Collections.ObjectModel;
using System.Windows.Forms;

using LanreNo.Commander.ManagementObjectModel;

namespace LanreNo.Commander.Dialogs
{
    /// <summary>
    /// Adds or changes one of the host's live-migration networks through
    /// <see cref="EditIPAddressDlg"/> and saves it on the host.
    /// </summary>
    internal static class MigrationNetworkCommand
    {
        /// <summary>
        /// Edits a network (null adds one); true when a change was saved.
        /// </summary>
        public static bool Run(IWin32Window owner, HyperVManager manager, UIService uiService, MigrationNetworkSetting network)
        {
            using (EditIPAddressDlg dialog = new EditIPAddressDlg { Settings = network, UIService = uiService })
            {
                if (uiService.ShowDialog(owner, dialog) != DialogResult.OK || dialog.Settings == network)
                {
                    return false;
                }

                string errors;
                if (!Save(manager, network, dialog.Settings, out errors))
                {
                    uiService.ShowError(errors);
                    return false;
                }
                return true;
            }
        }

        /// <summary>
        /// Saves the dialog's new setting: as a new network, or in place of the one it edits (its
        /// path and metric kept).
        /// </summary>
        public static bool Save(HyperVManager manager, MigrationNetworkSetting network, MigrationNetworkSetting edited, out string errors)
        {
            if (network != null)
            {
                edited.Path = network.Path;
                edited.Metric = network.Metric;
                edited.Status = DeviceStatus.Existing | DeviceStatus.Modified;
            }
            return manager.SetMigrationNetworkSettings(new ReadOnlyCollection<MigrationNetworkSetting>(new[] { edited }), out errors);
        }
    }
}
