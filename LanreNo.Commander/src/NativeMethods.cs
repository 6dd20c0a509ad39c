using System;
using System.Windows.Forms;

namespace LanreNo.Commander
{
    /// <summary>
    /// Window facts the screens ask of the windowing system.
    /// </summary>
    internal static class NativeMethods
    {
        /// <summary>
        /// Returns the window class of a window: "Edit" for a text box (the class text boxes are
        /// made from), otherwise the type name of the control that owns the window, and an empty
        /// string for a window of no control. Read from the controls rather than user32, which
        /// Mono's Windows Forms does not offer.
        /// </summary>
        public static string GetClassName(IntPtr hWnd)
        {
            Control control = Control.FromHandle(hWnd);
            if (control is TextBoxBase)
            {
                return "Edit";
            }

            return control != null ? control.GetType().Name : string.Empty;
        }
    }
}
