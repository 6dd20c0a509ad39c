/*
 * Wraps a NetworkResourcePool as a network manager item, exposing the pool's name, a dirty state
 * read from the pool's status flags, and NetworkResourcePoolView as the view type.
 */
using System;
using LanreNo.Commander.ManagementObjectModel;
using LanreNo.Diagnostic.ExceptionHandling;

namespace LanreNo.Commander.Dialogs
{
    class NetworkResourcePoolItem : NetworkManagerItem
    {
        private readonly NetworkResourcePool pool;

        public NetworkResourcePoolItem(NetworkManager manager, NetworkResourcePool pool)
            : base(manager)
        {
            if (pool == null)
            {
                // If the policy does not throw, construction goes on with a null pool, which is
                // why Name and IsDirty guard against null.
                ExceptionPolicy.RaiseException(new ArgumentNullException("pool"));
            }

            this.pool = pool;

            this.ImageListIndex = NetworkManagerItemImage.NewtorkResourcePool;
        }

        public override string Name
        {
            get
            {
                // A missing pool reads as an empty name, and assigning a name to it is ignored.
                return pool != null ? pool.Name : string.Empty;
            }
            set
            {
                if (pool == null)
                {
                    return;
                }

                pool.Name = value;
            }
        }

        /// <summary>
        /// Added alone does not count; an added pool is dirty only while Modified is also set. E.g.
        /// Added|Modified gives true, Added gives false.
        /// </summary>
        public override bool IsDirty
        {
            get
            {
                if (pool == null)
                {
                    return false;
                }

                // Status is a set of flags, so any status that contains the Modified or Deleted
                // bit counts; for example, Deleted on its own gives true.
                return (pool.Status & DeviceStatus.Modified) == DeviceStatus.Modified
                    || (pool.Status & DeviceStatus.Deleted) == DeviceStatus.Deleted
                    || ((pool.Status & DeviceStatus.Added) == DeviceStatus.Added
                    && (pool.Status & DeviceStatus.Modified) == DeviceStatus.Modified);
            }
            // Dirtiness is always computed from the pool status, so a value assigned here has no
            // effect.
            protected set
            {
            }
        }

        public NetworkResourcePool ResourcePool
        {
            get
            {
                // Returns the same pool instance passed to the constructor, so changes made
                // through it show up in Name and IsDirty.
                return pool;
            }
        }

        public override Type GetViewType()
        {
            return typeof(NetworkResourcePoolView);
        }
    }
}
