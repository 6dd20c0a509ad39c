using System;
using LanreNo.Commander.Views;

namespace LanreNo.Commander
{
    /// <summary>
    /// Takes the requests of the screens to change what the panes of the main window show.
    /// </summary>
    internal sealed class NotificationService
    {
        private readonly IServiceProvider serviceProvider;

        public NotificationService(IServiceProvider serviceProvider)
        {
            this.serviceProvider = serviceProvider;
        }

        /// <summary>
        /// Replaces the view in the pane of <paramref name="viewParams"/> with a new view of its
        /// type and, when <paramref name="resultView"/> is given, the view in that pane with the
        /// result view that follows the new one. The new views are initialized before they are
        /// shown, so a view that fails to open leaves the panes as they were.
        /// </summary>
        /// <returns>true if the views were replaced.</returns>
        public bool OnViewTypeChanged(ViewTypeCreationParams viewParams, ViewTypeCreationParams resultView)
        {
            IViewManagerService viewManager = this.serviceProvider.GetService(typeof(IViewManagerService)) as IViewManagerService;
            if (viewParams == null || viewManager == null)
            {
                return false;
            }

            CommanderView view = CreateView(viewParams);
            CommanderView result = resultView != null ? CreateView(resultView) : null;
            if (view == null || (resultView != null && result == null))
            {
                return false;
            }

            try
            {
                if (result != null)
                {
                    result.Initialize(resultView.Context);
                }

                view.Initialize(viewParams.Context);
            }
            catch
            {
                view.Dispose();
                if (result != null)
                {
                    result.Dispose();
                }

                throw;
            }

            if (result != null)
            {
                viewManager.SetView(result.Designation, result);
            }

            viewManager.SetView(view.Designation, view);
            return true;
        }

        private CommanderView CreateView(ViewTypeCreationParams creationParams)
        {
            CommanderView view = creationParams.ViewType != null ? Activator.CreateInstance(creationParams.ViewType) as CommanderView : null;
            if (view != null)
            {
                view.ServiceProvider = this.serviceProvider;
                view.Designation = creationParams.Designation;
                view.IsMaster = creationParams.IsMaster;
            }

            return view;
        }
    }
}
