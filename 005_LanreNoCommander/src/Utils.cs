using LanreNo.Commander.Views;

namespace LanreNo.Commander
{
    /// <summary>
    /// Helpers shared by the screens.
    /// </summary>
    internal static class Utils
    {
        /// <summary>
        /// Returns the other pane: Right for Left, Left for Right.
        /// </summary>
        public static ViewDesigantion GetCounterpartDesignation(ViewDesigantion designation)
        {
            return designation == ViewDesigantion.Left ? ViewDesigantion.Right : ViewDesigantion.Left;
        }
    }
}
