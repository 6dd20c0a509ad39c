using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using LanreNo.Commander.Commands;
using LanreNo.Commander.ManagementObjectModel;
using LanreNo.Diagnostic.ExceptionHandling;

namespace LanreNo.Commander.Dialogs
{
    /// <summary>
    /// An action run by <see cref="BackgroundHyperVActionDlg"/> on a background thread.
    /// </summary>
    internal delegate CommandStatus HyperVActionDelegate(object context);

    /// <summary>
    /// Runs a Hyper-V action on a background thread while showing its message and progress; closes
    /// with OK when the action succeeds, otherwise with Abort and the errors in
    /// <see cref="Errors"/>. A context that tracks its background job gets the worker, so the
    /// model reports progress to it, and can be cancelled.
    /// </summary>
    internal sealed class BackgroundHyperVActionDlg : Form
    {
        private readonly Label lMessage = new Label();
        private readonly ProgressBar progress = new ProgressBar();
        private readonly Button butCancel = new Button();
        private readonly BackgroundWorker worker = new BackgroundWorker();
        private readonly List<string> errors = new List<string>();
        private HyperVActionDelegate action;
        private object context;

        /// <summary>
        /// Initializes a new instance of the <see cref="BackgroundHyperVActionDlg"/> class.
        /// </summary>
        public BackgroundHyperVActionDlg()
        {
            ClientSize = new Size(420, 110);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            ControlBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            lMessage.SetBounds(12, 12, 396, 36);
            progress.SetBounds(12, 50, 396, 18);
            butCancel.SetBounds(328, 78, 80, 26);
            butCancel.Text = "Cancel";
            butCancel.Click += OnCancel;
            Controls.AddRange(new Control[] { lMessage, progress, butCancel });

            worker.WorkerReportsProgress = true;
            worker.WorkerSupportsCancellation = true;
            worker.DoWork += OnDoWork;
            worker.ProgressChanged += OnProgressChanged;
            worker.RunWorkerCompleted += OnWorkCompleted;
        }

        /// <summary>
        /// The errors the action reported; empty when it succeeded.
        /// </summary>
        public string[] Errors
        {
            get { return errors.ToArray(); }
        }

        /// <summary>
        /// Sets the action to run, the context it gets and the message shown while it runs.
        /// </summary>
        public void SetAction(HyperVActionDelegate action, object context, string message)
        {
            this.action = action;
            this.context = context;
            Text = message;
            lMessage.Text = message;
            IBackgroundJobTracker tracker = context as IBackgroundJobTracker;
            butCancel.Enabled = tracker != null && tracker.CanCancel;
        }

        /// <summary>
        /// Starts the action once the dialog is shown.
        /// </summary>
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            IBackgroundJobTracker tracker = context as IBackgroundJobTracker;
            if (tracker != null)
            {
                tracker.Worker = worker;
            }
            worker.RunWorkerAsync();
        }

        private void OnDoWork(object sender, DoWorkEventArgs e)
        {
            e.Result = action(context);
        }

        private void OnProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            progress.Value = Math.Max(0, Math.Min(100, e.ProgressPercentage));
            IBackgroundJobTracker tracker = context as IBackgroundJobTracker;
            if (tracker != null && tracker.BackgroundJob != null && !string.IsNullOrEmpty(tracker.BackgroundJob.Status))
            {
                lMessage.Text = tracker.BackgroundJob.Status;
            }
        }

        private void OnWorkCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                ExceptionPolicy.HandleException(e.Error);
                errors.Add(e.Error.Message);
            }
            else
            {
                CommandStatus status = e.Result as CommandStatus;
                if (status != null && status.Message != null)
                {
                    errors.Add(status.Message);
                }
            }
            progress.Value = 100;
            DialogResult = errors.Count == 0 ? DialogResult.OK : DialogResult.Abort;
        }

        private void OnCancel(object sender, EventArgs e)
        {
            IBackgroundJobTracker tracker = context as IBackgroundJobTracker;
            if (tracker != null)
            {
                tracker.CancelAsynch();
            }
            worker.CancelAsync();
            butCancel.Enabled = false;
        }
    }
}
