/*
 * Runs a virtual disk operation whose parameters a wizard has collected. VDActionFromWizard checks
 * the wizard, then gives a BackgroundHyperVActionDlg the VirtualDiskOperationContext, a worker
 * delegate (CreateVirtualDisk for Create, EditVirtualDisk for every other action) and a progress
 * message. The dialog runs the worker with that context. Any dialog result other than OK makes the
 * method show the dialog's Errors and return false. Both workers report a failed call as success
 * when the background job has a cancel request, and otherwise raise an exception carrying the
 * job's error text.
 */
using System;
using System.IO;
using LanreNo.Commander.Commands;
using LanreNo.Commander.AssemblyResources;
using LanreNo.Commander.ManagementObjectModel;
using LanreNo.Commander.Extendibility;
using LanreNo.Commander.Dialogs;
using LanreNo.Diagnostic;
using LanreNo.Diagnostic.ExceptionHandling;
using RalnoTor.UIExtensions.Wizards;

namespace LanreNo.Commander.Wizards.VirtualDiskManager
{
    /// <summary>
    /// Holds no state of its own; everything a worker needs is carried in the context object that
    /// the dialog passes back to it.
    /// </summary>
    internal static class DiskManager
    {
        /// <summary>
        /// Peforms a virtual disk action
        /// </summary>
        /// <param name="wizard">The wizard</param>
        /// <param name="result">The result of the operation</param>
        /// <returns>True for succes, false otherwise</returns>
        public static bool VDActionFromWizard(Wizard wizard, out object result)
        {
            // init optput parameter
            result = null;

            // validate the input parameter
            HyperVManager manager =
                (wizard != null && wizard.Definition != null) ? wizard.Definition.Context as HyperVManager : null;
            // The HyperVManager is read only to check that the wizard definition is valid; the
            // workers use vhdContext.Manager, not this local. A null wizard or definition also
            // ends up here, because the manager is then null.
            if (manager == null)
                ExceptionPolicy.RaiseException(new InvalidOperationException("Invalid 'Virtual Disk Manager' Wizard definition."));
            if (wizard.UIService == null) // we have to communicate with the UI
                ExceptionPolicy.RaiseException(new InvalidOperationException("Invalid UIService."));

            // Any TransientData that is not a VirtualDiskOperationContext, or is null, becomes
            // null through the as cast and is rejected below.
            VirtualDiskOperationContext vhdContext = wizard.TransientData as VirtualDiskOperationContext;
            if (vhdContext == null) // whizard didn't collect any parameter for the action
                ExceptionPolicy.RaiseException(new InvalidOperationException("Invalid VirtualDiskOperationContext."));

            // handle different actions
            if (vhdContext.Action == VirtualDiskOperation.Create)
            {
                // Set on the shared context before it is handed to the dialog.
                vhdContext.CanCancel = true;
                BackgroundHyperVActionDlg creator = new BackgroundHyperVActionDlg();
                // The dialog later calls CreateVirtualDisk with vhdContext as its object argument.
                creator.SetAction(new HyperVActionDelegate(CreateVirtualDisk), vhdContext, Resource.CreatingVHDMessage);
                // Any result other than OK counts as a failure, including a cancel, so the user
                // sees the error message in that case too.
                if (wizard.UIService.ShowDialog(wizard, creator) != System.Windows.Forms.DialogResult.OK)
                {
                    wizard.UIService.ShowError(string.Format(Resource.ErrorFailedToCreateVitualDisk, creator.Errors));
                    return false;
                }
            }
            else
            {
                // Every action other than Create takes this path, including values that
                // EditVirtualDisk rejects in its default case.
                vhdContext.CanCancel = true;
                BackgroundHyperVActionDlg editor = new BackgroundHyperVActionDlg();
                // The progress text depends on the action; GetMessageFromContext supplies it.
                editor.SetAction(new HyperVActionDelegate(EditVirtualDisk), vhdContext, GetMessageFromContext(vhdContext));
                if (wizard.UIService.ShowDialog(wizard, editor) != System.Windows.Forms.DialogResult.OK)
                {
                    wizard.UIService.ShowError(string.Format(Resource.ErrorFailedToEditVitualDisk, editor.Errors));
                    return false;
                }
            }

            // all is ok
            return true;
        }

