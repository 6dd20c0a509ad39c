using System;

namespace LanreNo.Commander.ManagementObjectModel
{
    /// <summary>
    /// This class represents a physical nic available on the machine
    /// </summary>
    public class PhysicalNIC
    {
        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        /// <value>The name.</value>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the id.
        /// </summary>
        /// <value>The id.</value>
        public string Id { get; set; }

        /// <summary>
        /// Gets or sets the name of the connection.
        /// </summary>
        /// <value>The name of the connection.</value>
        public string ConnectionName { get; set; }

        /// <summary>
        /// Gets or sets the speed.
        /// </summary>
        /// <value>The speed.</value>
        public UInt64 Speed { get; set; }

        /// <summary>
        /// Gets or sets the net connection status.
        /// </summary>
        /// <value>The net connection status.</value>
        public NetConnectionStatus NetConnectionStatus { get; set; }

        /// <summary>
        /// Gets or sets the MAC address.
        /// </summary>
        /// <value>The MAC address.</value>
        public string MACAddress { get; set; }

        /// <summary>
        /// Gets or sets the DNS domain.
        /// </summary>
        /// <value>The DNS domain.</value>
        public string DNSDomain { get; set; }

        /// <summary>
        /// Gets or sets the I Pv4 address.
        /// </summary>
        /// <value>The I Pv4 address.</value>
        public string IPv4Address { get; set; }

        /// <summary>
        /// Gets or sets the I Pv6 address.
        /// </summary>
        /// <value>The I Pv6 address.</value>
        public string IPv6Address { get; set; }
    }
}
