// Stand-in for an instance in a WMI repository: the Hyper-V host stand-in stores each object as
// its class, namespace and typed property values.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace System.Management
{
    /// <summary>
    /// The data of one instance (or of a method's parameters): typed values by property name.
    /// </summary>
    internal sealed class CimInstance
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public CimInstance(CimClass cimClass, WmiHost host, string namespaceName)
        {
            this.Class = cimClass;
            this.Host = host;
            this.Namespace = namespaceName;
        }

        public CimClass Class { get; private set; }

        /// <summary>
        /// Gets the host that holds the instance; null for parameters and embedded objects.
        /// </summary>
        public WmiHost Host { get; set; }

        public string Namespace { get; set; }

        /// <summary>
        /// Gets or sets a property value; a set converts the value to the property's CIM type and
        /// an unknown name throws ManagementException (NotFound), as WMI does.
        /// </summary>
        public object this[string name]
        {
            get
            {
                object value;
                return this.values.TryGetValue(name, out value) ? value : null;
            }
            set
            {
                CimProperty property = this.Class.GetProperty(name);
                if (property == null)
                {
                    throw new ManagementException("Not found: " + this.Class.Name + "." + name);
                }
                this.values[property.Name] = property.Convert(value);
            }
        }

        /// <summary>
        /// Gets the relative path (Class.Key="value",...) with keys in name order; null when a
        /// key has no value.
        /// </summary>
        public string RelativePath
        {
            get
            {
                var keys = this.Class.Keys.OrderBy(k => k, StringComparer.OrdinalIgnoreCase).ToArray();
                if (keys.Length == 0 || keys.Any(k => this[k] == null))
                {
                    return null;
                }
                return this.Class.Name + "." + string.Join(",", keys.Select(k => k + "=" + FormatKey(this[k])));
            }
        }

        /// <summary>
        /// Gets the full path \\server\namespace:Class.Key="value", or null when it has none.
        /// </summary>
        public string Path
        {
            get
            {
                string relativePath = this.RelativePath;
                return relativePath == null || this.Host == null ? relativePath : @"\\" + this.Host.Name + @"\" + this.Namespace + ":" + relativePath;
            }
        }

        /// <summary>
        /// Copies the instance; arrays are copied too, so changes to the copy stay in the copy.
        /// </summary>
        public CimInstance Clone()
        {
            var copy = new CimInstance(this.Class, this.Host, this.Namespace);
            foreach (var pair in this.values)
            {
                var array = pair.Value as Array;
                copy.values[pair.Key] = array != null ? array.Clone() : pair.Value;
            }
            return copy;
        }

        /// <summary>
        /// Copies every value of another instance into this one.
        /// </summary>
        public void CopyFrom(CimInstance source)
        {
            foreach (var pair in source.Clone().values)
            {
                this.values[pair.Key] = pair.Value;
            }
        }

        /// <summary>
        /// Tells whether the key values match those of a parsed path (string keys ignore case,
        /// references compare by their relative path).
        /// </summary>
        public bool HasKeys(IDictionary<string, string> keys)
        {
            var ownKeys = this.Class.Keys;
            if (ownKeys.Length == 0 || ownKeys.Length != keys.Count)
            {
                return false;
            }
            foreach (string key in ownKeys)
            {
                string text;
                if (!keys.TryGetValue(key, out text) || !SameKey(this.Class.GetProperty(key), this[key], text))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Tells whether a reference (a path string) names this instance.
        /// </summary>
        public bool IsNamedBy(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return false;
            }
            var parsed = new ManagementPath(path);
            return string.Equals(parsed.ClassName, this.Class.Name, StringComparison.OrdinalIgnoreCase) && this.HasKeys(parsed.Keys);
        }

        private static bool SameKey(CimProperty property, object value, string text)
        {
            if (value == null)
            {
                return false;
            }
            if (property.Type == CimType.Reference)
            {
                return string.Equals(new ManagementPath((string)value).RelativePath, new ManagementPath(text).RelativePath, StringComparison.OrdinalIgnoreCase);
            }
            return string.Equals(Convert.ToString(value, CultureInfo.InvariantCulture), text, StringComparison.OrdinalIgnoreCase);
        }

        private static string FormatKey(object value)
        {
            if (value is bool)
            {
                return (bool)value ? "TRUE" : "FALSE";
            }
            if (value is string)
            {
                return "\"" + ((string)value).Replace(@"\", @"\\").Replace("\"", "\\\"") + "\"";
            }
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }
}
