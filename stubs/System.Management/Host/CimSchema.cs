// Stand-in for the class definitions of a WMI repository: the Hyper-V host stand-in keeps the
// classes, properties, keys and method signatures that the seed declares.
using System.Collections.Generic;
using System.Linq;

namespace System.Management
{
    /// <summary>
    /// The CIM types of properties and parameters, numbered as WMI numbers them.
    /// </summary>
    internal enum CimType
    {
        SInt16 = 2,
        SInt32 = 3,
        Real32 = 4,
        Real64 = 5,
        String = 8,
        Boolean = 11,
        Object = 13,
        SInt8 = 16,
        UInt8 = 17,
        UInt16 = 18,
        UInt32 = 19,
        SInt64 = 20,
        UInt64 = 21,
        DateTime = 101,
        Reference = 102,
        Char16 = 103
    }

    /// <summary>
    /// A property or method parameter: its name and CIM type.
    /// </summary>
    internal sealed class CimProperty
    {
        private static readonly Dictionary<string, CimType> typeNames = new Dictionary<string, CimType>(StringComparer.OrdinalIgnoreCase)
        {
            { "sint16", CimType.SInt16 }, { "sint32", CimType.SInt32 }, { "real32", CimType.Real32 }, { "real64", CimType.Real64 },
            { "string", CimType.String }, { "boolean", CimType.Boolean }, { "object", CimType.Object }, { "sint8", CimType.SInt8 },
            { "uint8", CimType.UInt8 }, { "uint16", CimType.UInt16 }, { "uint32", CimType.UInt32 }, { "sint64", CimType.SInt64 },
            { "uint64", CimType.UInt64 }, { "datetime", CimType.DateTime }, { "ref", CimType.Reference }, { "char16", CimType.Char16 }
        };

        public CimProperty(string name, CimType type, bool isArray)
        {
            this.Name = name;
            this.Type = type;
            this.IsArray = isArray;
        }

        public string Name { get; private set; }

        public CimType Type { get; private set; }

        public bool IsArray { get; private set; }

        /// <summary>
        /// Gets the CIM-XML name of the type ("uint16", "reference", ...).
        /// </summary>
        public string TypeName
        {
            get { return this.Type == CimType.Reference ? "reference" : typeNames.First(pair => pair.Value == this.Type).Key; }
        }

        /// <summary>
        /// Parses a declaration such as "uint16[] OperationalStatus".
        /// </summary>
        public static CimProperty Parse(string type, string name)
        {
            bool isArray = type.EndsWith("[]", StringComparison.Ordinal);
            string typeName = isArray ? type.Substring(0, type.Length - 2) : type;
            CimType cimType;
            if (!typeNames.TryGetValue(typeName == "reference" ? "ref" : typeName, out cimType))
            {
                throw new FormatException("Unknown CIM type " + type);
            }
            return new CimProperty(name, cimType, isArray);
        }

        /// <summary>
        /// Converts a value to the CLR type of this property (uint16 to ushort, arrays element by
        /// element, datetime and references as text), as WMI does when a value is assigned.
        /// </summary>
        public object Convert(object value)
        {
            if (value == null)
            {
                return null;
            }
            if (!this.IsArray)
            {
                return this.ConvertScalar(value);
            }

            var source = value as Collections.IEnumerable;
            if (source == null || value is string)
            {
                throw new ManagementException("Type mismatch: " + this.Name + " is an array.");
            }
            var items = source.Cast<object>().Select(this.ConvertScalar).ToArray();
            Array result = Array.CreateInstance(this.ElementType, items.Length);
            Array.Copy(items, result, items.Length);
            return result;
        }

        private Type ElementType
        {
            get
            {
                switch (this.Type)
                {
                    case CimType.SInt8: return typeof(sbyte);
                    case CimType.UInt8: return typeof(byte);
                    case CimType.SInt16: return typeof(short);
                    case CimType.UInt16: return typeof(ushort);
                    case CimType.SInt32: return typeof(int);
                    case CimType.UInt32: return typeof(uint);
                    case CimType.SInt64: return typeof(long);
                    case CimType.UInt64: return typeof(ulong);
                    case CimType.Real32: return typeof(float);
                    case CimType.Real64: return typeof(double);
                    case CimType.Boolean: return typeof(bool);
                    case CimType.Char16: return typeof(char);
                    case CimType.Object: return typeof(ManagementBaseObject);
                    default: return typeof(string);
                }
            }
        }

