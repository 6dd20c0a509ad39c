using System;

namespace LanreNo.Commander.Views
{
    /// <summary>
    /// Ids of the choices the screens make.
    /// </summary>
    internal static class UIContextIds
    {
        /// <summary>
        /// Choosing the source of a pane's view.
        /// </summary>
        public static readonly Guid SelectViewContextId = new Guid("5B0E8F4C-3D6A-4E27-9C1B-7A2F0D3E6B91");
    }
}
