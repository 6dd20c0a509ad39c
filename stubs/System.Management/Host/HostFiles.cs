// Stand-in for the file system provider of a Windows host (root\cimv2: Win32_LogicalDisk,
// Win32_Directory, CIM_DataFile and the associations between them): the Hyper-V host stand-in
// answers for them from the real folders and files under the host's drive root.
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace System.Management
{
    /// <summary>
    /// The host's drives, folders and files as instances, made from the files on each request,
    /// never stored. Each single-letter folder under the host's folder is a fixed drive (C is
    /// always there).
    /// </summary>
    internal static class HostFiles
    {
        internal const string Cimv2 = @"root\cimv2";

        private static readonly string[] fileClasses = { "Win32_LogicalDisk", "CIM_LogicalFile", "Win32_LogicalDiskRootDirectory", "Win32_Subdirectory", "CIM_DirectoryContainsFile" };

        /// <summary>
        /// Tells whether the instances of a class come from the files.
        /// </summary>
        public static bool Provides(string namespaceName, string className)
        {
            CimClass cimClass = Seed.GetClass(className);
            return string.Equals(namespaceName, Cimv2, StringComparison.OrdinalIgnoreCase) && cimClass != null && fileClasses.Any(cimClass.IsA);
        }

        /// <summary>
        /// Tells whether an instance is a drive, folder or file.
        /// </summary>
        public static bool IsFile(CimInstance instance)
        {
            return instance.Class.IsA("Win32_LogicalDisk") || instance.Class.IsA("CIM_LogicalFile");
        }

        /// <summary>
        /// Gets every drive, folder and file of the host with the associations between them.
        /// </summary>
        public static IEnumerable<CimInstance> Instances(WmiHost host)
        {
            foreach (string drive in Drives(host))
            {
                CimInstance disk = Disk(host, drive);
                string root = host.MapPath(drive + @":\");
                yield return disk;
                yield return Link(host, "Win32_LogicalDiskRootDirectory", disk, Entry(host, drive + @":\"));
                foreach (string folder in new[] { root }.Concat(Directory.GetDirectories(root, "*", SearchOption.AllDirectories)))
                {
                    CimInstance directory = Entry(host, HostPath(host, folder));
                    yield return directory;
                    foreach (CimInstance link in Children(host, directory))
                    {
                        yield return link;
                    }
                    foreach (string file in Directory.GetFiles(folder))
                    {
                        yield return Entry(host, HostPath(host, file));
                    }
                }
            }
        }

        /// <summary>
        /// Finds the drive, folder or file a path names; null when it does not exist.
        /// </summary>
        public static CimInstance Find(WmiHost host, ManagementPath path)
        {
            string key;
            if (string.Equals(path.ClassName, "Win32_LogicalDisk", StringComparison.OrdinalIgnoreCase))
            {
                return path.Keys.TryGetValue("DeviceID", out key) && Drives(host).Contains(key.TrimEnd(':'), StringComparer.OrdinalIgnoreCase) ? Disk(host, key.Substring(0, 1).ToUpperInvariant()) : null;
            }
            CimInstance entry = path.Keys.TryGetValue("Name", out key) ? Entry(host, key) : null;
            return entry != null && entry.Class.IsA(path.ClassName) ? entry : null;
        }

        /// <summary>
        /// Gets the associations that name a drive, folder or file: a drive's root folder, a
        /// folder's parent (or drive) and its subfolders and files, a file's folder.
        /// </summary>
        public static IEnumerable<CimInstance> AssociationsOf(WmiHost host, CimInstance instance)
        {
            if (instance.Class.IsA("Win32_LogicalDisk"))
            {
                return new[] { Link(host, "Win32_LogicalDiskRootDirectory", instance, Entry(host, instance["DeviceID"] + @"\")) };
            }

            string name = (string)instance["Name"];
            var result = new List<CimInstance>();
            if (name.Length <= 3)
            {
                result.Add(Link(host, "Win32_LogicalDiskRootDirectory", Disk(host, name.Substring(0, 1)), instance));
            }
            else
            {
                string parent = Path.GetDirectoryName(host.MapPath(name));
                result.Add(Link(host, instance.Class.IsA("CIM_DataFile") ? "CIM_DirectoryContainsFile" : "Win32_Subdirectory", Entry(host, HostPath(host, parent)), instance));
            }
            result.AddRange(Children(host, instance));
            return result;
        }

        /// <summary>
        /// Gets the links from a folder to its subfolders and files; none for a file.
        /// </summary>
        private static IEnumerable<CimInstance> Children(WmiHost host, CimInstance directory)
        {
            if (!directory.Class.IsA("Win32_Directory"))
            {
                return Enumerable.Empty<CimInstance>();
            }
            string folder = host.MapPath((string)directory["Name"]);
            return Directory.GetDirectories(folder).Select(d => Link(host, "Win32_Subdirectory", directory, Entry(host, HostPath(host, d))))
                .Concat(Directory.GetFiles(folder).Select(f => Link(host, "CIM_DirectoryContainsFile", directory, Entry(host, HostPath(host, f)))))
                .ToList();
        }

        /// <summary>
        /// Gets the host's drive letters: the single-letter folders of its folder.
        /// </summary>
        private static IEnumerable<string> Drives(WmiHost host)
        {
            string hostFolder = Path.GetDirectoryName(host.MapPath(@"C:\"));
            return Directory.GetDirectories(hostFolder).Select(Path.GetFileName).Where(n => n.Length == 1 && char.IsLetter(n[0])).Select(n => n.ToUpperInvariant()).OrderBy(n => n);
        }

        /// <summary>
        /// Turns a path on this machine under the host's folder back into the host's path
        /// (...\C\VMs becomes C:\VMs).
        /// </summary>
        private static string HostPath(WmiHost host, string localPath)
        {
            string hostFolder = Path.GetDirectoryName(host.MapPath(@"C:\"));
            string rest = localPath.Substring(hostFolder.Length).TrimStart(Path.DirectorySeparatorChar);
            int separator = rest.IndexOf(Path.DirectorySeparatorChar);
            return rest.Substring(0, 1) + @":\" + (separator < 0 ? string.Empty : rest.Substring(separator + 1).Replace(Path.DirectorySeparatorChar, '\\'));
        }

        private static CimInstance Disk(WmiHost host, string drive)
        {
            string folder = host.MapPath(drive + @":\");
            var disk = new CimInstance(Seed.GetClass("Win32_LogicalDisk"), host, Cimv2);
            disk["CreationClassName"] = "Win32_LogicalDisk";
            disk["SystemCreationClassName"] = "Win32_ComputerSystem";
            disk["SystemName"] = host.Name;
            disk["DeviceID"] = drive + ":";
            disk["Name"] = drive + ":";
            disk["DriveType"] = 3u;
            disk["FileSystem"] = "NTFS";
            disk["VolumeName"] = string.Empty;

            // Size and free space are those of the disk on this machine that holds the folder.
            DriveInfo mount = DriveInfo.GetDrives()
                .Where(d => folder.StartsWith(d.RootDirectory.FullName, StringComparison.Ordinal))
                .OrderByDescending(d => d.RootDirectory.FullName.Length).FirstOrDefault();
            disk["Size"] = mount != null ? (ulong)mount.TotalSize : 0UL;
            disk["FreeSpace"] = mount != null ? (ulong)mount.AvailableFreeSpace : 0UL;
            return disk;
        }

        /// <summary>
        /// Makes the Win32_Directory or CIM_DataFile of a host path; null when there is none.
        /// </summary>
        private static CimInstance Entry(WmiHost host, string hostPath)
        {
            if (hostPath.Length < 3 || !Drives(host).Contains(hostPath.Substring(0, 1).ToUpperInvariant()))
            {
                return null;
            }
            string local = host.MapPath(hostPath);
            bool isDirectory = Directory.Exists(local);
            if (!isDirectory && !File.Exists(local))
            {
                return null;
            }

            FileSystemInfo info = isDirectory ? (FileSystemInfo)new DirectoryInfo(local) : new FileInfo(local);
            var entry = new CimInstance(Seed.GetClass(isDirectory ? "Win32_Directory" : "CIM_DataFile"), host, Cimv2);
            bool isRoot = hostPath.TrimEnd('\\').Length <= 2;
            entry["Name"] = isRoot ? hostPath.Substring(0, 1).ToUpperInvariant() + @":\" : hostPath.TrimEnd('\\');
            entry["FileName"] = isRoot ? string.Empty : Path.GetFileNameWithoutExtension(info.Name);
            entry["Extension"] = isRoot ? string.Empty : info.Extension.TrimStart('.');
            entry["FileSize"] = isDirectory ? 0UL : (ulong)((FileInfo)info).Length;
            entry["LastModified"] = ManagementDateTimeConverter.ToDmtfDateTime(info.LastWriteTime);
            entry["Hidden"] = (info.Attributes & FileAttributes.Hidden) == FileAttributes.Hidden;
            entry["System"] = (info.Attributes & FileAttributes.System) == FileAttributes.System;
            return entry;
        }

        private static CimInstance Link(WmiHost host, string className, CimInstance group, CimInstance part)
        {
            var link = new CimInstance(Seed.GetClass(className), host, Cimv2);
            link["GroupComponent"] = group.Path;
            link["PartComponent"] = part.Path;
            return link;
        }
    }
}
