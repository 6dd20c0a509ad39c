using System;
using System.Collections.Generic;
using System.Globalization;
using System.Management;

namespace LanreNo.Commander.ManagementObjectModel
{
    /// <summary>
    /// Helpers that read WMI property values into the model's types.
    /// </summary>
    public static class Utils
    {
        /// <summary>
        /// Reads a property and converts it to <typeparamref name="T"/>; a null object or a null
        /// value gives default(T).
        /// </summary>
        public static T GetPropertyValue<T>(this ManagementBaseObject managementObject, string propertyName)
        {
            return GetPropertyValue(managementObject, propertyName, default(T));
        }

        /// <summary>
        /// Reads a property and converts it to <typeparamref name="T"/>; a null object or a null
        /// value gives <paramref name="defaultValue"/>.
        /// </summary>
        public static T GetPropertyValue<T>(this ManagementBaseObject managementObject, string propertyName, T defaultValue)
        {
            object value = managementObject == null ? null : managementObject[propertyName];
            return value == null ? defaultValue : ConvertValueToType<T>(value);
        }

        /// <summary>
        /// Converts a value to <typeparamref name="T"/>: enums from their numbers or names,
        /// numbers and booleans from other numbers or invariant text, arrays element by element.
        /// A null value gives default(T).
        /// </summary>
        public static T ConvertValueToType<T>(object value)
        {
            return value == null ? default(T) : (T)ConvertValue(value, typeof(T));
        }

        /// <summary>
        /// Gives every controller a name no other one in the list has: the controllers that share
        /// a name get " 0", " 1" and so on appended, in list order.
        /// </summary>
        public static void EnsureNamesUnique(IEnumerable<Controller> controllers)
        {
            var groups = new Dictionary<string, List<Controller>>(StringComparer.OrdinalIgnoreCase);
            foreach (Controller controller in controllers)
            {
                string name = controller.Name ?? string.Empty;
                if (!groups.ContainsKey(name))
                {
                    groups.Add(name, new List<Controller>());
                }
                groups[name].Add(controller);
            }

            foreach (KeyValuePair<string, List<Controller>> group in groups)
            {
                if (group.Value.Count > 1)
                {
                    for (int i = 0; i < group.Value.Count; i++)
                    {
                        group.Value[i].Name = string.Format(CultureInfo.InvariantCulture, "{0} {1}", group.Key, i);
                    }
                }
            }
        }

        private static object ConvertValue(object value, Type type)
        {
            if (type.IsInstanceOfType(value))
            {
                return value;
            }

            Type target = Nullable.GetUnderlyingType(type) ?? type;
            if (target.IsEnum)
            {
                string text = value as string;
                return text != null ? Enum.Parse(target, text, true) : Enum.ToObject(target, value);
            }

            Array source = value as Array;
            if (target.IsArray && source != null)
            {
                Type elementType = target.GetElementType();
                Array result = Array.CreateInstance(elementType, source.Length);
                for (int i = 0; i < source.Length; i++)
                {
                    object element = source.GetValue(i);
                    result.SetValue(element == null ? null : ConvertValue(element, elementType), i);
                }
                return result;
            }

            return Convert.ChangeType(value, target, CultureInfo.InvariantCulture);
        }
    }
}
