using LanreNo.Commander.ManagementObjectModel;

namespace LanreNo.Commander.Views
{
    /// <summary>
    /// What a new view is opened on.
    /// </summary>
    internal sealed class ViewInitializationContext
    {
        /// <summary>
        /// The name of the machine the view shows.
        /// </summary>
        public string Target { get; set; }

        /// <summary>
        /// The connection to the Hyper-V host, for views that show virtual machines.
        /// </summary>
        public HyperVManager Manager { get; set; }
    }
}
