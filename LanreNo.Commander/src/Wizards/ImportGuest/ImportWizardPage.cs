using System.Windows.Forms;

using LanreNo.Commander.ManagementObjectModel;

using RalnoTor.UIExtensions.Wizards;

namespace LanreNo.Commander.Wizards.ImportGuest
{
    /// <summary>
    /// Base of the import wizard's pages: the import they work on is the wizard's TransientData.
    /// </summary>
    internal class ImportWizardPage : WizardPage
    {
        /// <summary>
        /// Gets the import the wizard runs; null outside a wizard.
        /// </summary>
        protected VMImportContext ImportContext
        {
            get { return Wizard != null ? Wizard.TransientData as VMImportContext : null; }
        }

        /// <summary>
        /// Gets the manager of the host the machine is imported to.
        /// </summary>
        protected HyperVManager Manager
        {
            get { return ImportContext != null ? ImportContext.Manager : null; }
        }

        /// <summary>
        /// Leaving the page before the conflicts and the summary: the chosen locations are given
        /// to the planned system and it is validated, so the next page shows its conflicts. A
        /// failure shows its message and keeps the page.
        /// </summary>
        protected void BeforeSummaryPageDeactivated(bool isCancelable, WizardPageEvent e)
        {
            string errors;
            Cursor cursor = Wizard.UIService.Cursor;
            Wizard.UIService.Cursor = Cursors.WaitCursor;
            try
            {
                if (Manager.AdjustImportedStorage(ImportContext, out errors) && Manager.ValidatePlannedSystem(ImportContext, out errors))
                {
                    return;
                }
            }
            finally
            {
                Wizard.UIService.Cursor = cursor;
            }

            if (!string.IsNullOrEmpty(errors))
            {
                Wizard.UIService.ShowError(errors);
            }
            e.Cancel = isCancelable;
        }
    }
}
