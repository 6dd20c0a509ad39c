/*
 * Pairs a display name with a filter string.
 */
namespace LanreNo.Commander.FileBrowser
{
    struct FilterEntry
    {
        public string Name
        {
            get;
            set;
        }

        public string Filter
        {
            get;
            set;
        }
    }
}
