using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Net;
using LanreNo.Commander.ManagementObjectModel.AssemblyResources;
using LanreNo.Diagnostic;
using LanreNo.Diagnostic.ExceptionHandling;

namespace LanreNo.Commander.ManagementObjectModel
{
    /// <summary>
    /// This class represents a Hyper-V Host
    /// </summary>
    internal sealed class HyperVHost
    {
        /// <summary>
        /// the ReturnValue CIM parameter
        /// </summary>
        private const string returnValueParam = "ReturnValue";

        /// <summary>
        /// stores the hyper-v manager
        /// </summary>
        private readonly HyperVManager manager;

        /// <summary>
        /// stores the host data scope
        /// </summary>
        private readonly ManagementScope scope;

        /// <summary>
        /// this dictionary stores available dvd drives indexed by device Id
        /// </summary>
        private readonly Dictionary<string, PhysicalDiskDrive> physicalDVDDisks;

        /// <summary>
        /// this dictionary stores available hard disk drives indexed by device path
        /// </summary>
        private readonly Dictionary<string, PhysicalDiskDrive> physicalHDDDisks;

        /// <summary>
        /// this dictionary stores all available disk drives indexed by device Id
        /// </summary>
        private readonly Dictionary<string, PhysicalDiskDrive> allDASDisks;

        /// <summary>
        /// flag to check if this is an hyper-v sp1 or higher
        /// </summary>
        private bool isSP1OrHigher;

