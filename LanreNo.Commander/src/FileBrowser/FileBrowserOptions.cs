using System;

namespace LanreNo.Commander.FileBrowser
{
    /// <summary>
    /// What a file browser lists: folders, files or both. None (also named Unknown) asks the
    /// browser to use the options it was created with.
    /// </summary>
    [Flags]
    enum FileBrowserOptions
    {
        None = 0,
        Unknown = None,
        Directories = 1,
        Files = 2
    }
}
