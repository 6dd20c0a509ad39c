/*
 * Exercises the file browsers, the main window's panes and two dialogs against folders prepared on
 * host drives. MakeFiles creates a folder named for the test instance under the hosts' root and
 * records it, and Dispose deletes every recorded folder with its contents. The browser tests open
 * folders and filter files by extension lists separated by semicolons. The pane tests choose
 * sources through the source dialog and check which view each pane shows. The dialog tests act as
 * a user would, partly through reflection and a timer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using LanreNo.Commander.Controls;
using LanreNo.Commander.Dialogs;
using LanreNo.Commander.FileBrowser;
using LanreNo.Commander.ManagementObjectModel;
using LanreNo.Commander.Views;
using Xunit;

namespace LanreNo.Commander.Tests
{
    [Collection("UI")]
    public class PaneSourcesTests : IDisposable
    {
        /// <summary>
        /// Eight hexadecimal characters from a new GUID's N format, which has no hyphens, give each
        /// test instance its own folder name.
        /// </summary>
        private readonly string folder = "PaneSources" + Guid.NewGuid().ToString("N").Substring(0, 8);
        private readonly List<string> made = new List<string>();

        public void Dispose()
        {
            this.made.ForEach(path => Directory.Delete(path, true));
        }

        /// <summary>
        /// Makes C:\folder\Sub, C:\folder\disk.vhdx (2048 bytes) and C:\folder\notes.txt on a host,
        /// under the hosts' root that the other tests use too (the folder's name is this test's own).
        /// </summary>
        private string MakeFiles(string host)
        {
            // A host of "." maps to this machine's name and other hosts are upper-cased, so
            // "localhost" becomes a LOCALHOST folder; drive C: is a folder named C.
            string local = Path.Combine(TestHosts.Root, host == "." ? Environment.MachineName : host.ToUpperInvariant(), "C", this.folder);
            Directory.CreateDirectory(Path.Combine(local, "Sub"));
            this.made.Add(local);
            File.WriteAllBytes(Path.Combine(local, "disk.vhdx"), new byte[2048]);
            File.WriteAllText(Path.Combine(local, "notes.txt"), "notes");
            return @"C:\" + this.folder;
        }

        [Fact]
        public void RemoteHostsFoldersAndFilteredFilesAreReadThroughItsWmi()
        {
            string path = MakeFiles("localhost");
            using (var browser = new RemoteFileBrowser(FileBrowserOptions.Directories | FileBrowserOptions.Files, new TargetConnection("localhost", null)))
            {
                Assert.Contains(browser.GetRoots(), root => root.Name == "C:" && root.IsRoot && root.Size > 0);
                FileSystemEntry entry = browser.FindDescendant(path);
                // With the .vhdx filter, folders are kept but notes.txt is dropped, which leaves
                // Sub first and then disk.vhdx.
                var children = browser.GetChildren(entry, ".vhdx");
                Assert.Equal(new[] { "Sub", "disk.vhdx" }, children.Select(c => c.Name));
                FileSystemEntry disk = children[1];
                Assert.True(disk.IsVHD);
                Assert.Equal(path + @"\disk.vhdx", disk.FullName);
                // The 2048-byte file must read the same as the shared formatter's KB text, while a
                // folder's size text is empty.
                Assert.Equal(Utils.FormatSize(2048, UOM.KB), disk.GetSizeAsString());
                Assert.Equal("Virtual Hard Disk", disk.Type);
                Assert.Equal(string.Empty, children[0].GetSizeAsString());
            }
            // An empty host name is refused as soon as the browser is built.
            Assert.Throws<ArgumentException>(() => new RemoteFileBrowser(FileBrowserOptions.Files, new TargetConnection("", null)));
        }

        [Fact]
        public void FileSystemViewOpensFoldersAndGoesBackUp()
        {
            string path = MakeFiles("localhost");
            using (var form = new Form())
            {
                var view = new FileSystemView();
                form.Controls.Add(view);
                form.Show();
                view.Initialize(new ViewInitializationContext { Target = "localhost" });
                ListView list = view.Controls.OfType<ListView>().Single();
                Activate(list, "C:");
                Activate(list, this.folder);
                // Inside a folder the list begins with a .. item for going up, and with no filter
                // set both files show.
                Assert.Equal(new[] { "..", "Sub", "disk.vhdx", "notes.txt" }, list.Items.Cast<ListViewItem>().Select(i => i.Text));
                Assert.Equal(path, view.Controls.OfType<Label>().Single().Text);
                Activate(list, "..");
                Activate(list, "..");
                Assert.Contains(list.Items.Cast<ListViewItem>(), i => i.Text == "C:");
            }

            // This machine is read through System.IO: the files of a folder, filtered.
            string local = Path.Combine(Path.GetTempPath(), this.folder);
            Directory.CreateDirectory(local);
            this.made.Add(local);
            File.WriteAllText(Path.Combine(local, "a.vhd"), "x");
            File.WriteAllText(Path.Combine(local, "b.txt"), "x");
            using (var browser = new LocalFileBrowser(FileBrowserOptions.Files))
            {
                // The entry carries only the local folder's full path as its Name; of the two
                // files, only a.vhd matches the filter list.
                Assert.Equal(new[] { "a.vhd" }, browser.GetChildren(new FileSystemEntry { Name = local }, ".vhd;.vhdx").Select(c => c.Name));
            }
        }

        /// <summary>
        /// Activation is simulated by selecting a single item and invoking the ListView's protected
        /// OnItemActivate through reflection, which raises ItemActivate the way a double-click
        /// would.
        /// </summary>
        private static void Activate(ListView list, string name)
        {
            // Clearing first keeps an earlier selection from being activated along with the new
            // item.
            list.SelectedItems.Clear();
            list.Items.Cast<ListViewItem>().First(i => i.Text == name).Selected = true;
            typeof(ListView).GetMethod("OnItemActivate", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(list, new object[] { EventArgs.Empty });
        }

        /// <summary>
        /// Chooses a source for a pane in the source dialog, as the View menu opens it, and
        /// closes the dialog with Select.
        /// </summary>
        private static void SelectSource(MainForm form, HyperVManager manager, ViewDesigantion pane, string category)
        {
            // The dialog uses the left view's service provider and this machine as its target; it
            // is shown rather than run modally, so the test can act on it directly.
            using (var dialog = new SelectSourceDlg { TargetView = pane, ServiceProvider = form.GetView(ViewDesigantion.Left).ServiceProvider, Context = manager, Target = Environment.MachineName })
            {
                dialog.Show();
                Application.DoEvents();
                ListView categories = dialog.Controls.OfType<SplitContainer>().Single().Panel1.Controls.OfType<ListView>().Single();
                categories.Items.Cast<ListViewItem>().Single(i => i.Text == category).Selected = true;
                // Setting DialogResult to OK and then calling Close stands for pressing Select;
                // the caller then checks which views the panes show.
                dialog.DialogResult = DialogResult.OK;
                dialog.Close();
            }
        }

        [Fact]
        public void PanesSwitchSourcesAndTheOtherPaneFollows()
        {
            using (var manager = new HyperVManager(".", null, null))
            using (var form = new MainForm(manager))
            {
                form.Show();
                // Choosing a source for one pane can also change the other. Server Management on
                // the left puts its result view on the right, and Hyper-V on the right puts the
                // guest definition on the left. File System on the left keeps the guests view on
                // the right.
                SelectSource(form, manager, ViewDesigantion.Left, "Server Management");
                Assert.IsType<ServerManagementView>(form.GetView(ViewDesigantion.Left));
                Assert.IsType<ServerManagementResultView>(form.GetView(ViewDesigantion.Right));

                ListView categories = form.GetView(ViewDesigantion.Left).Controls.OfType<ListView>().Single();
                categories.Items.Cast<ListViewItem>().Single(i => i.Text == "Security").Selected = true;
                Control security = form.GetView(ViewDesigantion.Right).Controls.OfType<Security>().Single();
                Assert.Equal("Domain: On; Private: On; Public: Off", security.Controls.Find("lFirewallData", true).Single().Text);
                Assert.Equal("Install updates automatically", security.Controls.Find("lUpdatesData", true).Single().Text);
                // The expected text is built from a fixed UTC time converted to local time with
                // the same default formatting, so the check holds in any time zone.
                Assert.Equal(new DateTime(2026, 12, 1, 3, 15, 42, DateTimeKind.Utc).ToLocalTime().ToString(), security.Controls.Find("lLastCheckedData", true).Single().Text);

                SelectSource(form, manager, ViewDesigantion.Right, "Hyper-V");
                Assert.IsType<HyperVGuestsView>(form.GetView(ViewDesigantion.Right));
                Assert.IsType<GuestDefinitionView>(form.GetView(ViewDesigantion.Left));

                SelectSource(form, manager, ViewDesigantion.Left, "File System");
                Assert.IsType<FileSystemView>(form.GetView(ViewDesigantion.Left));
                Assert.IsType<HyperVGuestsView>(form.GetView(ViewDesigantion.Right));
            }
        }

        [Fact]
        public void EventFilterNarrowsTheHostsEventsAndRejectsABadRange()
        {
            using (var form = new Form())
            {
                var master = new ServerManagementView { Designation = ViewDesigantion.Left, IsMaster = true };
                var result = new ServerManagementResultView { Designation = ViewDesigantion.Right };
                // With no MainForm to connect them, the master's StateChanged event is passed to
                // the result view by hand, so that selecting Events fills the result list.
                master.StateChanged += (sender, e) => result.OnMasterStateChanged(e);
                form.Controls.Add(master);
                form.Controls.Add(result);
                form.Show();
                master.Initialize(new ViewInitializationContext { Target = "." });
                master.Controls.OfType<ListView>().Single().Items.Cast<ListViewItem>().Single(i => i.Text == "Events").Selected = true;
                // Reads the fourth column of every result row, which carries the event
                // identifiers.
                Func<string[]> shown = () => result.Controls.OfType<ListView>().Single().Items.Cast<ListViewItem>().Select(i => i.SubItems[3].Text).ToArray();
                Assert.Equal(new[] { "7036", "14050", "18590" }, shown());

                // The Filter button opens the dialog; a timer plays the user in it.
                bool rejected = false;
                var timer = new Timer { Interval = 50 };
                timer.Tick += (sender, e) =>
                {
                    // Ticks that come before the dialog is open do nothing; the first tick that
                    // finds it stops the timer, so the steps below run only once.
                    EventFilterDlg dialog = Application.OpenForms.OfType<EventFilterDlg>().FirstOrDefault();
                    if (dialog == null)
                    {
                        return;
                    }
                    timer.Stop();
                    ((CheckBox)dialog.Controls.Find("chkInformation", true).Single()).Checked = false;
                    ((CheckBox)dialog.Controls.Find("chkVerbose", true).Single()).Checked = false;
                    Control ids = dialog.Controls.Find("txtIDs", true).Single();
                    // A range whose start is above its end must be rejected: the dialog stays
                    // visible with no result, and the flag records this for the assert that
                    // follows the click.
                    ids.Text = "15000-14000";
                    dialog.AcceptButton.PerformClick();
                    rejected = dialog.Visible && dialog.DialogResult == DialogResult.None;
                    ids.Text = "14000-19000,-18000-18999";
                    dialog.AcceptButton.PerformClick();
                };
                timer.Start();
                result.Controls.OfType<Button>().Single(b => b.Text == "Filter...").PerformClick();
                Assert.True(rejected);
                Assert.Equal(new[] { "14050" }, shown());
            }
        }

        [Fact]
        public void SelectFileDlgPicksAFolderOrAFilteredFileOnTheHost()
        {
            string path = MakeFiles(".");
            using (var dialog = new SelectFileDlg { Options = SelectFileOptions.SelectFile, TargetConnection = new TargetConnection(".", null) })
            {
                dialog.Filters.Add(new FilterEntry { Name = "Virtual Hard Disks", Filter = ".vhd;.vhdx" });
                dialog.Show();
                TreeView tree = dialog.Controls.OfType<TreeView>().Single();
                TreeNode drive = tree.Nodes.Cast<TreeNode>().Single(n => n.Text == "C:");
                // Expanding the drive creates its child nodes; selecting the test folder then
                // fills the file list, where the filter leaves only disk.vhdx and no folders.
                drive.Expand();
                tree.SelectedNode = drive.Nodes.Cast<TreeNode>().Single(n => n.Text == this.folder);
                ListView files = dialog.Controls.OfType<ListView>().Single();
                Assert.Equal(new[] { "disk.vhdx" }, files.Items.Cast<ListViewItem>().Select(i => i.Text));
                files.Items[0].Selected = true;
                dialog.AcceptButton.PerformClick();
                // SelectedEntry holds the host-side full path of the accepted file.
                Assert.Equal(path + @"\disk.vhdx", dialog.SelectedEntry);
            }
        }
    }
}
