// Stand-in for System.Management.ObjectQuery, WqlObjectQuery and the option classes: the
// Hyper-V host stand-in runs the WQL text against its in-memory hosts.
namespace System.Management
{
    /// <summary>
    /// A WQL query.
    /// </summary>
    public class ObjectQuery
    {
        /// <summary>
        /// Initializes a query from its text.
        /// </summary>
        public ObjectQuery(string query)
        {
            this.QueryString = query;
        }

        /// <summary>
        /// Gets the query text.
        /// </summary>
        public string QueryString { get; private set; }
    }

    /// <summary>
    /// A query in WQL.
    /// </summary>
    public class WqlObjectQuery : ObjectQuery
    {
        /// <summary>
        /// Initializes a query from its text.
        /// </summary>
        public WqlObjectQuery(string query)
            : base(query)
        {
        }
    }

    /// <summary>
    /// How a query enumerates its results. The in-memory hosts answer at once, so the values are
    /// only kept, except EnsureLocatable, which gives projected results their key properties.
    /// </summary>
    public class EnumerationOptions
    {
        /// <summary>
        /// Initializes the options with rewindable results.
        /// </summary>
        public EnumerationOptions()
        {
            this.Rewindable = true;
        }

        public bool Rewindable { get; set; }

        public bool EnsureLocatable { get; set; }

        public TimeSpan Timeout { get; set; }
    }

    /// <summary>
    /// Options for getting an object; callers pass none.
    /// </summary>
    public class ObjectGetOptions
    {
    }

    /// <summary>
    /// Options for invoking a method; callers pass none.
    /// </summary>
    public class InvokeMethodOptions
    {
    }
}
