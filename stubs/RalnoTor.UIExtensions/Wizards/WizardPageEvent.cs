// Stands in for RalnoTor.UIExtensions.Wizards.WizardPageEvent of the vendor's wizard framework.
using System.ComponentModel;

namespace RalnoTor.UIExtensions.Wizards
{
    /// <summary>
    /// Describes a move between two wizard pages. A page being left may set Cancel to stay.
    /// </summary>
    public class WizardPageEvent : CancelEventArgs
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="WizardPageEvent"/> class.
        /// </summary>
        public WizardPageEvent(int oldPageIndex, int newPageIndex)
        {
            OldPageIndex = oldPageIndex;
            NewPageIndex = newPageIndex;
        }

        /// <summary>
        /// Index of the page being left (-1 when the wizard opens).
        /// </summary>
        public int OldPageIndex { get; private set; }

        /// <summary>
        /// Index of the page being shown (the page count when the wizard finishes).
        /// </summary>
        public int NewPageIndex { get; private set; }
    }
}
