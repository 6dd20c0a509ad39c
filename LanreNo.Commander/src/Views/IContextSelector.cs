using System;

namespace LanreNo.Commander.Views
{
    /// <summary>
    /// A dialog that chooses what a pane of the main window shows.
    /// </summary>
    internal interface IContextSelector
    {
        /// <summary>
        /// What the choice starts from, e.g. the connection to the Hyper-V host.
        /// </summary>
        object Context { get; set; }

        /// <summary>
        /// The pane the choice is for.
        /// </summary>
        ViewDesigantion TargetView { get; set; }

        /// <summary>
        /// The main window's services.
        /// </summary>
        IServiceProvider ServiceProvider { get; set; }

        /// <summary>
        /// Names what the selector chooses (one of <see cref="UIContextIds"/>).
        /// </summary>
        Guid SelectionContextId { get; }
    }
}
