using System;

namespace LanreNo.Commander.ManagementObjectModel
{
    /// <summary>
    /// The summary of a virtual machine definition file found on disk.
    /// </summary>
    public sealed class VMDefinitionReference
    {
        public string DefinitionFile { get; set; }

        public string GuestId { get; set; }

        public string GuestName { get; set; }

        public DateTime CreationTime { get; set; }
    }
}
