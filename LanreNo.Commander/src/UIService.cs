using System;
using System.Windows.Forms;
using LanreNo.Commander.AssemblyResources;

namespace LanreNo.Commander
{
    /// <summary>
    /// Shows messages and dialogs over the main window and sets its cursor.
    /// </summary>
    internal sealed class UIService : RalnoTor.UIExtensions.Wizards.IWizardUIService
    {
        private readonly Form owner;

        public UIService(Form owner)
        {
            this.owner = owner;
        }

        /// <summary>
        /// The cursor shown over the main window, for example the wait cursor during a long call.
        /// </summary>
        public Cursor Cursor
        {
            get
            {
                return this.owner.Cursor;
            }
            set
            {
                this.owner.Cursor = value;
            }
        }

        /// <summary>
        /// Shows an error message.
        /// </summary>
        public void ShowError(string message)
        {
            MessageBox.Show(this.owner, message, Resource.DefaultCaption, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        /// <summary>
        /// Shows the message of an exception as an error.
        /// </summary>
        public void ShowError(Exception error)
        {
            this.ShowError(error.Message);
        }

        /// <summary>
        /// Shows a message box and returns the button the user chose.
        /// </summary>
        public DialogResult ShowMessage(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            return MessageBox.Show(this.owner, text, caption, buttons, icon);
        }

        /// <summary>
        /// Shows a modal dialog over the given owner and returns its result.
        /// </summary>
        public DialogResult ShowDialog(IWin32Window owner, Form dialog)
        {
            return dialog.ShowDialog(owner ?? this.owner);
        }
    }
}
