using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using LanreNo.Commander.FileBrowser;
using LanreNo.Diagnostic.ExceptionHandling;

namespace LanreNo.Commander.FileBrowser
{
 internal struct FilterEntry
 {
  #region Properties (2)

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

  #endregion Properties
 }
 /// <summary>
 /// This implements a file browser for the local operating
 /// system.
 /// </summary>
 internal sealed class LocalFileBrowser : FileBrowser
 {
  #region Constructors (1)

  /// <summary>
  /// Initializes a new instance of the <see cref="LocalFileBrowser"/> class.
  /// </summary>
  /// <param name="options">The options.</param>
  public LocalFileBrowser(FileBrowserOptions options) : base(options)
  {
  }

  #endregion Constructors

  #region Methods (6)

  // Public Methods (3) 

  /// <summary>
  /// Gets the children.
  /// </summary>
  /// <param name="root">The root.</param>
  /// <param name="options">The options.</param>
  /// <param name="filter">The filter.</param>
  /// <returns></returns>
  public override ReadOnlyCollection<FileSystemEntry> GetChildren(
   FileSystemEntry root, FileBrowserOptions options, string filter)
  {
   if (null == root)
   {
    ExceptionPolicy.RaiseException(new ArgumentNullException("root"));
   }

   try
   {
    if (string.IsNullOrEmpty(root.Path))
    {
     ExceptionPolicy.RaiseException(new InvalidOperationException("Invalid root path"));
    }
    
    // Zero means the caller gave no options, so the browser's own options are used. If those are
    // also zero, the result is empty.
    if (options == 0)
    {
     options = this.Options;
    }
    
    if (options == 0)
    {
     return EmptyFileSystemCollection;
    }

    List<FileSystemEntry> children = new List<FileSystemEntry>();

    // Directories are added before files, so the returned list always has all folders first, then
    // files.
    if ((options & FileBrowserOptions.Directories) == FileBrowserOptions.Directories)
    {
     GetContained(children, root, true, filter);
    }
    
    if ((options & FileBrowserOptions.Files) == FileBrowserOptions.Files)
    {
     GetContained(children, root, false, filter);
    }

    return children.AsReadOnly();
   }
   catch (Exception exc)
   {
    // The exception policy decides whether to rethrow. When it doesn't, the caller gets the shared
    // empty collection instead of a partial list.
    if (ExceptionPolicy.HandleException(exc))
    {
     throw;
    }
   }

   return EmptyFileSystemCollection;
  }

  /// <summary>
  /// Gets the roots.
  /// </summary>
  /// <returns></returns>
  public override ReadOnlyCollection<FileSystemEntry> GetRoots()
  {
   return GetNonRemovableDrives();
  }

  /// <summary>
  /// Finds the descendant.
  /// </summary>
  /// <param name="path">The path.</param>
  /// <returns></returns>
  public override FileSystemEntry FindDescendant(string path)
  {
   if (string.IsNullOrEmpty(path))
   {
    return null;
   }

   return null;
  }

  // Private Methods (3) 

  /// <summary>
  /// Gets the non removable drives.
  /// </summary>
  /// <returns></returns>
  private ReadOnlyCollection<FileSystemEntry> GetNonRemovableDrives()
  {
   List<FileSystemEntry> entries = new List<FileSystemEntry>();

   foreach (DriveInfo info in DriveInfo.GetDrives())
   {
    FileSystemEntry entry;

    // Only fixed drives that are ready are listed. Removable, network and optical drives are left
    // out, as are drives with no media.
    if (info.IsReady && info.DriveType == DriveType.Fixed)
    {
     if (null != (entry = FileSystemEntryFromDriveInfo(info)))
     {
      entries.Add(entry);
     }
    }
   }

   return entries.AsReadOnly();
  }

  /// <summary>
  /// Files the sytem entry from drive info.
  /// </summary>
  /// <param name="di">The di.</param>
  /// <returns></returns>
  private FileSystemEntry FileSystemEntryFromDriveInfo(DriveInfo di)
  {
   string driveName;

   if (null == di || string.IsNullOrEmpty(driveName = GetDriveName(di)))
   {
    return null;
   }

   return new FileSystemEntry() { Name = driveName, FullName = di.RootDirectory.FullName, IsRoot = true, Size = di.TotalSize };
  }

  /// <summary>
  /// Gets the name of the drive.
  /// </summary>
  /// <param name="info">The info.</param>
  /// <returns></returns>
  private static string GetDriveName(DriveInfo info)
  {
   try
   {
    // The trailing backslash is dropped, so "C:\" becomes "C:". A volume label is appended as "C:
    // (Label)".
    string driveName = info.Name.TrimEnd('\\');

    if (info.IsReady && !string.IsNullOrEmpty(info.VolumeLabel))
    {
     driveName += " (" + info.VolumeLabel + ")";
    }

    return driveName;
   }
   catch
   {
   }

   // Any failure while reading the name gives an empty string. FileSystemEntryFromDriveInfo then
   // returns null, and the drive is skipped.
   return string.Empty;
  }

