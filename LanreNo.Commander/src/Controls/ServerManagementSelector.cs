/*
 * Offers the local server's management view as a choice and, when confirmed, asks the host to open
 * it together with its paired result view. Host services come from ServiceProvider and are looked
 * up lazily. On load, the control shows a warning unless the environment reports that it can
 * obtain server roles. ValidateSettings shows a wait cursor, builds creation parameters for the
 * master view and its counterpart, and returns true only when the notification service accepts
 * them. Every other outcome shows an error and returns false.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using LanreNo.Commander.AssemblyResources;
using LanreNo.Commander.Views;
using LanreNo.Diagnostic.ExceptionHandling;

namespace LanreNo.Commander.Controls
{
    internal partial class ServerManagementSelector : ViewSelector
    {
        private NotificationService notificationService;
        private UIService uiService;

        public ServerManagementSelector()
        {
            InitializeComponent();
            
            Bitmap bmp = Resource.ServerManagementTitleImage;
            bmp.MakeTransparent();
            pbx.Image = bmp;
            bmp = Resource.WarningSmall;
            bmp.MakeTransparent();
            pbxWarning.Image = bmp;
        }

        public override bool ValidateSettings()
        {
            // This default lets the finally block restore the cursor without tracking whether it
            // was ever changed.
            Cursor oldCursor = Cursors.Default;
            if (this.UIService != null)
            {
                oldCursor = this.UIService.Cursor;
                this.UIService.Cursor = Cursors.WaitCursor;
            }
            try
            {
                // The master view targets this machine by name and takes this selector's own
                // designation.
                ViewTypeCreationParams viewParams = new ViewTypeCreationParams
                {
                    Designation = Designation,
                    ViewType = typeof(ServerManagementView),
                    Context = new ViewInitializationContext { Target = Environment.MachineName },
                    IsMaster = true
                };

                // The result view goes to the counterpart designation and gets no initialization
                // context.
                ViewTypeCreationParams resultView = new ViewTypeCreationParams
                {
                    Designation = CounterpartDesignation,
                    ViewType = typeof(ServerManagementResultView),
                };

                if (this.NotificationService != null)
                {
                    // Returning from inside try still runs finally, so the cursor is restored
                    // before the caller sees true.
                    if (this.NotificationService.OnViewTypeChanged(viewParams, resultView))
                    {
                        return true;
                    }
                }
            }
            catch (Exception error)
            {
                // ExceptionPolicy decides whether to rethrow; when it does not, the error is
                // dropped and control falls through to the error message and false.
                if (ExceptionPolicy.HandleException(error))
                {
                    throw;
                }
            }
            finally
            {
                if (this.UIService != null)
                {
                    this.UIService.Cursor = oldCursor;
                }
            }

            // This point is reached when the service is missing, the change was refused, or an
            // exception was handled without rethrow.
            if (this.UIService != null)
            {
                this.UIService.ShowError("Can't open management view.");
            }
            return false;
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            // Update repaints the control synchronously before InitializeData queries host
            // services.
            Update();
            InitializeData();
        }

        private NotificationService NotificationService
        {
            get
            {
                // Only a non-null result is cached, so a failed lookup is retried on the next
                // access.
                if (notificationService == null && this.ServiceProvider != null)
                {
                    notificationService = this.ServiceProvider.GetService(typeof(NotificationService)) as NotificationService;
                }
                return notificationService;
            }
        }

        private UIService UIService
        {
            get
            {
                if (uiService == null && this.ServiceProvider != null)
                {
                    uiService = this.ServiceProvider.GetService(typeof(UIService)) as UIService;
                }
                return uiService;
            }
        }

        private ViewDesigantion CounterpartDesignation
        {
            get
            {
                return Utils.GetCounterpartDesignation(this.Designation);
            }
        }

        private void InitializeData()
        {
            // Starting at true means a missing provider, a missing capability service, or a
            // handled exception all show the warning.
            bool showWarning = true;
            try 
            {
                if (this.ServiceProvider != null)
                {
                    EnvironmentCapabilities capabilities;
                    if ((capabilities = this.ServiceProvider.GetService(typeof(EnvironmentCapabilities)) as EnvironmentCapabilities) != null)
                    {
                        showWarning = !capabilities.CanObtainServerRoles;
                    }
                }
            }
            catch (Exception error)
            {
                if (ExceptionPolicy.HandleException(error))
                {
                    throw;
                }
            }

            // This step only turns the warning on; nothing here hides it again.
            if (showWarning)
            {
                pbxWarning.Visible = true;
                lWarning.Visible = true;
            }
        }
    }
}
