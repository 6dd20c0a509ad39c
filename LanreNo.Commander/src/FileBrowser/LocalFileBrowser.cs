/*
 * Lists the local file system for the browser. Roots are the fixed drives that are ready, and an
 * entry's children are its subfolders followed by its files, optionally narrowed by an extension
 * filter. GetChildren resolves the options, calls GetContained once for folders and once for files
 * into one list, and passes any failure to ExceptionPolicy. It returns an empty collection when
 * that policy does not ask for a rethrow. Entries that cannot be read are dropped one at a time
 * instead of failing the whole listing.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;

using LanreNo.Diagnostic.ExceptionHandling;

namespace LanreNo.Commander.FileBrowser
{
    sealed class LocalFileBrowser : FileBrowser
    {
        public LocalFileBrowser(FileBrowserOptions options)
            : base(options) { }

        public override ReadOnlyCollection<FileSystemEntry> GetChildren(FileSystemEntry root, FileBrowserOptions options, string filter)
        {
            if (root == null)
                ExceptionPolicy.RaiseException(new ArgumentNullException("root"));

            try
            {
                if (string.IsNullOrEmpty(root.Path))
                    ExceptionPolicy.RaiseException(new InvalidOperationException("Invalid root path"));

                // None means "use the options given to the constructor"; if those are None too,
                // nothing is listed.
                if (options == FileBrowserOptions.None)
                    options = this.Options;

                if (options == FileBrowserOptions.None)
                    return EmptyFileSystemCollection;

                // Folders are added before files, so callers see directories first.
                var children = new List<FileSystemEntry>();

                // Get directories
                if ((options & FileBrowserOptions.Directories) == FileBrowserOptions.Directories)
                {
                    GetContained(children, root, true, filter);
                }
                // Get files
                if ((options & FileBrowserOptions.Files) == FileBrowserOptions.Files)
                {
                    GetContained(children, root, false, filter);
                }

                return children.AsReadOnly();
            }
            catch (Exception e)
            {
                // HandleException decides whether the error propagates: true rethrows with the
                // original stack, and false falls through to the empty result.
                if (ExceptionPolicy.HandleException(e))
                    throw;
            }

            return EmptyFileSystemCollection;
        }
        
        public override ReadOnlyCollection<FileSystemEntry> GetRoots()
        {
            return GetNonRemovableDrives();
        }

        public override FileSystemEntry FindDescendant(string path)
        {
            if (string.IsNullOrEmpty(path))
                return null;


            return null;
        }

        #region Helper Functions

        private ReadOnlyCollection<FileSystemEntry> GetNonRemovableDrives()
        {
            var entries = new List<FileSystemEntry>();
            FileSystemEntry fe;
            // Only drives that are both ready and fixed are offered. Removable, network and
            // optical drives, and drives that are not ready, are left out.
            foreach (var di in DriveInfo.GetDrives())
            {
                if (di.IsReady && di.DriveType == DriveType.Fixed)
                {
                    if ((fe = FileSystemEntryFromDriveInfo(di)) != null)
                    {
                        entries.Add(fe);
                    }
                }
            }
            return entries.AsReadOnly();
        }

        /// <summary>
        /// Returns null, so the drive is skipped, when GetDriveName yields an empty name. A root
        /// entry takes TotalSize as its Size and becomes a directory through IsRoot.
        /// </summary>
        private FileSystemEntry FileSystemEntryFromDriveInfo(DriveInfo di)
        {
            string name;
            if ((di == null) || string.IsNullOrEmpty(name = GetDriveName(di)))
                return null;

            return new FileSystemEntry
            {
                Name = name,
                FullName = di.RootDirectory.FullName,
                IsRoot = true,
                Size = di.TotalSize
            };
        }

        /// <summary>
        /// Strips the trailing backslash and appends the volume label, so "C:\" with label "Data"
        /// becomes "C: (Data)". Any exception yields an empty string.
        /// </summary>
        private static string GetDriveName(DriveInfo info)
        {
            try
            {
                string name = info.Name.TrimEnd('\\');
                if (info.IsReady && !string.IsNullOrEmpty(info.VolumeLabel))
                {
                    name += " (" + info.VolumeLabel + ")";
                }
                return name;
            }
            catch
            {
            }
            return string.Empty;
        }


        /// <summary>
        /// Adds either the subfolders or the files of root to children, never both. A failure in
        /// GetDirectories or GetFiles propagates to GetChildren, while a failure on a single entry
        /// drops only that entry.
        /// </summary>
        private static bool GetContained(List<FileSystemEntry> children, FileSystemEntry root, bool selectDirectories, string filter)
        {
            if (root == null)
                return false;

            DirectoryInfo directory = null;

            directory = new DirectoryInfo(root.Path);

            if ((children == null) ||
                (directory == null))
                return false;

            // The filter is a semicolon-separated list of dotted extensions, such as ".vhd;.vhdx",
            // and ".*" accepts every file. It applies only to files, never to folders.
            var filters = string.IsNullOrEmpty(filter) ?
                new string[] { } :
                filter.Split(';');

            var list = selectDirectories ?
                     (FileSystemInfo[])directory.GetDirectories("*.*", SearchOption.TopDirectoryOnly) :
                     (FileSystemInfo[])directory.GetFiles("*.*");

            DirectoryInfo dirInfo;

            FileSystemEntry fsEntry;

            foreach (var info in list)
            {
                try
                {
                    // A folder whose access control cannot be read throws here and is dropped by
                    // the catch below; where the platform can't read access control at all, the
                    // folder stays.
                    try
                    {
                        if (((info as DirectoryInfo) != null) &&
                            (dirInfo = info as DirectoryInfo).GetAccessControl() == null)
                            continue;
                    }
                    catch (PlatformNotSupportedException)
                    {
                    }

                    if (!selectDirectories &&
                        !IsInFilter(info as FileInfo, filters))
                        continue;

                    // Folders get Size 0. Parent links back to root so callers can walk upward.
                    fsEntry = new FileSystemEntry
                    {
                        Name = info.Name,
                        IsDirectory = selectDirectories,
                        FullName = info.FullName,
                        Parent = root,
                        MTime = info.LastWriteTime,
                        Size = ((info is FileInfo) ? ((FileInfo)info).Length : 0),
                        IsHidden = (info.Attributes & FileAttributes.Hidden) == FileAttributes.Hidden,
                        IsSystem = (info.Attributes & FileAttributes.System) == FileAttributes.System
                    };

                    if (!selectDirectories && (info is FileInfo))
                    {
                        // Stored without the dot, so ".vhdx" becomes "vhdx"; this is the form
                        // FileSystemEntry's IsVHD and Type expect.
                        fsEntry.Extension = ExtractExtension(((FileInfo)info).Extension);
                    }

                    children.Add(fsEntry);
                }
                catch
                {
                }
            }
            return true;
        }

        /// <summary>
        /// Rejects a null FileInfo and accepts everything when there are no filters. Empty pieces
        /// from doubled semicolons are ignored, and matching against FileInfo.Extension, which
        /// includes the dot, ignores case.
        /// </summary>
        private static bool IsInFilter(FileInfo fileInfo, string[] filters)
        {
            if (fileInfo == null)
                return false;

            if ((filters == null) || (filters.Length == 0))
                return true;

            foreach (var f in filters)
            {
                if (!string.IsNullOrEmpty(f) &&
                    (string.Equals(f, ".*", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(f, fileInfo.Extension, StringComparison.OrdinalIgnoreCase)))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Returns the input unchanged when it is empty or has no dot.
        /// </summary>
        private static string ExtractExtension(string extension)
        {
            int ix;

            if (string.IsNullOrEmpty(extension) ||
                (ix = extension.LastIndexOf('.')) < 0)
                return extension;

            return extension.Substring(ix + 1);
        }

        #endregion

    }
}
