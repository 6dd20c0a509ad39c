using System;
using System.ComponentModel.Design;
using System.Drawing;
using System.Windows.Forms;
using LanreNo.Commander.AssemblyResources;
using LanreNo.Commander.ManagementObjectModel;
using LanreNo.Commander.Views;
using LanreNo.Diagnostic.ExceptionHandling;

namespace LanreNo.Commander
{
    /// <summary>
    /// The main window: two panes side by side, each showing a view. It starts with the host's
    /// virtual machines on the left and the details of the chosen machine on the right, and
    /// offers its services (<see cref="IViewManagerService"/>, <see cref="NotificationService"/>,
    /// <see cref="UIService"/>) to the views through their service provider.
    /// </summary>
    internal sealed class MainForm : Form, IViewManagerService
    {
        private readonly HyperVManager manager;
        private readonly ServiceContainer services;
        private readonly SplitContainer splitContainer;
        private readonly CommanderView[] views = new CommanderView[2];

        public MainForm(HyperVManager manager)
        {
            this.manager = manager;

            this.splitContainer = new SplitContainer { Dock = DockStyle.Fill };
            this.Controls.Add(this.splitContainer);
            this.ClientSize = new Size(1000, 600);
            this.splitContainer.SplitterDistance = 500;
            this.Text = string.Format("{0} - {1}", Resource.DefaultCaption, this.HostName);

            this.services = new ServiceContainer();
            this.services.AddService(typeof(IViewManagerService), this);
            this.services.AddService(typeof(UIService), new UIService(this));
            this.services.AddService(typeof(NotificationService), new NotificationService(this.services));
        }

        #region IViewManagerService Members

        public CommanderView GetView(ViewDesigantion designation)
        {
            return this.views[(int)designation];
        }

        public void SetView(ViewDesigantion designation, CommanderView view)
        {
            SplitterPanel pane = designation == ViewDesigantion.Left ? this.splitContainer.Panel1 : this.splitContainer.Panel2;
            CommanderView old = this.views[(int)designation];
            if (old != null)
            {
                old.StateChanged -= this.OnViewStateChanged;
                pane.Controls.Remove(old);
                old.Dispose();
            }

            this.views[(int)designation] = view;
            view.Dock = DockStyle.Fill;
            view.StateChanged += this.OnViewStateChanged;
            pane.Controls.Add(view);
        }

        #endregion

        /// <summary>
        /// The host name to show: the machine's own name for the local host ".".
        /// </summary>
        private string HostName
        {
            get
            {
                return this.manager.HyperVHost == "." ? Environment.MachineName : this.manager.HyperVHost;
            }
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            UIService uiService = (UIService)this.services.GetService(typeof(UIService));
            NotificationService notificationService = (NotificationService)this.services.GetService(typeof(NotificationService));
            Cursor oldCursor = uiService.Cursor;
            uiService.Cursor = Cursors.WaitCursor;
            try
            {
                notificationService.OnViewTypeChanged(
                    new ViewTypeCreationParams
                    {
                        Designation = ViewDesigantion.Left,
                        ViewType = typeof(HyperVGuestsView),
                        Context = new ViewInitializationContext { Target = this.HostName, Manager = this.manager },
                        IsMaster = true
                    },
                    new ViewTypeCreationParams
                    {
                        Designation = ViewDesigantion.Right,
                        ViewType = typeof(GuestDefinitionView)
                    });
            }
            catch (Exception error)
            {
                if (ExceptionPolicy.HandleException(error))
                {
                    throw;
                }

                uiService.Cursor = oldCursor;
                uiService.ShowError(error);
            }
            finally
            {
                uiService.Cursor = oldCursor;
            }
        }

        /// <summary>
        /// Passes a master view's state change to the result view in the other pane.
        /// </summary>
        private void OnViewStateChanged(object sender, ViewStateChangedEventArgs e)
        {
            CommanderView result = this.GetView(Utils.GetCounterpartDesignation(e.View.Designation));
            if (e.View.IsMaster && result != null && !result.IsMaster)
            {
                result.OnMasterStateChanged(e);
            }
        }
    }
}
