using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;

namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// Marks a method the runtime calls once when the test assembly is loaded (the attribute .NET
    /// Framework lacks; the compiler knows it by name).
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    internal sealed class ModuleInitializerAttribute : Attribute
    {
    }
}

namespace LanreNo.Commander.Tests
{
    /// <summary>
    /// The folder under which the stand-in hosts keep their drives for this test run, and the
    /// files on this machine that stand for the hosts' files.
    /// </summary>
    internal static class TestHosts
    {
        /// <summary>
        /// The hosts' root: LANRENO_HOST_ROOT, set before any test runs.
        /// </summary>
        internal static string Root
        {
            get { return Environment.GetEnvironmentVariable("LANRENO_HOST_ROOT"); }
        }

        /// <summary>
        /// Gives this test run a fresh root, unless LANRENO_HOST_ROOT names one.
        /// </summary>
        [ModuleInitializer]
        internal static void EnsureRoot()
        {
            if (string.IsNullOrEmpty(Root))
            {
                Environment.SetEnvironmentVariable("LANRENO_HOST_ROOT", Path.Combine(Path.GetTempPath(), "LanreNoTests" + Guid.NewGuid().ToString("N")));
            }
        }

        /// <summary>
        /// The file on this machine that stands for a path on a host's drive; its folder is made.
        /// </summary>
        internal static string Local(string host, string hostPath)
        {
            string file = Path.Combine(new[] { Root, host.ToUpperInvariant(), hostPath.Substring(0, 1) }
                .Concat(hostPath.Substring(3).Split('\\')).ToArray());
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            return file;
        }
    }
}
