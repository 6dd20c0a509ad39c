// Stand-in for the method providers of a Hyper-V host: the Hyper-V host stand-in finds the C#
// method that plays a WMI method by class and method name.
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace System.Management
{
    /// <summary>
    /// Marks a static method (uint Name(MethodCall call)) as the body of a WMI method.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    internal sealed class HostMethodAttribute : Attribute
    {
        public HostMethodAttribute(string className, string methodName)
        {
            this.Key = className + "." + methodName;
        }

        public string Key { get; private set; }
    }

    /// <summary>
    /// The WMI methods the hosts carry out, found by their HostMethod attributes.
    /// </summary>
    internal static class MethodTable
    {
        private static readonly Dictionary<string, Func<MethodCall, uint>> handlers = typeof(MethodTable).Assembly.GetTypes()
            .SelectMany(type => type.GetMethods(BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public))
            .Where(method => method.IsDefined(typeof(HostMethodAttribute), false))
            .ToDictionary(
                method => method.GetCustomAttribute<HostMethodAttribute>().Key,
                method => (Func<MethodCall, uint>)Delegate.CreateDelegate(typeof(Func<MethodCall, uint>), method),
                StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Runs the method of the class, or of the nearest superclass that has one, and returns
        /// its ReturnValue.
        /// </summary>
        public static uint Invoke(CimClass cimClass, string methodName, MethodCall call)
        {
            foreach (string className in cimClass.Derivation)
            {
                Func<MethodCall, uint> handler;
                if (handlers.TryGetValue(className + "." + methodName, out handler))
                {
                    return handler(call);
                }
            }
            throw new ManagementException("Not supported: the host stand-in does not carry out " + cimClass.Name + "." + methodName);
        }
    }
}
