/*
 * Reads a host's network adapters over WMI and joins each one with its IP configuration, matched
 * by adapter Index, and with its component bindings, matched by connection name. The results are
 * kept as NetworkConnection and BindingInfo objects ordered by connection metric. The UI changes
 * these objects only in memory: ShowComponentProperty flips a binding's IsEnabled, and
 * CurrentIndex is set to move a connection. SaveConnectionChanges writes only what differs from
 * the WasEnabled and OriginalIndex baselines, then resets those baselines so a repeated save sends
 * nothing again.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Linq;
using System.Management;
using System.Windows.Forms;
using LanreNo.Commander.ManagementObjectModel;

namespace LanreNo.Commander.NetworkConfigurator
{
    /// <summary>
    /// Reads a host's network connections with the bindings of their network components
    /// (protocols, clients, services) and saves the changes made to them.
    /// </summary>
    internal sealed class Configurator
    {
        private readonly string host;

        /// <summary>
        /// Creates a configurator for a host (".", a machine name).
        /// </summary>
        public Configurator(string host)
        {
            this.host = host;
        }

        /// <summary>
        /// Gets the host's connections, in binding order (lowest connection metric first).
        /// </summary>
        public ReadOnlyCollection<NetworkConnection> GetConnections()
        {
            // Keyed by the configuration's Index so each adapter finds its configuration by the
            // same number; a repeated Index would make ToDictionary throw.
            var configurations = Query(@"root\cimv2", "SELECT * FROM Win32_NetworkAdapterConfiguration")
                .ToDictionary(c => Utils.GetPropertyValue<uint>(c, "Index"));
            var bindings = Query(@"root\StandardCimv2", "SELECT * FROM MSFT_NetAdapterBindingSettingData").ToList();
            var connections = new List<NetworkConnection>();
            foreach (ManagementObject adapter in Query(@"root\cimv2", "SELECT * FROM Win32_NetworkAdapter"))
            {
                ManagementObject configuration;
                // An adapter with no matching configuration gets null, and every
                // configuration-based value below falls back to null or zero.
                configurations.TryGetValue(Utils.GetPropertyValue<uint>(adapter, "Index"), out configuration);
                string name = Utils.GetPropertyValue<string>(adapter, "NetConnectionID");
                string[] addresses = configuration == null ? null : Utils.GetPropertyValue<string[]>(configuration, "IPAddress");
                // Bindings belong to a connection when their Name equals the adapter's
                // NetConnectionID, ignoring case.
                connections.Add(new NetworkConnection(
                    configuration == null ? null : configuration.Path.Path,
                    bindings.Where(b => string.Equals(Utils.GetPropertyValue<string>(b, "Name"), name, StringComparison.OrdinalIgnoreCase))
                        .Select(b => new BindingInfo(b.Path.Path, Utils.GetPropertyValue<string>(b, "DisplayName"), Utils.GetPropertyValue<string>(b, "ComponentID"), Utils.GetPropertyValue<bool>(b, "Enabled"))).ToList())
                {
                    ConnectionName = name,
                    DeviceName = Utils.GetPropertyValue<string>(adapter, "Name"),
                    LinkSpeed = Utils.GetPropertyValue<ulong>(adapter, "Speed"),
                    NetConnectionStatus = (NetConnectionStatus)Utils.GetPropertyValue<ushort>(adapter, "NetConnectionStatus"),
                    MACAddress = Utils.GetPropertyValue<string>(adapter, "MACAddress"),
                    IsPhysical = Utils.GetPropertyValue<bool>(adapter, "PhysicalAdapter"),
                    DNSDomain = configuration == null ? null : Utils.GetPropertyValue<string>(configuration, "DNSDomain"),
                    IPv4Address = addresses == null ? null : addresses.FirstOrDefault(a => a.IndexOf(':') < 0),
                    IPv6Address = addresses == null ? null : addresses.FirstOrDefault(a => a.IndexOf(':') >= 0),
                    Metric = configuration == null ? 0 : Utils.GetPropertyValue<uint>(configuration, "IPConnectionMetric")
                });
            }
            // OrderBy keeps query order for equal metrics, and adapters without a configuration,
            // at metric 0, sort first.
            connections = connections.OrderBy(c => c.Metric).ToList();
            for (int i = 0; i < connections.Count; i++)
            {
                // Both indexes start equal; a later difference between them is what
                // SaveConnectionChanges treats as a move.
                connections[i].CurrentIndex = i;
                connections[i].OriginalIndex = i;
            }
            return connections.AsReadOnly();
        }

        /// <summary>
        /// Shows the properties of a component bound to a connection: whether it is bound. Returns
        /// true when OK changed the binding.
        /// </summary>
        public bool ShowComponentProperty(IntPtr hwnd, NetworkConnection connection, BindingInfo binding)
        {
            using (var form = new Form { Text = binding.DisplayName, FormBorderStyle = FormBorderStyle.FixedDialog, MinimizeBox = false, MaximizeBox = false, ClientSize = new Size(360, 110), StartPosition = FormStartPosition.CenterParent })
            {
                var bound = new CheckBox { Text = string.Format("Bind {0} ({1}) to {2}", binding.DisplayName, binding.ComponentId, connection.ConnectionName), Checked = binding.IsEnabled, Location = new Point(12, 15), Size = new Size(336, 40) };
                var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(192, 72) };
                var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(273, 72) };
                form.Controls.AddRange(new Control[] { bound, ok, cancel });
                form.AcceptButton = ok;
                form.CancelButton = cancel;
                // Returns false on Cancel and also when OK is pressed without changing the check
                // box; a zero handle shows the dialog without an owner.
                if (form.ShowDialog(hwnd == IntPtr.Zero ? null : Control.FromHandle(hwnd)) != DialogResult.OK || bound.Checked == binding.IsEnabled)
                {
                    return false;
                }
                // Only the in-memory flag changes here; the host is updated by
                // SaveConnectionChanges.
                binding.IsEnabled = bound.Checked;
                return true;
            }
        }

        /// <summary>
        /// Saves a connection's changed bindings and its place in the binding order (as its
        /// connection metric: a connection moved up takes the metric of the one it passed).
        /// </summary>
        public void SaveConnectionChanges(NetworkConnection connection)
        {
            // Only bindings whose flag differs from the value last read or saved are sent to the
            // host.
            foreach (BindingInfo binding in connection.Bindings.Where(b => b.IsEnabled != b.WasEnabled))
            {
                using (var component = new ManagementObject(binding.Path))
                {
                    component.InvokeMethod(binding.IsEnabled ? "Enable" : "Disable", null, null);
                }
                // Moves the baseline so a later save does not repeat the call.
                binding.WasEnabled = binding.IsEnabled;
            }
            if (connection.CurrentIndex != connection.OriginalIndex && connection.ConfigurationPath != null)
            {
                // The order is read again from the host, where this connection still has its old
                // metric, and the connection now at the target index is taken as the one passed.
                NetworkConnection other = this.GetConnections().ElementAtOrDefault(connection.CurrentIndex);
                // For example, with metrics 10, 20 and 30, moving the third connection to index 0
                // gives 10 - 1 = 9, and moving the first to index 2 gives 30 + 1 = 31; a target
                // past the end keeps the current metric.
                uint metric = other == null ? connection.Metric : (connection.CurrentIndex < connection.OriginalIndex ? other.Metric - 1 : other.Metric + 1);
                using (var configuration = new ManagementObject(connection.ConfigurationPath))
                using (ManagementBaseObject parameters = configuration.GetMethodParameters("SetIPConnectionMetric"))
                {
                    parameters["IPConnectionMetric"] = metric;
                    configuration.InvokeMethod("SetIPConnectionMetric", parameters, null);
                }
                connection.Metric = metric;
                connection.OriginalIndex = connection.CurrentIndex;
            }
        }

        private IEnumerable<ManagementObject> Query(string namespaceName, string query)
        {
            // For host "." and "root\cimv2", the scope path is \\.\root\cimv2.
            var scope = new ManagementScope(@"\\" + this.host + @"\" + namespaceName);
            using (var searcher = new ManagementObjectSearcher(scope, new ObjectQuery(query)))
            {
                // The results are copied into a list before the searcher is disposed, so callers
                // can enumerate them afterwards.
                return searcher.Get().Cast<ManagementObject>().ToList();
            }
        }
    }

    /// <summary>
    /// One network connection of the host and the components bound to it.
    /// </summary>
    internal sealed class NetworkConnection
    {
        public NetworkConnection(string configurationPath, IList<BindingInfo> bindings)
        {
            this.ConfigurationPath = configurationPath;
            // The read-only collection wraps the list given; it does not copy it.
            this.Bindings = new ReadOnlyCollection<BindingInfo>(bindings);
        }

        public string ConnectionName { get; set; }

        public string DeviceName { get; set; }

        public ulong LinkSpeed { get; set; }

        /// <summary>
        /// Gets the link speed as shown ("1 Gbps").
        /// </summary>
        public string Speed
        {
            get { return LanreNo.Commander.Utils.GetNetworkConnectionSpeedAsString(this.LinkSpeed); }
        }

        public NetConnectionStatus NetConnectionStatus { get; set; }

        public string MACAddress { get; set; }

        public string DNSDomain { get; set; }

        public string IPv4Address { get; set; }

        public string IPv6Address { get; set; }

        /// <summary>
        /// Gets whether the connection is a physical network card.
        /// </summary>
        public bool IsPhysical { get; set; }

        /// <summary>
        /// Gets or sets the connection's place in the binding order.
        /// </summary>
        public int CurrentIndex { get; set; }

        /// <summary>
        /// The index as last read or saved; it differs from CurrentIndex only while a move is
        /// unsaved.
        /// </summary>
        internal int OriginalIndex { get; set; }

        /// <summary>
        /// Zero when the adapter had no IP configuration.
        /// </summary>
        internal uint Metric { get; set; }

        /// <summary>
        /// Null when no configuration was found, and then a move is never saved.
        /// </summary>
        internal string ConfigurationPath { get; private set; }

        public ReadOnlyCollection<BindingInfo> Bindings { get; private set; }
    }

    /// <summary>
    /// A network component (protocol, client, service) and whether it is bound to a connection.
    /// </summary>
    internal sealed class BindingInfo
    {
        public BindingInfo(string path, string displayName, string componentId, bool isEnabled)
        {
            this.Path = path;
            this.DisplayName = displayName;
            this.ComponentId = componentId;
            this.IsEnabled = isEnabled;
            // WasEnabled starts equal to IsEnabled, so a fresh binding counts as unchanged.
            this.WasEnabled = isEnabled;
        }

        public string DisplayName { get; private set; }

        public string ComponentId { get; private set; }

        public bool IsEnabled { get; set; }

        /// <summary>
        /// The bound state as last read or saved, compared with IsEnabled to find the changes to
        /// send.
        /// </summary>
        internal bool WasEnabled { get; set; }

        internal string Path { get; private set; }
    }
}
