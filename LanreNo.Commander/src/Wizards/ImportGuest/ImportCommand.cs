using System.Windows.Forms;

using LanreNo.Commander.AssemblyResources;
using LanreNo.Commander.Dialogs;
using LanreNo.Commander.FileBrowser;
using LanreNo.Commander.ManagementObjectModel;

using RalnoTor.UIExtensions.Wizards;

namespace LanreNo.Commander.Wizards.ImportGuest
{
    /// <summary>
    /// Starts an import on a host: the wizard over an exported definition, or the simple import of
    /// an export folder.
    /// </summary>
    internal static class ImportCommand
    {
        /// <summary>
        /// Reads the definition the user picks in an export ("Virtual Machines\id.xml") into a
        /// planned system, with a new identifier, and runs the wizard that places and fixes it;
        /// Finish realizes it, Cancel removes it.
        /// </summary>
        public static void Run(IWin32Window owner, HyperVManager manager, UIService uiService)
        {
            string file;
            using (SelectFileDlg dialog = new SelectFileDlg())
            {
                dialog.Options = SelectFileOptions.SelectFile;
                dialog.TargetConnection = new TargetConnection(manager.HyperVHost, manager.Scope != null ? manager.Scope.Options : null);
                dialog.Filters.Add(new FilterEntry { Name = "Virtual machine definitions", Filter = ".xml" });
                if (uiService.ShowDialog(owner, dialog) != DialogResult.OK)
                {
                    return;
                }
                file = dialog.SelectedEntry;
            }

            VMImportContext context = Prepare(manager, file);
            if (!string.IsNullOrEmpty(context.Errors))
            {
                uiService.ShowError(string.Format(Resource.ImportFailedFormat, context.Errors));
                return;
            }

            WizardDefinition definition = new WizardDefinition { Title = "Import Virtual Machine", Context = manager, Finish = ImportManager.Import, Cancel = ImportManager.CancelImport };
            using (Wizard wizard = new Wizard(definition, new ChooseDestination(), new ResolveConflicts()) { TransientData = context, UIService = uiService })
            {
                wizard.SetCanFinish(true);
                uiService.ShowDialog(owner, wizard);
            }
        }

        /// <summary>
        /// Reads a definition file into a planned system with a new identifier; the export's
        /// folder is the one above "Virtual Machines". Errors are in the context's Errors.
        /// </summary>
        public static VMImportContext Prepare(HyperVManager manager, string file)
        {
            VMImportContext context = new VMImportContext { Manager = manager, DefinitionFile = file, CreateNewId = true, UseDefaultLocations = true };
            VMDefinitionReference reference = manager.GetVMDefinition(file);
            if (reference == null)
            {
                context.Errors = file;
                return context;
            }
            context.DefinitionId = reference.GuestId;
            context.GuestName = reference.GuestName;
            context.Location = file.Substring(0, file.TrimEnd('\\').LastIndexOf('\\'));
            context.Location = context.Location.Substring(0, context.Location.LastIndexOf('\\'));

            string errors;
            if (!manager.ImportSystemDefinition(context, out errors))
            {
                context.Errors = string.IsNullOrEmpty(errors) ? file : errors;
            }
            return context;
        }

        /// <summary>
        /// Imports an export folder through the simple import dialog.
        /// </summary>
        public static void RunSimple(IWin32Window owner, HyperVManager manager, UIService uiService)
        {
            using (ImportGuestDlg dialog = new ImportGuestDlg { Manager = manager })
            {
                string errors;
                if (uiService.ShowDialog(owner, dialog) == DialogResult.OK && !Import(manager, dialog, out errors))
                {
                    uiService.ShowError(string.Format(Resource.ImportFailedFormat, errors));
                }
            }
        }

        /// <summary>
        /// Imports the folder the dialog names: moved or copied (a new identifier), its files
        /// duplicated where asked.
        /// </summary>
        public static bool Import(HyperVManager manager, ImportGuestDlg dialog, out string errors)
        {
            VMImportContext context = new VMImportContext { Location = dialog.Path, CreateNewId = dialog.CreateNewId, CreateDuplicateCopy = dialog.CreateDuplicate };
            bool imported = manager.ImportVM(context);
            errors = context.Errors;
            return imported;
        }
    }
}