        private object ConvertScalar(object value)
        {
            if (value == null)
            {
                return null;
            }
            Type target = this.ElementType;
            if (target.IsInstanceOfType(value))
            {
                return value;
            }
            if (target == typeof(string))
            {
                return System.Convert.ToString(value, Globalization.CultureInfo.InvariantCulture);
            }
            if (target == typeof(ManagementBaseObject))
            {
                string text = value as string;
                if (text != null)
                {
                    return new ManagementBaseObject(CimXml.Parse(text), null);
                }
                throw new ManagementException("Type mismatch: " + this.Name + " takes an object.");
            }
            try
            {
                return System.Convert.ChangeType(value, target, Globalization.CultureInfo.InvariantCulture);
            }
            catch (Exception e) when (e is FormatException || e is InvalidCastException || e is OverflowException)
            {
                throw new ManagementException("Type mismatch: " + this.Name + " takes " + this.TypeName + ".");
            }
        }
    }

    /// <summary>
    /// A method signature: its in and out parameters, each set held as a __PARAMETERS class.
    /// Every method also returns a uint32 ReturnValue.
    /// </summary>
    internal sealed class CimMethod
    {
        public CimMethod(string name)
        {
            this.Name = name;
            this.InParameters = new CimClass("__PARAMETERS", null, false);
            this.OutParameters = new CimClass("__PARAMETERS", null, false);
            this.OutParameters.AddProperty(new CimProperty("ReturnValue", CimType.UInt32, false));
        }

        public string Name { get; private set; }

        public CimClass InParameters { get; private set; }

        public CimClass OutParameters { get; private set; }
    }

    /// <summary>
    /// A class: its superclass, the properties it declares, its keys and methods.
    /// </summary>
    internal sealed class CimClass
    {
        private readonly List<CimProperty> ownProperties = new List<CimProperty>();
        private readonly Dictionary<string, CimMethod> ownMethods = new Dictionary<string, CimMethod>(StringComparer.OrdinalIgnoreCase);
        private string[] ownKeys;

        public CimClass(string name, CimClass superclass, bool isAssociation)
        {
            this.Name = name;
            this.Superclass = superclass;
            this.IsAssociation = isAssociation || (superclass != null && superclass.IsAssociation);
        }

        public string Name { get; private set; }

        public CimClass Superclass { get; private set; }

        public bool IsAssociation { get; private set; }

        /// <summary>
        /// Gets the key property names, declared here or inherited.
        /// </summary>
        public string[] Keys
        {
            get { return this.ownKeys ?? (this.Superclass != null ? this.Superclass.Keys : new string[0]); }
            set { this.ownKeys = value; }
        }

        /// <summary>
        /// Gets every property, inherited ones first, in declaration order.
        /// </summary>
        public IEnumerable<CimProperty> Properties
        {
            get
            {
                var inherited = this.Superclass != null ? this.Superclass.Properties : Enumerable.Empty<CimProperty>();
                return inherited.Where(p => !this.ownProperties.Any(o => string.Equals(o.Name, p.Name, StringComparison.OrdinalIgnoreCase)))
                    .Concat(this.ownProperties);
            }
        }

        public void AddProperty(CimProperty property)
        {
            this.ownProperties.Add(property);
        }

        public void AddMethod(CimMethod method)
        {
            this.ownMethods[method.Name] = method;
        }

        public CimProperty GetProperty(string name)
        {
            return this.Properties.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Finds a method here or on a superclass, with the class that declares it.
        /// </summary>
        public CimMethod GetMethod(string name)
        {
            CimMethod method;
            if (this.ownMethods.TryGetValue(name, out method))
            {
                return method;
            }
            return this.Superclass != null ? this.Superclass.GetMethod(name) : null;
        }

        /// <summary>
        /// Tells whether this class is the named class or derives from it.
        /// </summary>
        public bool IsA(string className)
        {
            for (CimClass c = this; c != null; c = c.Superclass)
            {
                if (string.Equals(c.Name, className, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Gets the names of this class and its superclasses, most derived first.
        /// </summary>
        public IEnumerable<string> Derivation
        {
            get
            {
                for (CimClass c = this; c != null; c = c.Superclass)
                {
                    yield return c.Name;
                }
            }
        }
    }
}
