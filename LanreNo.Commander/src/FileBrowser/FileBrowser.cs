using System;
using System.Collections.ObjectModel;

namespace LanreNo.Commander.FileBrowser
{
    /// <summary>
    /// Base class for browsing a host's file system. The options passed to the constructor become
    /// the protected Options, and LocalFileBrowser falls back to them when a call passes None. All
    /// disposal goes through Dispose(bool), which subclasses override to release their resources.
    /// </summary>
    abstract class FileBrowser : IDisposable
    {
        protected FileBrowser(FileBrowserOptions defaultOptions)
        {
            this.Options = defaultOptions;
        }

        public string HostURI
        {
            get;
            protected set;
        }

        public abstract ReadOnlyCollection<FileSystemEntry> GetRoots();


        /// <summary>
        /// Returns the content of the specified root using the default options
        /// </summary>
        public ReadOnlyCollection<FileSystemEntry> GetChildren(FileSystemEntry root)
        {
            return GetChildren(root, string.Empty);
        }

        /// <summary>
        /// Returns the content of the specified root matching the specified filter, using the default options
        /// </summary>
        public ReadOnlyCollection<FileSystemEntry> GetChildren(FileSystemEntry root, string filter)
        {
            // None asks the implementation to use the options given at construction.
            return GetChildren(root, FileBrowserOptions.None, filter);
        }

        /// <summary>
        /// Returns the content of the specified root
        /// </summary>
        public ReadOnlyCollection<FileSystemEntry> GetChildren(FileSystemEntry root, FileBrowserOptions options)
        {
            return GetChildren(root, options, string.Empty);
        }

        /// <summary>
        /// Returns the content of the specified root matching the specified filter
        /// </summary>
        public abstract ReadOnlyCollection<FileSystemEntry> GetChildren(FileSystemEntry root, FileBrowserOptions options, string filter);

        public abstract FileSystemEntry FindDescendant(string path);

        #region Helpers

        protected FileBrowserOptions Options
        {
            get;
            private set;
        }

        /// <summary>
        /// Builds a new empty collection on every read.
        /// </summary>
        protected ReadOnlyCollection<FileSystemEntry> EmptyFileSystemCollection
        {
            get { return new ReadOnlyCollection<FileSystemEntry>(new FileSystemEntry[] { }); }
        }

        #endregion


        #region Destruction
        /// <summary>
        /// Passes false so that only unmanaged cleanup runs. Dispose() suppresses this finalizer
        /// after a full cleanup.
        /// </summary>
        ~FileBrowser()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
        }
        #endregion

    }
}