  /// <summary>
  /// Gets the contained.
  /// </summary>
  /// <param name="children">The children.</param>
  /// <param name="root">The root.</param>
  /// <param name="selectDirectories">if set to <c>true</c> [select directories].</param>
  /// <param name="filter">The filter.</param>
  /// <returns></returns>
  private static bool GetContained(List<FileSystemEntry> children, FileSystemEntry root, bool selectDirectories, string filter)
  {
   FileSystemInfo[] fileSystemEntries = null;
   DirectoryInfo info = null;

   if (null == root)
   {
    return false;
   }

   info = new DirectoryInfo(root.Path);

   if (null == children || null == info)
   {
    return false;
   }

   // An empty or null filter leaves no filters, and IsInFilter then accepts every file. For
   // example, ".txt;.log" becomes [".txt", ".log"].
   string[] filters = string.IsNullOrEmpty(filter) ? new string[0] : filter.Split(';');

   if (selectDirectories)
   {
    fileSystemEntries = info.GetDirectories("*.*", SearchOption.TopDirectoryOnly);
   }
   else
   {
    fileSystemEntries = info.GetFiles("*.*");
   }

   foreach (FileSystemInfo fileSystemInfo in fileSystemEntries)
   {
    // We shouldn't need to do this, but an exception has been thrown because the data source is invalid.
    // It should never happen, because these are real directories, but there must be at least one currently 
    // thaty doesn't exist.
    //
    // Another possible explanation may be the demand permissions. Is this assembly trusted to access these directories?
    try
    {
     DirectoryInfo di = fileSystemInfo as DirectoryInfo;
     if (null != di)
     {
      // A directory whose access control comes back null is skipped and not listed.
      if (null == di.GetAccessControl())
      {
       continue;
      }
     }

     // The filter applies only to files. Directories are listed whatever their names.
     if (!selectDirectories && !IsInFilter(fileSystemInfo as FileInfo, filters))
     {
      continue;
     }

     FileSystemEntry child = new FileSystemEntry();

     child.Name = fileSystemInfo.Name;
     child.IsDirectory = selectDirectories;
     child.FullName = fileSystemInfo.FullName;
     child.Parent = root;       // The parent variable is unfortunate, but useful.
     child.MTime = fileSystemInfo.LastWriteTime;
     // Directories always get size 0. Only files report a length.
     child.Size = fileSystemInfo is FileInfo ? ((FileInfo)fileSystemInfo).Length : 0;
     child.IsHidden = (fileSystemInfo.Attributes & FileAttributes.Hidden) == FileAttributes.Hidden;
     child.IsSystem = (fileSystemInfo.Attributes & FileAttributes.System) == FileAttributes.System;

     if (!selectDirectories && fileSystemInfo is FileInfo)
     {
      // The extension is stored without its dot, so ".txt" becomes "txt".
      child.Extension = ExtractExtension(((FileInfo)fileSystemInfo).Extension);
     }

     children.Add(child);
    }
    catch
    {
    }
   }

   return true;
  }

  /// <summary>
  /// Determines whether [is in filter] [the specified file info].
  /// </summary>
  /// <param name="fileInfo">The file info.</param>
  /// <param name="filters">The filters.</param>
  /// <returns>
  ///   <c>true</c> if [is in filter] [the specified file info]; otherwise, <c>false</c>.
  /// </returns>
  private static bool IsInFilter(FileInfo fileInfo, string[] filters)
  {
   if (null == fileInfo)
   {
    return false;
   }

   if (null == filters || 0 == filters.Length)
   {
    return true;
   }
   
   foreach (string filter in filters)
   {
    if (!string.IsNullOrEmpty(filter))
    {
     // FileInfo.Extension keeps its leading dot, so each filter must be written like ".txt", not
     // "txt". ".*" accepts every file. Empty pieces, such as after a trailing ';', are ignored.
     if (string.Equals(filter, ".*", StringComparison.OrdinalIgnoreCase) ||
         string.Equals(filter, fileInfo.Extension, StringComparison.OrdinalIgnoreCase))
     {
      return true;
     }
    }
   }

   return false;
  }
  
  /// <summary>
  /// Extracts the extension.
  /// </summary>
  /// <param name="extension">The extension.</param>
  /// <returns></returns>
  private static string ExtractExtension(string extension)
  {
   if (string.IsNullOrEmpty(extension))
   {
    return extension;
   }

   // The last dot is used, so a value such as "a.b.c" yields "c". A value with no dot is returned
   // unchanged.
   int dotIndex = extension.LastIndexOf('.');

   if (dotIndex < 0)
   {
    return extension;
   }

   return extension.Substring(dotIndex + 1);
  }
  #endregion Methods
 }
}
