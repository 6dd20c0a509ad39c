/*
 * A wizard page that lists the imported machine's compatibility conflicts in a categorized
 * PropertyGrid, built by FixupPropertyShim over the import context seen as a PlannedSystem.
 * Arriving from an earlier page rebuilds the grid, while returning from a later page makes the
 * existing rows read-only. Next is enabled on arrival, and all checks happen when the user moves
 * forward. When conflicts exist, the manager first fixes up the planned system and then validates
 * it. A failure, a validation error or a remaining conflict outside the Information category
 * cancels the move, shows any message and reloads the grid.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

using LanreNo.Commander.Dialogs;
using LanreNo.Commander.ManagementObjectModel;

using RalnoTor.UIExtensions.Wizards;

namespace LanreNo.Commander.Wizards.ImportGuest
{
    internal class ResolveConflicts : ImportWizardPage
    {
        #region Fields

        private IContainer components = null;
        private Label lNote;
        private PropertyGrid pgConflicts;

        #endregion

        #region Constructor

        public ResolveConflicts()
        {
            InitializeComponent();

            Header = AssemblyResources.Resource.ResolveConflicts;
        }

        #endregion

        #region Page Events

        /// <summary>
        /// Called when wizard page is activated.
        /// </summary>
        /// <param name="e"></param>
        protected override void OnPageActivated(WizardPageEvent e)
        {
            base.OnPageActivated(e);
            if (ImportContext == null)
            {
                return;
            }

            // Coming forward rebuilds the grid from the current conflicts; coming back keeps the
            // existing shim and only locks its properties.
            if (e.OldPageIndex < Index)
            {
                InitializeFromConflicts();
            }
            else
            {
                // This branch relies on a FixupPropertyShim already placed in the grid by an
                // earlier forward visit.
                FixupPropertyShim shim = pgConflicts.SelectedObject as FixupPropertyShim;
                shim.SetPropertiesReadOnly();
            }

            // Next is always enabled here; the real check runs in OnPageDeactivated.
            Wizard.SetCanContinue(/*isValid:*/ true, /*showImmediately:*/ false);
        }

        /// <summary>
        /// Called when wizard page is deactivated.
        /// </summary>
        /// <param name="isCancelable"></param>
        /// <param name="e"></param>
        protected override void OnPageDeactivated(bool isCancelable, WizardPageEvent e)
        {
            // Moving back is never checked.
            if (e.NewPageIndex <= Index)
            {
                return;
            }

            // With no conflicts, or missing context, manager or UI service, the page is left
            // without fixup or validation.
            if (
                ImportContext == null || 
                Manager == null ||
                Wizard == null || 
                Wizard.UIService == null ||
                ImportContext.Conflicts == null ||
                ImportContext.Conflicts.Length == 0)
            {
                return;
            }

            string output;
            Cursor prevCursor = Wizard.UIService.Cursor;
            Wizard.UIService.Cursor = Cursors.WaitCursor;
            try
            {
                // The conflict array is captured before the fixup call, so the filter below works
                // on the list the grid was showing.
                CompatibilityConflict[] currentConflicts = ImportContext.Conflicts;
                if (!Manager.FixupPlannedSystem(ImportContext, out output))
                {
                    if (!string.IsNullOrEmpty(output))
                    {
                        Wizard.UIService.ShowError(output);
                    }

                    e.Cancel = isCancelable;
                    // Keeps only conflicts not marked fixed. Example: three conflicts with one
                    // IsFixed leave two rows in the rebuilt grid.
                    ImportContext.Conflicts = currentConflicts.Where(c => !c.IsFixed).ToArray();
                    InitializeFromConflicts();
                    return;
                }
                else if(!Manager.ValidatePlannedSystem(ImportContext, out output) || 
                    HasUnresolvedConflicts())
                {
                    if (!string.IsNullOrEmpty(output))
                    {
                        Wizard.UIService.ShowError(output);
                    }

                    // A failed validation, or a conflict above the Information category left
                    // after it, blocks the move.
                    e.Cancel = isCancelable;
                    InitializeFromConflicts();
                    return;
                }

                // Success path; the finally block still restores the cursor and the move proceeds.
                return;
            }
            catch (Exception ex)
            {
                // An exception from fixup or validation keeps its message, which is shown after
                // the cursor is restored.
                output = ex.Message;
            }
            finally
            {
                Wizard.UIService.Cursor = prevCursor;
            }

            Wizard.UIService.ShowError(output);
            e.Cancel = isCancelable;
        }

       #endregion

        #region Helpers

        /// <summary>
        /// Returns the import context itself, typed as PlannedSystem.
        /// </summary>
        PlannedSystem PlannedSystem
        {
            get
            {
                if (ImportContext != null)
                {
                    return ImportContext;
                }

                return null;
            }
        }

        /// <summary>
        /// Initializes control from planned system.
        /// </summary>
        private void InitializeFromConflicts()
        {
            if (ImportContext == null ||
                PlannedSystem == null ||
                Wizard == null ||
                Wizard.UIService == null)
            {
                return;
            }
                        
            Cursor cursor = Wizard.Cursor;
            Wizard.UIService.Cursor = Cursors.WaitCursor;
            try
            {
                // The target manager is set before the shim is built from the planned system.
                PlannedSystem.TargetManager = ImportContext.Manager;
                this.pgConflicts.SelectedObject = new FixupPropertyShim(PlannedSystem);
            }
            finally
            {
                Wizard.UIService.Cursor = cursor;
            }
        }

        /// <summary>
        /// True only when at least one conflict has a category other than Information. Example: two
        /// Information conflicts give false, and adding any other category gives true.
        /// </summary>
        private bool HasUnresolvedConflicts()
        {
            if (ImportContext == null)
            {
                // Shouldn't happen.
                return false;
            }

            if (ImportContext.Conflicts == null || ImportContext.Conflicts.Length == 0 ||
                !ImportContext.Conflicts.Any(c => c.Category != CompatibilityCategory.Information))
            {
                // There are no conflicts. We are free to proceed.
                return false;
            }

            return true;           
        }
        
        #endregion

        #region Dispose

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true to release managed and unmanaged resources; otherwise, false to release only unmanaged resources.</param>
        protected override void Dispose(bool disposing)
        {
            // Standard designer disposal of the components container before the base control is
            // disposed.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #endregion

        #region Component Designer generated code

        /// <summary>
        /// Designer layout: a note label above a categorized PropertyGrid without a toolbar,
        /// anchored so that it resizes with the page.
        /// </summary>
        private void InitializeComponent()
        {
            this.lNote = new Label();
            this.pgConflicts = new PropertyGrid();
            this.SuspendLayout();
            // 
            // lNote
            // 
            this.lNote.Location = new Point(10, 20);
            this.lNote.Margin = new Padding(0);
            this.lNote.Name = "lNote";
            this.lNote.Size = new Size(514, 63);
            this.lNote.TabIndex = 0;
            this.lNote.Text = "Virtual machine configuration is not compatible with physical computer. Please specify configuration that you want to use on target host.";
            // 
            // pgConflicts
            // 
            this.pgConflicts.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.pgConflicts.Location = new Point(10, 83);
            this.pgConflicts.Name = "pgConflicts";
            this.pgConflicts.PropertySort = PropertySort.Categorized;
            this.pgConflicts.Size = new Size(538, 285);
            this.pgConflicts.TabIndex = 1;
            this.pgConflicts.ToolbarVisible = false;
            // 
            // ResolveConflicts
            // 
            this.AutoScaleDimensions = new SizeF(120F, 120F);
            this.AutoScaleMode = AutoScaleMode.Dpi;
            this.Controls.Add(this.pgConflicts);
            this.Controls.Add(this.lNote);
            this.Font = new Font("Tahoma", 9F);
            this.Name = "ResolveConflicts";
            this.Size = new Size(578, 400);
            this.ResumeLayout(false);
        }

        #endregion
    }
}
