// Stand-in for System.Management.ManagementBaseObject: the Hyper-V host stand-in hands out copies
// of its stored instances (and method parameters) through this class.
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace System.Management
{
    /// <summary>
    /// The text formats of an object.
    /// </summary>
    public enum TextFormat
    {
        CimDtd20 = 1,
        WmiDtd20 = 2
    }

    /// <summary>
    /// A WMI object: an instance, a class or a set of method parameters, with its property
    /// values.
    /// </summary>
    public class ManagementBaseObject : Component
    {
        private CimInstance data;

        /// <summary>
        /// The properties a projecting query returned; null when the object has all of them.
        /// </summary>
        private HashSet<string> visible;

        internal ManagementBaseObject(CimInstance data, IEnumerable<string> visible)
        {
            this.data = data;
            this.visible = visible == null ? null : new HashSet<string>(visible, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Gets or sets the value of a property; a set converts the value to the property's CIM
        /// type.
        /// </summary>
        public object this[string propertyName]
        {
            get { return this.GetPropertyValue(propertyName); }
            set
            {
                CimInstance instance = this.Data;
                this.CheckProperty(propertyName);
                instance[propertyName] = value;
            }
        }

        /// <summary>
        /// Gets the path of the object's class.
        /// </summary>
        public ManagementPath ClassPath
        {
            get
            {
                CimInstance instance = this.Data;
                return new ManagementPath(instance.Host == null ? instance.Class.Name : @"\\" + instance.Host.Name + @"\" + instance.Namespace + ":" + instance.Class.Name);
            }
        }

        /// <summary>
        /// Gets the object's data, fetching it first where the object is bound lazily.
        /// </summary>
        internal CimInstance Data
        {
            get
            {
                if (this.data == null)
                {
                    this.Bind();
                }
                return this.data;
            }
        }

        /// <summary>
        /// Gets a value indicating whether the data has been fetched or given.
        /// </summary>
        internal bool HasData
        {
            get { return this.data != null; }
        }

        /// <summary>
        /// Gets the value of a property; an unknown name throws ManagementException (NotFound).
        /// </summary>
        public object GetPropertyValue(string propertyName)
        {
            if (propertyName == null)
            {
                throw new ArgumentNullException("propertyName");
            }
            CimInstance instance = this.Data;
            if (propertyName.StartsWith("__", StringComparison.Ordinal))
            {
                return this.GetSystemProperty(propertyName);
            }
            this.CheckProperty(propertyName);
            object value = instance[propertyName];
            var array = value as Array;
            return array != null ? array.Clone() : value;
        }

        /// <summary>
        /// Gets the object as CIM-XML text; WmiDtd20 adds the system properties.
        /// </summary>
        public string GetText(TextFormat format)
        {
            return CimXml.Write(this.Data, this.visible, format == TextFormat.WmiDtd20 ? this.SystemProperties : null);
        }

        /// <summary>
        /// Fetches the data of an object that was made from a path only.
        /// </summary>
        internal virtual void Bind()
        {
        }

        /// <summary>
        /// Replaces the object's data.
        /// </summary>
        internal void SetData(CimInstance instance, IEnumerable<string> visibleProperties)
        {
            this.data = instance;
            this.visible = visibleProperties == null ? null : new HashSet<string>(visibleProperties, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Gets the path of the object, or null when a projection left out a key.
        /// </summary>
        internal string InstancePath
        {
            get
            {
                CimInstance instance = this.Data;
                bool located = this.visible == null || instance.Class.Keys.All(k => this.visible.Contains(k));
                return located ? instance.Path : null;
            }
        }

        private IEnumerable<KeyValuePair<string, object>> SystemProperties
        {
            get
            {
                return new[] { "__CLASS", "__SUPERCLASS", "__DYNASTY", "__GENUS", "__SERVER", "__NAMESPACE", "__RELPATH", "__PATH" }
                    .Select(name => new KeyValuePair<string, object>(name, this.GetSystemProperty(name)));
            }
        }

        private object GetSystemProperty(string propertyName)
        {
            CimInstance instance = this.Data;
            string path = this.InstancePath;
            switch (propertyName.ToUpperInvariant())
            {
                case "__CLASS":
                    return instance.Class.Name;
                case "__SUPERCLASS":
                    return instance.Class.Superclass == null ? null : instance.Class.Superclass.Name;
                case "__DYNASTY":
                    return instance.Class.Derivation.Last();
                case "__DERIVATION":
                    return instance.Class.Derivation.Skip(1).ToArray();
                case "__GENUS":
                    return this is ManagementClass ? 1 : 2;
                case "__SERVER":
                    return instance.Host == null ? null : instance.Host.Name;
                case "__NAMESPACE":
                    return instance.Namespace;
                case "__PATH":
                    return path;
                case "__RELPATH":
                    return path == null ? null : new ManagementPath(path).RelativePath;
                case "__PROPERTY_COUNT":
                    return instance.Class.Properties.Count(p => this.visible == null || this.visible.Contains(p.Name));
                default:
                    throw new ManagementException("Not found: " + propertyName);
            }
        }

        private void CheckProperty(string propertyName)
        {
            if ((this.visible != null && !this.visible.Contains(propertyName)) || this.Data.Class.GetProperty(propertyName) == null)
            {
                throw new ManagementException("Not found: " + this.Data.Class.Name + "." + propertyName);
            }
        }
    }
}
