using System.Diagnostics;
using System.Globalization;

namespace LanreNo.Diagnostic
{
    /// <summary>
    /// Writes the program's trace lines through <see cref="Trace"/>, one line per call. A message
    /// passed without arguments is written as it is; otherwise it is a composite format string.
    /// </summary>
    public static class Tracer
    {
        /// <summary>
        /// Writes an error line.
        /// </summary>
        public static void TraceError(string format, params object[] args)
        {
            Trace.TraceError(Format(format, args));
        }

        /// <summary>
        /// Writes a warning line.
        /// </summary>
        public static void TraceWarning(string format, params object[] args)
        {
            Trace.TraceWarning(Format(format, args));
        }

        /// <summary>
        /// Writes an information line.
        /// </summary>
        public static void TraceInformation(string format, params object[] args)
        {
            Trace.TraceInformation(Format(format, args));
        }

        /// <summary>
        /// Writes a verbose line, under the "Verbose" category.
        /// </summary>
        public static void TraceVerbose(string format, params object[] args)
        {
            Trace.WriteLine(Format(format, args), "Verbose");
        }

        private static string Format(string format, object[] args)
        {
            return args == null || args.Length == 0 ? format : string.Format(CultureInfo.InvariantCulture, format, args);
        }
    }
}
