/*
 * Contract for an object that runs a BackgroundJob on a BackgroundWorker, exposing a CanCancel
 * flag and CancelAsynch.
 */
using System.ComponentModel;

namespace LanreNo.Commander.ManagementObjectModel
{
    public interface IBackgroundJobTracker
    {
        bool CanCancel { get; set; }
        BackgroundWorker Worker { get; set; }

        BackgroundJob BackgroundJob { get; set; }

        void CancelAsynch();
    }
}
