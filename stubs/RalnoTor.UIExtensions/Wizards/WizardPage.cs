// Stands in for RalnoTor.UIExtensions.Wizards.WizardPage of the vendor's wizard framework.
using System.Windows.Forms;

namespace RalnoTor.UIExtensions.Wizards
{
    /// <summary>
    /// One step of a wizard: a control the wizard shows under the page's header.
    /// </summary>
    public class WizardPage : UserControl
    {
        private Wizard wizard;

        /// <summary>
        /// The text shown above the page.
        /// </summary>
        public string Header { get; set; }

        /// <summary>
        /// The page's name in the wizard's list of steps.
        /// </summary>
        public string StepName { get; set; }

        /// <summary>
        /// The page's position in its wizard (-1 when it has none).
        /// </summary>
        public int Index
        {
            get
            {
                return wizard != null ? wizard.IndexOf(this) : -1;
            }
        }

        /// <summary>
        /// The wizard that holds the page.
        /// </summary>
        public Wizard Wizard
        {
            get
            {
                return wizard;
            }
            internal set
            {
                if (wizard == value)
                    return;
                wizard = value;
                OnWizardChanged();
            }
        }

        /// <summary>
        /// Runs when the page is put into (or taken out of) a wizard.
        /// </summary>
        protected virtual void OnWizardChanged()
        {
        }

        /// <summary>
        /// Runs each time the page is shown.
        /// </summary>
        protected virtual void OnPageActivated(WizardPageEvent e)
        {
        }

        /// <summary>
        /// Runs when the wizard leaves the page; setting e.Cancel keeps it when isCancelable.
        /// </summary>
        protected virtual void OnPageDeactivated(bool isCancelable, WizardPageEvent e)
        {
        }

        internal void RaisePageActivated(WizardPageEvent e)
        {
            OnPageActivated(e);
        }

        internal void RaisePageDeactivated(bool isCancelable, WizardPageEvent e)
        {
            OnPageDeactivated(isCancelable, e);
        }
    }
}
