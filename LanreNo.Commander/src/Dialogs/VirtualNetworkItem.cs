/*
 * Wraps a VirtualNetwork object as an item in the network manager's tree. It exposes the network's
 * name, reports pending changes from its status flags, names VirtualNetworkView as the view that
 * displays it, and supplies note text. The manager-only constructor just sets the icon and leaves
 * no wrapped network; in that case Name reads as empty, setting it does nothing, and IsDirty is
 * false. The second constructor raises through ExceptionPolicy when the network is null; otherwise
 * it stores the network and writes the name back through the Name setter.
 */
using System;
using System.Management;
using LanreNo.Commander.ManagementObjectModel;
using LanreNo.Diagnostic.ExceptionHandling;

namespace LanreNo.Commander.Dialogs
{
    /// <summary>
    /// Represents a Virtual Network item at the "first level" of the network hierarchy.
    /// </summary>
    internal sealed class VirtualNetworkItem : NetworkManagerItem
    {
        #region Private Members

        /// <summary>
        /// This is null only for items made with the manager-only constructor. Name, IsDirty and
        /// GetNotes each treat null as an empty network.
        /// </summary>
        private readonly VirtualNetwork virtualNetwork;

        #endregion

        public VirtualNetworkItem(NetworkManager manager)
            : base(manager)
        {
            ImageListIndex = NetworkManagerItemImage.Virtual;
        }

        public VirtualNetworkItem(NetworkManager manager, VirtualNetwork vSwitch)
            : this(manager)
        {
            if (vSwitch == null)
                ExceptionPolicy.RaiseException(new ArgumentNullException("vSwitch"));

            virtualNetwork = vSwitch;
            // This assignment goes through the overridden Name setter, so it writes the network's
            // own name back onto the wrapped network.
            Name = vSwitch.Name;
        }


        #region Base Class Members

        public override string Name
        {
            get
            {
                return (virtualNetwork != null)
                           ? virtualNetwork.Name
                           : string.Empty;
            }
            set
            {
                if (virtualNetwork == null) return;
                virtualNetwork.Name = value;
            }
        }

        /// <summary>
        /// Derived from Status flags only; the setter discards its value. Deleted or
        /// Modified alone is enough, while Added counts only together with Modified.
        /// </summary>
        public override bool IsDirty
        {
            get
            {
                if (virtualNetwork == null)
                    return false;

                // Examples: Status Added alone gives false, Added|Modified gives true as Modified
                // alone would, and Deleted gives true.
                return (DeviceStatus.Deleted ==
                        (virtualNetwork.Status & DeviceStatus.Deleted))
                       || (DeviceStatus.Modified ==
                           (virtualNetwork.Status & DeviceStatus.Modified))
                       || ((DeviceStatus.Modified ==
                            (virtualNetwork.Status & DeviceStatus.Modified))
                           && (DeviceStatus.Added ==
                               (virtualNetwork.Status & DeviceStatus.Added)));
            }

            // ReSharper disable ValueParameterNotUsed
            protected set
            // ReSharper restore ValueParameterNotUsed
            {
            }
        }

        public override Type GetViewType()
        {
            return typeof (VirtualNetworkView);
        }

        #endregion

        /// <summary>
        /// Notes is preferred, and Description is used only when Notes is null; an empty Notes
        /// string is kept as it is. Line feeds become Environment.NewLine, so Description "a\nb"
        /// with null Notes gives "a\r\nb" on Windows.
        /// </summary>
        public string GetNotes()
        {
            string notes = virtualNetwork != null 
                ? virtualNetwork.Notes ?? virtualNetwork.Description 
                : string.Empty;

            return notes != null
                ? notes.Replace("\n", Environment.NewLine)
                : string.Empty;
        }

        /// <summary>
        /// Returns the wrapped network directly, which may be null.
        /// </summary>
        public VirtualNetwork VirtualNetwork
        {
            get { return virtualNetwork; }
        }
    }
}
