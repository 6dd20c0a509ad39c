using LanreNo.Commander.ManagementObjectModel;

namespace LanreNo.Commander.Controls
{
    /// <summary>
    /// A page shown for a category of a details view: a machine's page binds to its definition,
    /// a server page to its context.
    /// </summary>
    internal interface ICategoryContent
    {
        /// <summary>
        /// The virtual machine definition the page edits.
        /// </summary>
        GuestDefinition Model { get; set; }

        /// <summary>
        /// The data the page shows, when it shows something other than a machine definition.
        /// </summary>
        object Context { get; set; }

        /// <summary>
        /// Called when the page's category is taken away from the view.
        /// </summary>
        void OnCategoryRemoved();
    }
}
