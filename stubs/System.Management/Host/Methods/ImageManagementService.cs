// Stand-in for the methods of Msvm_ImageManagementService: the Hyper-V host stand-in keeps each
// virtual hard disk as a real file under the host's drive folder, holding a small text header
// with the disk's type, format, size and parent (not a disk image).
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace System.Management
{
    /// <summary>
    /// Methods of Msvm_ImageManagementService.
    /// </summary>
    internal static class ImageManagementService
    {
        /// <summary>
        /// The first line of every virtual hard disk file the stand-in writes.
        /// </summary>
        private const string Signature = "LanreNo host stand-in virtual hard disk";

        private const ushort Fixed = 2;
        private const ushort Differencing = 4;
        private const ushort VHD = 2;
        private const ushort VHDX = 3;

        /// <summary>
        /// CreateVirtualHardDisk(VirtualDiskSettingData, out Job): writes a new disk file with the
        /// settings' type, format and size; a differencing disk takes its parent's size.
        /// </summary>
        [HostMethod("Msvm_ImageManagementService", "CreateVirtualHardDisk")]
        private static uint CreateVirtualHardDisk(MethodCall call)
        {
            CimInstance settings = CimXml.Parse((string)call.In["VirtualDiskSettingData"]);
            string path = (string)settings["Path"];
            if ((ushort)settings["Type"] == Differencing)
            {
                CimInstance parent = Read(call, (string)settings["ParentPath"]);
                if (parent == null)
                {
                    return Failed(call, "Creating " + path, "The parent virtual hard disk " + settings["ParentPath"] + " was not found.");
                }
                settings["MaxInternalSize"] = parent["MaxInternalSize"];
            }
            else if (Convert.ToUInt64(settings["MaxInternalSize"] ?? 0UL) == 0)
            {
                return Failed(call, "Creating " + path, "The size of the virtual hard disk is not valid.");
            }
            string error = Write(call, settings, false);
            return error != null ? Failed(call, "Creating " + path, error) : call.CompletedJob("Creating " + path);
        }

        /// <summary>
        /// GetVirtualHardDiskSettingData(Path, out SettingData, out Job): the disk's settings as an
        /// embedded Msvm_VirtualHardDiskSettingData.
        /// </summary>
        [HostMethod("Msvm_ImageManagementService", "GetVirtualHardDiskSettingData")]
        private static uint GetVirtualHardDiskSettingData(MethodCall call)
        {
            string path = (string)call.In["Path"];
            CimInstance settings = Read(call, path);
            if (settings == null)
            {
                return NotFound(call, "Reading " + path, path);
            }
            call.Out["SettingData"] = CimXml.Write(settings, null, null);
            return call.CompletedJob("Reading " + path);
        }

        /// <summary>
        /// GetVirtualHardDiskState(Path, out State, out Job): the size of the disk's file.
        /// </summary>
        [HostMethod("Msvm_ImageManagementService", "GetVirtualHardDiskState")]
        private static uint GetVirtualHardDiskState(MethodCall call)
        {
            string path = (string)call.In["Path"];
            if (Read(call, path) == null)
            {
                return NotFound(call, "Reading " + path, path);
            }
            CimInstance state = call.Create("Msvm_VirtualHardDiskState");
            state["FileSize"] = (ulong)new FileInfo(call.Host.MapPath(path)).Length;
            call.Out["State"] = CimXml.Write(state, null, null);
            return call.CompletedJob("Reading " + path);
        }

        /// <summary>
        /// ValidateVirtualHardDisk(Path, out Job): fails when the disk or a disk of its parent
        /// chain is missing.
        /// </summary>
        [HostMethod("Msvm_ImageManagementService", "ValidateVirtualHardDisk")]
        private static uint ValidateVirtualHardDisk(MethodCall call)
        {
            string path = (string)call.In["Path"];
            for (CimInstance disk = Read(call, path); disk != null; disk = Read(call, (string)disk["ParentPath"]))
            {
                if ((ushort)disk["Type"] != Differencing)
                {
                    return call.CompletedJob("Validating " + path);
                }
            }
            return Failed(call, "Validating " + path, "The chain of virtual hard disks of " + path + " is broken.");
        }

        /// <summary>
        /// CompactVirtualHardDisk(Path, Mode, out Job): a fixed disk cannot be compacted; the
        /// stand-in's files hold no unused blocks, so other disks stay as they are.
        /// </summary>
        [HostMethod("Msvm_ImageManagementService", "CompactVirtualHardDisk")]
        private static uint CompactVirtualHardDisk(MethodCall call)
        {
            string path = (string)call.In["Path"];
            CimInstance disk = Read(call, path);
            if (disk == null)
            {
                return NotFound(call, "Compacting " + path, path);
            }
            if ((ushort)disk["Type"] == Fixed)
            {
                return Failed(call, "Compacting " + path, "A fixed virtual hard disk cannot be compacted.");
            }
            return call.CompletedJob("Compacting " + path);
        }

        /// <summary>
        /// ConvertVirtualHardDisk(SourcePath, VirtualDiskSettingData, out Job): writes a new disk
        /// of the given type and format (taken from the extension when not given) with the
        /// source's size and contents; the source stays.
        /// </summary>
        [HostMethod("Msvm_ImageManagementService", "ConvertVirtualHardDisk")]
        private static uint ConvertVirtualHardDisk(MethodCall call)
        {
            string source = (string)call.In["SourcePath"];
            CimInstance disk = Read(call, source);
            if (disk == null)
            {
                return NotFound(call, "Converting " + source, source);
            }
            CimInstance settings = CimXml.Parse((string)call.In["VirtualDiskSettingData"]);
            string path = (string)settings["Path"];
            if (settings["Format"] == null || (ushort)settings["Format"] == 0)
            {
                settings["Format"] = path.EndsWith(".vhdx", StringComparison.OrdinalIgnoreCase) ? VHDX : VHD;
            }
            settings["MaxInternalSize"] = disk["MaxInternalSize"];
            if ((ushort)settings["Type"] != Differencing)
            {
                settings["ParentPath"] = null;
            }
            string error = Write(call, settings, false);
            return error != null ? Failed(call, "Converting " + source, error) : call.CompletedJob("Converting " + source);
        }

        /// <summary>
        /// ResizeVirtualHardDisk(Path, MaxInternalSize, out Job): sets the disk's size.
        /// </summary>
        [HostMethod("Msvm_ImageManagementService", "ResizeVirtualHardDisk")]
        private static uint ResizeVirtualHardDisk(MethodCall call)
        {
            string path = (string)call.In["Path"];
            CimInstance disk = Read(call, path);
            if (disk == null)
            {
                return NotFound(call, "Resizing " + path, path);
            }
            disk["MaxInternalSize"] = call.In["MaxInternalSize"];
            Write(call, disk, true);
            return call.CompletedJob("Resizing " + path);
        }

        /// <summary>
        /// MergeVirtualHardDisk(SourcePath, DestinationPath, out Job): merges a differencing disk
        /// into a disk of its parent chain; the source and the disks between them are removed.
        /// </summary>
        [HostMethod("Msvm_ImageManagementService", "MergeVirtualHardDisk")]
        private static uint MergeVirtualHardDisk(MethodCall call)
        {
            string source = (string)call.In["SourcePath"];
            string destination = (string)call.In["DestinationPath"];
            var merged = new List<string>();
            for (CimInstance disk = Read(call, source); disk != null && (ushort)disk["Type"] == Differencing; disk = Read(call, (string)disk["ParentPath"]))
            {
                merged.Add((string)disk["Path"]);
                if (string.Equals((string)disk["ParentPath"], destination, StringComparison.OrdinalIgnoreCase) && Read(call, destination) != null)
                {
                    merged.ForEach(path => File.Delete(call.Host.MapPath(path)));
                    return call.CompletedJob("Merging " + source);
                }
            }
            return Failed(call, "Merging " + source, destination + " is not a parent of the differencing disk " + source + ".");
        }

        /// <summary>
        /// SetParentVirtualHardDisk(ChildPath, ParentPath, LeafPath, IgnoreIDMismatch, out Job):
        /// points a differencing disk at another parent.
        /// </summary>
        [HostMethod("Msvm_ImageManagementService", "SetParentVirtualHardDisk")]
        private static uint SetParentVirtualHardDisk(MethodCall call)
        {
            string path = (string)call.In["ChildPath"];
            string parentPath = (string)call.In["ParentPath"];
            CimInstance child = Read(call, path);
            if (child == null || (ushort)child["Type"] != Differencing)
            {
                return Failed(call, "Reconnecting " + path, path + " is not a differencing virtual hard disk.");
            }
            if (Read(call, parentPath) == null)
            {
                return NotFound(call, "Reconnecting " + path, parentPath);
            }
            child["ParentPath"] = parentPath;
            Write(call, child, true);
            return call.CompletedJob("Reconnecting " + path);
        }

        /// <summary>
        /// Reads a disk file's header as a Msvm_VirtualHardDiskSettingData; null when the file is
        /// missing or is no disk of the stand-in.
        /// </summary>
        private static CimInstance Read(MethodCall call, string path)
        {
            if (string.IsNullOrEmpty(path) || path.Length < 3)
            {
                return null;
            }
            string file = call.Host.MapPath(path);
            if (!File.Exists(file))
            {
                return null;
            }
            string[] lines = File.ReadAllLines(file);
            if (lines.Length == 0 || lines[0] != Signature)
            {
                return null;
            }
            CimInstance settings = call.Create("Msvm_VirtualHardDiskSettingData");
            settings["InstanceID"] = "Microsoft:" + path;
            settings["Path"] = path;
            foreach (string line in lines.Skip(1).Where(l => l.Contains("=")))
            {
                int equals = line.IndexOf('=');
                settings[line.Substring(0, equals)] = equals + 1 < line.Length ? line.Substring(equals + 1) : null;
            }
            return settings;
        }

        /// <summary>
        /// Writes a disk file's header; returns the error when the folder is missing or (for a
        /// new disk) the file exists, else null.
        /// </summary>
        private static string Write(MethodCall call, CimInstance settings, bool overwrite)
        {
            string path = (string)settings["Path"];
            string file = path == null || path.Length < 3 ? null : call.Host.MapPath(path);
            if (file == null || !Directory.Exists(Path.GetDirectoryName(file)))
            {
                return "The system cannot find the path " + path + ".";
            }
            if (!overwrite && File.Exists(file))
            {
                return "The file " + path + " exists.";
            }
            File.WriteAllLines(file, new[]
            {
                Signature,
                "Type=" + settings["Type"],
                "Format=" + settings["Format"],
                "MaxInternalSize=" + settings["MaxInternalSize"],
                "ParentPath=" + settings["ParentPath"]
            });
            return null;
        }

        private static uint NotFound(MethodCall call, string description, string path)
        {
            return Failed(call, description, "The virtual hard disk " + path + " was not found.");
        }

        /// <summary>
        /// Records the call as a job that ended in error (JobState 10) with the given error.
        /// </summary>
        private static uint Failed(MethodCall call, string description, string error)
        {
            return ConcreteJob.Failed(call, description, new[] { ConcreteJob.Error(call, 32768, error, null) });
        }
    }
}