        /// <summary>
        /// Initializes a new instance of the <see cref="HyperVHost"/> class.
        /// </summary>
        private HyperVHost()
        {
            this.physicalDVDDisks = new Dictionary<string, PhysicalDiskDrive>();
            this.physicalHDDDisks = new Dictionary<string, PhysicalDiskDrive>();
            this.allDASDisks = new Dictionary<string, PhysicalDiskDrive>();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="HyperVHost"/> class.
        /// </summary>
        /// <param name="manager">The manager.</param>
        /// <param name="completeInitialize">Method to invoke for initializing the manager</param>
        /// <param name="options">The options to use to connect</param>
        public HyperVHost(HyperVManager manager, Action<HyperVHost, ConnectionOptions> completeInitialize, ConnectionOptions options)
            : this()
        {
            // A null manager or an empty host name is rejected before any scope is built, because
            // the host name is used to form the WMI path.
            if (manager == null || string.IsNullOrEmpty(manager.HyperVHost))
            {
                ExceptionPolicy.RaiseException(new ArgumentException("Invalid manager", "manager"));
            }

            this.manager = manager;
            string scopeName = @"\\" + this.manager.HyperVHost + @"\root\CIMV2";

            // "." or the local machine name gets a scope without connection options, since WMI
            // does not accept user credentials on local connections.
            if (this.manager.HyperVHost == "." || string.Equals(Environment.MachineName, this.manager.HyperVHost, StringComparison.OrdinalIgnoreCase))
            {
                this.scope = new ManagementScope(scopeName);
            }
            else
            {
                this.scope = new ManagementScope(scopeName, options);
            }

            // Runs last, once manager and scope are assigned, because the queries inside it use
            // both.
            this.InitializeHostData(completeInitialize, options);
        }

        /// <summary>
        /// Gets or sets the version info.
        /// </summary>
        /// <value>The version info.</value>
        public PlatformVersionInfo VersionInfo { get; private set; }

        /// <summary>
        /// Gets a value indicating whether this instance is Hyper V SP1 or higher
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is Hyper V SP1 or higher; otherwise, <c>false</c>.
        /// </value>
        public bool IsSP1OrHigher
        {
            get { return this.isSP1OrHigher; }
        }

        /// <summary>
        /// Gets a value indicating whether this instance is server.
        /// </summary>
        /// <value>
        /// 	<c>true</c> if this instance is server; otherwise, <c>false</c>.
        /// </value>
        public bool IsServer { get; private set; }

        /// <summary>
        /// Gets the logical cPU count.
        /// </summary>
        /// <value>The logical cPU count.</value>
        public uint LogicalCPUs { get; private set; }

        /// <summary>
        /// Gets the terminal service port.
        /// </summary>
        /// <value>The terminal service port.</value>
        public uint TerminalServicePort { get; private set; }

        /// <summary>
        /// Gets the host full DNS name.
        /// </summary>
        /// <value>The full DNS name.</value>
        public string FullDNSName { get; private set; }

        /// <summary>
        /// Gets the host netbios name.
        /// </summary>
        /// <value>The netbios name.</value>
        public string NetBiosName { get; private set; }

        /// <summary>
        /// Gets the system directory of the host operating system.
        /// </summary>
        /// <value>The system directory path.</value>
        public string SystemDirectory { get; private set; }

        /// <summary>
        /// Gets the name of the DVD disk from device id.
        /// </summary>
        /// <param name="deviceID">The device id.</param>
        /// <returns>The disk name</returns>
        public string GetDVDDiskFromDeviceId(string deviceID)
        {
            // A null, empty or unknown device ID gives an empty string rather than an exception.
            if (string.IsNullOrEmpty(deviceID) || !this.physicalDVDDisks.ContainsKey(deviceID))
            {
                return string.Empty;
            }
            else
            {
                return this.physicalDVDDisks[deviceID].Id;
            }
        }

        /// <summary>
        /// Gets the physicalDVDDisks collection
        /// </summary>
        public IEnumerable<PhysicalDiskDrive> GetPhysicalCDROMDisks()
        {
            return this.physicalDVDDisks.Values;
        }

        /// <summary>
        /// Gets the physicalHDDDisks collection
        /// </summary>
        public IEnumerable<PhysicalDiskDrive> GetPhysicalHDDDisks()
        {
            return this.physicalHDDDisks.Values;
        }

        /// <summary>
        /// Gets all DAS Disks collection
        /// </summary>
        public IEnumerable<PhysicalDiskDrive> GetAllDASDisks()
        {
            return this.allDASDisks.Values;
        }

        /// <summary>
        /// Gets a value indicating whether this instance has incomplete data.
        /// </summary>
        /// <value>
        /// 	<c>true</c> if this instance has incomplete data; otherwise, <c>false</c>.
        /// </value>
        public bool HasIncompleteData
        {
            get
            {
                // A value of zero for either count means that part of initialization failed or
                // found nothing.
                return this.LogicalCPUs == 0 || this.TerminalServicePort == 0;
            }
        }

        /// <summary>
        /// Gets an unique host ID (from win32_computersystemproduct.uuid property
        /// </summary>
        /// <value>The host id.</value>
        public Guid HostId { get; private set; }

        /// <summary>
        /// Determines whether the specified file exists.
        /// </summary>
        /// <param name="fileName">Name of the file.</param>
        /// <returns>
        /// 	<c>true</c> if the file exists; otherwise, <c>false</c>.
        /// </returns>
        public bool FileExists(string fileName)
        {
            // The looked-up object is only tested for null and then disposed.
            using (ManagementObject fileObject = this.GetFileObject(fileName))
            {
                return fileObject != null;
            }
        }

        /// <summary>
        /// Deletes the specified file.
        /// </summary>
        /// <param name="fileName">Name of the file.</param>
        /// <returns>true if the file was deleted, false otherwise</returns>
        public bool DeleteFile(string fileName)
        {
            using (ManagementObject fileObject = this.GetFileObject(fileName))
            {
                if (fileObject == null)
                {
                    return false;
                }

                using (ManagementBaseObject deleteResult = fileObject.InvokeMethod("Delete", null, null))
                {
                    // The WMI Delete method returns 0 on success; any other code gives false.
                    return Utils.GetPropertyValue<uint>(deleteResult, HyperVHost.returnValueParam) == 0;
                }
            }
        }

        /// <summary>
        /// Copies a file to another destination
        /// </summary>
        /// <param name="sourceFileName">fileName to copy (COPY FROM)</param>
        /// <param name="targetFileName">target file name (COPY TO)</param>
        /// <param name="overwrite">if set to <c>true</c> [overwrite].</param>
        /// <returns>internal method return value</returns>
        public FileSystemErrors CopyFile(string sourceFileName, string targetFileName, bool overwrite)
        {
            // Errors from the delete are swallowed; if the target still exists, the failure shows
            // up in the Copy return code instead.
            if (overwrite && this.FileExists(sourceFileName))
            {
                try
                {
                    this.DeleteFile(targetFileName);
                }
                catch
                {
                    // if we can't delete the file and there really is a file in the target path we won't be able to
                    // to copy over it
                }
            }
            
            using (ManagementObject sourceFileObject = this.GetFileObject(sourceFileName))
            {
                if (sourceFileObject == null)
                {
                    // A missing source is raised through the exception policy before any copy
                    // parameters are built.
                    ExceptionPolicy.RaiseException(new InvalidOperationException(string.Format(AssemblyResources.Resource.ErrorFileDoesnotExistFormat, sourceFileName)));
                }

                using (ManagementBaseObject parameters = sourceFileObject.GetMethodParameters("Copy"))
                {
                    parameters["FileName"] = targetFileName;

                    using (ManagementBaseObject result = sourceFileObject.InvokeMethod("Copy", parameters, null))
                    {
                        return Utils.GetPropertyValue<FileSystemErrors>(result, HyperVHost.returnValueParam);
                    }
                }
            } 
        }

        /// <summary>
        /// Checks if its Hyper-V 3.0 or greater
        /// </summary>
        /// <returns>true if its Hyper-V 3.0 or greater</returns>
        private bool IsHyperV3()
        {
            // True when the host version is 6.2 or later; it needs VersionInfo from
            // InitializeHostData, and a null VersionInfo depends on how CompareTo handles null.
            return new PlatformVersionInfo(6, 2).CompareTo(this.VersionInfo) <= 0;
        }

        /// <summary>
        /// Gets the file object
        /// </summary>
        /// <param name="fileName">filename to check</param>
        /// <returns>the management object</returns>
        private ManagementObject GetFileObject(string fileName)
        {
            // Backslashes and single quotes are escaped because the name is embedded in a quoted
            // WQL literal, for example C:\a'b becomes C:\\a\'b. A null name becomes an empty
            // string and matches nothing.
            string escapedFileName = (fileName ?? string.Empty).Replace("\\", "\\\\").Replace("'", "\\'");
            ObjectQuery objectQuery = new ObjectQuery(string.Format("SELECT * FROM CIM_DataFile WHERE Name='{0}'", escapedFileName));

            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(this.scope, objectQuery))
            {
                // Only the first match is returned and left undisposed, so the caller owns it and
                // must dispose it.
                foreach (ManagementObject result in searcher.Get())
                {
                    return result;
                }
            }

            return null;
        }

