using System;

namespace LanreNo.Commander.Views
{
    /// <summary>
    /// Makes the view that shows a virtual machine's console in a pane.
    /// </summary>
    internal static class RemoteControlViewFactory
    {
        /// <summary>
        /// The type of the console view; null, since this program has no console view (it needs
        /// the remote desktop control, which the program does not carry).
        /// </summary>
        public static Type RemoteControlViewType
        {
            get { return null; }
        }
    }
}
