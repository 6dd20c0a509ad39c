// Stand-in for the methods of CIM_LogicalFile (files and folders of a Windows host): the Hyper-V
// host stand-in copies and deletes the real files under the host's drive root.
using System.IO;

namespace System.Management
{
    /// <summary>
    /// Methods of CIM_LogicalFile.
    /// </summary>
    internal static class LogicalFile
    {
        /// <summary>
        /// The ReturnValue when the target already exists.
        /// </summary>
        private const uint AlreadyExists = 10;

        /// <summary>
        /// The ReturnValue when the target's folder does not exist.
        /// </summary>
        private const uint ObjectNotFound = 11;

        /// <summary>
        /// Copy(FileName): copies the file (or folder) to the given path on the same host.
        /// </summary>
        [HostMethod("CIM_LogicalFile", "Copy")]
        private static uint Copy(MethodCall call)
        {
            string source = call.Host.MapPath((string)call.Target["Name"]);
            string target = call.Host.MapPath((string)call.In["FileName"]);
            if (File.Exists(target) || Directory.Exists(target))
            {
                return AlreadyExists;
            }
            if (!Directory.Exists(Path.GetDirectoryName(target)))
            {
                return ObjectNotFound;
            }
            if (File.Exists(source))
            {
                File.Copy(source, target);
                return 0;
            }
            foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
            {
                string copy = Path.Combine(target, file.Substring(source.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(file, copy);
            }
            return 0;
        }

        /// <summary>
        /// Delete(): deletes the file (or the folder with what it holds).
        /// </summary>
        [HostMethod("CIM_LogicalFile", "Delete")]
        private static uint Delete(MethodCall call)
        {
            string path = call.Host.MapPath((string)call.Target["Name"]);
            if (File.Exists(path))
            {
                File.Delete(path);
            }
            else
            {
                Directory.Delete(path, true);
            }
            return 0;
        }
    }
}
