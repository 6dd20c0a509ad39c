/*
 * Holds a cache of named management property values for a derived model object and loads each one
 * lazily through a fetch callback. It writes changes back through save callbacks, either at once
 * or later in a batched Save. At construction, reflection finds every public instance property
 * marked with ManagementPropertyAttribute and binds the fetch and save methods the attribute names
 * to this instance. One lock object guards both the value cache and the property table. The
 * private ManagementProperty class reads and writes its values in the container's values
 * dictionary under its own name. Callers therefore reach it only through container methods that
 * already hold that lock.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using LanreNo.Diagnostic;
using LanreNo.Diagnostic.ExceptionHandling;
using System.Collections;
using System.Reflection;
using System.Management;
using System.Linq;

namespace LanreNo.Commander.ManagementObjectModel
{
    public class ManagementPropertyContainer
    {
        #region Fields
        /// <summary>
        /// Guards values, properties and canAcceptChanges. It is exposed as SyncRoot so that
        /// callers can group several calls under one lock; Monitor is reentrant, so the container's
        /// own methods still work inside such a block.
        /// </summary>
        private readonly object syncLock;
        /// <summary>
        /// Cache keyed by management property name. A key that is missing means the value has not
        /// been loaded yet, whereas a key whose value is null counts as loaded.
        /// </summary>
        private readonly Dictionary<string, object> values;
        /// <summary>
        /// Property table keyed by attribute Name, filled once by InferManagementProperties.
        /// </summary>
        private readonly Dictionary<string, ManagementProperty> properties;
        private bool canAcceptChanges;
        private EventHandler modelSaved;


        #endregion

        #region Constructor
        /// <summary>
        /// Creates both dictionaries before the public constructor runs InferManagementProperties,
        /// which writes into properties.
        /// </summary>
        private ManagementPropertyContainer()
        {
            this.syncLock = new object();
            this.values = new Dictionary<string, object>();
            this.properties = new Dictionary<string, ManagementProperty>();
        }

        protected ManagementPropertyContainer(HyperVManager manager, string objectId): this()
        {
            if(null == manager) ExceptionPolicy.RaiseException(new ArgumentNullException("manager"));
            if (String.IsNullOrEmpty(objectId)) ExceptionPolicy.RaiseException(new ArgumentException("Invalid object id", "objectId"));
            this.Id = objectId;
            this.Manager = manager;
            // GetType() returns the most derived type here, so properties and callback methods
            // declared on subclasses are found, even though the subclass constructor has not run
            // yet.
            this.InferManagementProperties();
        }
        #endregion

        #region Public properties
        public string Id { get; private set; }

        public string InstancePath { get; set; } 
        #endregion

        #region Properties under lock
        /// <summary>
        /// The container is dirty if any property is dirty. Reading a property's IsDirty can also
        /// inspect VirtualResource values held in the cache and record them as dirty.
        /// </summary>
        public bool IsDirty
        {
            get
            {
                lock (this.syncLock)
                {
                    foreach (ManagementProperty managementProperty in this.properties.Values)
                    {
                        if (null != managementProperty && managementProperty.IsDirty)
                        {
                            return true;
                        }
                    }
                    
                    return false;
                }
            }
        }

        /// <summary>
        /// Waits up to one second for the lock. Because Monitor is reentrant, a thread that already
        /// holds SyncRoot gets false here; true means another thread held the lock for the whole
        /// wait.
        /// </summary>
        public bool IsBlocked
        {
            get
            {
                bool blocked = true;
                if (Monitor.TryEnter(this.syncLock, 1000))
                {
                    blocked = false;
                    Monitor.Exit(this.syncLock);
                }
                return blocked;
            }
        }

        public bool CanAcceptChanges
        {
            get
            {
                bool accepts;
                lock (this.syncLock)
                {
                    accepts = this.canAcceptChanges;
                }
                return accepts;
            }
            set
            {
                lock (this.syncLock)
                {
                    this.canAcceptChanges = value;
                }
            }
        }
        
        public object SyncRoot
        {
            get { return this.syncLock; }
        }

        /// <summary>
        /// An empty name returns false instead of being reported as an error. It also returns false
        /// for a property whose value has not been loaded, and no fetch is started.
        /// </summary>
        public bool HasPropertyValue(string propertyName)
        {
            if (string.IsNullOrEmpty(propertyName))
            {
                return false;
            }
            ManagementProperty managementProperty;
            lock (this.syncLock)
            {
                managementProperty = GetPropertyByName(propertyName);
                return null != managementProperty && managementProperty.HasValue;
            }
        }

        /// <summary>
        /// Loads a value read from a WMI object into the cache without marking it dirty, so it
        /// becomes the baseline that later sets compare against.
        /// </summary>
        public void InitializeProperty(ManagementBaseObject source,
                                       string sourcePropertyName,
                                       string managementPropertyName)
        {
            if (null == source) ExceptionPolicy.RaiseException(new ArgumentNullException("source"));
            if (String.IsNullOrEmpty(sourcePropertyName)) ExceptionPolicy.RaiseException(new ArgumentException("Invalid property name for management object", "sourcePropertyName"));
            
            lock (this.syncLock)
            {
                ManagementProperty managementProperty = GetPropertyByName(managementPropertyName);

                object newValue = null;
                try
                {
                    // If the read fails, the exception goes to ExceptionPolicy.HandleException and
                    // null is cached instead. The property then counts as loaded, so no fetch is
                    // tried for it later.
                    newValue = source.GetPropertyValue(sourcePropertyName);
                }
                catch (Exception exception)
                {
                    ExceptionPolicy.HandleException(exception);
                }

                managementProperty.InitializeValue(newValue);
            }
        }

        public void InitializeProperty(string managementPropertyName,
                                       object newValue)
        {

            lock (this.syncLock)
            {
                ManagementProperty managementProperty = GetPropertyByName(managementPropertyName);
                managementProperty.InitializeValue(newValue);
            }
        }
        
        /// <summary>
        /// Unlike GetCachedProperty, this read may call the fetch callback when the value is not
        /// cached.
        /// </summary>
        public object GetProperty(string managementPropertyName)
        {
            lock (this.syncLock)
            {
                ManagementProperty managementProperty = GetPropertyByName(managementPropertyName);
                return managementProperty.Value;
            }
        }

        /// <summary>
        /// Reads only what is cached: it returns null for a value that was never loaded and does
        /// not start a fetch.
        /// </summary>
        public object GetCachedProperty(string managementPropertyName)
        {
            lock (this.syncLock)
            {
                ManagementProperty managementProperty = GetPropertyByName(managementPropertyName);
                return managementProperty.CachedValue;
            }
        }

        #endregion

        #region Public Methods

        public HyperVManager Manager { get; private set; }

        /// <summary>
        /// Save holds the lock while it gathers and clears dirty properties, but not while the
        /// save callbacks run. Each distinct save callback runs once,
        /// however many dirty properties share it, and is passed a null property.
        /// </summary>
        public bool Save(out string errors)
        {
            // When all callbacks succeed, errors holds whatever the last callback wrote, because
            // each callback overwrites this out parameter.
            errors = string.Empty;
            List<SaveData> saveCallbacks = new List<SaveData>();
            List<ManagementProperty> dirtyProperties = new List<ManagementProperty>();
            lock (this.syncLock)
            {
                // A property is collected only if it is dirty and has a save callback. Dirty
                // properties without a save callback stay dirty, and they do not stop Save from
                // returning true.
                foreach (ManagementProperty managementProperty in this.properties.Values)
                {
                    if (null != managementProperty && managementProperty.IsDirty && null != managementProperty.SaveDataCallback)
                    {
                        dirtyProperties.Add(managementProperty);
                        if (!saveCallbacks.Contains(managementProperty.SaveDataCallback))
                        {
                            saveCallbacks.Add(managementProperty.SaveDataCallback);
                        }
                    }
                }
            }

            if (0 == saveCallbacks.Count)
            {
                return true;
            }
            try
            {
                foreach (SaveData saveCallback in saveCallbacks)
                {
                    // The first failing callback ends the save. Its dirty flags stay set, so a
                    // later Save tries again.
                    if (!saveCallback(this, null, out errors))
                    {
                        return false;
                    }
                }

                // Clearing the flags runs SetIsDirty, which removes the Modified flag from
                // resources in collection values. In array values it also drops resources that
                // were created and then deleted.
                lock (this.syncLock)
                {
                    foreach (var prop in dirtyProperties)
                    {
                        prop.IsDirty = false;
                    }
                }

                this.OnModelSaved();
                return true;
            }
            catch (Exception exception)
            {
                // If HandleException returns true, the exception is rethrown. Otherwise its
                // message is appended: errors "disk busy" becomes "disk busy", a new line, then
                // "Exception: timeout".
                if (ExceptionPolicy.HandleException(exception)) throw;
                if (errors.Length > 0)
                {
                    errors += string.Format("{0}Exception: {1}", Environment.NewLine, exception.Message);
                }
                else
                {
                    errors = exception.Message;
                }
            }

            return false;
        }

        #endregion

        #region Public events

        public event EventHandler ModelSaved
        {
            add
            {
                this.modelSaved += value;
            }
            remove
            {
                this.modelSaved -= value;
            }
        } 
        #endregion

        #region Protected methods

        /// <summary>
        /// The lazy Value read happens under the lock. The raw object is then converted with
        /// Utils.ConvertValueToType to the typed value the caller asked for.
        /// </summary>
        protected T GetProperty<T>(string propertyName)
        {
            T value;
            lock (this.syncLock)
            {
                ManagementProperty managementProperty = GetPropertyByName(propertyName);
                value = Utils.ConvertValueToType<T>(managementProperty.Value);
            }
            return value;
        }

        protected void SetProperty<T>(string propertyName,
                                        T value)
        {
            lock (this.syncLock)
            {
                ManagementProperty managementProperty = GetPropertyByName(propertyName);
                // Changes are dropped silently while CanAcceptChanges is false, except for a
                // property named "State", compared without case. The nested CanAcceptChanges read
                // takes the same lock again, which Monitor allows.
                if (managementProperty == null || (!string.Equals(managementProperty.Name, "State", StringComparison.OrdinalIgnoreCase)
                    && !this.CanAcceptChanges))
                {
                    return;
                }
                // Assigning Value can call the save callback at once, and that callback runs while
                // this lock is held.
                managementProperty.Value = value;
            }
        }

        protected virtual void OnModelSaved()
        {
            // The handler is copied to a local first, so a subscriber removed between the null
            // check and the call cannot make the call see null.
            EventHandler handler = this.modelSaved;
            if (null != handler) handler(this, EventArgs.Empty);
        }

        #endregion

        #region Helpers methods

        /// <summary>
        /// Callers must hold syncLock. An empty or unknown name is reported through ExceptionPolicy
        /// as an argument error.
        /// </summary>
        private ManagementProperty GetPropertyByName(string propertyName)
        {
            if (string.IsNullOrEmpty(propertyName)) ExceptionPolicy.RaiseException(new ArgumentException("Invalid property name", "propertyName"));
            ManagementProperty managementProperty;
            if(!this.properties.TryGetValue(propertyName, out managementProperty))
            {
                ExceptionPolicy.RaiseException(new ArgumentOutOfRangeException("propertyName"));
            }

            return managementProperty;
        }

        private void InferManagementProperties()
        {
            Dictionary<string, FetchData> fetches = new Dictionary<string, FetchData>();
            Dictionary<string, SaveData> saves = new Dictionary<string, SaveData>();
            // Only the first ManagementPropertyAttribute on each property is used, and properties
            // whose attribute has an empty Name are skipped.
            PropertyInfo[] properties = GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance);
            foreach (var propertyInfo in properties)
            {
                ManagementPropertyAttribute[] attributes = propertyInfo.
                    GetCustomAttributes(typeof(ManagementPropertyAttribute), false) as ManagementPropertyAttribute[];
                if (null != attributes && attributes.Length > 0 && !String.IsNullOrEmpty(attributes[0].Name))
                {
                    FetchData fetchDataCallback;
                    SaveData saveDataCallback = null;
                    // Callbacks are kept in dictionaries by method name, so properties that share
                    // a callback name share one delegate instance.
                    if (!fetches.TryGetValue(attributes[0].FetchDataCallBackName, out fetchDataCallback))
                    {
                        if (null == (fetchDataCallback = GetCallBackByName<FetchData>(attributes[0].FetchDataCallBackName)))
                        {
                            Tracer.TraceError("Failed to find method {0}", attributes[0].FetchDataCallBackName);
                            // A property whose fetch method cannot be found is left out of the
                            // table entirely and gets only a trace message.
                            continue;
                        }
                        else
                        {
                            fetches[attributes[0].FetchDataCallBackName] = fetchDataCallback;
                        }
                    }

                    // A save callback is optional. However, if a save method is named and cannot
                    // be found, the property is skipped just as it is for a missing fetch method.
                    if (!String.IsNullOrEmpty(attributes[0].SaveDataCallbackName))
                    {
                        if (!saves.TryGetValue(attributes[0].SaveDataCallbackName, out saveDataCallback))
                        {
                            if (null == (saveDataCallback = GetCallBackByName<SaveData>(attributes[0].SaveDataCallbackName)))
                            {
                                Tracer.TraceError("Failed to find method {0}", attributes[0].SaveDataCallbackName);
                                continue;
                            }
                        }

                        saves[attributes[0].SaveDataCallbackName] = saveDataCallback;
                    }

                    // If two properties use the same attribute Name, the later one found replaces
                    // the earlier.
                    this.properties[attributes[0].Name] = new ManagementProperty(this, propertyInfo, attributes[0], fetchDataCallback, saveDataCallback, attributes[0].DelayWriteback);
                }
            }
        }

        /// <summary>
        /// Finds public or non-public instance methods by name and binds the delegate to this
        /// container. Delegate.CreateDelegate throws if the method's signature does not match T,
        /// and GetMethod throws if the name is overloaded.
        /// </summary>
        private T GetCallBackByName<T>(string name) where T : class
        {
            if (string.IsNullOrEmpty(name)) return null;
            MethodInfo methodInfo = GetType().GetMethod(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (null == methodInfo) return null;
            return Delegate.CreateDelegate(typeof(T), this, methodInfo) as T;
        }

        #endregion

        #region Internal classes

        #region ManagementProperty
        /// <summary>
        /// A single management property: it stores its name, type and callbacks, while its value
        /// stays in the owning container's values dictionary.
        /// </summary>
        private class ManagementProperty
        {
            private readonly ManagementPropertyContainer container;
            private readonly FetchData fetchDataCallBack;
            private readonly SaveData saveDataCallback;
            /// <summary>
            /// When true, a set only marks the property dirty and leaves the write to a later
            /// container Save; when false, the save callback runs at once.
            /// </summary>
            private readonly bool delayWriteback;
            private bool isDirty;


            #region Constructor
            private ManagementProperty()
            {
            }

            public ManagementProperty(ManagementPropertyContainer container, PropertyInfo propertyInfo, ManagementPropertyAttribute attribute, FetchData fetchDataCallBack, SaveData saveDataCallback, bool delayWriteback)
                : this()
            {
                if(null == propertyInfo) ExceptionPolicy.RaiseException(new ArgumentNullException("propertyInfo"));
                if (null == container) ExceptionPolicy.RaiseException(new ArgumentNullException("container"));
                if (null == attribute || String.IsNullOrEmpty(attribute.Name)) ExceptionPolicy.RaiseException(new ArgumentException("Invalid attribute", "attribute"));
                if (null == fetchDataCallBack) ExceptionPolicy.RaiseException(new ArgumentNullException("fetchDataCallBack"));

                this.Name = attribute.Name;
                this.container = container;
                this.fetchDataCallBack = fetchDataCallBack;
                this.saveDataCallback = saveDataCallback;
                this.delayWriteback = delayWriteback;
                this.Type = propertyInfo.PropertyType;
            }
            #endregion

            #region Properties
            public string Name { get; private set; }

            public Type Type { get; private set; }

            public bool HasValue
            {
                get
                {
                    object value;
                    return this.TryGetValueFromCache(out value);
                }
            }

            public object CachedValue
            {
                get
                {
                    object value;
                    if (!this.TryGetValueFromCache(out value))
                    {
                        return null;
                    }
                    return value;
                }
            }

            /// <summary>
            /// On a cache miss, the fetch callback is handed the container and this property and
            /// must fill the cache, for example through InitializeProperty. If it does not, the
            /// miss is traced and null is returned.
            /// </summary>
            public object Value
            {
                get
                {
                    object value = null;
                    if (!this.TryGetValueFromCache(out value) )
                    {
                        this.fetchDataCallBack(this.container, this);
                        if (!this.TryGetValueFromCache(out value))
                        {
                            Tracer.TraceError("ManagementProperty: failed to obtain value for {0}", this.Name);
                        }
                    }
                    return value;
                }
            
                set
                {
                    bool oldValueExists = true;
                    object oldValue = null;
                    // The existing value is captured so it can be put back if an immediate save
                    // fails.
                    if (!this.TryGetValueFromCache(out oldValue)) oldValueExists = false;

                    // Value is the same; no change
                    if (oldValueExists && object.Equals(this.container.values[this.Name], value)) return;

                    // The new value goes into the cache before saving, so the save callback reads
                    // it from the container.
                    this.container.values[this.Name] = value;
                    if (!this.delayWriteback && null != this.saveDataCallback)
                    {
                        // The flag is cleared before the callback runs, so a property that was
                        // dirty from an earlier delayed change is no longer dirty once it has been
                        // saved at once.
                        this.IsDirty = false;
                        string errors;
                        if (!this.saveDataCallback(this.container, this, out errors))
                        {
                            // When the property had no cached value before, the new value stays in
                            // the cache after the failed save.
                            if (oldValueExists) this.container.values[this.Name] = oldValue;
                            ExceptionPolicy.RaiseException(new OperationCanceledException("Operation failed."));
                        }
                    }
                    else
                    {
                        this.IsDirty = true;
                    }
                }
            }

            public bool IsDirty
            {
                get { return this.GetIsDirty(); }
                set { this.SetIsDirty(value); }
            }
            #endregion

            #region Public methods
            /// <summary>
            /// Writes straight to the cache, so it does no equality check, sets no dirty flag and
            /// calls no save callback.
            /// </summary>
            public void InitializeValue(object newValue)
            {
                this.container.values[this.Name] = newValue;
            }

            public FetchData FetchDataCallback
            {
                get { return this.fetchDataCallBack; }
            }

            public SaveData SaveDataCallback
            {
                get { return this.saveDataCallback; }
            } 
            #endregion

            #region help methods
            private bool TryGetValueFromCache(out object value)
            {
                return this.container.values.TryGetValue(this.Name, out value);
            }

            /// <summary>
            /// Besides its own flag, a property is dirty if it holds a dirty VirtualResource or a
            /// collection containing one. A true result found this way is stored in isDirty and
            /// stays until it is cleared.
            /// </summary>
            private bool GetIsDirty()
            {
                if (this.isDirty) return true;
                
                object value = null;
                if (!this.TryGetValueFromCache(out value)) return this.isDirty;

                VirtualResource resource = value as VirtualResource;
                if (null != resource)
                {
                    this.isDirty = IsResourceDirty(resource);
                    return this.isDirty;
                }

                if (!(value is ICollection)) return this.isDirty;

                foreach (object item in value as ICollection)
                {
                    resource = item as VirtualResource;
                    if (IsResourceDirty(resource))
                    {
                        this.isDirty = true;
                        break;
                    }
                }

                return this.isDirty;
            }

            /// <summary>
            /// A resource with status Existing or the default status is clean, and one whose status
            /// is exactly Deleted is also clean. Existing|Modified counts as dirty, because it is
            /// neither exactly Existing nor the default.
            /// </summary>
            private static bool IsResourceDirty(VirtualResource resource)
            {
                if (null == resource || DeviceStatus.Deleted == resource.Status) return false;
                return (default(DeviceStatus) != resource.Status
                        && DeviceStatus.Existing != resource.Status
                        );
            }

            /// <summary>
            /// Setting true only changes the flag. Setting false also goes through every resource
            /// in a collection value.
            /// </summary>
            private void SetIsDirty(bool newValue)
            {
                this.isDirty = newValue;
                
                // Propagate new value down to resources
                object value = null;
                if (!this.TryGetValueFromCache(out value)
                    || !(value is ICollection)) return;

                ArrayList resourcesToBeDeleted = new ArrayList();
                foreach (object item in value as ICollection)
                {
                    VirtualResource resource = item as VirtualResource;
                    if (null != resource)
                    {
                        if (!newValue)
                        {
                            // Newly created objects are in both Existing (for not creating a new one later) and modified
                            // We must remove the modified flag when deleting a new created object
                            resource.Status = resource.Status & ~DeviceStatus.Modified;
                            // Example: a resource whose status is Deleted without Existing was
                            // created and then deleted before saving, so it is dropped.
                            // Existing|Deleted stays, because the existing device still has to be
                            // deleted.
                            if ((resource.Status & DeviceStatus.Deleted) == DeviceStatus.Deleted
                                && (resource.Status & DeviceStatus.Existing) != DeviceStatus.Existing)
                            {
                                // We will remove the items
                                resourcesToBeDeleted.Add(item);
                            }
                        }
                    }
                }

                // Only arrays are rebuilt. Other collection types keep their deleted items after
                // the Modified flag has been cleared.
                if (!newValue && 0 != resourcesToBeDeleted.Count && value is Array)
                {
                    Array newCollection = null;
                    if(GetNewCollection(value.GetType().GetElementType(), value as ICollection, resourcesToBeDeleted, out newCollection))
                    {
                        this.container.values[this.Name] = newCollection;
                    }
                }
            }

            /// <summary>
            /// Builds an array of the original element type without the deleted items, compared
            /// using Equals. Example: 5 items with 2 deleted gives a 3-slot array filled in the
            /// original order. If all items are deleted, the result is an empty array.
            /// </summary>
            private bool GetNewCollection(Type type,
                                          ICollection value,
                                          ArrayList deleted,
                                          out Array newValue)
            {
                newValue = null;
                int newSize = 0;
                if (null == type
                    || null == value
                    || null == deleted
                    || (newSize = value.Count - deleted.Count) < 0) return false;
                newValue = Array.CreateInstance(type, newSize);
                if (newSize > 0)
                {
                    int i = 0;
                    foreach (object item in value)
                    {
                        if (!deleted.Contains(item))
                        {
                            // If more items survive than there are slots, the method gives up, and
                            // the caller keeps the old collection.
                            if (i >= newSize) return false;
                            newValue.SetValue(item, i++);
                        }
                    }
                }
                return true;
            } 
            #endregion
        } 
        #endregion

        #endregion

    }

}
