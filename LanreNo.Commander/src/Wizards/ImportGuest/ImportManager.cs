/*
 * Finishes or abandons the import wizard by working on the VMImportContext kept in
 * wizard.TransientData. CancelImport disposes that context. Import first checks the wizard, the
 * context, its manager and the UI service. It then passes ImportSystem to a
 * BackgroundHyperVActionDlg as its action, with the context as the argument, and shows that dialog
 * modally. ImportSystem asks the manager to import the system and turns a false result into an
 * InvalidOperationException carrying the manager's output. Import reports any dialog errors,
 * joined by newlines, and returns true only when the dialog closes with OK.
 */
using System;
using System.Windows.Forms;

using LanreNo.Commander.Commands;
using LanreNo.Commander.Dialogs;
using LanreNo.Commander.ManagementObjectModel;
using LanreNo.Diagnostic.ExceptionHandling;

using RalnoTor.UIExtensions.Wizards;

namespace LanreNo.Commander.Wizards.ImportGuest
{
    internal static class ImportManager
    {
        #region Cancel

        /// <summary>
        /// Cancels current planned system.
        /// </summary>
        /// <param name="wizard"></param>
        public static void CancelImport(Wizard wizard)
        {
            VMImportContext context;
            // The assignment inside the condition reads and type-checks the context in one step; a
            // missing wizard or context makes this a no-op.
            if (wizard == null ||
                (context = wizard.TransientData as VMImportContext) == null)
            {
                return;
            }

            context.Dispose();
        }

        #endregion

        #region Import

        /// <summary>
        /// Imports given Virtual machine.
        /// </summary>
        /// <param name="wizard"></param>
        /// <param name="result"></param>
        /// <returns></returns> 
        public static bool Import(Wizard wizard, out object result)
        {
            // Result stays null on every failing path.
            result = null;

            if (wizard == null)
            {
                ExceptionPolicy.RaiseException(new ArgumentNullException("wizard"));
            }

            VMImportContext context = wizard.TransientData as VMImportContext;
            if (context == null || context.Manager == null)
            {
                ExceptionPolicy.RaiseException(new InvalidOperationException("Invalid 'Import' Wizard definition."));
            }

            if (wizard.UIService == null)
            {
                ExceptionPolicy.RaiseException(new InvalidOperationException("Invalid UIService."));
            }

            // Import Virtual Machine.
            BackgroundHyperVActionDlg dlg = new BackgroundHyperVActionDlg();
            dlg.SetAction(new HyperVActionDelegate(ImportSystem), context, 
                AssemblyResources.Resource.ImportingVMMessage);
            // Any result other than OK counts as failure. An error box appears only when the
            // dialog collected at least one error message.
            if (wizard.UIService.ShowDialog(wizard, dlg) != DialogResult.OK)
            {
                if (dlg.Errors != null &&
                    dlg.Errors.Length > 0)
                {
                    wizard.UIService.ShowError(string.Format(
                        AssemblyResources.Resource.ImportFailedFormat, string.Join(Environment.NewLine, dlg.Errors)));
                }

                return false;
            }

            // On success the result is CommandStatus.NoError and the return value is true.
            result = CommandStatus.NoError;
            return true;
        }


        /// <summary>
        /// Runs as the dialog's action with the import context as its argument.
        /// </summary>
        private static CommandStatus ImportSystem(object context)
        {
            // Activate selected computer system.
            VMImportContext importContext = context as VMImportContext;
            if (
                importContext == null ||
                importContext.Manager == null)
            {
                ExceptionPolicy.RaiseException(new ArgumentException("Invalid import settings."));
            }

            string output = string.Empty;
            // On failure the manager's output text becomes the exception message.
            if (!importContext.Manager.ImportSystem(importContext, out output))
            {
                ExceptionPolicy.RaiseException(new InvalidOperationException(output));
            }

            return CommandStatus.NoError;
        }

        #endregion
    }
}
