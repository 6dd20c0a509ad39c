/*
 * Runs the main window of a Hyper-V manager: two panes that each hold a view, a menu bar whose
 * items open dialogs and run commands against the host, and a service container that the views and
 * dialogs reach. Views are created by NotificationService, which calls back into SetView here,
 * starting with the machine list and details views in OnLoad. Each view's StateChanged event goes
 * to OnViewStateChanged, which passes a master view's state to the non-master view in the other
 * pane and records the chosen machine. The Machine and Replication menus act on that recorded
 * machine and then refresh the views so they show the machine as it now is.
 */
using System;
using System.ComponentModel.Design;
using System.Linq;
using System.Drawing;
using System.Windows.Forms;
using LanreNo.Commander.AssemblyResources;
using LanreNo.Commander.Controls.Monitor;
using LanreNo.Commander.Dialogs;
using LanreNo.Commander.ManagementObjectModel;
using LanreNo.Commander.Monitoring;
using LanreNo.Commander.Views;
using LanreNo.Commander.Wizards.VirtualDiskManager;
using LanreNo.Commander.Wizards.ImportGuest;
using LanreNo.Commander.Wizards.EnableReplication;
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
        /// <summary>
        /// The connection to the host, handed to views, dialogs and commands; Program owns it and
        /// disposes it after the window closes.
        /// </summary>
        private readonly HyperVManager manager;
        /// <summary>
        /// Holds the services that views and dialogs get; it is passed to NotificationService and
        /// to the source dialog as their provider.
        /// </summary>
        private readonly ServiceContainer services;
        private readonly SplitContainer splitContainer;
        /// <summary>
        /// One slot per pane, indexed by casting the designation to int; a slot stays null until
        /// SetView fills it.
        /// </summary>
        private readonly CommanderView[] views = new CommanderView[2];
        private readonly MenuStrip menuStrip;
        /// <summary>
        /// The machine last reported by a master view; it stays as it was when the master reports a
        /// state that is not a GuestInfo, and it is null until the first one arrives.
        /// </summary>
        private GuestInfo selectedGuest;

        /// <summary>
        /// Builds the panes, the services and the menus only; no view exists until OnLoad asks
        /// NotificationService for them.
        /// </summary>
        public MainForm(HyperVManager manager)
        {
            this.manager = manager;

            this.splitContainer = new SplitContainer { Dock = DockStyle.Fill };
            this.Controls.Add(this.splitContainer);
            this.ClientSize = new Size(1000, 600);
            // Set after the client size, so 500 of the 1000-pixel width starts the two panes at
            // equal halves.
            this.splitContainer.SplitterDistance = 500;
            this.Text = string.Format("{0} - {1}", Resource.DefaultCaption, this.HostName);

            this.services = new ServiceContainer();
            this.services.AddService(typeof(IViewManagerService), this);
            this.services.AddService(typeof(UIService), new UIService(this));
            // Gets the container itself, so the views it creates can reach this form as
            // IViewManagerService and the other services.
            this.services.AddService(typeof(NotificationService), new NotificationService(this.services));
            // Registered through a callback, so ServiceContainer creates the service on its first
            // request and returns that same instance afterwards.
            this.services.AddService(typeof(MonitoringService), (container, type) => new MonitoringService(this.manager.HyperVHost, MonitoringService.DefaultConfigurationFile));

            this.services.AddService(typeof(EnvironmentCapabilities), (container, type) => new EnvironmentCapabilities());

            this.menuStrip = new MenuStrip();
            ToolStripMenuItem viewMenu = new ToolStripMenuItem("&View");
            viewMenu.DropDownItems.Add("&Left Pane Source...", null, (sender, e) => this.OnSelectSource(ViewDesigantion.Left));
            viewMenu.DropDownItems.Add("&Right Pane Source...", null, (sender, e) => this.OnSelectSource(ViewDesigantion.Right));
            this.menuStrip.Items.Add(viewMenu);
            ToolStripMenuItem monitorMenu = new ToolStripMenuItem("&Monitor");
            monitorMenu.DropDownItems.Add("&Host Monitor", null, this.OnHostMonitor);
            monitorMenu.DropDownItems.Add("Monitor &Settings...", null, this.OnMonitorSettings);
            this.menuStrip.Items.Add(monitorMenu);
            ToolStripMenuItem diskMenu = new ToolStripMenuItem("&Disk");
            // One menu item per value of the enum, labelled with the value's name, for example a
            // value Create gives "Create Virtual Hard Disk...".
            foreach (VirtualDiskOperation action in Enum.GetValues(typeof(VirtualDiskOperation)))
            {
                // Each handler captures its own copy of the operation, so each item runs the
                // operation it is labelled with.
                VirtualDiskOperation chosen = action;
                diskMenu.DropDownItems.Add(action + " Virtual Hard Disk...", null, (sender, e) => VirtualDiskCommand.Run(this, this.manager, (UIService)this.services.GetService(typeof(UIService)), chosen));
            }
            this.menuStrip.Items.Add(diskMenu);
            ToolStripMenuItem hostMenu = new ToolStripMenuItem("&Host");
            hostMenu.DropDownItems.Add("Virtual &Network Manager...", null, (sender, e) => this.ShowManager(new Dialogs.NetworkManager(this.manager, (UIService)this.services.GetService(typeof(UIService)))));
            hostMenu.DropDownItems.Add("&Storage Manager...", null, (sender, e) => this.ShowManager(new Dialogs.StorageManager(this.manager, (UIService)this.services.GetService(typeof(UIService)))));
            hostMenu.DropDownItems.Add("&Import Virtual Machine...", null, (sender, e) => ImportCommand.Run(this, this.manager, (UIService)this.services.GetService(typeof(UIService))));
            hostMenu.DropDownItems.Add("Import &Exported Folder...", null, (sender, e) => ImportCommand.RunSimple(this, this.manager, (UIService)this.services.GetService(typeof(UIService))));
            ToolStripMenuItem networksMenu = new ToolStripMenuItem("Live &Migration Networks");
            // Gives the submenu an item so it shows as a submenu and opens;
            // OnMigrationNetworksOpening replaces its items on each opening.
            networksMenu.DropDownItems.Add("&Add...");
            networksMenu.DropDownOpening += this.OnMigrationNetworksOpening;
            hostMenu.DropDownItems.Add(networksMenu);
            this.menuStrip.Items.Add(hostMenu);
            ToolStripMenuItem machineMenu = new ToolStripMenuItem("M&achine");
            // The drives dialog lists the IDE and the SCSI controllers together as one array.
            machineMenu.DropDownItems.Add("Remove &Drives...", null, (sender, e) => this.OnRemoveHardware(model => new SelectDrivesDlg { Source = model.IDEControllers.Concat(model.SCSIControllers).ToArray() }, RemoveDrives));
            machineMenu.DropDownItems.Add("Remove &Network Adapters...", null, (sender, e) => this.OnRemoveHardware(model => new SelectNetworksDlg { Source = model.NetworkAdapters }, RemoveNetworkAdapters));
            machineMenu.DropDownItems.Add("Remove &Fibre Channel Adapters...", null, (sender, e) => this.OnRemoveHardware(model => new SelectFcAdapterDlg { Source = model.FcAdapters }, RemoveFcAdapters));
            this.menuStrip.Items.Add(machineMenu);
            ToolStripMenuItem replicationMenu = new ToolStripMenuItem("Re&plication");
            // The three EnableReplication items differ only in the two flags: Reverse sets the
            // first, Extend the second, Enable neither.
            replicationMenu.DropDownItems.Add("&Enable Replication...", null, (sender, e) => this.OnReplication((ui, guest) => ReplicationCommand.EnableReplication(this, guest.Manager, ui, guest, false, false)));
            replicationMenu.DropDownItems.Add("Re&verse Replication...", null, (sender, e) => this.OnReplication((ui, guest) => ReplicationCommand.EnableReplication(this, guest.Manager, ui, guest, true, false)));
            replicationMenu.DropDownItems.Add("E&xtend Replication...", null, (sender, e) => this.OnReplication((ui, guest) => ReplicationCommand.EnableReplication(this, guest.Manager, ui, guest, false, true)));
            replicationMenu.DropDownItems.Add("&Failover...", null, (sender, e) => this.OnReplication((ui, guest) => ReplicationCommand.Failover(this, guest.Manager, ui, guest)));
            replicationMenu.DropDownItems.Add("&Resume Replication...", null, (sender, e) => this.OnReplication((ui, guest) => ReplicationCommand.ResumeReplication(this, guest.Manager, ui, guest)));
            this.menuStrip.Items.Add(replicationMenu);
            this.Controls.Add(this.menuStrip);
            this.MainMenuStrip = this.menuStrip;
        }

        #region IViewManagerService Members

        /// <summary>
        /// Returns null for a pane that has no view yet, which OnViewStateChanged and
        /// OnRemoveHardware check for.
        /// </summary>
        public CommanderView GetView(ViewDesigantion designation)
        {
            return this.views[(int)designation];
        }

        public void SetView(ViewDesigantion designation, CommanderView view)
        {
            SplitterPanel pane = designation == ViewDesigantion.Left ? this.splitContainer.Panel1 : this.splitContainer.Panel2;
            CommanderView old = this.views[(int)designation];
            // The handler is taken off before the old view is disposed, so it can no longer raise
            // StateChanged into this form.
            if (old != null)
            {
                old.StateChanged -= this.OnViewStateChanged;
                pane.Controls.Remove(old);
                old.Dispose();
            }

            // The new view takes the slot before it is added to the pane, so GetView returns it
            // even while it is being laid out.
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
            // The cursor is kept so it can be restored whether the views open or fail.
            Cursor oldCursor = uiService.Cursor;
            uiService.Cursor = Cursors.WaitCursor;
            try
            {
                // The left view is the master and the right one follows it; the right view gets no
                // context, so Initialize receives null for it.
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
                // A true answer from the policy rethrows the error; otherwise it is shown to the
                // user and the window stays open with no views.
                if (ExceptionPolicy.HandleException(error))
                {
                    throw;
                }

                // Restored before the message box, so the box is not shown under the wait cursor;
                // finally restores it again either way.
                uiService.Cursor = oldCursor;
                uiService.ShowError(error);
            }
            finally
            {
                uiService.Cursor = oldCursor;
            }
        }

        /// <summary>
        /// Shows the host monitor view in the right pane.
        /// </summary>
        private void OnHostMonitor(object sender, EventArgs e)
        {
            NotificationService notificationService = (NotificationService)this.services.GetService(typeof(NotificationService));
            try
            {
                // No result view is given, so only the right pane changes; the new view is not a
                // master, so OnViewStateChanged keeps passing the left view's state to it.
                notificationService.OnViewTypeChanged(
                    new ViewTypeCreationParams
                    {
                        Designation = ViewDesigantion.Right,
                        ViewType = typeof(HostMonitorView),
                        Context = new ViewInitializationContext { Target = this.HostName, Manager = this.manager }
                    },
                    null);
            }
            catch (Exception error)
            {
                if (ExceptionPolicy.HandleException(error))
                {
                    throw;
                }

                ((UIService)this.services.GetService(typeof(UIService))).ShowError(error);
            }
        }

        /// <summary>
        /// Opens the monitor settings dialog.
        /// </summary>
        private void OnMonitorSettings(object sender, EventArgs e)
        {
            // The first opening of this dialog is what creates MonitoringService through its
            // callback.
            using (MonitorSettingsDlg dialog = new MonitorSettingsDlg((MonitoringService)this.services.GetService(typeof(MonitoringService))))
            {
                ((UIService)this.services.GetService(typeof(UIService))).ShowDialog(this, dialog);
            }
        }

        /// <summary>
        /// Lists the host's live-migration networks, each opening its editor, after "Add...".
        /// </summary>
        private void OnMigrationNetworksOpening(object sender, EventArgs e)
        {
            ToolStripMenuItem menu = (ToolStripMenuItem)sender;
            UIService uiService = (UIService)this.services.GetService(typeof(UIService));
            // Rebuilt on every opening, so the list shows the host's networks as they are now; Add
            // passes null instead of a setting.
            menu.DropDownItems.Clear();
            menu.DropDownItems.Add("&Add...", null, (s, a) => Dialogs.MigrationNetworkCommand.Run(this, this.manager, uiService, null));
            foreach (MigrationNetworkSetting network in this.manager.GetMigrationNetworkSettings())
            {
                // Each item keeps its own setting, labelled by the setting's ToString.
                MigrationNetworkSetting chosen = network;
                menu.DropDownItems.Add(network.ToString(), null, (s, a) => Dialogs.MigrationNetworkCommand.Run(this, this.manager, uiService, chosen));
            }
        }

        /// <summary>
        /// Shows a manager of the host (Virtual Network Manager, Storage Manager) as a dialog.
        /// </summary>
        private void ShowManager(Form dialog)
        {
            // A form shown with ShowDialog is hidden, not disposed, when it closes, so the using
            // block disposes it.
            using (dialog)
            {
                dialog.ShowDialog(this);
            }
        }

        /// <summary>
        /// Opens the source dialog for a pane: Hyper-V, File System or Server Management.
        /// </summary>
        private void OnSelectSource(ViewDesigantion pane)
        {
            // The dialog gets the service container, the manager and the host name, and is shown
            // modally over this form.
            using (var dialog = new Dialogs.SelectSourceDlg { TargetView = pane, ServiceProvider = this.services, Context = this.manager, Target = this.HostName })
            {
                ((UIService)this.services.GetService(typeof(UIService))).ShowDialog(this, dialog);
            }
        }

        /// <summary>
        /// Passes a master view's state change to the result view in the other pane.
        /// </summary>
        private void OnViewStateChanged(object sender, ViewStateChangedEventArgs e)
        {
            CommanderView result = this.GetView(Utils.GetCounterpartDesignation(e.View.Designation));
            // The machine is recorded even when the other pane holds no view, so the Machine and
            // Replication menus still work.
            if (e.View.IsMaster && e.NewState is GuestInfo)
            {
                this.selectedGuest = (GuestInfo)e.NewState;
            }
            // The state is passed only from a master to a view that is not a master; a non-master
            // view's changes go nowhere.
            if (e.View.IsMaster && result != null && !result.IsMaster)
            {
                result.OnMasterStateChanged(e);
            }
        }

        /// <summary>
        /// Runs a replication command on the selected machine, if one is selected, then shows the
        /// machine as it now is: the machine list reads its host again and chooses the machine
        /// anew, which the details view follows.
        /// </summary>
        private void OnReplication(Action<UIService, GuestInfo> command)
        {
            // With no machine chosen the command is not run and nothing is refreshed.
            if (this.selectedGuest != null)
            {
                command((UIService)this.services.GetService(typeof(UIService)), this.selectedGuest);
                // OfType skips empty slots and covers a machine list in either pane.
                foreach (HyperVGuestsView list in this.views.OfType<HyperVGuestsView>())
                {
                    list.RefreshGuests();
                }
            }
        }

        /// <summary>
        /// Removes what the user chooses in the dialog from the selected machine (drives and SCSI
        /// controllers, network adapters or Fibre Channel adapters) while it is off (the details
        /// view's rule), then shows the errors of a failed removal and the machine as it now is.
        /// </summary>
        private void OnRemoveHardware<TDialog>(Func<GuestDefinition, TDialog> createDialog, Removal<TDialog> remove) where TDialog : Form
        {
            if (this.selectedGuest == null)
            {
                return;
            }

            // Changes are accepted only while the machine is off; in any other state the dialog
            // still opens, but its choice is not applied.
            GuestDefinition model = new GuestDefinition(this.selectedGuest) { CanAcceptChanges = this.selectedGuest.State == GuestState.Off };
            UIService uiService = (UIService)this.services.GetService(typeof(UIService));
            using (TDialog dialog = createDialog(model))
            {
                string errors;
                // The dialog is shown first; removal runs only when the user pressed OK and the
                // machine is off, and the errors are shown only when the removal reports failure.
                if (uiService.ShowDialog(this, dialog) == DialogResult.OK && model.CanAcceptChanges && !remove(model, dialog, out errors))
                {
                    uiService.ShowError(errors);
                }
            }

            // The details view is refreshed after every outcome, cancel included, by a state
            // change made up as if it came from the left view with the recorded machine.
            CommanderView details = this.GetView(ViewDesigantion.Right);
            if (details != null && !details.IsMaster)
            {
                details.OnMasterStateChanged(new ViewStateChangedEventArgs { View = this.GetView(ViewDesigantion.Left), NewState = this.selectedGuest });
            }
        }

        /// <summary>
        /// Takes off a machine what was chosen in a removal dialog and saves the machine.
        /// </summary>
        private delegate bool Removal<TDialog>(GuestDefinition model, TDialog dialog, out string errors);

        /// <summary>
        /// Marks the drives and controllers chosen in the dialog deleted and saves the machine's
        /// controllers: a drive is taken off its controller, a controller with its drives.
        /// </summary>
        internal static bool RemoveDrives(GuestDefinition model, SelectDrivesDlg dialog, out string errors)
        {
            foreach (DiskDrive disk in dialog.SelectedDisks)
            {
                // The flag is ORed in, keeping the device's other status bits; the drive's owning
                // controller is marked modified so it is saved without the drive.
                disk.Status |= DeviceStatus.Deleted;
                disk.Owner.Status |= DeviceStatus.Modified;
            }
            foreach (Controller controller in dialog.SelectedControllers)
            {
                controller.Status |= DeviceStatus.Deleted;
            }
            // Array Clone is shallow, so the copies hold the same marked objects; each array
            // property is assigned again before Save.
            model.IDEControllers = (Controller[])model.IDEControllers.Clone();
            model.SCSIControllers = (Controller[])model.SCSIControllers.Clone();
            // Internal so the test assembly named in InternalsVisibleTo can call these methods
            // directly; the result is Save's, with its errors passed out.
            return model.Save(out errors);
        }

        /// <summary>
        /// Marks the network adapters chosen in the dialog deleted and saves the machine's adapters.
        /// </summary>
        internal static bool RemoveNetworkAdapters(GuestDefinition model, SelectNetworksDlg dialog, out string errors)
        {
            foreach (NetworkAdapter adapter in dialog.SelectedAdapters)
            {
                // Only the chosen adapters are marked; the others keep their status.
                adapter.Status |= DeviceStatus.Deleted;
            }
            // The copy holds the same adapter objects, so the deleted marks reach Save.
            model.NetworkAdapters = (NetworkAdapter[])model.NetworkAdapters.Clone();
            return model.Save(out errors);
        }

        /// <summary>
        /// Marks the Fibre Channel adapters chosen in the dialog deleted and saves the machine's
        /// adapters.
        /// </summary>
        internal static bool RemoveFcAdapters(GuestDefinition model, SelectFcAdapterDlg dialog, out string errors)
        {
            foreach (FcAdapter adapter in dialog.SelectedAdapters)
            {
                // Only the chosen Fibre Channel adapters are marked deleted; the others keep their
                // status.
                adapter.Status |= DeviceStatus.Deleted;
            }
            // As with the other removals, the array is assigned again as a shallow copy of the
            // same marked adapters before Save.
            model.FcAdapters = (FcAdapter[])model.FcAdapters.Clone();
            return model.Save(out errors);
        }
    }
}
