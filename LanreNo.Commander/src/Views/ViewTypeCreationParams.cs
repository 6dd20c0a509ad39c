using System;

namespace LanreNo.Commander.Views
{
    /// <summary>
    /// Describes a view to create in a pane of the main window.
    /// </summary>
    internal sealed class ViewTypeCreationParams
    {
        /// <summary>
        /// The pane the view is shown in.
        /// </summary>
        public ViewDesigantion Designation { get; set; }

        /// <summary>
        /// The type of the view, a <see cref="CommanderView"/>.
        /// </summary>
        public Type ViewType { get; set; }

        /// <summary>
        /// What the view is opened on; null for a result view that only follows its master.
        /// </summary>
        public ViewInitializationContext Context { get; set; }

        /// <summary>
        /// True for a master view, whose state changes are passed to the view in the other pane.
        /// </summary>
        public bool IsMaster { get; set; }
    }
}
