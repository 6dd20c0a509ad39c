// Stand-in for System.Management.ManagementException: the Hyper-V host stand-in reports its
// errors with it, each message naming the kind of error (not found, invalid query ...).
namespace System.Management
{
    /// <summary>
    /// The exception a WMI operation throws.
    /// </summary>
    [Serializable]
    public class ManagementException : SystemException
    {
        internal ManagementException(string message)
            : base(message)
        {
        }
    }
}
