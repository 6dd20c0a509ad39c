namespace LanreNo.Commander.Views
{
    /// <summary>
    /// Gives access to the views shown in the panes of the main window.
    /// </summary>
    internal interface IViewManagerService
    {
        /// <summary>
        /// Returns the view shown in the given pane, or null when the pane is empty.
        /// </summary>
        CommanderView GetView(ViewDesigantion designation);

        /// <summary>
        /// Shows the view in the given pane, in place of the view shown there before, which is
        /// disposed.
        /// </summary>
        void SetView(ViewDesigantion designation, CommanderView view);
    }
}
