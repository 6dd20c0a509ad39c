/*
 * Drives the virtual disk wizard's finish action and two of its option pages against the local
 * host. Each test builds a Wizard whose definition uses DiskManager.VDActionFromWizard as its
 * finish step. The operation context goes in as TransientData, and dialogs and errors go through a
 * recording UI service, so outcomes are read both from return values and from the collected
 * messages. Disk paths come from a SnapshotsAndVirtualDisksTests instance, and contexts for
 * existing disks come from its static Disk helper.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using LanreNo.Commander.ManagementObjectModel;
using LanreNo.Commander.Wizards.VirtualDisk;
using LanreNo.Commander.Wizards.VirtualDiskManager;
using RalnoTor.UIExtensions.Wizards;
using Xunit;

namespace LanreNo.Commander.Tests
{
    /// <summary>
    /// Belongs to the UI collection shared with the other window tests, so xUnit does not run these
    /// tests in parallel with them.
    /// </summary>
    [Collection("UI")]
    public class VirtualDiskWizardTests
    {
        /// <summary>
        /// Runs the dialogs the wizard opens (the background action closes itself) and keeps the
        /// errors it would show.
        /// </summary>
        private sealed class RecordingUIService : IWizardUIService
        {
            /// <summary>
            /// Messages are appended in call order, so a test can check both how many were shown
            /// and which step produced each.
            /// </summary>
            public readonly List<string> Errors = new List<string>();

            public Cursor Cursor { get; set; }

            public void ShowError(string message)
            {
                Errors.Add(message);
            }

            /// <summary>
            /// Shows the dialog modally with no owner; the wizard's background action dialog closes
            /// itself, so the call returns without any user input.
            /// </summary>
            public DialogResult ShowDialog(IWin32Window owner, Form dialog)
            {
                return dialog.ShowDialog();
            }
        }

        /// <summary>
        /// Used here only for its HostPath helper; xUnit creates a new instance of this class for
        /// each test, so both fields start fresh every time.
        /// </summary>
        private readonly SnapshotsAndVirtualDisksTests disks = new SnapshotsAndVirtualDisksTests();
        private readonly RecordingUIService ui = new RecordingUIService();

        /// <summary>
        /// The manager goes into the definition's Context and the operation into the wizard's
        /// TransientData; with no pages, the wizard only carries both to the finish action.
        /// </summary>
        private Wizard Wizard(HyperVManager manager, VirtualDiskOperationContext context, params WizardPage[] pages)
        {
            WizardDefinition definition = new WizardDefinition { Context = manager, Finish = DiskManager.VDActionFromWizard };
            return new Wizard(definition, pages) { TransientData = context, UIService = ui };
        }

        /// <summary>
        /// Calls the finish action directly, skipping every page, and returns whether it reported
        /// success; the result object is discarded and the wizard is disposed afterwards.
        /// </summary>
        private bool Finish(HyperVManager manager, VirtualDiskOperationContext context)
        {
            object result;
            using (Wizard wizard = Wizard(manager, context))
            {
                return DiskManager.VDActionFromWizard(wizard, out result);
            }
        }

        /// <summary>
        /// Reads a private instance field of a page by reflection; a misspelt name makes GetField
        /// return null, and the call then throws NullReferenceException.
        /// </summary>
        private static T Field<T>(object page, string name)
        {
            return (T)page.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(page);
        }

        [Fact]
        public void EachActionRunsInTheBackgroundDialog()
        {
            using (var manager = new HyperVManager(".", null, null))
            {
                // Each step depends on the one before: the child is a differencing disk over the 1
                // GB parent, and the parent is expanded to 2 GB, then converted into other as a
                // fixed disk. The child is then reconnected to other and finally merged into it.
                string parent = disks.HostPath("parent.vhdx"), child = disks.HostPath("child.vhdx"), other = disks.HostPath("other.vhd");
                Assert.True(Finish(manager, new VirtualDiskOperationContext { Manager = manager, Action = VirtualDiskOperation.Create, Path = parent, Type = VirtualDiskType.Dynamic, MaxSize = 1UL << 30 }));
                Assert.True(Finish(manager, new VirtualDiskOperationContext { Manager = manager, Action = VirtualDiskOperation.Create, Path = child, Type = VirtualDiskType.Differencing, Source = parent }));
                Assert.True(Finish(manager, SnapshotsAndVirtualDisksTests.Disk(manager, VirtualDiskOperation.Compact, child, VirtualDiskType.Differencing)));
                Assert.True(Finish(manager, SnapshotsAndVirtualDisksTests.Disk(manager, VirtualDiskOperation.Expand, parent, VirtualDiskType.Dynamic, new VirtualDiskOperationContext { MaxSize = 2UL << 30 })));
                Assert.True(Finish(manager, SnapshotsAndVirtualDisksTests.Disk(manager, VirtualDiskOperation.Convert, parent, VirtualDiskType.Dynamic, new VirtualDiskOperationContext { Path = other, Type = VirtualDiskType.Fixed })));
                Assert.True(Finish(manager, SnapshotsAndVirtualDisksTests.Disk(manager, VirtualDiskOperation.Reconnect, child, VirtualDiskType.Differencing, new VirtualDiskOperationContext { Path = other })));
                VirtualDiskOperationContext merge = SnapshotsAndVirtualDisksTests.Disk(manager, VirtualDiskOperation.Merge, child, VirtualDiskType.Differencing);
                merge.Source = other;
                Assert.True(Finish(manager, merge));

                string errors;
                // other ends up fixed at the 2 GB the parent was expanded to, and after the merge
                // the child no longer exists, so reading it yields null.
                VirtualDiskInformation converted = manager.GetVirtualHardDiskInfoV3(other, false, out errors);
                Assert.Equal(VirtualDiskType.Fixed, converted.Type);
                Assert.Equal(2UL << 30, converted.MaxInternalSize);
                Assert.Null(manager.GetVirtualHardDiskInfoV3(child, false, out errors));
                Assert.Empty(ui.Errors);
            }
        }

        [Fact]
        public void FailuresAreShownAndBadDefinitionsRefused()
        {
            using (var manager = new HyperVManager(".", null, null))
            {
                string path = disks.HostPath("fixed.vhdx");
                Assert.True(Finish(manager, new VirtualDiskOperationContext { Manager = manager, Action = VirtualDiskOperation.Create, Path = path, Type = VirtualDiskType.Fixed, MaxSize = 1UL << 30 }));
                // A fixed disk cannot be compacted, and creating the same path again fails because
                // the file exists; each failure returns false and adds exactly one message, in
                // this order.
                Assert.False(Finish(manager, SnapshotsAndVirtualDisksTests.Disk(manager, VirtualDiskOperation.Compact, path, VirtualDiskType.Fixed)));
                Assert.False(Finish(manager, new VirtualDiskOperationContext { Manager = manager, Action = VirtualDiskOperation.Create, Path = path, Type = VirtualDiskType.Fixed, MaxSize = 1UL << 30 }));
                Assert.Equal(2, ui.Errors.Count);
                Assert.Contains("cannot be compacted", ui.Errors[0]);
                Assert.Contains("exists", ui.Errors[1]);

                // A missing manager or a missing context is refused with InvalidOperationException
                // instead of being reported through the UI service.
                Assert.Throws<InvalidOperationException>(() => Finish(null, new VirtualDiskOperationContext()));
                Assert.Throws<InvalidOperationException>(() => Finish(manager, null));
            }
        }

        [Fact]
        public void OptionPagesFillTheTargetAndTheSummaryListsIt()
        {
            using (var manager = new HyperVManager(".", null, null))
            {
                var context = SnapshotsAndVirtualDisksTests.Disk(manager, VirtualDiskOperation.Expand, disks.HostPath("a.vhdx"), VirtualDiskType.Dynamic);
                // The current size is 10 GB, and the page is expected to show 11, the same value
                // as the lower bound in its range message (11 to 2048).
                context.MaxSize = 10UL << 30;
                var expand = new VHDExpandOptions();
                var summary = new Summary();
                using (Wizard wizard = Wizard(manager, context, expand, summary))
                {
                    wizard.Show();
                    TextBox size = Field<TextBox>(expand, "txtSize");
                    ErrorProvider error = Field<ErrorProvider>(expand, "errorProvider");
                    Assert.Equal("11", size.Text);
                    // An out-of-range value sets an error on the box. An in-range value clears the
                    // error and is written into the context's Target in bytes: 20 GB is 20 << 30.
                    size.Text = "5";
                    Assert.Equal("Enter a whole number of GB from 11 to 2048.", error.GetError(size));
                    size.Text = "20";
                    Assert.Equal(string.Empty, error.GetError(size));
                    Assert.Equal(20UL << 30, ((VirtualDiskOperationContext)context.Target).MaxSize);

                    // Moving to the summary page lists the new size as formatted by
                    // Utils.FormatSize in GB.
                    wizard.MoveNext();
                    ListView settings = Field<ListView>(summary, "lvSettings");
                    Assert.Contains(settings.Items.Cast<ListViewItem>(), item => item.SubItems[1].Text.EndsWith(Utils.FormatSize(20UL << 30, UOM.GB)));
                }

                context = SnapshotsAndVirtualDisksTests.Disk(manager, VirtualDiskOperation.Convert, disks.HostPath("a.vhdx"), VirtualDiskType.Dynamic);
                var convert = new VHDConvertOptions();
                using (Wizard wizard = Wizard(manager, context, convert, new Summary()))
                {
                    wizard.Show();
                    // Location and name together make the target path with a .vhd extension, and
                    // the target type comes out Fixed even though the source disk is Dynamic.
                    Field<TextBox>(convert, "txtLocation").Text = @"D:\Disks";
                    Field<TextBox>(convert, "txtName").Text = "copy";
                    var target = (VirtualDiskOperationContext)context.Target;
                    Assert.Equal(@"D:\Disks\copy.vhd", target.Path);
                    Assert.Equal(VirtualDiskType.Fixed, target.Type);
                }
            }
        }
    }
}
