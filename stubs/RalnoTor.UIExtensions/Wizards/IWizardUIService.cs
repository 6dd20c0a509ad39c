// Stands in for the UI service of the vendor's wizard framework: what a wizard and its pages use to talk to the user.
using System.Windows.Forms;

namespace RalnoTor.UIExtensions.Wizards
{
    /// <summary>
    /// Shows messages and dialogs for a wizard and its pages, and sets the cursor.
    /// </summary>
    public interface IWizardUIService
    {
        /// <summary>
        /// The cursor shown, for example the wait cursor during a long call.
        /// </summary>
        Cursor Cursor { get; set; }

        /// <summary>
        /// Shows an error message.
        /// </summary>
        void ShowError(string message);

        /// <summary>
        /// Shows a modal dialog over the given owner and returns its result.
        /// </summary>
        DialogResult ShowDialog(IWin32Window owner, Form dialog);
    }
}