        /// <summary>
        /// Create a virtual disk
        /// </summary>
        public static CommandStatus CreateVirtualDisk(object context)
        {
            VirtualDiskOperationContext vhdContext = context as VirtualDiskOperationContext;
            // Only creation requires a non-empty Path; EditVirtualDisk does not check it.
            if (vhdContext == null || vhdContext.Manager == null || string.IsNullOrEmpty(vhdContext.Path))
            {
                ExceptionPolicy.RaiseException(
                    new ArgumentException("Invalid VHD definition"));
            }


            if (vhdContext.Manager.CreateVirtualDiskV3(vhdContext) == false)
            {
                // A false result after a cancel request returns NoError, so a cancelled creation
                // is not treated as an error by this method.
                if (vhdContext.BackgroundJob != null && vhdContext.BackgroundJob.WasCancelRequested)
                {
                    Tracer.TraceVerbose("VirtualDisk.CreateVHD: virtual disk creation was canceled.");
                    return CommandStatus.NoError;
                }

                // This generic text is used when there is no background job or its Errors string
                // is empty.
                string error = "Failed to create VHD";
                if (vhdContext.BackgroundJob != null && !string.IsNullOrEmpty(vhdContext.BackgroundJob.Errors))
                    error = vhdContext.BackgroundJob.Errors;
                ExceptionPolicy.RaiseException(new InvalidOperationException(error));
            }

            // all is ok
            return CommandStatus.NoError;
        }

        /// <summary>
        /// Edit an existing virtual disk
        /// </summary>
        private static CommandStatus EditVirtualDisk(object context)
        {
            VirtualDiskOperationContext vhdContext = context as VirtualDiskOperationContext;
            // Same check as for creation, but without the Path requirement.
            if (vhdContext == null || vhdContext.Manager == null)
            {
                ExceptionPolicy.RaiseException(
                    new ArgumentException("Invalid VHD definition"));
            }

            // Stays false unless the manager call chosen for the action returns true.
            bool succeeded = false;

            // handle different types of actions
            switch (vhdContext.Action)
            {
                case VirtualDiskOperation.Compact:
                    succeeded = vhdContext.Manager.CompactVirtualDiskV3(vhdContext);
                    break;

                case VirtualDiskOperation.Convert:
                    succeeded = vhdContext.Manager.ConvertVirtualDiskV3(vhdContext);
                    break;

                case VirtualDiskOperation.Expand:
                    succeeded = vhdContext.Manager.ExpandVirtualDiskV3(vhdContext);
                    break;

                // A Merge that has a Target is sent to ConvertVirtualDiskV3. Only a Merge with no
                // Target calls MergeVirtualDiskV3.
                case VirtualDiskOperation.Merge:
                    if (vhdContext.Target != null)
                    {
                        // convert
                        succeeded = vhdContext.Manager.ConvertVirtualDiskV3(vhdContext);
                    }
                    else
                    {
                        // merge
                        succeeded = vhdContext.Manager.MergeVirtualDiskV3(vhdContext);
                    }
                   
                    break;

                case VirtualDiskOperation.Reconnect:
                    succeeded = vhdContext.Manager.ReconnectVirtualDiskV3(vhdContext);
                    break;

                // An unknown action returns an error status without calling the manager, instead
                // of raising an exception like the other failures.
                default:
                    return CommandStatus.Error("Invalid action");
            }

            if (succeeded == false)
            {
                // As with creation, a failed call after a cancel request is reported as NoError.
                if (vhdContext.BackgroundJob != null && vhdContext.BackgroundJob.WasCancelRequested)
                {
                    Tracer.TraceVerbose("VirtualDisk.EditVirtualDisk: virtual disk operation was canceled.");
                    return CommandStatus.NoError;
                }

                // Used when the job is missing or its Errors string is empty; otherwise the job's
                // own error text is raised.
                string error = "Failed to edit VHD";
                if (vhdContext.BackgroundJob != null && !string.IsNullOrEmpty(vhdContext.BackgroundJob.Errors))
                    error = vhdContext.BackgroundJob.Errors;
                ExceptionPolicy.RaiseException(new InvalidOperationException(error));
            }

            // all is ok
            return CommandStatus.NoError;
        }

        /// <summary>
        /// Gets the message for the editing dialog
        /// </summary>
        private static string GetMessageFromContext(VirtualDiskOperationContext vhdContext)
        {
            // A null context and any action not listed below both give an empty message. Create
            // has no case here because it uses its own resource message.
            if (vhdContext == null)
                return string.Empty;

            switch (vhdContext.Action)
            {
                case VirtualDiskOperation.Compact:
                    return Resource.CompactingVHDMessage;

                case VirtualDiskOperation.Convert:
                    return Resource.ConvertingVHDMessage;

                case VirtualDiskOperation.Expand:
                    return Resource.ExpandingVHDMessage;

                // Merge always gets the merge message, even when a Target routes the work to
                // conversion.
                case VirtualDiskOperation.Merge:
                    return Resource.MergeVHDMessage;

                case VirtualDiskOperation.Reconnect:
                    return Resource.ReconnectVHDMessage;

                default:
                    return string.Empty;
            }
        }
    }
}
