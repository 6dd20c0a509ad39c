/*
 * Models a Hyper-V resource pool, with its pool ID, parent, children and allocated resources held
 * in Property<T> cells. Each cell remembers the first value it was given and the current one. The
 * parent and the resources are loaded lazily through Manager on first read and then cached.
 * Setters mark the pool Modified, and every Status assignment raises StatusChanged. Subclasses
 * supply the allocation class and create instances from management paths.
 */
using System;
using LanreNo.Diagnostic.ExceptionHandling;
namespace LanreNo.Commander.ManagementObjectModel
{
    public abstract class ResourcePool : VirtualResource
    {
        #region Fields
        private readonly Property<string> parent;
        private readonly Property<string[]> children;
        private readonly Property<string[]> resources;
        private readonly Property<string> id; 
        private event EventHandler<StatusChangedEventArgs> statusChanged;
        #endregion

        #region Constructor
        protected ResourcePool()
        {
            this.id = new Property<string>();
            this.parent = new Property<string>();
            this.children = new Property<string[]>();
            this.resources = new Property<string[]>();
        } 
        #endregion

        #region public properties
        public HyperVManager Manager { get; set; }

        public string InstanceID { get; set; }

        /// <summary>
        /// The PoolID setter treats a change only in letter case as no change. Any assignment
        /// involving null, even null to null, sets Modified.
        /// </summary>
        public string PoolID
        {
            get
            {
                return this.id;
            }
            set
            {
                string current = this.id;
                if (current != null 
                    && value != null
                    && string.Equals(current, value, StringComparison.OrdinalIgnoreCase))
                {
                    return;  // Nothing to change to;
                }

                this.id.Value = value;
                this.Status |= DeviceStatus.Modified;
            }
        }

        /// <summary>
        /// This is the first value ever assigned to PoolID, and later sets do not change it.
        /// </summary>
        public string OriginalPoolID
        {
            get { return this.id.OriginalValue; }
        }

        /// <summary>
        /// The name defaults to PoolID, so renaming through this base implementation changes the
        /// pool ID.
        /// </summary>
        public virtual string Name
        {
            get
            {
                return this.PoolID;
            }
            set
            {
                this.PoolID = value;
            }
        }

        public string Description { get; set; }

        public bool Primordial { get; set; }
        
        public string Parent
        {
            get
            {
                return GetParent();
            }
            // If Parent is assigned before it is first read, that value becomes the original, and
            // the lookup through Manager never happens.
            set
            {
                string current = this.parent;
                if (current != null
                    && value != null
                    && string.Equals(current, value, StringComparison.OrdinalIgnoreCase))
                {
                    return;  // Nothing to change to;
                }

                this.parent.Value = value;
                this.Status |= DeviceStatus.Modified;
            }
        }

        public string[] Children
        {
            get
            {
                return GetChildren();
            }
            set
            {
                // Unlike the other setters, this one does not mark the pool Modified.
                this.children.Value = value;
            }
        }

        public string[] Resources
        {
            get
            {
                return this.GetResources();
            }

            set
            {
                this.resources.Value = value;
                this.Status |= DeviceStatus.Modified;
            }
        }

        /// <summary>
        /// StatusChanged is raised on every assignment, even when the old and new values are equal.
        /// </summary>
        public override DeviceStatus Status
        {
            get
            {
                return base.Status;
            }
            set
            {
                DeviceStatus oldStatus = base.Status;
                if (base.Status != value)
                {
                    base.Status = value;
                }
                this.OnStatusChanged(oldStatus, base.Status);
            }
        }

        public virtual string ResourceAllocationSettingDataClass
        {
            get
            {
                return "Msvm_ResourceAllocationSettingData";
            }
        }

        public event EventHandler<StatusChangedEventArgs> StatusChanged
        {
            add { statusChanged += value; }
            remove { statusChanged -= value; }
        }

        #endregion

        #region Internal properties
        internal string AllocationSettings { get; set; }

        internal bool IsProccessed { get; set; } 
        #endregion

        #region Internal methods

        /// <summary>
        /// Sets the parent without marking the pool Modified or raising StatusChanged.
        /// </summary>
        internal void SetParentQuick(string parent)
        {
            this.parent.Value = parent;
        }

        #endregion

        #region help methods

        private string GetParent()
        {
            // After the first lookup the result is cached, including a null parent path, so the
            // Manager is asked at most once.
            if (this.parent.IsInitialized) return this.parent;
            if (null == this.Manager) ExceptionPolicy.RaiseException(new InvalidOperationException("Invalid state"));
            
            // Invokes parent:
            this.parent.Value = this.Manager.GetParentPoolPath(this.Path);
            return this.parent;
        }

        private string[] GetChildren()
        {
            // Children must be set before they are read; otherwise the read is reported as not
            // implemented.
            if (this.children.IsInitialized) return this.children;
            ExceptionPolicy.RaiseException(new NotImplementedException("This functionality is not implemented"));
            
            return this.children;
        }

        private void OnStatusChanged(DeviceStatus oldStatus, DeviceStatus newStatus)
        {
            EventHandler<StatusChangedEventArgs> statusChangedHandlers = this.statusChanged;
            if (null != statusChangedHandlers)
            {
                statusChangedHandlers(this, new StatusChangedEventArgs(oldStatus, newStatus));
            }
        }

        #endregion

        #region Protected mehtods

        private string[] GetResources()
        {
            // On the first read, loads the resource paths from Manager, and AllocationSettings is
            // filled in as a side effect of that call.
            if (this.resources.IsInitialized) return this.resources;
            string allocationSettings;
            this.resources.Value = this.Manager.GetAllocatedResourcePath(this.Path, out allocationSettings);
            this.AllocationSettings = allocationSettings;
            
            return this.resources;
        }

        protected abstract VirtualResource CreateResourceInstanceFromPath(string path);

        protected abstract ResourcePool CreateInstanceFromPath(string path); 

        #endregion

        #region internal classes

        /// <summary>
        /// Keeps the first assigned value as the original and later ones as the current value.
        /// Example: setting "a" and then "b" gives OriginalValue "a" and Value "b".
        /// </summary>
        private class Property<T> where T : class
        {
            private T originalValue;
            private T currentValue;

            private bool isInitialized;

            public Property()
            {
            }

            public bool IsInitialized
            {
                get { return this.isInitialized; }
            }

            public T Value
            {
                get
                {
                    return this.currentValue;
                }
                set
                {
                    if (this.isInitialized)
                    {
                        this.currentValue = value;
                    }
                    else
                    {
                        // The first assignment counts as initialization even when it is null, so a
                        // looked-up null is not fetched again.
                        this.currentValue = this.originalValue = value;
                        this.isInitialized = true;
                    }
                }
            }

            public T OriginalValue
            {
                get
                {
                    return this.originalValue;
                }
            }

            /// <summary>
            /// Lets a Property&lt;T&gt; be used where a T is expected. It yields the current value,
            /// or null when the cell itself is null.
            /// </summary>
            public static implicit operator T(Property<T> property)
            {
                return null != property ? property.currentValue : default(T);
            }
        } 
        #endregion
    }
}
