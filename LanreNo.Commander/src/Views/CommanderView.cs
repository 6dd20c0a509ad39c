using System;
using System.Windows.Forms;

namespace LanreNo.Commander.Views
{
    /// <summary>
    /// A view shown in one pane of the main window. A master view reports its state changes (for
    /// example the selected virtual machine) through <see cref="StateChanged"/>, and the main
    /// window passes them to the result view in the other pane.
    /// </summary>
    internal abstract class CommanderView : UserControl
    {
        private UIService uiService;

        /// <summary>
        /// The main window's services.
        /// </summary>
        public IServiceProvider ServiceProvider { get; set; }

        /// <summary>
        /// The pane the view is shown in.
        /// </summary>
        public ViewDesigantion Designation { get; set; }

        /// <summary>
        /// True for a master view, false for a result view.
        /// </summary>
        public bool IsMaster { get; set; }

        /// <summary>
        /// The main window's UI service, or null when there is no service provider.
        /// </summary>
        public UIService UIService
        {
            get
            {
                if (this.uiService == null && this.ServiceProvider != null)
                {
                    this.uiService = this.ServiceProvider.GetService(typeof(UIService)) as UIService;
                }

                return this.uiService;
            }
        }

        /// <summary>
        /// Raised by a master view when its state changes.
        /// </summary>
        public event EventHandler<ViewStateChangedEventArgs> StateChanged;

        /// <summary>
        /// Opens the view on its context; called once, before the view is shown.
        /// </summary>
        public virtual void Initialize(ViewInitializationContext context)
        {
        }

        /// <summary>
        /// Called on a result view when the master view in the other pane changed its state.
        /// </summary>
        public virtual void OnMasterStateChanged(ViewStateChangedEventArgs e)
        {
        }

        /// <summary>
        /// Raises <see cref="StateChanged"/>.
        /// </summary>
        protected void OnStateChanged(object oldState, object newState)
        {
            EventHandler<ViewStateChangedEventArgs> handler = this.StateChanged;
            if (handler != null)
            {
                handler(this, new ViewStateChangedEventArgs { View = this, OldState = oldState, NewState = newState });
            }
        }
    }
}
