// Stands in for the wizard definition of the vendor's wizard framework.
namespace RalnoTor.UIExtensions.Wizards
{
    /// <summary>
    /// Runs the wizard's action when the user clicks Finish; false keeps the wizard open.
    /// </summary>
    public delegate bool WizardFinishHandler(Wizard wizard, out object result);

    /// <summary>
    /// Runs when the user cancels the wizard.
    /// </summary>
    public delegate void WizardCancelHandler(Wizard wizard);

    /// <summary>
    /// What a wizard is: its title, the object it works on and what Finish and Cancel run.
    /// </summary>
    public class WizardDefinition
    {
        /// <summary>
        /// The wizard's caption.
        /// </summary>
        public string Title { get; set; }

        /// <summary>
        /// The object the wizard works on, for example the host's manager.
        /// </summary>
        public object Context { get; set; }

        /// <summary>
        /// Runs the wizard's action on Finish.
        /// </summary>
        public WizardFinishHandler Finish { get; set; }

        /// <summary>
        /// Runs when the wizard is cancelled.
        /// </summary>
        public WizardCancelHandler Cancel { get; set; }
    }
}
