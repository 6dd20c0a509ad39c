/*
 * Browses the file system of a Windows host through WMI in the root\cimv2 namespace. The
 * constructor builds one ManagementScope from the connection target, and every query then runs
 * against it. GetRoots lists fixed disks, each tied to the WMI path of its root directory.
 * GetChildren binds a folder by such a path and collects its subdirectories, its files, or both
 * through GetContained, which filters files by extension and converts CIM dates to UTC.
 * FindDescendant looks up a single directory by its full name. Failures go to
 * ExceptionPolicy.HandleException, which decides whether to rethrow; otherwise an empty collection
 * or null is returned.
 */
namespace LanreNo.Commander.FileBrowser
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Management;
    using Diagnostic.ExceptionHandling;

    /// <summary>Provides an implementation of FileBrowser for a remote host.</summary>
    internal sealed class RemoteFileBrowser : FileBrowser
    {
        #region Private fields
        /// <summary>
        /// Set once in the constructor and shared by every query. The WMI object paths stored in
        /// FileSystemEntry.Path resolve against this scope, so GetChildren expects entries produced
        /// by this same browser.
        /// </summary>
        private readonly ManagementScope scope;
        #endregion
        #region Constructors
        public RemoteFileBrowser(FileBrowserOptions options, TargetConnection connection)
            : base(options)
        {
            if (string.IsNullOrEmpty(connection.Target))
            {
                ExceptionPolicy.RaiseException(new ArgumentException("Invalid host uri", "connection"));
            }

            this.HostURI = connection.Target;
            // For a target of "srv01" this gives \\srv01\root\cimv2.
            var scopePath = @"\\" + this.HostURI + @"\root\cimv2";
            // A local host is connected without connection.ConnectionOptions and runs as the
            // current user, because WMI rejects explicit credentials on local connections.
            if (IsLocalHyperVServer(this.HostURI))
            {
                // Connect as the current user
                this.scope = new ManagementScope(scopePath);
            }
            else
            {
                this.scope = new ManagementScope(scopePath, connection.ConnectionOptions);
            }
        }
        #endregion
        #region Public methods
        public static bool IsLocalHyperVServer(string hostUrl)
        {
            // Check for the minimum condition first and bail out early-on if it's not set.
            if (string.IsNullOrEmpty(hostUrl))
            {
                return true;
            }

            // Can't say if it's worth it to compare with all possible local IP addresses,
            // so bail out early on if it's indeed local (which is the typical case).
            if (string.Equals(Environment.MachineName, hostUrl, StringComparison.OrdinalIgnoreCase)
                || hostUrl == "." || string.Equals("127.0.0.1", hostUrl, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// If HandleException declines to rethrow, the caller gets the shared empty collection
        /// rather than a partial list.
        /// </summary>
        public override ReadOnlyCollection<FileSystemEntry> GetRoots()
        {
            try
            {
                return this.GetLocalLogicalDisks();
            }
            catch (Exception ex)
            {
                if (ExceptionPolicy.HandleException(ex))
                {
                    throw;
                }
            }

            return EmptyFileSystemCollection;
        }

        /// <summary>
        /// Only Win32_Directory is queried, so a file path never matches and null is returned. Null
        /// is also returned for an empty path, for no match, and for a handled exception.
        /// </summary>
        public override FileSystemEntry FindDescendant(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return null;
            }

            string wmiQuery;
            ObjectQuery query;
            try
            {
                // Backslashes and single quotes are escaped for the WQL string literal. For
                // example C:\it's becomes Name='C:\\it\'s'.
                wmiQuery = string.Format("SELECT * FROM Win32_Directory WHERE Name='{0}'", path.Replace(@"\", @"\\").Replace("'", @"\'"));
                query = new ObjectQuery(wmiQuery);
                using (var searcher = new ManagementObjectSearcher(this.scope, query))
                {
                    foreach (ManagementObject item in searcher.Get())
                    {
                        // Returning inside the loop takes the first match only, and the using
                        // block still disposes the searcher.
                        return new FileSystemEntry
                        {
                            IsDirectory = true,
                            Name = Utils.GetPropertyValue<string>(item, "FileName"),
                            FullName = Utils.GetPropertyValue<string>(item, "Name"),
                            Path = item.Path.Path,
                        };
                    }
                }
            }
            catch (Exception ex)
            {
                if (ExceptionPolicy.HandleException(ex))
                {
                    throw;
                }
            }

            return null;
        }

        /// <summary>
        /// The options argument overrides the browser's own options unless it is Unknown.
        /// Directories are gathered before files, so with both flags set the subdirectories come
        /// first in the result.
        /// </summary>
        public override ReadOnlyCollection<FileSystemEntry> GetChildren(FileSystemEntry rootEntry, FileBrowserOptions options, string filters)
        {
            if (string.IsNullOrEmpty(this.HostURI))
            {
                ExceptionPolicy.RaiseException(new InvalidOperationException("Invalid remote host uri"));
            }

            if (rootEntry == null)
            {
                ExceptionPolicy.RaiseException(new ArgumentNullException("rootEntry"));
            }

            // An entry without a WMI path cannot be bound to a folder object, so it is treated as
            // having no children.
            if (string.IsNullOrEmpty(rootEntry.Path))
            {
                return EmptyFileSystemCollection;
            }

            var result = new List<FileSystemEntry>();
            if (options == FileBrowserOptions.Unknown)
            {
                options = this.Options;
            }

            // Reached when both the argument and the browser options are Unknown. No WMI call is
            // made.
            if (options == FileBrowserOptions.Unknown)
            {
                return result.AsReadOnly();
            }

            try
            {
                // The folder is bound by its WMI object path within the shared scope. It is
                // disposed only after both collection passes have used it.
                using (var rootFolder = new ManagementObject(this.scope, new ManagementPath(rootEntry.Path), null))
                {
                    if ((options & FileBrowserOptions.Directories) == FileBrowserOptions.Directories)
                    {
                        GetContained(rootEntry, result, rootFolder, isDirectory: true, filters: filters);
                    }

                    if ((options & FileBrowserOptions.Files) == FileBrowserOptions.Files)
                    {
                        GetContained(rootEntry, result, rootFolder, isDirectory: false, filters: filters);
                    }
                }
            }
            catch (Exception ex)
            {
                if (ExceptionPolicy.HandleException(ex))
                {
                    throw;
                }
            }

            return result.AsReadOnly();
        }
        #endregion
        #region Helper methods
        /// <summary>
        /// DriveType 3 selects local fixed disks, so removable, network and optical drives are not
        /// returned as roots.
        /// </summary>
        private ReadOnlyCollection<FileSystemEntry> GetLocalLogicalDisks()
        {
            var result = new List<FileSystemEntry>();

            var query = new ObjectQuery(@"Select * From Win32_LogicalDisk where DriveType = 3");
            using (var searcher = new ManagementObjectSearcher(this.scope, query))
            {
                // Returns the local logical disks
                foreach (ManagementObject diskObject in searcher.Get())
                {
                    using (var dirs = diskObject.GetRelated("Win32_Directory"))
                    {
                        foreach (ManagementObject dir in dirs)
                        {
                            try
                            {
                                var driveEntry = new FileSystemEntry
                                {
                                    Name = GetDiskName(diskObject),
                                    FullName = diskObject["name"] as string,
                                    Path = dir.Path.Path,
                                    IsRoot = true,
                                    Size = (long)(ulong)diskObject["Size"],
                                };

                                result.Add(driveEntry);
                            }
                            catch (Exception ex)
                            {
                                if (ExceptionPolicy.HandleException(ex))
                                {
                                    throw;
                                }
                            }

                            // No need for more than one entry
                            dir.Dispose();
                            // Only the first related directory is used, so each disk yields at
                            // most one entry. A disk with no related directory yields none.
                            break;
                        }
                    }

                    diskObject.Dispose();
                }
            }

            return result.AsReadOnly();
        }

        /// <summary>
        /// With name "C:" and volume "Data" this returns "C: (Data)". With no volume label it
        /// returns just "C:". Any exception is swallowed and gives an empty string.
        /// </summary>
        private string GetDiskName(ManagementObject diskObj)
        {
            if (diskObj == null)
            {
                return string.Empty;
            }

            try
            {
                string name = diskObj["name"] as string;
                string volume = diskObj["VolumeName"] as string;
                if (!string.IsNullOrEmpty(volume))
                {
                    name = name + " (" + volume + ")";
                }

                return name;
            }
            catch
            {
            }

            return string.Empty;
        }

        /// <summary>
        /// Returns false only when the list or the folder object is null; otherwise results are
        /// appended to children in place. Filters are ';'-separated, such as ".txt;.log".
        /// </summary>
        private static bool GetContained(FileSystemEntry rootEntry, List<FileSystemEntry> children, ManagementObject root, bool isDirectory, string filters)
        {
            if (children == null || root == null)
            {
                return false;
            }

            var filtersArray = string.IsNullOrEmpty(filters) ? new string[] { } : filters.Split(';');
            ManagementObjectCollection contained = null;
            if (isDirectory)
            {
                // Here the folder is the GroupComponent and each result is a PartComponent of
                // Win32_Subdirectory. This yields the folder's direct subdirectories and not its
                // parent.
                contained = root.GetRelated(
                    null, "Win32_Subdirectory", null, null, "PartComponent", "GroupComponent", false, null);
            }
            else
            {
                contained = root.GetRelated("CIM_DataFile");
            }

            using (contained)
            {
                foreach (ManagementObject fileObject in contained)
                {
                    try
                    {
                        // Only files are filtered; every subdirectory is listed regardless of
                        // filters.
                        if (!isDirectory && !IsInFilter(fileObject, filtersArray))
                        {
                            continue;
                        }

                        var fullname = fileObject["Name"] as string;
                        var name = fileObject["FileName"] as string;
                        // WMI FileName excludes the extension. For FileName "report" and Extension
                        // "txt", Name becomes "report.txt"; with an empty Extension no dot is
                        // added.
                        var extension = isDirectory ? string.Empty : fileObject["Extension"] as string;
                        var dotExtension = string.IsNullOrEmpty(extension) ? string.Empty : "." + extension;
                        var truename = name;
                        if (!isDirectory)
                        {
                            truename = truename + dotExtension;
                        }

                        var child = new FileSystemEntry
                        {
                            IsDirectory = isDirectory,
                            Name = isDirectory ? name : truename,
                            FullName = fullname,
                            Path = fileObject.Path.Path,
                            Parent = rootEntry,
                            MTime = DateTimeFromCIMDateTime(fileObject["LastModified"]),
                            Size = isDirectory ? 0L : (long)(ulong)fileObject["FileSize"],
                            IsHidden = (bool)fileObject["Hidden"],
                            IsSystem = (bool)fileObject["System"],
                        };

                        if (!isDirectory)
                        {
                            child.Extension = extension;
                        }

                        children.Add(child);
                    }
                    catch (Exception ex)
                    {
                        // The return value of HandleException is ignored, so a failing item is
                        // skipped and the loop continues with the rest.
                        ExceptionPolicy.HandleException(ex);
                    }

                    // Each object is disposed as soon as it has been read, whether or not it was
                    // added.
                    fileObject.Dispose();
                }
            }

            return true;
        }

        /// <summary>
        /// A null fileObject returns false, and null or no filters permit everything. Each
        /// non-empty filter is either ".*", which matches all files, or compared case-insensitively
        /// with "." plus the Extension. For example ".TXT" matches Extension "txt", and "." matches
        /// a file without an extension. A string such as ";" splits into empty entries only, so no
        /// file passes.
        /// </summary>
        private static bool IsInFilter(ManagementObject fileObject, string[] filters)
        {
            if (fileObject == null)
            {
                return false;
            }

            if (filters == null || filters.Length == 0)
            {
                // No filters, all are permitted
                return true;
            }

            foreach (var filter in filters)
            {
                if (!string.IsNullOrEmpty(filter))
                {
                    if (string.Equals(filter, ".*", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(filter, "." + fileObject["Extension"], StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// CIM DATETIME text starts with yyyymmddHHMMSS, so "20010203040506.000000+000" gives
        /// 2001-02-03 04:05:06. The first 14 characters are read, and the trailing UTC offset in
        /// minutes is subtracted so the result is UTC. A field that does not parse
        /// becomes 0, and the DateTime constructor then throws for a zero year, month or day.
        /// </summary>
        private static DateTime DateTimeFromCIMDateTime(object cimDateTime)
        {
            // Convert.ToString turns null into an empty string. Substring then throws for any text
            // shorter than 14 characters.
            string raw = Convert.ToString(cimDateTime);
            int year;
            if (!int.TryParse(raw.Substring(0, 4), out year))
            {
                year = 0;
            }

            int month;
            if (!int.TryParse(raw.Substring(4, 2), out month))
            {
                month = 0;
            }

            int day;
            if (!int.TryParse(raw.Substring(6, 2), out day))
            {
                day = 0;
            }

            int hours;
            if (!int.TryParse(raw.Substring(8, 2), out hours))
            {
                hours = 0;
            }

            int minutes;
            if (!int.TryParse(raw.Substring(10, 2), out minutes))
            {
                minutes = 0;
            }

            int seconds;
            if (!int.TryParse(raw.Substring(12, 2), out seconds))
            {
                seconds = 0;
            }

            int offsetMinutes;
            // The offset sits at characters 21 to 24 with its sign. For example "-300" parses to
            // -300, so subtracting it adds five hours. Text shorter than 25 characters is treated
            // as UTC.
            if (raw.Length < 25 || !int.TryParse(raw.Substring(21, 4), out offsetMinutes))
            {
                offsetMinutes = 0;
            }

            return new DateTime(year, month, day, hours, minutes, seconds, DateTimeKind.Utc).AddMinutes(-offsetMinutes);
        }
        #endregion
    }
}
