/*
 * Checks through the real main window that the local host's guest list shows its three machines
 * and that choosing one fills the details view. It also checks that building a manager for a host
 * name that cannot resolve throws.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using LanreNo.Commander.ManagementObjectModel;
using LanreNo.Commander.Views;
using Xunit;

namespace LanreNo.Commander.Tests
{
    [Collection("UI")]
    public class StartTests
    {
        [Fact]
        public void MainWindowListsTheHostsMachinesAndShowsTheChosenOne()
        {
            using (var manager = new HyperVManager(".", null, null))
            using (var form = new MainForm(manager))
            {
                form.Show();
                ListView guests = form.GetView(ViewDesigantion.Left).Controls.OfType<ListView>().Single();
                Assert.Equal(new[] { "Build Agent", "Database", "Web Server" },
                    guests.Items.Cast<ListViewItem>().Select(item => item.Text).OrderBy(name => name));

                ListViewItem database = guests.Items.Cast<ListViewItem>().Single(item => item.Text == "Database");
                // Selecting the item is what makes the right view show that machine's name label
                // and a property list whose State row reads Saved.
                database.Selected = true;
                Control details = form.GetView(ViewDesigantion.Right);
                Assert.Contains(details.Controls.OfType<Label>(), label => label.Text == "Database");
                Assert.Contains(details.Controls.OfType<ListView>().Single().Items.Cast<ListViewItem>(),
                    item => item.Text == "State" && item.SubItems[1].Text == "Saved");
            }
        }

        [Fact]
        public void UnreachableHostIsReportedByTheModel()
        {
            // ThrowsAny accepts any exception type, so the test does not pin down which failure
            // the manager raises.
            Assert.ThrowsAny<Exception>(() => new HyperVManager("nosuchhost.invalid", null, null));
        }
    }
}
