/*
 * Plain data holders, each carrying the HyperVManager it is used with and an Errors string. The
 * first gathers what a new virtual machine needs: name, id, location, BIOS, memory, controllers,
 * network adapters, floppy and generation. The second names a guest to remove.
 */
using System;
using System.Management;

using LanreNo.Diagnostic;
using LanreNo.Diagnostic.ExceptionHandling;

namespace LanreNo.Commander.ManagementObjectModel
{
    public class VMCreationContext
    {
        public VMCreationContext() {}
        public HyperVManager Manager;
        public string Name;
        public string Id;
        public string Location;
        public BIOS BIOS;
        public Memory Memory;
        public Controller[] IDEControllers;
        public Controller[] SCSIControllers;
        public NetworkAdapter[] NetworkAdapters;
        public string VirtualFloppy;
        public string Errors;
        public int Generation;
    }

    public class VMDelitionContext
    {
        public VMDelitionContext() { }
        public HyperVManager Manager;
        public GuestInfo GuestInfo;
        public string Errors;
    }
}
