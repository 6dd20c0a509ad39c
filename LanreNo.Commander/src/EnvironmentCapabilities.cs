using System.Management;

namespace LanreNo.Commander
{
    /// <summary>
    /// What the machine the program runs on lets it do, read once from its operating system.
    /// </summary>
    internal sealed class EnvironmentCapabilities
    {
        public EnvironmentCapabilities()
        {
            // Server roles are read from a server's operating system only (ProductType 1 is a
            // workstation).
            using (var searcher = new ManagementObjectSearcher(new ManagementScope(@"\\.\root\cimv2"), new ObjectQuery("SELECT ProductType FROM Win32_OperatingSystem")))
            {
                foreach (ManagementObject system in searcher.Get())
                {
                    this.CanObtainServerRoles = Utils.GetPropertyValue<uint>(system, "ProductType") != 1;
                }
            }
        }

        /// <summary>
        /// True when the machine's server roles can be read.
        /// </summary>
        public bool CanObtainServerRoles { get; private set; }
    }
}
