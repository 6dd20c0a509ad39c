using System;
using System.Threading;

namespace LanreNo.Diagnostic.ExceptionHandling
{
    /// <summary>
    /// The program's exception policy: every exception handed to it is traced. Raised
    /// exceptions are always thrown; handled ones are rethrown by the caller only when the
    /// process cannot carry on after them.
    /// </summary>
    public static class ExceptionPolicy
    {
        /// <summary>
        /// Traces the exception and throws it; the call never returns.
        /// </summary>
        /// <param name="exception">The exception to throw.</param>
        public static void RaiseException(Exception exception)
        {
            Tracer.TraceError("Exception raised: {0}", exception);
            throw exception;
        }

        /// <summary>
        /// Traces a caught exception and tells the caller whether to rethrow it.
        /// </summary>
        /// <param name="exception">The caught exception.</param>
        /// <returns>true if the caller must rethrow the exception (a fatal one: out of memory,
        /// stack overflow, access violation, thread abort); false if it may carry on.</returns>
        public static bool HandleException(Exception exception)
        {
            Tracer.TraceError("Exception handled: {0}", exception);
            return exception is OutOfMemoryException
                || exception is StackOverflowException
                || exception is AccessViolationException
                || exception is ThreadAbortException;
        }
    }
}
