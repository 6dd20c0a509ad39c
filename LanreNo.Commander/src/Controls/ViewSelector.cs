using System;
using System.Windows.Forms;
using LanreNo.Commander.Views;

namespace LanreNo.Commander.Controls
{
    /// <summary>
    /// A page of the source dialog (SelectSourceDlg) for one kind of view: it tells what the view
    /// shows and, on Select, puts the view into its pane.
    /// </summary>
    internal abstract class ViewSelector : UserControl
    {
        /// <summary>
        /// The main window's services.
        /// </summary>
        public IServiceProvider ServiceProvider { get; set; }

        /// <summary>
        /// The pane the view is chosen for.
        /// </summary>
        public ViewDesigantion Designation { get; set; }

        /// <summary>
        /// The machine the main window is connected to.
        /// </summary>
        public string Target { get; set; }

        /// <summary>
        /// What the dialog was opened on, e.g. the connection to the Hyper-V host.
        /// </summary>
        public object Context { get; set; }

        /// <summary>
        /// Opens the chosen view; false, with the error shown, keeps the dialog open.
        /// </summary>
        public abstract bool ValidateSettings();

        /// <summary>
        /// Asks the main window to show a master view in this selector's pane and, when given,
        /// its result view in the other pane; shows an error when that fails.
        /// </summary>
        protected bool OpenViews(Type viewType, ViewInitializationContext context, Type resultViewType)
        {
            var notificationService = this.ServiceProvider != null ? this.ServiceProvider.GetService(typeof(NotificationService)) as NotificationService : null;
            var uiService = this.ServiceProvider != null ? this.ServiceProvider.GetService(typeof(UIService)) as UIService : null;
            try
            {
                if (notificationService != null && notificationService.OnViewTypeChanged(
                    new ViewTypeCreationParams { Designation = this.Designation, ViewType = viewType, Context = context, IsMaster = true },
                    resultViewType == null ? null : new ViewTypeCreationParams { Designation = Utils.GetCounterpartDesignation(this.Designation), ViewType = resultViewType }))
                {
                    return true;
                }
            }
            catch (Exception error)
            {
                if (Diagnostic.ExceptionHandling.ExceptionPolicy.HandleException(error))
                {
                    throw;
                }

                if (uiService != null)
                {
                    uiService.ShowError(error);
                }
                return false;
            }

            if (uiService != null)
            {
                uiService.ShowError("Can't open the view.");
            }
            return false;
        }
    }
}
