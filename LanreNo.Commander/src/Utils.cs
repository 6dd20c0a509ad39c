using System;
using System.Drawing;
using System.Globalization;
using System.Management;
using System.Windows.Forms;
using LanreNo.Commander.Views;

namespace LanreNo.Commander
{
    /// <summary>
    /// Helpers shared by the screens.
    /// </summary>
    internal static class Utils
    {
        /// <summary>
        /// Returns the other pane: Right for Left, Left for Right.
        /// </summary>
        public static ViewDesigantion GetCounterpartDesignation(ViewDesigantion designation)
        {
            return designation == ViewDesigantion.Left ? ViewDesigantion.Right : ViewDesigantion.Left;
        }

        /// <summary>
        /// Reads a value of a settings table as <typeparamref name="T"/>, converted as the model
        /// converts WMI values ("8080" or (ushort)8080 as string give "8080"); a missing value
        /// gives default(T).
        /// </summary>
        public static T GetPropertyValue<T>(System.Collections.Hashtable settings, string propertyName)
        {
            return ManagementObjectModel.Utils.ConvertValueToType<T>(settings == null ? null : settings[propertyName]);
        }

        /// <summary>
        /// Gets the view that holds a control; null when it is in none.
        /// </summary>
        public static CommanderView GetOwnerView(Control control)
        {
            while (control != null && !(control is CommanderView))
            {
                control = control.Parent;
            }
            return (CommanderView)control;
        }

        /// <summary>
        /// Names a replication mode as the user sees it: a recovery machine is a replica.
        /// </summary>
        public static string GetReplicationModeAsString(ManagementObjectModel.ReplicationMode mode)
        {
            switch (mode)
            {
                case ManagementObjectModel.ReplicationMode.Primary: return "Primary";
                case ManagementObjectModel.ReplicationMode.Recovery: return "Replica";
                case ManagementObjectModel.ReplicationMode.TestReplica: return "Test replica";
                case ManagementObjectModel.ReplicationMode.ExtendedReplica: return "Extended replica";
                default: return "Not enabled";
            }
        }

        /// <summary>
        /// Names a replication state in words: WaitingToCompleteInitialReplication gives "Waiting
        /// to complete initial replication".
        /// </summary>
        public static string GetReplicationStateAsString(ManagementObjectModel.ReplicationState state)
        {
            string words = System.Text.RegularExpressions.Regex.Replace(state.ToString(), "(?<=[a-z])(?=[A-Z])", " ");
            return words.Substring(0, 1) + words.Substring(1).ToLowerInvariant();
        }

        /// <summary>
        /// Names a replication health: Normal, Warning, Critical or Unknown.
        /// </summary>
        public static string GetReplicationHealthAsString(ManagementObjectModel.ReplicationHealth health)
        {
            switch (health)
            {
                case ManagementObjectModel.ReplicationHealth.Ok: return "Normal";
                case ManagementObjectModel.ReplicationHealth.Warning: return "Warning";
                case ManagementObjectModel.ReplicationHealth.Error: return "Critical";
                default: return "Unknown";
            }
        }

        /// <summary>
        /// Reads a WMI property as <typeparamref name="T"/>, as the model reads them; a missing
        /// value gives default(T).
        /// </summary>
        public static T GetPropertyValue<T>(ManagementBaseObject managementObject, string propertyName)
        {
            return ManagementObjectModel.Utils.GetPropertyValue<T>(managementObject, propertyName);
        }

        /// <summary>
        /// Formats a size in bytes in the given unit with up to two decimals: 1536 bytes in KB
        /// gives "1.5 KB".
        /// </summary>
        public static string FormatSize(UInt64 size, UOM unit)
        {
            return string.Format(CultureInfo.CurrentCulture, "{0:#,0.##} {1}", size / Math.Pow(1024, (int)unit), unit);
        }

        /// <summary>
        /// Shows a boolean as "On" or "Off".
        /// </summary>
        public static string FormatBoolAsOn(bool value)
        {
            return value ? "On" : "Off";
        }

        /// <summary>
        /// Tells whether the manager's host runs Hyper-V 3 (Windows Server 2012, version 6.2) or
        /// later.
        /// </summary>
        public static bool SupportHyperV3(ManagementObjectModel.HyperVManager manager)
        {
            return new ManagementObjectModel.PlatformVersionInfo(6, 2).CompareTo(manager.VersionInfo) <= 0;
        }

        /// <summary>
        /// Removes controls from a parent: the controls below them (except the fixed ones) move up
        /// to follow <paramref name="above"/>, the last control kept above them, and the parent
        /// shrinks by the height freed.
        /// </summary>
        public static void RemoveControls(Control parent, Control above, Control[] controls, Control[] fixedControls = null)
        {
            int bottom = 0;
            foreach (Control control in controls)
            {
                bottom = Math.Max(bottom, control.Bottom);
                parent.Controls.Remove(control);
            }

            int freed = Math.Max(0, bottom - above.Bottom);
            foreach (Control control in parent.Controls)
            {
                if (control.Top >= bottom && (fixedControls == null || Array.IndexOf(fixedControls, control) < 0))
                {
                    control.Top -= freed;
                }
            }
            parent.Height -= freed;
        }

        /// <summary>
        /// Gives a dialog's button footer the face of the dialog's frame.
        /// </summary>
        public static void AdjustFooter(Panel footer)
        {
            footer.BackColor = SystemColors.Control;
        }

        /// <summary>
        /// Creates an object of a type through its public parameterless constructor.
        /// </summary>
        public static object CreateObject(Type type)
        {
            return Activator.CreateInstance(type);
        }

        /// <summary>
        /// Formats a date and time with the user's short date and short time patterns.
        /// </summary>
        public static string FormatDateTime(DateTime dateTime)
        {
            return dateTime.ToString("g", CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// Appends an extension (".vhd") to a path unless the path already ends with it, ignoring
        /// case.
        /// </summary>
        public static string CreatePathWithExtension(string path, string extension)
        {
            return path.EndsWith(extension, StringComparison.OrdinalIgnoreCase) ? path : path + extension;
        }

        /// <summary>
        /// Shows a link speed in bits per second the way network connections do: 1000000000 gives
        /// "1 Gbps", 100000000 gives "100 Mbps"; 0 gives an empty string.
        /// </summary>
        public static string GetNetworkConnectionSpeedAsString(UInt64 speed)
        {
            string[] units = { "bps", "Kbps", "Mbps", "Gbps" };
            int unit = 0;
            double value = speed;
            while (value >= 1000 && unit < units.Length - 1)
            {
                value /= 1000;
                unit++;
            }
            return speed == 0 ? string.Empty : string.Format(CultureInfo.CurrentCulture, "{0:0.#} {1}", value, units[unit]);
        }

        /// <summary>
        /// Shows a connection status as words: HardwareNotPresent gives "Hardware not present".
        /// </summary>
        public static string GetConnectionStatusAsString(ManagementObjectModel.NetConnectionStatus status)
        {
            string text = System.Text.RegularExpressions.Regex.Replace(status.ToString(), "(?<=[a-z])([A-Z])", " $1");
            return text.Substring(0, 1) + text.Substring(1).ToLowerInvariant();
        }
    }

    /// <summary>
    /// The units sizes are shown in; each value is the power of 1024 of its size in bytes.
    /// </summary>
    internal enum UOM
    {
        KB = 1,
        GB = 3
    }
}