        /// <summary>
        /// Initializes the host data.
        /// </summary>
        /// <param name="completeInitialize">The complete initialize.</param>
        /// <param name="options">The options.</param>
        private void InitializeHostData(Action<HyperVHost, ConnectionOptions> completeInitialize, ConnectionOptions options)
        {
            uint logicalCPUs = 0;

            try
            {
                ObjectQuery obq = new ObjectQuery("SELECT Version, ServicePackMajorVersion, SystemDirectory, ProductType FROM Win32_OperatingSystem");
                using (ManagementObjectSearcher obs = new ManagementObjectSearcher(this.scope, obq))
                {
                    foreach (ManagementObject mo in obs.Get())
                    {
                        using (mo)
                        {
                            var version = Utils.GetPropertyValue<string>(mo, "Version");
                            var spversion = Utils.GetPropertyValue<ushort>(mo, "ServicePackMajorVersion");

                            int versionMajor;
                            int versionMinor;

                            // SP1 or higher means major above 6, or 6.2 and up, or 6.1 with a
                            // service pack; for example "6.1.7601" with service pack 1 is true.
                            this.isSP1OrHigher = HyperVHost.SplitVersion(version, out versionMajor, out versionMinor) &&
                                ((versionMajor > 6) || (versionMajor == 6 && (versionMinor > 1 || (versionMinor == 1 && spversion > 0))));

                            // Filled in even when parsing fails, in which case it holds 0.0 plus
                            // the service pack number.
                            this.VersionInfo = new PlatformVersionInfo(versionMajor, versionMinor, spversion);
                            this.SystemDirectory = Utils.GetPropertyValue<string>(mo, "SystemDirectory");
                            // A ProductType above 1 marks a domain controller or server; 1 marks a
                            // workstation.
                            this.IsServer = Utils.GetPropertyValue<uint>(mo, "ProductType") > 1;
                        }
                    }
                }

                // Called after the version is known and before any Msvm query, since those queries
                // use the manager's scope.
                completeInitialize(this, options);

                obq = new ObjectQuery("SELECT UUID FROM Win32_ComputerSystemProduct");
                using (ManagementObjectSearcher obs = new ManagementObjectSearcher(this.scope, obq))
                {
                    foreach (ManagementObject mo in obs.Get())
                    {
                        using (mo)
                        {
                            string value = Utils.GetPropertyValue<string>(mo, "UUID");
                            if (!string.IsNullOrEmpty(value))
                            {
                                // The Guid constructor throws on a badly formed UUID; that goes to
                                // the general catch and resets the CPU count.
                                this.HostId = new Guid(value);
                            }

                            // Only the first product row is read.
                            break;
                        }
                    }
                }
                
                obq = new ObjectQuery("SELECT NumberOfCores FROM Win32_Processor");
                using (ManagementObjectSearcher obs = new ManagementObjectSearcher(this.scope, obq))
                {
                    foreach (ManagementObject mo in obs.Get())
                    {
                        // Sums physical cores across all sockets, despite the property name, for
                        // example two sockets of 8 cores give 16.
                        logicalCPUs += (uint)mo["NumberOfCores"];
                        mo.Dispose();
                    }
                }

                obq = new ObjectQuery("SELECT id, deviceId FROM Win32_CDRomDrive");
                using (ManagementObjectSearcher obs = new ManagementObjectSearcher(this.scope, obq))
                {
                    foreach (ManagementObject mo in obs.Get())
                    {
                        string deviceID = mo["deviceID"] as string;
                        string id = mo["id"] as string;

                        if (!string.IsNullOrEmpty(deviceID) && !string.IsNullOrEmpty(id))
                        {
                            this.physicalDVDDisks[deviceID] = new PhysicalDiskDrive
                            {
                                Id = id,
                                DeviceID = deviceID
                            };
                        }

                        mo.Dispose();
                    }
                }

                obq = new ObjectQuery("SELECT * FROM Win32_DiskDrive");
                using (ManagementObjectSearcher obs = new ManagementObjectSearcher(this.scope, obq))
                {
                    foreach (ManagementObject mo in obs.Get())
                    {
                        using (mo)
                        {
                            var id = Utils.GetPropertyValue<string>(mo, "Name");
                            // Keyed by the WMI object path, so the lookup below has to go by drive
                            // number rather than by key.
                            var deviceID = mo.Path.Path;

                            if (!string.IsNullOrEmpty(deviceID) && !string.IsNullOrEmpty(id))
                            {
                                this.allDASDisks[deviceID] = new PhysicalDiskDrive
                                    {
                                        Id = id,
                                        DeviceID = deviceID,
                                        Size = Utils.GetPropertyValue<ulong>(mo, "Size"),
                                        DriveNumber = Utils.GetPropertyValue<uint>(mo, "Index")
                                    };
                            }
                        }
                    }
                }

                // This query runs in the manager's scope, not the host CIMV2 scope.
                obq = new ObjectQuery("SELECT * FROM Msvm_DiskDrive WHERE DriveNumber>=0");
                using (ManagementObjectSearcher obs = new ManagementObjectSearcher(this.manager.Scope, obq))
                {
                    foreach (ManagementObject mo in obs.Get())
                    {
                        using (mo)
                        {
                            var id = mo["ElementName"] as string;

                            var deviceID = mo.Path.Path;

                            if (!string.IsNullOrEmpty(deviceID) && !string.IsNullOrEmpty(id))
                            {
                                var drive = new PhysicalDiskDrive
                                {
                                    Id = id,
                                    DeviceID = deviceID,
                                    DriveNumber = Utils.GetPropertyValue<uint>(mo, "DriveNumber", 0xFF)
                                };

                                // The size comes from the Win32 disk with the same index; it stays
                                // 0 when there is no match.
                                var diskPart = this.allDASDisks.Values.FirstOrDefault(d => d.DriveNumber == drive.DriveNumber);
                                if (diskPart != null)
                                {
                                    drive.Size = diskPart.Size;
                                }

                                this.physicalHDDDisks[deviceID] = drive;
                            }
                        }
                    }
                }

                // Hosts at 6.2 or later read the port from the setting-data class, older hosts
                // from the service class; with several rows the last one wins.
                obq = new ObjectQuery(string.Format("SELECT * FROM {0}", this.IsHyperV3() ? "Msvm_TerminalServiceSettingData" : "Msvm_TerminalService"));
                using (ManagementObjectSearcher obs = new ManagementObjectSearcher(this.manager.Scope, obq))
                {
                    foreach (ManagementObject mo in obs.Get())
                    {
                        using (mo)
                        {
                            this.TerminalServicePort = Utils.GetPropertyValue<uint>(mo, "ListenerPort");
                        }
                    }
                }

                obq = new ObjectQuery("SELECT Name, DNSHostName FROM Win32_ComputerSystem");
                using (ManagementObjectSearcher obs = new ManagementObjectSearcher(this.scope, obq))
                {
                    foreach (ManagementObject mo in obs.Get())
                    {
                        using (mo)
                        {
                            var netbiosName = Utils.GetPropertyValue<string>(mo, "Name");
                            var dnsHostName = Utils.GetPropertyValue<string>(mo, "DNSHostName");

                            // Differing names are only traced; the NetBIOS name is stored either
                            // way.
                            if (!string.Equals(netbiosName, dnsHostName, StringComparison.OrdinalIgnoreCase))
                            {
                                Tracer.TraceWarning("InitializeHostData: Netbios and DNS host names are different.");
                            }

                            this.NetBiosName = netbiosName;

                            break;
                        }
                    }
                }
            }
            catch (UnauthorizedAccessException exception)
            {
                ExceptionPolicy.HandleException(exception);
                // Access errors are always rethrown after handling, whatever the policy decides.
                throw;
            }
            catch (Exception exception)
            {
                // Any other error is rethrown only when the policy asks for it; otherwise
                // initialization goes on with the CPU count reset to 0, which makes
                // HasIncompleteData true.
                if (ExceptionPolicy.HandleException(exception))
                {
                    throw;
                }

                logicalCPUs = 0;
            }

            this.LogicalCPUs = logicalCPUs;

            // Resolved outside the try block, so a DNS failure always propagates to the caller. "."
            // names no host to resolve, so the local machine is resolved by its name.
            this.FullDNSName = Dns.GetHostEntry(this.manager.HyperVHost == "." ? Environment.MachineName : this.manager.HyperVHost).HostName;
        }

        /// <summary>
        /// Parses the version in the Major.Minor format
        /// </summary>
        /// <param name="version">version value to parse</param>
        /// <param name="versionMajor">major version </param>
        /// <param name="versionMinor">minor version</param>
        /// <returns><c>true</c> if version was parsed, <c>false</c> otherwise</returns>
        private static bool SplitVersion(string version, out int versionMajor, out int versionMinor)
        {
            versionMajor = 0;
            versionMinor = 0;

            if (string.IsNullOrEmpty(version))
            {
                return false;
            }

            string[] parts = version.Split('.');

            // At least "major.minor" is needed; "6" alone fails and leaves both parts at 0.
            if (parts == null || parts.Length < 2)
            {
                return false;
            }

            // If the major number parses but the minor does not, the result is false even though
            // versionMajor is already set.
            return int.TryParse(parts[0], out versionMajor) &&
                int.TryParse(parts[1], out versionMinor);
        }
    }
}
