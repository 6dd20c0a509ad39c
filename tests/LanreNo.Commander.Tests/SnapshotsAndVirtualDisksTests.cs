/*
 * Exercises the Hyper-V management model against test hosts: snapshot trees, DVD drive edits saved
 * on a guest, the new-disk wizard page, and creating and changing virtual disk files. The tests
 * talk to a HyperVManager, run an operation, then read the state back, either through
 * GetSnapshotTree, a new GuestDefinition or GetVirtualHardDiskInfoV3, and compare it with what was
 * asked for. Disk tests work inside a folder made for each test instance, so files from one test
 * do not collide with another's.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using LanreNo.Commander.ManagementObjectModel;
using LanreNo.Commander.Wizards.VirtualDisk;
using RalnoTor.UIExtensions.Wizards;
using Xunit;

namespace LanreNo.Commander.Tests
{
    /// <summary>
    /// Tests in the same xUnit collection run one after another, not in parallel.
    /// </summary>
    [Collection("UI")]
    public class SnapshotsAndVirtualDisksTests
    {
        /// <summary>
        /// A new GUID in "N" form (32 hex digits, no hyphens) gives each test instance its own
        /// folder, since xUnit builds a fresh class instance for every test.
        /// </summary>
        private readonly string folder = "Disks" + Guid.NewGuid().ToString("N");

        public SnapshotsAndVirtualDisksTests()
        {
            // Creates the folder under TestHosts.Root, then the machine name, then "C". HostPath
            // names the same folder through the host's C: drive.
            Directory.CreateDirectory(Path.Combine(TestHosts.Root, Environment.MachineName, "C", this.folder));
        }

        /// <summary>
        /// Returns the host-side path C:\&lt;folder&gt;\&lt;name&gt; for a file in this test's
        /// folder.
        /// </summary>
        internal string HostPath(string name)
        {
            return @"C:\" + this.folder + @"\" + name;
        }

        /// <summary>
        /// Builds an operation context. Target carries a second context holding the extra input:
        /// the new size for Expand, the destination for Convert, or the new parent for Reconnect.
        /// </summary>
        internal static VirtualDiskOperationContext Disk(HyperVManager manager, VirtualDiskOperation action, string path, VirtualDiskType type, object target = null)
        {
            return new VirtualDiskOperationContext { Manager = manager, Action = action, Path = path, Type = type, Target = target };
        }

        /// <summary>
        /// Errors are thrown away here. Callers check for a null result instead, which is what a
        /// missing file gives (see the missing.vhdx and merge checks).
        /// </summary>
        private static VirtualDiskInformation Info(HyperVManager manager, string path)
        {
            string errors;
            return manager.GetVirtualHardDiskInfoV3(path, true, out errors);
        }

        /// <summary>
        /// Asserts the tree was read and returns the roots stored on the guest. The roots are null
        /// once no snapshot is left.
        /// </summary>
        private static Snapshot[] Tree(HyperVManager manager, GuestDefinition guest)
        {
            Assert.True(manager.GetSnapshotTree(guest, null));
            return guest.SnapshotTrees;
        }

        [Fact]
        public void SnapshotsFormATreeThatCanBeRenamedAppliedAndDeleted()
        {
            using (var manager = new HyperVManager("localhost", null, null))
            {
                GuestInfo info = manager.GetGuest().Single(g => g.Name == "Build Agent");
                var guest = new GuestDefinition(manager, info.Id, info.Name);
                string errors;
                // Two seconds of slack keep the range check on Created from failing when the host
                // clock rounds the timestamp down.
                DateTime before = DateTime.Now.AddSeconds(-2);
                Assert.True(guest.AddSnapshot(out errors), errors);
                Assert.True(guest.AddSnapshot(out errors), errors);

                // Two snapshots form a chain: first, then second, then a current-leaf node that
                // stands for the running state.
                Snapshot first = Tree(manager, guest).Single();
                Snapshot second = first.Children.Single();
                Assert.True(second.Children.Single().IsCurrentLeaf);
                Assert.InRange(first.Created, before, DateTime.Now);

                first.Name = "Before update";
                Assert.True(guest.RenameSnapshot(first, out errors), errors);
                Assert.Equal("Before update", Tree(manager, guest).Single().Name);

                // Applying the first snapshot starts a new branch. It then has two children: the
                // old second snapshot and a new current leaf.
                Assert.True(guest.ApplySnapshot(first.InstanceId, out errors), errors);
                Snapshot applied = Tree(manager, guest).Single();
                Assert.Equal(2, applied.Children.Count);
                Assert.Contains(applied.Children, s => s.IsCurrentLeaf);

                // Deleting the root leaves second as the only root. The machine is expected to be
                // Off afterwards.
                Assert.True(guest.DeleteSnapshot(first.InstanceId, out errors), errors);
                Assert.Equal(second.InstanceId, Tree(manager, guest).Single().InstanceId);
                Assert.Equal(GuestState.Off, manager.GetGuest().Single(g => g.Id == info.Id).State);
                Assert.True(guest.DeleteSnapshot(second.InstanceId, out errors), errors);
                Assert.Null(Tree(manager, guest));
            }
        }

        [Fact]
        public void RenamingASnapshotLeavesTheMachinesName()
        {
            using (var manager = new HyperVManager("127.0.13.1", null, null))
            {
                GuestInfo info = manager.GetGuest().Single(g => g.Name == "Build Agent");
                var guest = new GuestDefinition(manager, info.Id, info.Name);
                string errors;
                Assert.True(guest.AddSnapshot(out errors), errors);
                Snapshot first = Tree(manager, guest).Single();
                first.Name = "Before update";
                Assert.True(guest.RenameSnapshot(first, out errors), errors);
                // Renaming a snapshot must change only the snapshot, not the guest's own name.
                Assert.Equal("Build Agent", manager.GetGuest().Single(g => g.Id == info.Id).Name);
                Assert.True(guest.AddSnapshot(out errors), errors);
                // New snapshots are named after the machine, followed by " - (" and the rest of
                // the name.
                Assert.StartsWith("Build Agent - (", Tree(manager, guest).Single().Children.Single().Name);
            }
        }

        [Fact]
        public void IsoImagesGoIntoNewAndEmptyDvdDrives()
        {
            using (var manager = new HyperVManager("127.0.13.2", null, null))
            {
                GuestInfo info = manager.GetGuest().Single(g => g.Name == "Build Agent");
                var guest = new GuestDefinition(manager, info.Id, info.Name) { CanAcceptChanges = true };
                // The guest's only DVD drive starts with no image. It gets Tools.iso, and a second
                // drive at address "1" is added with Drivers.iso.
                DiskDrive empty = guest.IDEControllers.SelectMany(c => c.Disks).OfType<GuestDVDDrive>().Single();
                empty.Connection = @"C:\ISO\Tools.iso";
                empty.Owner.AddDisk(new GuestDVDDrive { Name = "DVD Drive", Address = "1", Connection = @"C:\ISO\Drivers.iso", Status = DeviceStatus.Added });
                // The owning controller is marked Modified so the changes to its drives are part
                // of Save.
                empty.Owner.Status |= DeviceStatus.Modified;
                // Array.Clone makes a shallow copy, so the setter receives a new array instance
                // that holds the same controllers.
                guest.IDEControllers = (Controller[])guest.IDEControllers.Clone();
                string errors;
                Assert.True(guest.Save(out errors), errors);

                // Loading the guest again reads the drives back from the host. Sorting makes the
                // check independent of drive order ("Drivers" before "Tools").
                guest = new GuestDefinition(manager, info.Id, info.Name);
                Assert.Equal(new[] { @"C:\ISO\Drivers.iso", @"C:\ISO\Tools.iso" }, guest.IDEControllers.SelectMany(c => c.Disks).OfType<GuestDVDDrive>().Select(d => d.Connection).OrderBy(c => c));
            }
        }

        [Fact]
        public void TheNewDiskPageTakesNameFormatTypeAndSize()
        {
            // 127UL << 30 is 127 GiB (136365211648 bytes).
            var context = new VirtualDiskOperationContext { Action = VirtualDiskOperation.Create, Path = @"C:\Disks\New Virtual Hard Disk.vhdx", Type = VirtualDiskType.Dynamic, Format = VirtualDiskFormat.VHDX, MaxSize = 127UL << 30 };
            var page = new VHDCreateOptions();
            // The page only shows the context after the wizard is shown with it as TransientData.
            using (var wizard = new Wizard(new WizardDefinition(), page) { TransientData = context })
            {
                wizard.Show();
                // Reads the page's private control fields by reflection, so the test can drive the
                // controls directly.
                Func<string, object> field = name => typeof(VHDCreateOptions).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(page);
                // The name box shows the file name from Path, without its folder and extension.
                Assert.Equal("New Virtual Hard Disk", ((TextBox)field("txtName")).Text);
                ((TextBox)field("txtName")).Text = "data";
                ((ComboBox)field("cbFormat")).SelectedIndex = 0;
                ((ComboBox)field("cbType")).SelectedIndex = 0;
                ((TextBox)field("txtSize")).Text = "5";
                // With name "data" and format index 0 (VHD), the path keeps its folder and becomes
                // data.vhd. Type index 0 gives Fixed, and "5" becomes 5UL << 30 = 5368709120
                // bytes.
                Assert.Equal(@"C:\Disks\data.vhd", context.Path);
                Assert.Equal(new object[] { VirtualDiskFormat.VHD, VirtualDiskType.Fixed, 5UL << 30 }, new object[] { context.Format, context.Type, context.MaxSize });

                ((TextBox)field("txtSize")).Text = "5000";
                // 5000 is outside 1..2048, so the size box gets an error message.
                Assert.Equal("Enter a whole number of GB from 1 to 2048.", ((ErrorProvider)field("errorProvider")).GetError((TextBox)field("txtSize")));
            }
        }

        [Fact]
        public void DisksAreCreatedReadAndChangedThroughTheModel()
        {
            using (var manager = new HyperVManager(".", null, null))
            {
                string fixedPath = HostPath("fixed.vhd"), dynamicPath = HostPath("dynamic.vhdx"), childPath = HostPath("child.vhdx");
                // Creates a fixed 1 GiB disk and a dynamic 2 GiB disk. The differencing child
                // takes dynamicPath as its Source.
                Assert.True(manager.CreateVirtualDiskV3(new VirtualDiskOperationContext { Path = fixedPath, Type = VirtualDiskType.Fixed, MaxSize = 1UL << 30 }));
                Assert.True(manager.CreateVirtualDiskV3(new VirtualDiskOperationContext { Path = dynamicPath, Type = VirtualDiskType.Dynamic, MaxSize = 2UL << 30 }));
                Assert.True(manager.CreateVirtualDiskV3(new VirtualDiskOperationContext { Path = childPath, Type = VirtualDiskType.Differencing, Source = dynamicPath }));

                VirtualDiskInformation child = Info(manager, childPath);
                Assert.Equal(VirtualDiskType.Differencing, child.Type);
                Assert.Equal(VirtualDiskFormat.VHDX, child.Format);
                // The child reports its parent's path, its parent's 2 GiB maximum size, and the
                // VHDX format from its .vhdx extension.
                Assert.Equal(dynamicPath, child.ParentPath);
                Assert.Equal(2UL << 30, child.MaxInternalSize);
                Assert.True(child.FileSize > 0);
                Assert.Equal(VirtualDiskFormat.VHD, Info(manager, fixedPath).Format);

                Assert.True(manager.CompactVirtualDiskV3(Disk(manager, VirtualDiskOperation.Compact, dynamicPath, VirtualDiskType.Dynamic)));
                // Expanding takes the new size from the Target context: 1 GiB grows to 3 GiB.
                Assert.True(manager.ExpandVirtualDiskV3(Disk(manager, VirtualDiskOperation.Expand, fixedPath, VirtualDiskType.Fixed, new VirtualDiskOperationContext { MaxSize = 3UL << 30 })));
                Assert.Equal(3UL << 30, Info(manager, fixedPath).MaxInternalSize);

                string converted = HostPath("converted.vhd");
                // Conversion writes a new dynamic disk at the Target path. The fixed source is
                // left in place.
                Assert.True(manager.ConvertVirtualDiskV3(Disk(manager, VirtualDiskOperation.Convert, fixedPath, VirtualDiskType.Fixed, new VirtualDiskOperationContext { Path = converted, Type = VirtualDiskType.Dynamic })));
                Assert.Equal(VirtualDiskType.Dynamic, Info(manager, converted).Type);

                // Reconnect points the child at the new parent given in Target.Path.
                Assert.True(manager.ReconnectVirtualDiskV3(Disk(manager, VirtualDiskOperation.Reconnect, childPath, VirtualDiskType.Differencing, new VirtualDiskOperationContext { Path = converted })));
                Assert.Equal(converted, Info(manager, childPath).ParentPath);

                VirtualDiskOperationContext merge = Disk(manager, VirtualDiskOperation.Merge, childPath, VirtualDiskType.Differencing);
                merge.Source = converted;
                // Merging the child into converted removes the child file, so Info returns null
                // for it.
                Assert.True(manager.MergeVirtualDiskV3(merge));
                Assert.Null(Info(manager, childPath));
                Assert.NotNull(Info(manager, converted));
            }
        }

        [Fact]
        public void HostErrorsReachTheContextsBackgroundJob()
        {
            using (var manager = new HyperVManager(".", null, null))
            {
                string fixedPath = HostPath("fixed.vhdx");
                Assert.True(manager.CreateVirtualDiskV3(new VirtualDiskOperationContext { Path = fixedPath, Type = VirtualDiskType.Fixed, MaxSize = 1UL << 30 }));
                VirtualDiskOperationContext compact = Disk(manager, VirtualDiskOperation.Compact, fixedPath, VirtualDiskType.Fixed);
                // A fixed disk cannot be compacted. The call returns false, and the host's message
                // ends up in the context's BackgroundJob with progress at 100.
                Assert.False(manager.CompactVirtualDiskV3(compact));
                Assert.Contains("cannot be compacted", compact.BackgroundJob.Errors);
                Assert.Equal(100, compact.BackgroundJob.PercentComplete);

                string errors;
                // A missing file gives null, and the reason comes back in the errors output.
                Assert.Null(manager.GetVirtualHardDiskInfoV3(HostPath("missing.vhdx"), true, out errors));
                Assert.Contains("was not found", errors);

                // The context must supply what the operation needs: Create needs a Path, Expand
                // needs a Target, and Merge needs a Source.
                Assert.ThrowsAny<ArgumentException>(() => manager.CreateVirtualDiskV3(new VirtualDiskOperationContext { Type = VirtualDiskType.Fixed }));
                Assert.ThrowsAny<ArgumentException>(() => manager.ExpandVirtualDiskV3(Disk(manager, VirtualDiskOperation.Expand, fixedPath, VirtualDiskType.Fixed)));
                Assert.ThrowsAny<ArgumentException>(() => manager.MergeVirtualDiskV3(Disk(manager, VirtualDiskOperation.Merge, fixedPath, VirtualDiskType.Fixed)));
            }
        }

        [Fact]
        public void MachineDiskImagesComeFromItsSettings()
        {
            using (var manager = new HyperVManager(".", null, null))
            {
                GuestInfo info = manager.GetGuest().Single(g => g.Name == "Web Server");
                // The guest's disks are read from its settings, and each is reported as Existing
                // rather than newly added.
                GuestHardDiskDrive disk = manager.GetVMDiskImages(info.Id).Single();
                Assert.Equal(@"C:\Users\Public\Documents\Hyper-V\Virtual Hard Disks\Web Server.vhdx", disk.Connection);
                Assert.Equal(DeviceStatus.Existing, disk.Status);
            }
        }
    }
}
