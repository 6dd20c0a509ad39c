using System;
using System.Collections.ObjectModel;
using System.Windows.Forms;

using LanreNo.Commander.Dialogs;
using LanreNo.Commander.ManagementObjectModel;
using LanreNo.Commander.NetworkConfigurator;
using LanreNo.Diagnostic;
using LanreNo.Diagnostic.ExceptionHandling;

namespace LanreNo.Commander {
    /// <summary>
    /// This class represents one of network interfaces.
    /// </summary>
    internal sealed class NetworkInterfaceItem : NetworkManagerItem {
        /// <summary>
        /// Initializes a new instance of the NetworkInterfaceItem class.
        /// </summary>
        /// <param name="manager">The manager that is responsible for updating.</param>
        public NetworkInterfaceItem(NetworkManager manager) : base(manager) {
            // Default image; the connection constructor replaces it according to connection
            // status.
            this.ImageListIndex = NetworkManagerItemImage.Interface;
        }

        /// <summary>
        /// Initializes a new instance of the NetworkInterfaceItem class.
        /// </summary>
        /// <param name="manager">The manager that is responsible for updating.</param>
        /// <param name="connection">Information about network connection.</param>
        public NetworkInterfaceItem(NetworkManager manager, NetworkConnection connection) : this(manager) {
            if (connection == null) {
                ExceptionPolicy.RaiseException(new ArgumentNullException("connection"));
            }

            this.connection = connection;
            this.Name = connection.ConnectionName;

            // Every status other than Connected shows the disconnected image.
            this.ImageListIndex = connection.NetConnectionStatus == NetConnectionStatus.Connected 
                ? NetworkManagerItemImage.Connected : NetworkManagerItemImage.Disconnected;
        }

        /// <summary>
        /// Gets device name.
        /// </summary>
        public string DeviceName {
            // These members read connection, which is only set by the two-argument constructor.
            get { return connection.DeviceName; }
        }

        /// <summary>
        /// Gets link bandwidth.
        /// </summary>
        public string Speed {
            get { return connection.Speed; }
        }

        /// <summary>
        /// Gets the current state of the network connection.
        /// </summary>
        public NetConnectionStatus NetConnectionStatus {
            get { return connection.NetConnectionStatus; }
        }

        /// <summary>
        /// Gets the MAC address of the connection.
        /// </summary>
        public string MACAddress {
            get { return connection.MACAddress; }
        }

        /// <summary>
        /// Gets DNS suffix.
        /// </summary>
        public string DNSDomain {
            get { return connection.DNSDomain; }
        }

        /// <summary>
        /// Gets IPv4 address for this connection.
        /// </summary>
        public string IPv4Address {
            get { return connection.IPv4Address; }
        }

        /// <summary>
        /// Gets IPv6 address for this connection.
        /// </summary>
        public string IPv6Address {
            get { return connection.IPv6Address; }
        }

        /// <summary>
        /// Gets or sets index in binding order of network interfaces in the system.
        /// </summary>
        public int CurrentIndex {
            get { return connection.CurrentIndex; }
            set {
                // An unchanged index does not mark the item dirty, avoiding a needless save.
                if (connection.CurrentIndex == value) {
                    return;
                }
                connection.CurrentIndex = value;
                this.IsDirty = true;
            }
        }

        /// <summary>
        /// Gets bindings.
        /// </summary>
        public ReadOnlyCollection<BindingInfo> Bindings {
            get { return connection.Bindings; }
        }

        /// <summary>
        /// Gets type of UserControl representing this item in View.
        /// </summary>
        /// <returns>Type to render view for item.</returns>
        public override Type GetViewType() {
            return typeof(NetworkInterfaceView);
        }

        /// <summary>
        /// Enables/disables binding for selected item.
        /// </summary>
        /// <param name="binding">Object that encapsulates information about binding.</param>
        /// <param name="enable">Enables/disables binding for selected item.</param>
        public void EnableBinding(BindingInfo binding, bool enable) {
            // The binding must be one of this connection's own bindings, as matched by Contains.
            if (this.Bindings == null || !this.Bindings.Contains(binding)) {
                ExceptionPolicy.RaiseException(new ArgumentOutOfRangeException("binding"));
            }

            // The change is held in memory until ApplyChangesCore saves the connection.
            binding.IsEnabled = enable;
            this.IsDirty = true;
        }

        /// <summary>
        /// Shows Properties dialog box for binding.
        /// </summary>
        /// <param name="hwnd">Handle to dialog owner window.</param>
        /// <param name="binding">Component to work with.</param>
        /// <returns>Indicating update operation.</returns>
        public bool UpdateComponentProperty(IntPtr hwnd, BindingInfo binding) {
            // Without a binding or configurator no dialog is shown and nothing is marked dirty.
            if (binding == null || this.NetworkManager == null || this.NetworkManager.NetworkConfigurator == null) {
                return false;
            }

            try {
                // Only a change reported by the properties dialog marks the item dirty; closing
                // without changes returns false.
                if (this.NetworkManager.NetworkConfigurator.ShowComponentProperty(hwnd, this.connection, binding)) {
                    this.IsDirty = true;
                    return true;
                }
            }
            catch (Exception ex) {
                // HandleException returning true means rethrow; otherwise the error is shown and
                // false is returned.
                if (ExceptionPolicy.HandleException(ex)) {
                    throw;
                }
                // Empty messages are not shown, and a missing UIService silently suppresses the
                // error.
                if (!string.IsNullOrEmpty(ex.Message) && this.NetworkManager.UIService != null) {
                    this.NetworkManager.UIService.ShowError(ex.Message);
                }
            }

            return false;
        }

        /// <summary>
        /// Performs the changes.
        /// </summary>
        /// <returns>Indicating success/failure of the changes.</returns>
        protected override bool ApplyChangesCore() {
            // Nothing to save counts as success.
            if (!this.IsDirty) {
                return true;
            }

            if (this.NetworkManager == null || this.NetworkManager.NetworkConfigurator == null) {
                // IsDirty is left set, so a later apply still tries to save.
                Tracer.TraceError("NetworkInterfaceItem.ApplyChangesCore: invalid state.");
                return false;
            }

            try {
                this.NetworkManager.NetworkConfigurator.SaveConnectionChanges(this.connection);
            }
            catch (Exception ex) {
                if (ExceptionPolicy.HandleException(ex)) {
                    throw;
                }
                if (!string.IsNullOrEmpty(ex.Message) && this.NetworkManager.UIService != null) {
                    this.NetworkManager.UIService.ShowError(ex.Message);
                }

                return false;
            }

            // Cleared only after the save returns without an exception, so failed changes stay
            // pending.
            this.IsDirty = false;
            return true;
        }

        #region Private Members
        /// <summary>
        /// Null for items built with the manager-only constructor.
        /// </summary>
        private readonly NetworkConnection connection;
        #endregion
    }
}
