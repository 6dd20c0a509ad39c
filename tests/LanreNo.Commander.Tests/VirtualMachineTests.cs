/*
 * Tests drive HyperVManager, GuestDefinition, HyperVHost and the WinForms views against a separate
 * host address per test, and most of them check a round trip: change something, save it, then
 * build a fresh definition through the Definition helper to confirm the host kept the change. Some
 * private members are reached through reflection: the manager's taskTracker field with its
 * maxTrackTime and TrackJob, and GuestCPU.OnSettingsChanged. The UI tests show real forms and
 * dialogs and drive them by control name or button text. Being in the "UI" collection, these tests
 * are not run in parallel with other tests in that xUnit collection.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using LanreNo.Commander.Controls;
using LanreNo.Commander.Dialogs;
using LanreNo.Commander.ManagementObjectModel;
using LanreNo.Commander.Views;
using Xunit;

namespace LanreNo.Commander.Tests
{
    /// <summary>
    /// Host information, machine state and status, creation and deletion, a machine's definition,
    /// the processor page and the remove-hardware dialogs; each test has a host of its own.
    /// </summary>
    [Collection("UI")]
    public class VirtualMachineTests
    {
        /// <summary>
        /// Single throws when the name is missing or shared by two guests, so a rename or deletion
        /// that went wrong fails the test right here.
        /// </summary>
        private static GuestInfo Guest(HyperVManager manager, string name)
        {
            // GetGuest is called again on every lookup, so the returned State reflects the host
            // after the latest change rather than an earlier snapshot.
            return manager.GetGuest().Single(g => g.Name == name);
        }

        private static GuestDefinition Definition(HyperVManager manager, string name)
        {
            GuestInfo guest = Guest(manager, name);
            // CanAcceptChanges is set so that assignments to the definition's properties take
            // effect; the profile test shows that with false, a setter leaves the value it read.
            return new GuestDefinition(manager, guest.Id, guest.Name) { CanAcceptChanges = true };
        }

        [Fact]
        public void HostInformationIsReadAndItsSettingsAreChanged()
        {
            using (var manager = new HyperVManager("127.0.3.1", null, null))
            {
                string error;
                Assert.Empty(manager.GetPhysicalHDDDrives());
                Assert.Single(manager.GetPhysicalCDROMDrives());
                Assert.Single(manager.GetAllDASDisks());
                Assert.Equal(2179, manager.GetTerminalServicePort());
                Assert.Equal(@"C:\Windows\system32", manager.GetSystemDirectory());
                Assert.Equal("127.0.3.1", manager.GetNetBiosName(), StringComparer.OrdinalIgnoreCase);
                Assert.False(string.IsNullOrEmpty(manager.GetFullDNSName()));

                // The two setters write different settings, and both are read back through the
                // Default*Location getters.
                Assert.True(manager.SetManagementServiceSetting(new Hashtable { { "DefaultExternalDataRoot", @"D:\VMs" } }, out error), error);
                Assert.True(manager.SetManagementServiceSettingV3(new Hashtable { { "DefaultVirtualHardDiskPath", @"D:\VHDs" } }, out error), error);
                Assert.Equal(@"D:\VMs", manager.GetDefaultVMLocation());
                Assert.Equal(@"D:\VHDs", manager.GetDefaultVHDLocation());
                // An empty Hashtable is rejected with false rather than treated as a no-op
                // success.
                Assert.False(manager.SetManagementServiceSetting(new Hashtable(), out error));

                // The changed element of the returned array is passed back to SaveGPUSettings; the
                // fresh GetGPUs call then proves the flag was stored and that there is still
                // exactly one GPU.
                var gpus = manager.GetGPUs();
                gpus[0].EnabledForVirtualization = false;
                Assert.True(manager.SaveGPUSettings(gpus, out error), error);
                Assert.False(manager.GetGPUs().Single().EnabledForVirtualization);

                // Five flags are expected for this guest, all true; Cast<bool> throws if any entry
                // is not a bool.
                Assert.Equal(new[] { true, true, true, true, true }, manager.GetInstalledServices(Guest(manager, "Web Server").Id).Cast<bool>());
            }
        }

        [Fact]
        public void HostFilesAreCheckedCopiedAndDeleted()
        {
            // The file is written under Root/<host>/C/data before the manager is created, and the
            // check at 446 shows that host path C:\data\b.txt lands in that same tree.
            string root = TestHosts.Root;
            Directory.CreateDirectory(Path.Combine(root, "127.0.3.2", "C", "data"));
            File.WriteAllText(Path.Combine(root, "127.0.3.2", "C", "data", "a.txt"), "a");
            using (var manager = new HyperVManager("127.0.3.2", null, null))
            {
                var host = new HyperVHost(manager, (h, o) => { }, null);
                Assert.True(host.FileExists(@"C:\data\a.txt"));
                Assert.Equal(FileSystemErrors.None, host.CopyFile(@"C:\data\a.txt", @"C:\data\b.txt", false));
                Assert.Equal("a", File.ReadAllText(Path.Combine(root, "127.0.3.2", "C", "data", "b.txt")));
                // With overwrite false, copying onto an existing target returns AlreadyExists
                // instead of replacing it.
                Assert.Equal(FileSystemErrors.AlreadyExists, host.CopyFile(@"C:\data\a.txt", @"C:\data\b.txt", false));
                Assert.True(host.DeleteFile(@"C:\data\b.txt"));
                Assert.False(host.FileExists(@"C:\data\b.txt"));
                // Deleting a file that no longer exists returns false rather than throwing.
                Assert.False(host.DeleteFile(@"C:\data\b.txt"));
                // A missing source throws even with overwrite true, whether or not the target
                // exists; the next check shows the failed copy onto a.txt left it in place.
                Assert.ThrowsAny<InvalidOperationException>(() => host.CopyFile(@"C:\data\none.txt", @"C:\data\c.txt", true));
                Assert.ThrowsAny<InvalidOperationException>(() => host.CopyFile(@"C:\data\none.txt", @"C:\data\a.txt", true));
                Assert.True(host.FileExists(@"C:\data\a.txt"));
            }
        }

        [Fact]
        public void MachineGoesThroughEachStateTheModelOffers()
        {
            using (var manager = new HyperVManager("127.0.3.3", null, null))
            {
                string id = Guest(manager, "Build Agent").Id, errors;
                // steps and reached are index-aligned: steps[i] is requested and reached[i] is the
                // state read back, so a transitional request settles in its end state, e.g.
                // Starting gives Running, Pausing gives Paused, Reboot at index 9 gives Running
                // and Stopping gives Off.
                var steps = new[]
                {
                    GuestState.Starting, GuestState.Pausing, GuestState.Resuming, GuestState.Saving, GuestState.Running, GuestState.Paused,
                    GuestState.Running, GuestState.Saved, GuestState.Running, GuestState.Reboot, GuestState.Stopping, GuestState.Running, GuestState.Off
                };
                var reached = new[]
                {
                    GuestState.Running, GuestState.Paused, GuestState.Running, GuestState.Saved, GuestState.Running, GuestState.Paused,
                    GuestState.Running, GuestState.Saved, GuestState.Running, GuestState.Running, GuestState.Off, GuestState.Running, GuestState.Off
                };
                for (int i = 0; i < steps.Length; i++)
                {
                    // The requested step and the error text form the failure message, so a failing
                    // assert names the step that broke.
                    Assert.True(manager.ChangeGuestState(id, steps[i], out errors), steps[i] + " " + errors);
                    Assert.Equal(reached[i], Guest(manager, "Build Agent").State);
                }
                // The sequence ends Off, and a request to pause from Off returns false.
                Assert.False(manager.ChangeGuestState(id, GuestState.Paused, out errors));
            }
        }

        [Fact]
        public void RunningGuestReportsItsStatusTakesCtrlAltDelAndShutsDown()
        {
            using (var manager = new HyperVManager("127.0.3.4", null, null))
            {
                GuestDefinition web = Definition(manager, "Web Server");
                Assert.Equal(HeartbeatStatus.OK, web.Heartbeat);
                Assert.Equal("Windows Server 2012 R2 Standard", web.GuestOperatingSystem);
                Assert.NotEmpty(web.ProcessorLoadHistory);
                // The medium thumbnail is expected to be 160 × 120 × 2 = 38,400 bytes long.
                Assert.Equal(160 * 120 * 2, web.MediumThumbnailImage.Length);
                // The settings object is found by matching ConfigurationID to the guest id; its
                // WMI path is the argument GetThumbImage takes.
                string settings = new System.Management.ManagementObjectSearcher(new System.Management.ManagementScope(@"\\127.0.3.4\root\virtualization\v2"), new System.Management.ObjectQuery("SELECT * FROM Msvm_VirtualSystemSettingData WHERE ConfigurationID='" + web.Id + "'"))
                    .Get().Cast<System.Management.ManagementObject>().Single().Path.Path;
                // The small thumbnail is expected to be 80 × 60 × 2 = 9,600 bytes long.
                Assert.Equal(80 * 60 * 2, web.GetThumbImage(settings).Length);

                Assert.True(manager.TypeCtrlAltDel(web.Id));
                // After this shutdown the guest is Off, its thumbnail is null, Ctrl+Alt+Del
                // returns false and a second shutdown throws.
                Assert.True(web.InitiateShutdown());
                Assert.Equal(GuestState.Off, Guest(manager, "Web Server").State);
                Assert.Null(web.GetThumbImage(settings));
                Assert.False(manager.TypeCtrlAltDel(web.Id));
                Assert.ThrowsAny<InvalidOperationException>(() => web.InitiateShutdown());
            }
        }

        [Fact]
        public void GeneralSettingsAreSavedAndReadAgain()
        {
            using (var manager = new HyperVManager("127.0.3.5", null, null))
            {
                GuestDefinition database = Definition(manager, "Database");
                Assert.Equal("SQL Server 2014", database.Notes);
                database.Notes = "Orders";
                database.Name = "Orders Database";
                database.StartupDelay = 30;
                string errors;
                Assert.True(database.Save(out errors), errors);

                // The definition is looked up again under its new name; Definition would throw on
                // the old one because the lookup uses Single.
                GuestDefinition again = Definition(manager, "Orders Database");
                Assert.Equal("Orders", again.Notes);
                Assert.Equal(30, again.StartupDelay);
            }
        }

        [Fact]
        public void AsyncTasksAreListedCancelledAndTheirErrorsReported()
        {
            using (var manager = new HyperVManager("127.0.3.6", null, null))
            {
                string id = Guest(manager, "Build Agent").Id, errors;
                // Single asserts that the guest has exactly one job, the same one the filtered
                // GetAsyncTask call finds.
                AsyncTask merge = manager.GetAsyncTasks(id).Single();
                Assert.Equal("Merging disks", merge.Name);
                Assert.Single(manager.GetAsyncTask(id, TaskType.Unknown, new[] { JobState.Running }, null));

                // TaskTracker is a private nested class, so its instance and its TrackJob method
                // are only reachable through reflection.
                object tracker = typeof(HyperVManager).GetField("taskTracker", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(manager);
                // The WMI object path of the job, keyed by its InstanceID, is what TrackWorker
                // opens with new ManagementObject.
                string path = @"\\127.0.3.6\root\virtualization\v2:Msvm_ConcreteJob.InstanceID=""" + merge.InstanceId + @"""";
                // Polls GetAsyncErrors up to 50 times at 100 ms, about five seconds, because
                // TrackJob returns at once and its worker queues errors later on a pool thread.
                JobStatusDescriptor[] WaitForErrors()
                {
                    JobStatusDescriptor[] found = null;
                    for (int i = 0; i < 50 && (found == null || found.Length == 0); i++)
                    {
                        System.Threading.Thread.Sleep(100);
                        found = manager.GetAsyncErrors();
                    }
                    return found;
                }

                // A job still running when the tracking time runs out is reported as a timeout.
                FieldInfo maxTrackTime = tracker.GetType().GetField("maxTrackTime", BindingFlags.NonPublic | BindingFlags.Instance);
                // With a zero budget, TrackWorker's loop test DateTime.Now - StartTime < Zero is
                // false at once, so it skips polling, finds elapsed >= Zero and queues a timeout
                // error while JobState keeps the Running value from its first read.
                maxTrackTime.SetValue(tracker, TimeSpan.Zero);
                Assert.True((bool)tracker.GetType().GetMethod("TrackJob").Invoke(tracker, new object[] { path, id, "Merge" }));
                JobStatusDescriptor timedOut = WaitForErrors().Single();
                Assert.Equal(JobState.Running, timedOut.JobState);
                Assert.False(string.IsNullOrEmpty(timedOut.ErrorDescription));
                // Restoring five minutes lets the next tracking poll until the job really ends.
                maxTrackTime.SetValue(tracker, TimeSpan.FromMinutes(5));

                Assert.True((bool)tracker.GetType().GetMethod("TrackJob").Invoke(tracker, new object[] { path, id, "Merge" }));
                // Cancelling ends the job; on its next 500 ms poll the worker sees a state that is
                // neither Starting nor Running nor Completed and queues it with the job's error
                // code and description.
                Assert.True(manager.CancelAsyncTask(merge, out errors), errors);
                Assert.Empty(manager.GetAsyncTasks(id));
                // A second cancel of the same job fails because it is no longer listed.
                Assert.False(manager.CancelAsyncTask(merge, out errors));

                Assert.Equal(JobState.Terminated, WaitForErrors().Single().JobState);
                // GetErrors empties the queue as it hands errors out, so once drained the same
                // error is not returned again.
                Assert.Empty(manager.GetAsyncErrors());
            }
        }

        [Fact]
        public void MachineIsCreatedAndDeleted()
        {
            using (var manager = new HyperVManager("127.0.3.7", null, null))
            {
                // Only the one network adapter marked Added is created; the later context without
                // adapters shows CreateVM failing when no adapters are given.
                var context = new VMCreationContext
                {
                    Manager = manager,
                    Name = "Test Machine",
                    Generation = 1,
                    Memory = new Memory { VirtualQuantity = 1024 },
                    BIOS = new BIOS { BootOrder = new ushort[] { 1, 2, 3, 0 } },
                    NetworkAdapters = new NetworkAdapter[] { new GuestNetworkAdapter { Name = "Network Adapter", Status = DeviceStatus.Added } }
                };
                // CreateVM fills context.Id and context.Errors, and the Id must match the id of
                // the definition found by name.
                Assert.True(manager.CreateVM(context), context.Errors);
                GuestDefinition created = Definition(manager, "Test Machine");
                Assert.Equal(context.Id, created.Id);
                Assert.Equal(1024UL, created.Memory.VirtualQuantity);
                // A generation 1 machine comes back with two IDE controllers.
                Assert.Equal(2, created.IDEControllers.Length);
                Assert.Single(created.NetworkAdapters);

                var deletion = new VMDelitionContext { Manager = manager, GuestInfo = Guest(manager, "Test Machine") };
                Assert.True(manager.DeleteVM(deletion), deletion.Errors);
                Assert.DoesNotContain(manager.GetGuest(), g => g.Name == "Test Machine");

                // A machine that cannot be configured is not left behind.
                context = new VMCreationContext { Manager = manager, Name = "No Adapters", Memory = new Memory { VirtualQuantity = 512 } };
                Assert.False(manager.CreateVM(context));
                Assert.DoesNotContain(manager.GetGuest(), g => g.Name == "No Adapters");
                // The old deletion context still names the removed machine, so deleting again
                // returns false.
                Assert.False(manager.DeleteVM(deletion));
            }
        }

        [Fact]
        public void ProfileIsChangedSavedAndReadAgain()
        {
            using (var manager = new HyperVManager("127.0.3.8", null, null))
            {
                GuestDefinition build = Definition(manager, "Build Agent");
                // The CPU copy constructor keeps the settings not set here, which is why
                // LogicalProcessors still reads back as 4.
                build.CPU = new CPU(build.CPU) { Reservation = 20000, Limit = 50000, Weight = 300, MaxCorePerNUMANode = 2, MaxNodePerSocket = 1 };
                build.Memory = new Memory { VirtualQuantity = 1024, Weight = 5000 };
                build.Bios = new BIOS { BootOrder = new ushort[] { 0, 1, 2, 3 }, NumLock = true };
                build.SerialPorts = new[] { new SerialPort("COM 1", @"\\.\pipe\build") };
                build.FloppyDisk = @"C:\boot.vfd";
                string errors;
                Assert.True(build.Save(out errors), errors);

                GuestDefinition again = Definition(manager, "Build Agent");
                Assert.Equal(new ulong[] { 4, 20000, 50000, 300, 2 }, new[] { again.CPU.LogicalProcessors, again.CPU.Reservation, again.CPU.Limit, again.CPU.Weight, again.CPU.MaxCorePerNUMANode });
                Assert.Equal(1024UL, again.Memory.VirtualQuantity);
                Assert.Equal(new ushort[] { 0, 1, 2, 3 }, again.Bios.BootOrder);
                Assert.Equal(@"\\.\pipe\build", again.SerialPorts[0].Connection);
                Assert.Equal(@"C:\boot.vfd", again.FloppyDisk);

                // A definition that does not accept changes keeps what it read.
                again.CanAcceptChanges = false;
                again.Memory = new Memory { VirtualQuantity = 2048 };
                // The setter ignored the new Memory, so the value first read is still returned.
                Assert.Equal(1024UL, again.Memory.VirtualQuantity);
            }
        }

        [Fact]
        public void DevicesAreChangedSavedAndReadAgain()
        {
            using (var manager = new HyperVManager("127.0.3.9", null, null))
            {
                string errors;
                GuestDefinition web = Definition(manager, "Web Server");
                DiskDrive dvd = web.IDEControllers.SelectMany(c => c.Disks).OfType<GuestDVDDrive>().Single();
                dvd.Connection = @"C:\ISO\Tools.iso";
                // The change is flagged on the owning controller with Modified, and the controller
                // array is reassigned with a clone before saving.
                dvd.Owner.Status |= DeviceStatus.Modified;
                web.IDEControllers = (Controller[])web.IDEControllers.Clone();
                // A disk marked Added is put on the first SCSI controller; after the save it is
                // read back as that controller's only disk.
                web.SCSIControllers[0].AddDisk(new GuestHardDiskDrive { Name = "Hard Drive", Address = "0", Connection = @"C:\VMs\data.vhdx", Status = DeviceStatus.Added });
                web.SCSIControllers = (Controller[])web.SCSIControllers.Clone();
                Assert.True(web.Save(out errors), errors);
                web = Definition(manager, "Web Server");
                Assert.Equal(@"C:\ISO\Tools.iso", web.IDEControllers.SelectMany(c => c.Disks).OfType<GuestDVDDrive>().Single().Connection);
                Assert.Equal(@"C:\VMs\data.vhdx", web.SCSIControllers[0].Disks.Single().Connection);

                GuestDefinition build = Definition(manager, "Build Agent");
                FcAdapter fc = build.FcAdapters.Single();
                fc.VirtualPortWWPN = "C003FF4CFC2E0002";
                build.FcAdapters = new[] { fc, new FcAdapter { VirtualPortWWNN = "C003FF0000FFFF00", VirtualPortWWPN = "C003FF4CFC2E0004", SecondaryWWNN = "C003FF0000FFFF00", SecondaryWWPN = "C003FF4CFC2E0005", Status = DeviceStatus.Added } };
                // Existing together with Modified updates the adapter already present; only
                // MaximumMonitors changes, the resolution is copied across.
                build.RemoteFxAdapter = new Synthetic3DDisplayController { MaximumMonitors = 4, MaximumScreenResolution = build.RemoteFxAdapter.MaximumScreenResolution, Status = DeviceStatus.Existing | DeviceStatus.Modified };
                // The Deleted flag removes the first network adapter on save, which is why the
                // re-read list is empty.
                build.NetworkAdapters[0].Status |= DeviceStatus.Deleted;
                build.NetworkAdapters = (NetworkAdapter[])build.NetworkAdapters.Clone();
                Assert.True(build.Save(out errors), errors);

                GuestDefinition again = Definition(manager, "Build Agent");
                // The WWPNs are sorted before comparing, so the order the host returns the
                // adapters in does not matter.
                Assert.Equal(new[] { "C003FF4CFC2E0002", "C003FF4CFC2E0004" }, again.FcAdapters.Select(a => a.VirtualPortWWPN).OrderBy(w => w));
                Assert.Equal(4, again.RemoteFxAdapter.MaximumMonitors);
                Assert.Empty(again.NetworkAdapters);

                // Without adapters there is nothing to save.
                again.FcAdapters = new FcAdapter[0];
                Assert.False(again.Save(out errors));
            }
        }

        [Fact]
        public void ProcessorPageChangesAreAppliedAndShownOnReopening()
        {
            using (var manager = new HyperVManager("127.0.3.10", null, null))
            using (var form = new MainForm(manager))
            {
                // The form is shown before it is driven, so its views and controls are created.
                form.Show();
                Control details = form.GetView(ViewDesigantion.Right);
                Select(form, "Build Agent");
                GuestCPU page = details.Controls.OfType<GuestCPU>().Single();
                // Find searches only the page's direct children and throws unless exactly one
                // control has the name.
                Control Find(string name) => page.Controls.Find(name, false).Single();

                ((NumericUpDown)Find("nupLogicalProcessors")).Value = 2;
                ((NumericUpDown)Find("nupMaxCorePerNUMANode")).Value = 4;
                foreach (var edit in new[] { Tuple.Create("txtVMReserve", "10"), Tuple.Create("txtVMLimit", "80"), Tuple.Create("txtWeight", "500") })
                {
                    Find(edit.Item1).Text = edit.Item2;
                    // Setting Text alone is followed by a direct call to the page's private change
                    // handler, with the edited box as sender.
                    typeof(GuestCPU).GetMethod("OnSettingsChanged", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(page, new object[] { Find(edit.Item1), EventArgs.Empty });
                }
                // The Apply button is found by its text, ampersand included, inside a panel of the
                // details view.
                details.Controls.OfType<Panel>().SelectMany(p => p.Controls.OfType<Button>()).Single(b => b.Text == "&Apply").PerformClick();

                // Selecting another machine and then this one again reloads the page, so the boxes
                // show what was stored rather than what was typed.
                Select(form, "Web Server");
                Select(form, "Build Agent");
                Assert.Equal(new[] { "2", "4", "10", "80", "500" }, new[] { "nupLogicalProcessors", "nupMaxCorePerNUMANode", "txtVMReserve", "txtVMLimit", "txtWeight" }.Select(n => Find(n).Text));
                CPU saved = Definition(manager, "Build Agent").CPU;
                // The typed reserve 10 and limit 80 are stored as 10000 and 80000, a factor of
                // 1000 between the text boxes and the CPU values.
                Assert.Equal(new ulong[] { 10000, 80000 }, new[] { saved.Reservation, saved.Limit });
            }
        }

        [Fact]
        public void ChosenDrivesAdaptersAndFibreChannelAdaptersAreRemoved()
        {
            using (var manager = new HyperVManager("127.0.3.11", null, null))
            {
                string errors;
                GuestDefinition build = Definition(manager, "Build Agent");
                using (var drives = new SelectDrivesDlg { Source = build.IDEControllers.Concat(build.SCSIControllers).ToArray() })
                {
                    drives.Show();
                    TreeView tree = drives.Controls.OfType<TreeView>().Single();
                    // Checking a top-level node is undone by the dialog, so only the drive node
                    // below can stay checked.
                    tree.Nodes[0].Checked = true;
                    Assert.False(tree.Nodes[0].Checked);
                    tree.Nodes.Cast<TreeNode>().SelectMany(n => n.Nodes.Cast<TreeNode>()).Single(n => n.Tag is GuestDVDDrive).Checked = true;
                    Button remove = drives.Controls.OfType<Button>().Single(b => b.Text == "Remove");
                    // Remove is enabled once a drive is checked.
                    Assert.True(remove.Enabled);
                    remove.PerformClick();
                    Assert.True(MainForm.RemoveDrives(build, drives, out errors), errors);
                }
                // In both adapter lists, an adapter with no name is skipped and the ones after it are listed.
                using (var adapters = new SelectNetworksDlg { Source = new NetworkAdapter[] { new GuestNetworkAdapter { Name = string.Empty } }.Concat(build.NetworkAdapters).ToArray() })
                {
                    adapters.Show();
                    Assert.Equal(build.NetworkAdapters.Length, adapters.Controls.OfType<ListView>().Single().Items.Count);
                    // Since the nameless adapter is not listed, item 0 is the first real adapter.
                    adapters.Controls.OfType<ListView>().Single().Items[0].Checked = true;
                    adapters.Controls.OfType<Button>().Single(b => b.Text == "Remove").PerformClick();
                    Assert.True(MainForm.RemoveNetworkAdapters(build, adapters, out errors), errors);
                }
                // Same check for Fibre Channel adapters: the nameless adapter at the head of the
                // source is skipped.
                using (var fc = new SelectFcAdapterDlg { Source = new[] { new FcAdapter { Name = string.Empty } }.Concat(build.FcAdapters).ToArray() })
                {
                    fc.Show();
                    Assert.Equal(build.FcAdapters.Length, fc.Controls.OfType<ListView>().Single().Items.Count);
                    Assert.Equal(DialogResult.Cancel, fc.Controls.OfType<Button>().Single(b => b.Text == "Cancel").DialogResult);
                    fc.Controls.OfType<ListView>().Single().Items[0].Checked = true;
                    fc.Controls.OfType<Button>().Single(b => b.Text == "Remove").PerformClick();
                    Assert.True(MainForm.RemoveFcAdapters(build, fc, out errors), errors);
                }

                GuestDefinition again = Definition(manager, "Build Agent");
                // After the DVD drive was removed, only the hard drive is left on the IDE
                // controllers.
                Assert.Equal(new[] { "Hard Drive" }, again.IDEControllers.SelectMany(c => c.Disks).Select(d => d.Name));
                Assert.Empty(again.NetworkAdapters);
                Assert.Empty(again.FcAdapters);
            }
        }

        /// <summary>
        /// Selects the matching list item and deselects all the others, so at most one guest is
        /// selected; with no match, nothing stays selected.
        /// </summary>
        private static void Select(MainForm form, string name)
        {
            ListView guests = form.GetView(ViewDesigantion.Left).Controls.OfType<ListView>().Single();
            foreach (ListViewItem item in guests.Items)
            {
                item.Selected = item.Text == name;
            }
        }
    }
}
