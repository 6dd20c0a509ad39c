using System;
using System.Windows.Forms;
using LanreNo.Commander.Extendibility.Monitor;

namespace LanreNo.Commander.Controls.Monitor
{
    /// <summary>
    /// A page of the monitor settings: it edits the <see cref="MonitorConfiguration"/> it is
    /// given, and reports each change through <see cref="CloseToCancel"/>.
    /// </summary>
    internal class MonitorSettingConfigurator : UserControl
    {
        /// <summary>
        /// The configuration the page edits.
        /// </summary>
        public MonitorConfiguration MonitorConfiguration { get; set; }

        /// <summary>
        /// Raised when the page changed the configuration.
        /// </summary>
        public event EventHandler ConfigurationChanged;

        /// <summary>
        /// Tells the dialog that the configuration changed, so its Close button becomes Cancel
        /// and the change can be saved.
        /// </summary>
        public void CloseToCancel()
        {
            EventHandler handler = this.ConfigurationChanged;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }
    }
}
