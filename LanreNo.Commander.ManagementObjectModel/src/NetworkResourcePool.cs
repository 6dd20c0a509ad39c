using System;
using System.Linq;
using System.Management;

namespace LanreNo.Commander.ManagementObjectModel
{
    using LanreNo.Diagnostic.ExceptionHandling;

    /// <summary>
    /// This class implements a Network Resource Pool
    /// </summary>
    public class NetworkResourcePool : ResourcePool
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="NetworkResourcePool"/> class.
		/// </summary>
		public NetworkResourcePool()
		{
		}

		/// <summary>
		/// Creates the resource instance from resource path.
		/// </summary>
		/// <param name="path">The path.</param>
		/// <returns>The resource</returns>
		protected override VirtualResource CreateResourceInstanceFromPath(string path)
		{
			// Pools of this type never build member resources from a path.
			throw new NotSupportedException();
		}

		/// <summary>
		/// Creates the instance from path.
		/// </summary>
		/// <param name="path">The path.</param>
		/// <returns>The resource pool</returns>
		protected override ResourcePool CreateInstanceFromPath(string path)
		{
			// The manager is checked first, but the new pool is given only the path and not the
			// manager.
			if (this.Manager == null)
			{
				ExceptionPolicy.RaiseException(new InvalidOperationException("Invalid state"));
			}

			NetworkResourcePool resourcePool = new NetworkResourcePool
			{
				Path = path
			};

			return resourcePool;
		}

        /// <summary>
        /// Gets the resource allocation setting data class.
        /// </summary>
        /// <value>The resource allocation setting data class.</value>
        public override string ResourceAllocationSettingDataClass
        {
            get { return "Msvm_EthernetPortAllocationSettingData"; }
        }

        /// <summary>
        /// Gets the resource subtype.
        /// </summary>
        /// <value>The resource subtype.</value>
        public override string ResourceSubtype
        {
            get { return @"Microsoft:Hyper-V:Ethernet Connection"; }
        }

        /// <summary>
        /// Gets the type of the resource.
        /// </summary>
        /// <value>The type of the resource.</value>
        public override ResourceType ResourceType
        {
            get { return LanreNo.Commander.ManagementObjectModel.ResourceType.EthernetConnection; }
        }
    }
}
