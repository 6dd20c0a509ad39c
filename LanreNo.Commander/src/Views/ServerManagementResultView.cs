/*
 * Shows one category of a server chosen in the ServerManagementView master: a security summary or
 * a list of event records. OnMasterStateChanged takes the server name from the master and calls
 * ShowCategory. ShowCategory disposes whatever page sat below the header and builds the new one.
 * The events page queries WMI on that server with a query made from a filter that lives as long as
 * the view, so edits made in OnFilter carry over to each new listing.
 */
using System;
using System.Linq;
using System.Management;
using System.Windows.Forms;
using LanreNo.Commander.Controls;
using LanreNo.Commander.Dialogs;
using LanreNo.Commander.ManagementObjectModel;
using LanreNo.Diagnostic.ExceptionHandling;

namespace LanreNo.Commander.Views
{
    /// <summary>
    /// Shows the category chosen in the <see cref="ServerManagementView"/>: the server's
    /// <see cref="Security"/> summary, or its System log events through an
    /// <see cref="EventsFilter"/> that the Filter button edits.
    /// </summary>
    internal sealed class ServerManagementResultView : CommanderView
    {
        private readonly Label lHeader;
        /// <summary>
        /// Kept for the view's lifetime and handed by reference to the dialog, so filter edits stay
        /// in effect when the events are listed again.
        /// </summary>
        private readonly EventsFilter eventsFilter = new EventsFilter();
        /// <summary>
        /// Server name taken from the master on each state change; ShowCategory reads it, so it
        /// must be set before that call.
        /// </summary>
        private string target;

        public ServerManagementResultView()
        {
            this.lHeader = new Label { Dock = DockStyle.Top, Height = 24, TextAlign = System.Drawing.ContentAlignment.MiddleLeft, Text = "Choose a category to see it." };
            this.Controls.Add(this.lHeader);
        }

        public override void OnMasterStateChanged(ViewStateChangedEventArgs e)
        {
            var master = e.View as ServerManagementView;
            // States from other master views, or states that are not a category, are ignored and
            // leave the shown page as it is.
            if (master == null || !(e.NewState is ServerManagementView.Category))
            {
                return;
            }

            this.target = master.Target;
            this.ShowCategory((ServerManagementView.Category)e.NewState);
        }

        /// <summary>
        /// Shows a category of the server in place of the one shown before.
        /// </summary>
        private void ShowCategory(ServerManagementView.Category category)
        {
            Cursor oldCursor = Cursors.Default;
            if (this.UIService != null)
            {
                oldCursor = this.UIService.Cursor;
                this.UIService.Cursor = Cursors.WaitCursor;
            }

            try
            {
                this.SuspendLayout();
                // The pages are copied to a list first, because removing controls while
                // enumerating the collection would change it mid-loop; only the header survives.
                foreach (Control page in this.Controls.Cast<Control>().Where(c => c != this.lHeader).ToList())
                {
                    this.Controls.Remove(page);
                    page.Dispose();
                }

                if (category == ServerManagementView.Category.Security)
                {
                    this.lHeader.Text = "Security";
                    var security = new Security { Context = ServerSummary.Read(this.target), Dock = DockStyle.Top };
                    this.Controls.Add(security);
                    // Bringing it to the front makes it dock after the header, so it sits below
                    // the header rather than above it.
                    security.BringToFront();
                }
                else
                {
                    this.lHeader.Text = "Events";
                    this.ShowEvents();
                }
            }
            catch (Exception error)
            {
                // Only errors the policy does not take over reach the user; the page may then be
                // empty or partly built.
                if (ExceptionPolicy.HandleException(error))
                {
                    throw;
                }

                if (this.UIService != null)
                {
                    this.UIService.Cursor = oldCursor;
                    this.UIService.ShowError(error);
                }
            }
            finally
            {
                this.ResumeLayout();
                if (this.UIService != null)
                {
                    this.UIService.Cursor = oldCursor;
                }
            }
        }

        /// <summary>
        /// Lists the server's events that pass the filter, newest first, under a Filter button.
        /// </summary>
        private void ShowEvents()
        {
            var events = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true };
            events.Columns.Add("Level", 90);
            events.Columns.Add("Date and Time", 140);
            events.Columns.Add("Source", 180);
            events.Columns.Add("Event ID", 70);
            events.Columns.Add("Message", 400);
            var scope = new ManagementScope(@"\\" + this.target + @"\root\cimv2");
            // The query is built from the filter with the current time, fresh for each listing.
            using (var searcher = new ManagementObjectSearcher(scope, new ObjectQuery(this.eventsFilter.ToQuery(DateTime.Now))))
            {
                foreach (ManagementObject item in searcher.Get())
                {
                    // WMI gives TimeGenerated as a DMTF date string; it is converted and kept in
                    // the item's Tag for the comparer.
                    DateTime time = ManagementDateTimeConverter.ToDateTime(Utils.GetPropertyValue<string>(item, "TimeGenerated"));
                    events.Items.Add(new ListViewItem(new[]
                    {
                        Utils.GetPropertyValue<string>(item, "Type"),
                        Utils.FormatDateTime(time),
                        Utils.GetPropertyValue<string>(item, "SourceName"),
                        Utils.GetPropertyValue<ushort>(item, "EventCode").ToString(),
                        Utils.GetPropertyValue<string>(item, "Message")
                    }) { Tag = time });
                }
            }

            // Setting the sorter after the list is filled sorts the existing items at once.
            events.ListViewItemSorter = new EventTimeComparer();
            var filter = new Button { Text = "Filter...", Dock = DockStyle.Top };
            filter.Click += this.OnFilter;
            this.Controls.Add(events);
            this.Controls.Add(filter);
            // The z-order decides docking: the list, at the front, docks last and fills the space
            // left under the header and the button.
            filter.BringToFront();
            events.BringToFront();
        }

        /// <summary>
        /// Edits the filter in the event filter dialog and lists the events again after OK.
        /// </summary>
        private void OnFilter(object sender, EventArgs e)
        {
            using (var dialog = new EventFilterDlg { Filter = this.eventsFilter, UIService = this.UIService })
            {
                DialogResult result = this.UIService != null ? this.UIService.ShowDialog(this, dialog) : dialog.ShowDialog(this);
                if (result == DialogResult.OK)
                {
                    // Rebuilds the Events page, replacing the old list and button, and queries
                    // again with the edited filter.
                    this.ShowCategory(ServerManagementView.Category.Events);
                }
            }
        }

        /// <summary>
        /// Orders events newest first.
        /// </summary>
        private sealed class EventTimeComparer : System.Collections.IComparer
        {
            public int Compare(object x, object y)
            {
                // Comparing y to x reverses the order, so an item from 10:00 sorts before one from
                // 09:00; every item's Tag must hold a DateTime.
                return ((DateTime)((ListViewItem)y).Tag).CompareTo((DateTime)((ListViewItem)x).Tag);
            }
        }
    }
}
