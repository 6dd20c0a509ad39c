namespace LanreNo.Commander.Views
{
    /// <summary>
    /// The pane of the main window that a view is shown in.
    /// </summary>
    internal enum ViewDesigantion
    {
        Left,
        Right
    }
}
