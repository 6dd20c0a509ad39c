/*
 * Describes one file, folder or drive root for the file browser, and derives display text such as
 * type, size and modification time from those facts.
 */
using System;

namespace LanreNo.Commander.FileBrowser
{
    class FileSystemEntry
    {
        private string path;
        private string fullName;
        private bool isRoot;


        public FileSystemEntry() { }

        public string Name
        {
            get;
            set;
        }

        /// <summary>
        /// An unset FullName falls back to Name, and an unset Path falls back to FullName, so an
        /// entry built with only Name still has a usable path.
        /// </summary>
        public string FullName
        {
            get { return fullName ?? Name; }
            set { this.fullName = value; }
        }

        public string Path
        {
            get { return path ?? FullName; }
            set { this.path = value; }
        }

        public string Extension
        {
            get;
            set;
        }

        public long Size
        {
            get;
            set;
        }

        public DateTime MTime
        {
            get;
            set;
        }

        public bool IsDirectory
        {
            get;
            set;
        }

        /// <summary>
        /// Setting true also marks the entry as a directory; setting false leaves IsDirectory as it
        /// was.
        /// </summary>
        public bool IsRoot
        {
            get { return isRoot; }
            set
            {
                this.isRoot = value;
                if (IsRoot)
                    IsDirectory = true;
            }
        }

        /// <summary>
        /// Checks run in order: root, folder, virtual disk, then extension. Extension "txt" gives
        /// "TXT File", and a null Extension gives "File".
        /// </summary>
        public string Type
        {
            get 
            {
                if (IsRoot)
                    return "Local Disk";

                if (IsDirectory)
                    return "Folder";

                if (IsVHD)
                    return "Virtual Hard Disk";

                var ext = string.Empty;
                if (this.Extension != null)
                    ext = this.Extension.ToUpper() + " ";

                return ext + "File";
            }
        }

        public FileSystemEntry Parent
        {
            get;
            set;
        }

        /// <summary>
        /// Compared without a leading dot and ignoring case, so Extension must be stored as "vhd"
        /// or "VHDX", not ".vhd"; directories never count.
        /// </summary>
        public bool IsVHD
        {
            get { return !IsDirectory && (string.Equals(Extension, "VHD", StringComparison.OrdinalIgnoreCase) || string.Equals(Extension, "VHDX", StringComparison.OrdinalIgnoreCase)); }
        }

        public bool IsVFD
        {
            get { return !IsDirectory && string.Equals(Extension, "VFD", StringComparison.OrdinalIgnoreCase); }
        }

        public bool IsSystem
        {
            get;
            set;
        }

        public bool IsHidden
        {
            get;
            set;
        }


        #region Helpers

        /// <summary>
        /// Directories, roots included, show an empty size; files go to Utils.FormatSize with
        /// UOM.KB.
        /// </summary>
        public string GetSizeAsString()
        {
            if (IsDirectory)
                return string.Empty;
            return Utils.FormatSize((UInt64)Size, UOM.KB);
        }

        public string GetMTimeAsString()
        {
            if (IsRoot)
                return string.Empty;
            return Utils.FormatDateTime(MTime);
        }

        #endregion
    }
}
