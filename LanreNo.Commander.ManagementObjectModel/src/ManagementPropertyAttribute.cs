namespace LanreNo.Commander.ManagementObjectModel
{
    using System;
    using LanreNo.Diagnostic.ExceptionHandling;

    /// <summary>
    /// This attribute is used to relate a property in a class with another one that represents a management object definition
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, Inherited = false, AllowMultiple = false)]
    internal sealed class ManagementPropertyAttribute : Attribute
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ManagementPropertyAttribute"/> class.
        /// </summary>
        private ManagementPropertyAttribute()
            : base()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ManagementPropertyAttribute"/> class.
        /// </summary>
        /// <param name="name">the property name</param>
        /// <param name="fetchDataCallBackName">Name of the fetch data call back.</param>
        public ManagementPropertyAttribute(string name, string fetchDataCallBackName)
            : this(name, fetchDataCallBackName, null, true)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ManagementPropertyAttribute"/> class.
        /// </summary>
        /// <param name="name">the property name</param>
        /// <param name="fetchDataCallBackName">Name of the fetch data call back.</param>
        /// <param name="saveDataCallbackName">Name of the save data callback.</param>
        public ManagementPropertyAttribute(string name, string fetchDataCallBackName, string saveDataCallbackName)
            : this(name, fetchDataCallBackName, saveDataCallbackName, true)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ManagementPropertyAttribute"/> class.
        /// </summary>
        /// <param name="name">the property name</param>
        /// <param name="fetchDataCallBackName">Name of the fetch data call back.</param>
        /// <param name="saveDataCallbackName">Name of the save data callback.</param>
        /// <param name="delayWriteback">if set to <c>true</c> the property writeback operation is delayed until the resource is saved.</param>
        public ManagementPropertyAttribute(string name, string fetchDataCallBackName, string saveDataCallbackName, bool delayWriteback)
            : this()
        {
            // Every public constructor ends here, so name and fetch callback are always checked,
            // while a null save callback is allowed.
            if (string.IsNullOrEmpty(name))
            {
                ExceptionPolicy.RaiseException(new ArgumentException("Invalid property name", "name"));
            }

            if (string.IsNullOrEmpty(fetchDataCallBackName))
            {
                ExceptionPolicy.RaiseException(new ArgumentNullException("fetchDataCallBackName"));
            }

            this.Name = name;
            this.FetchDataCallBackName = fetchDataCallBackName;
            // A null save callback is accepted and stored as is.
            this.SaveDataCallbackName = saveDataCallbackName;
            // The shorter constructors pass true, so writeback is delayed unless a caller asks for
            // it explicitly.
            this.DelayWriteback = delayWriteback;
        }

        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        /// <value>The name.</value>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the name of the fetch data call back method.
        /// </summary>
        /// <value>The name of the fetch data call back method.</value>
        public string FetchDataCallBackName { get; set; }

        /// <summary>
        /// Gets or sets the name of the save data call back method.
        /// </summary>
        /// <value>The name of the save data call back method.</value>
        public string SaveDataCallbackName { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this <see cref="ManagementPropertyAttribute"/> is delayed writeback.
        /// </summary>
        /// <value><c>true</c> if delayed writeback; otherwise, <c>false</c>.</value>
        public bool DelayWriteback { get; set; }
    }
}
