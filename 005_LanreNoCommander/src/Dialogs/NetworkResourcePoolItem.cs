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
            // The null check goes through the exception policy; Name and IsDirty still cope with a
            // null pool.
            if (pool == null)
            {
                ExceptionPolicy.RaiseException(new ArgumentNullException("pool"));
            }

            this.pool = pool;

            this.ImageListIndex = NetworkManagerItemImage.NewtorkResourcePool;
        }

        public override string Name
        {
            get
            {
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
        /// Added alone does not count; an added pool is dirty only while InApply is also set. E.g.
        /// Added|InApply gives true, Added gives false.
        /// </summary>
        public override bool IsDirty
        {
            get
            {
                if (pool == null)
                {
                    return false;
                }

                return (pool.Status & VirtualResourceStatus.Modified) == VirtualResourceStatus.Modified
                    || (pool.Status & VirtualResourceStatus.PendingApplyChanges) == VirtualResourceStatus.PendingApplyChanges
                    || ((pool.Status & VirtualResourceStatus.Added) == VirtualResourceStatus.Added
                    && (pool.Status & VirtualResourceStatus.InApply) == VirtualResourceStatus.InApply);
            }
            // Dirtiness comes only from the pool's status flags, so assignments are ignored.
            protected set
            {
            }
        }

        public NetworkResourcePool ResourcePool
        {
            get
            {
                return pool;
            }
        }

        public override Type GetViewType()
        {
            return typeof(NetworkResourcePoolView);
        }
    }
}
