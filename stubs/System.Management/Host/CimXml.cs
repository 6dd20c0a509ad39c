// Stand-in for WMI's CIM-XML text form (DTD 2.0): the Hyper-V host stand-in writes instances as
// text for GetText and reads back the embedded instances the model passes to methods.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace System.Management
{
    /// <summary>
    /// Writes and reads instances as CIM-XML:
    /// &lt;INSTANCE CLASSNAME="..."&gt;&lt;PROPERTY NAME=".." TYPE=".."&gt;&lt;VALUE&gt;..&lt;/VALUE&gt;&lt;/PROPERTY&gt;...
    /// </summary>
    internal static class CimXml
    {
        /// <summary>
        /// Writes an instance; only the visible properties when a projection limits them, and the
        /// given system properties first (the WMI form).
        /// </summary>
        public static string Write(CimInstance instance, ICollection<string> visible, IEnumerable<KeyValuePair<string, object>> systemProperties)
        {
            return ToElement(instance, visible, systemProperties).ToString(SaveOptions.DisableFormatting);
        }

        /// <summary>
        /// Reads an instance from its text (system properties are left out; the key properties
        /// name the stored instance). Values take the types the class declares.
        /// </summary>
        public static CimInstance Parse(string text)
        {
            XElement element;
            try
            {
                element = XElement.Parse(text);
            }
            catch (Xml.XmlException)
            {
                throw new ManagementException("Invalid parameter: not an embedded instance.");
            }
            return FromElement(element);
        }

        private static XElement ToElement(CimInstance instance, ICollection<string> visible, IEnumerable<KeyValuePair<string, object>> systemProperties)
        {
            var element = new XElement("INSTANCE", new XAttribute("CLASSNAME", instance.Class.Name));
            foreach (var system in systemProperties ?? Enumerable.Empty<KeyValuePair<string, object>>())
            {
                var property = new XElement("PROPERTY", new XAttribute("NAME", system.Key), new XAttribute("CLASSORIGIN", "___SYSTEM"), new XAttribute("TYPE", system.Value is int ? "sint32" : "string"));
                if (system.Value != null)
                {
                    property.Add(new XElement("VALUE", Format(system.Value)));
                }
                element.Add(property);
            }
            foreach (CimProperty property in instance.Class.Properties.Where(p => visible == null || visible.Contains(p.Name)))
            {
                element.Add(ToElement(property, instance[property.Name]));
            }
            return element;
        }

        private static XElement ToElement(CimProperty property, object value)
        {
            if (property.Type == CimType.Reference)
            {
                // The reference is written as the plain text of the path inside VALUE.REFERENCE,
                // and FromElement reads it back the same way. This stub differs from the CIM-XML
                // DTD 2.0 form, where VALUE.REFERENCE holds a structured element such as
                // INSTANCEPATH, LOCALINSTANCEPATH or INSTANCENAME rather than text.
                return new XElement("PROPERTY.REFERENCE", new XAttribute("NAME", property.Name),
                    value == null ? null : new XElement("VALUE.REFERENCE", value));
            }
            string type = property.Type == CimType.Object ? "string" : property.TypeName;
            XAttribute embedded = property.Type == CimType.Object ? new XAttribute("EmbeddedObject", "object") : null;
            if (property.IsArray)
            {
                return new XElement("PROPERTY.ARRAY", new XAttribute("NAME", property.Name), new XAttribute("TYPE", type), embedded,
                    value == null ? null : new XElement("VALUE.ARRAY", ((Array)value).Cast<object>().Select(item => new XElement("VALUE", Format(item)))));
            }
            return new XElement("PROPERTY", new XAttribute("NAME", property.Name), new XAttribute("TYPE", type), embedded,
                value == null ? null : new XElement("VALUE", Format(value)));
        }

        private static string Format(object value)
        {
            if (value is bool)
            {
                return (bool)value ? "true" : "false";
            }
            var embedded = value as ManagementBaseObject;
            if (embedded != null)
            {
                return Write(embedded.Data, null, null);
            }
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        private static CimInstance FromElement(XElement element)
        {
            string className = (string)element.Attribute("CLASSNAME");
            CimClass cimClass = Seed.GetClass(className);
            if (element.Name != "INSTANCE" || cimClass == null)
            {
                throw new ManagementException("Invalid parameter: unknown embedded class " + className);
            }

            var instance = new CimInstance(cimClass, null, null);
            foreach (XElement property in element.Elements())
            {
                string name = (string)property.Attribute("NAME");
                if (name == null || name.StartsWith("__", StringComparison.Ordinal))
                {
                    continue;
                }

                CimProperty definition = cimClass.GetProperty(name);
                if (definition == null)
                {
                    continue;
                }
                XElement array = property.Element("VALUE.ARRAY");
                XElement value = property.Element("VALUE") ?? property.Element("VALUE.REFERENCE");
                if (array != null)
                {
                    instance[name] = array.Elements("VALUE").Select(v => ParseValue(definition, v.Value)).ToArray();
                }
                else if (value != null)
                {
                    instance[name] = ParseValue(definition, value.Value);
                }
            }
            return instance;
        }

        private static object ParseValue(CimProperty definition, string text)
        {
            if (definition.Type == CimType.Object)
            {
                return new ManagementBaseObject(Parse(text), null);
            }
            return definition.Type == CimType.String || definition.Type == CimType.DateTime || definition.Type == CimType.Reference ? text : (object)text.Trim();
        }
    }
}
