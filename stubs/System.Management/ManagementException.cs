// Stand-in for System.Management.ManagementException: the Hyper-V host stand-in reports its
// errors with the status codes WMI uses.
namespace System.Management
{
    /// <summary>
    /// The WMI status codes the in-memory hosts report.
    /// </summary>
    public enum ManagementStatus
    {
        Failed = unchecked((int)0x80041001),
        NotFound = unchecked((int)0x80041002),
        TypeMismatch = unchecked((int)0x80041005),
        InvalidParameter = unchecked((int)0x80041008),
        NotSupported = unchecked((int)0x8004100C),
        InvalidNamespace = unchecked((int)0x8004100E),
        InvalidClass = unchecked((int)0x80041010),
        InvalidQuery = unchecked((int)0x80041017),
        InvalidObjectPath = unchecked((int)0x8004103A)
    }

    /// <summary>
    /// The exception a WMI operation throws.
    /// </summary>
    [Serializable]
    public class ManagementException : SystemException
    {
        internal ManagementException(ManagementStatus errorCode, string message)
            : base(message)
        {
            this.ErrorCode = errorCode;
        }

        /// <summary>
        /// Gets the status code of the error.
        /// </summary>
        public ManagementStatus ErrorCode { get; private set; }
    }
}
