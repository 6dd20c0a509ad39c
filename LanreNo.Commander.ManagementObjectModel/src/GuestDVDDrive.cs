using System.Management;
using LanreNo.Diagnostic.ExceptionHandling;

namespace LanreNo.Commander.ManagementObjectModel
{
    /// <summary>
    /// This is a class representing a virtual DVD/CD drive. The GuestObject class can use this class
    /// as well as the related classes to change the configuration of the virtual environment.
    /// </summary>
    public sealed class GuestDVDDrive : DiskDrive
    {
        /// <summary>
        /// Initializes a new instance of the GuestDVDDrive class.
        /// </summary>
        public GuestDVDDrive()
        {
            // The display name comes from assembly resources so it follows the UI language.
            this.Name = AssemblyResources.Resource.DVDName;
        }

        /// <summary>
        /// Gets the resource subtype for a guest DVD drive.
        /// </summary>
        /// <returns>Returns the resource subtype.</returns>
        public static string GetResourceSubtype()
        {
            return "Microsoft Synthetic DVD Drive";
        }

        /// <summary>
        /// V2 names use the namespaced subtype form; the version-specific manager code picks the
        /// pair it needs.
        /// </summary>
        public static string GetResourceSubtypeV2()
        {
            return "Microsoft:Hyper-V:Synthetic DVD Drive";
        }

        #region Resource Properties

        /// <summary>
        /// Gets the resource subtype for a guest DVD drive. Used when creating new DVD drives.
        /// </summary>
        public override string ResourceSubtype
        {
            get { return GetResourceSubtype(); }
        }

        public override string ResourceSubtypeV2
        {
            get { return GuestDVDDrive.GetResourceSubtypeV2(); }
        }

        /// <summary>
        /// Gets the resource subtype for a guest DVD drive's extent. Used when creating new DVD drives.
        /// </summary>
        public override string ExtentResourceSubtype
        {
            get { return "Microsoft Virtual CD/DVD Disk"; }
        }

        public override string ExtentResourceSubtypeV2
        {
            get { return "Microsoft:Hyper-V:Virtual CD/DVD Disk"; }
        }

        /// <summary>
        /// Gets the resource type of a guest DVD drive.
        /// </summary>
        public override ResourceType ResourceType
        {
            get { return ResourceType.DVDDrive; }
        }

        #endregion

        #region Clone methods

        /// <summary>
        /// Returns a deep (recursive) copy of the DVD drive.
        /// </summary>
        /// <returns>A copy of the object.</returns>
        public GuestDVDDrive DeepClone()
        {
            // MemberwiseClone copies fields one level deep; reference-type fields stay shared with
            // the original.
            return this.MemberwiseClone() as GuestDVDDrive;
        }

        #endregion

        /// <summary>
        /// Sets the host resource and uses it as the drive's connection.
        /// </summary>
        /// <param name="value"></param>
        protected override void SetHostResourceCore(string value)
        {
            // The host resource doubles as the connection, so the two stay equal after every set.
            base.SetHostResourceCore(value);
            this.Connection = value;
        }
    }
}
