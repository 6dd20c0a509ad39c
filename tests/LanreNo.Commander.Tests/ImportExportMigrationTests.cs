/*
 * Drives the Hyper-V management model and its import screens end to end, each test opening a
 * HyperVManager on a 127.0.0.x host address and working only with that host's machines and files.
 * The first class exports a machine, edits its saved definition XML to provoke compatibility
 * conflicts, and then walks the import steps in order: ImportSystemDefinition,
 * ValidatePlannedSystem, FixupPlannedSystem, AdjustImportedStorage and ImportSystem. It also
 * covers migration service settings, migration networks and migration between two hosts. The
 * second class runs the same import through the wizard pages, the simple import dialog and the
 * migration network dialog, with a recording UI service taking the user's place. Every export goes
 * under a folder name made fresh for each class instance.
 */
using System;
using System.Collections;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using LanreNo.Commander.ManagementObjectModel;
using Xunit;

namespace LanreNo.Commander.Tests
{
    /// <summary>
    /// Export, import and migration through the model, each test on hosts of its own (127.0.0.x
    /// names a host of the stand-in that no other test uses).
    /// </summary>
    public class ImportExportMigrationTests
    {
        /// <summary>
        /// xUnit creates a new class instance for each test, so each test exports under its own
        /// GUID-named folder, and files left by other tests or earlier runs cannot pass or break
        /// the existence checks.
        /// </summary>
        private readonly string folder = "Moves" + Guid.NewGuid().ToString("N");

        /// <summary>
        /// Finds the first guest with the given name, writes that name into each of its disk files,
        /// exports it under C:\&lt;folder&gt;, and returns the guest together with its definition
        /// path. Example: Build Agent with id G gives C:\Moves…\Build Agent\Virtual Machines\G.xml.
        /// </summary>
        private GuestInfo Export(HyperVManager manager, string host, string name, out string definitionFile)
        {
            GuestInfo guest = manager.GetGuest().First(g => g.Name == name);
            foreach (GuestHardDiskDrive disk in manager.GetVMDiskImages(guest.Id))
            {
                // The disks get known contents before export so the contents can be read back
                // after an import and checked.
                File.WriteAllText(TestHosts.Local(host, disk.Connection), name);
            }
            Assert.True(manager.ExportGuestV3(guest, @"C:\" + this.folder));
            definitionFile = @"C:\" + this.folder + @"\" + name + @"\Virtual Machines\" + guest.Id + ".xml";
            // Only the disk named after the machine is checked, and it must sit in the export's
            // Virtual Hard Disks folder with its file name kept.
            Assert.True(File.Exists(TestHosts.Local(host, @"C:\" + this.folder + @"\" + name + @"\Virtual Hard Disks\" + name + ".vhdx")));
            return guest;
        }

        /// <summary>
        /// Builds one move item for each of the four item types, all with the same Path and
        /// NewPath, so configuration, snapshots, SecondLevelPage and disks are all placed in that
        /// one folder.
        /// </summary>
        private static MigrationItem[] Items(string path)
        {
            return new[] { MigrationItemType.Configuration, MigrationItemType.Snapshots, MigrationItemType.SecondLevelPage, MigrationItemType.VHD }
                .Select(type => new MigrationItem { Type = type, Path = path, NewPath = path }).ToArray();
        }

        [Fact]
        public void ExportedMachineIsImportedAsACopyAfterItsConflictsAreFixed()
        {
            // Raises Build Agent's definition to 64 processors and 65536 memory and points its
            // adapter at a switch named Lab, so validation must report exactly one network, one
            // processor and one memory conflict.
            using (var manager = new HyperVManager("127.0.0.2", null, null))
            {
                string file;
                GuestInfo guest = Export(manager, "127.0.0.2", "Build Agent", out file);

                // The definition comes from a bigger host, with a switch this host lacks.
                XElement definition = XElement.Load(TestHosts.Local("127.0.0.2", file));
                // The definition holds INSTANCE elements keyed by CLASSNAME, with children keyed
                // by NAME that carry a VALUE. Single fails the test if the export wrote a class or
                // property more than once.
                definition.Elements("INSTANCE").Single(i => (string)i.Attribute("CLASSNAME") == "Msvm_ProcessorSettingData")
                    .Elements().Single(p => (string)p.Attribute("NAME") == "VirtualQuantity").Element("VALUE").Value = "64";
                definition.Elements("INSTANCE").Single(i => (string)i.Attribute("CLASSNAME") == "Msvm_MemorySettingData")
                    .Elements().Single(p => (string)p.Attribute("NAME") == "VirtualQuantity").Element("VALUE").Value = "65536";
                // HostResource holds an array, which is why Descendants is used. The new value is
                // a WMI object path to a switch named Lab on this host.
                definition.Elements("INSTANCE").Single(i => (string)i.Attribute("CLASSNAME") == "Msvm_EthernetPortAllocationSettingData")
                    .Elements().Single(p => (string)p.Attribute("NAME") == "HostResource").Descendants("VALUE").Single().Value =
                    @"\\127.0.0.2\root\virtualization\v2:Msvm_VirtualEthernetSwitch.CreationClassName=""Msvm_VirtualEthernetSwitch"",Name=""Lab""";
                definition.Save(TestHosts.Local("127.0.0.2", file));

                // GetVMDefinition only reads the edited file, and it must still report the
                // exported id and name.
                VMDefinitionReference reference = manager.GetVMDefinition(file);
                Assert.Equal(guest.Id, reference.GuestId);
                Assert.Equal("Build Agent", reference.GuestName);

                string errors;
                // CreateNewId makes the planned system take a fresh id, so the copy can be
                // registered beside the original, which stays listed.
                var context = new VMImportContext { Manager = manager, DefinitionFile = file, DefinitionId = reference.GuestId, CreateNewId = true, Location = @"C:\" + this.folder + @"\Build Agent" };
                // The errors text is passed as the assertion message, so a failing step shows its
                // reason.
                Assert.True(manager.ImportSystemDefinition(context, out errors), errors);
                Assert.NotEqual(guest.Id, context.PlannedSystemId);

                // Validation returns true even when conflicts exist. Success means validation ran,
                // and what it found is left in context.Conflicts.
                Assert.True(manager.ValidatePlannedSystem(context, out errors), errors);
                CompatibilityConflict network = context.Conflicts.Single(c => c.Category == CompatibilityCategory.Network);
                CompatibilityConflict processor = context.Conflicts.Single(c => c.Category == CompatibilityCategory.Processor);
                // The count of three ensures the edits caused nothing beyond the network,
                // processor and memory conflicts.
                Assert.Equal(3, context.Conflicts.Length);
                Assert.Equal(CompatibilityErrorId.VirtualSwitchNotFound, network.Id);
                Assert.Equal(CompatibilityErrorId.ProcessorVirtualQuantityOutOfRange, processor.Id);
                // Each GetPlanned method returns the planned device behind a conflict with the
                // definition's values. The adapter has no HostResource because its switch was not
                // found, while the processor and memory carry the edited 64 and 65536.
                NetworkAdapter adapter = manager.GetPlannedAdapter(network);
                Assert.IsType<GuestNetworkAdapter>(adapter);
                Assert.Null(adapter.HostResource);
                CPU cpu = manager.GetPlannedCPU(processor);
                Assert.Equal(64UL, cpu.LogicalProcessors);
                Memory memory = manager.GetPlannedMemory(context.Conflicts.Single(c => c.Category == CompatibilityCategory.Memory));
                Assert.Equal(65536UL, memory.VirtualQuantity);

                // A fix that lacks its proposed value fails and leaves the conflict open.
                processor.ProposedValue = null;
                // Fixup reports failure, and the processor conflict whose proposed value was
                // cleared stays unfixed.
                Assert.False(manager.FixupPlannedSystem(context, out errors));
                Assert.False(processor.IsFixed);

                // A fix is proposed by editing the planned device and assigning it back as the
                // conflict's ProposedValue: 2 processors, 4096 memory, and the adapter attached to
                // External Switch, which the next validation accepts.
                cpu.LogicalProcessors = 2;
                processor.ProposedValue = cpu;
                memory.VirtualQuantity = 4096;
                context.Conflicts.Single(c => c.Category == CompatibilityCategory.Memory).ProposedValue = memory;
                adapter.HostResource = "External Switch";
                adapter.VirtualSwitchName = "External Switch";
                network.ProposedValue = adapter;
                Assert.True(manager.FixupPlannedSystem(context, out errors), errors);
                // When no conflict remains, Conflicts becomes null rather than an empty array, and
                // only then is the system imported.
                Assert.True(manager.ValidatePlannedSystem(context, out errors), errors);
                Assert.Null(context.Conflicts);

                // All items go to a Copy folder, so the copy's disk does not land on the exported
                // disk.
                context.ItemsToMove = Items(@"C:\" + this.folder + @"\Copy");
                TestHosts.Local("127.0.0.2", @"C:\" + this.folder + @"\Copy\Build Agent.vhdx");
                // AdjustImportedStorage applies ItemsToMove to the planned storage before
                // ImportSystem registers the machine.
                Assert.True(manager.AdjustImportedStorage(context, out errors), errors);
                Assert.True(manager.ImportSystem(context, out errors), errors);

                // The copy keeps the exported name and has one disk at the Copy path. That disk
                // holds the name written before export, which shows the disk file itself was
                // carried over.
                GuestInfo copy = manager.GetGuest().Single(g => g.Id == context.PlannedSystemId);
                Assert.Equal("Build Agent", copy.Name);
                Assert.Contains(manager.GetGuest(), g => g.Id == guest.Id);
                Assert.Equal(@"C:\" + this.folder + @"\Copy\Build Agent.vhdx", manager.GetVMDiskImages(copy.Id).Single().Connection);
                Assert.Equal("Build Agent", File.ReadAllText(TestHosts.Local("127.0.0.2", @"C:\" + this.folder + @"\Copy\Build Agent.vhdx")));
            }
        }

        [Fact]
        public void DefinitionRegisteredInPlaceKeepsTheExportedDisks()
        {
            using (var manager = new HyperVManager("127.0.0.3", null, null))
            {
                string file, errors;
                Export(manager, "127.0.0.3", "Database", out file);
                string dataDisk = @"C:\" + this.folder + @"\Database\Virtual Hard Disks\Database-Data.vhdx";
                File.Delete(TestHosts.Local("127.0.0.3", dataDisk));

                // The machine had a Fibre Channel adapter on a virtual SAN this host lacks.
                XElement definition = XElement.Load(TestHosts.Local("127.0.0.3", file));
                // The Fibre Channel instance is cloned from the first Ethernet port instance so it
                // keeps the instance layout, then renamed and stripped down to its InstanceID.
                XElement fibreChannel = new XElement(definition.Elements("INSTANCE").First(i => (string)i.Attribute("CLASSNAME") == "Msvm_EthernetPortAllocationSettingData"));
                fibreChannel.SetAttributeValue("CLASSNAME", "Msvm_FcPortAllocationSettingData");
                fibreChannel.Elements().Where(p => (string)p.Attribute("NAME") != "InstanceID").Remove();
                // After the removal the only PROPERTY left is InstanceID. The FC suffix keeps it
                // distinct from the Ethernet instance it was copied from.
                fibreChannel.Element("PROPERTY").Element("VALUE").Value += "FC";
                // PoolID names the SAN, and its value later comes back as the planned adapter's
                // FcSwitchName.
                fibreChannel.Add(new XElement("PROPERTY", new XAttribute("NAME", "PoolID"), new XAttribute("TYPE", "string"), new XElement("VALUE", "Lab SAN")));
                definition.Add(fibreChannel);
                definition.Save(TestHosts.Local("127.0.0.3", file));

                // No DefinitionId is given here, and Location is the export folder itself, since
                // the machine is registered where it lies.
                var context = new VMImportContext { Manager = manager, DefinitionFile = file, CreateNewId = true, RegisterInPlace = true, Location = @"C:\" + this.folder + @"\Database" };
                Assert.True(manager.ImportSystemDefinition(context, out errors), errors);

                // The exported data disk is gone, so it is missing.
                Assert.True(manager.ValidatePlannedSystem(context, out errors), errors);
                CompatibilityConflict storage = context.Conflicts.Single(c => c.Category == CompatibilityCategory.Storage);
                CompatibilityConflict san = context.Conflicts.Single(c => c.Category == CompatibilityCategory.SynthFc);
                Assert.Equal(CompatibilityErrorId.VirtualDiskResourceIsMissing, storage.Id);
                Assert.Equal(CompatibilityErrorId.SynthFcAdapterCreationFailed, san.Id);
                Assert.Equal(dataDisk, manager.GetPlannedDisk(storage).Connection);
                Assert.Equal("Lab SAN", manager.GetPlannedFcAdapter(san).FcSwitchName);
                // ImportSystem refuses while conflicts are still open.
                Assert.False(manager.ImportSystem(context, out errors));

                // The planned id is kept to show that cleanup dropped the planned system: the next
                // definition import plans one with a different id, and cleanup has already set
                // PlannedSystemId to null.
                string planned = context.PlannedSystemId;
                Assert.True(manager.CleanUpImportState(context, out errors), errors);
                Assert.Null(context.PlannedSystemId);
                Assert.True(manager.ImportSystemDefinition(context, out errors), errors);
                Assert.NotEqual(planned, context.PlannedSystemId);
                // Restoring the data disk removes the storage conflict, so the second validation
                // leaves only the SAN conflict, as Single confirms.
                File.WriteAllText(TestHosts.Local("127.0.0.3", dataDisk), "data");
                Assert.True(manager.ValidatePlannedSystem(context, out errors), errors);
                san = context.Conflicts.Single();
                FcAdapter adapter = manager.GetPlannedFcAdapter(san);
                // Proposing the adapter marked Deleted resolves the conflict by dropping the
                // adapter instead of connecting it.
                adapter.Status = DeviceStatus.Deleted;
                san.ProposedValue = adapter;
                Assert.True(manager.FixupPlannedSystem(context, out errors), errors);
                Assert.True(manager.ValidatePlannedSystem(context, out errors), errors);
                Assert.Null(context.Conflicts);
                Assert.True(manager.AdjustImportedStorage(context, out errors), errors);
                Assert.True(manager.ImportSystem(context, out errors), errors);
                // Registered in place, the main disk stays in the export's Virtual Hard Disks
                // folder.
                Assert.Contains(@"C:\" + this.folder + @"\Database\Virtual Hard Disks\Database.vhdx", manager.GetVMDiskImages(context.PlannedSystemId).Select(d => d.Connection));
            }
        }

        [Fact]
        public void ImportOfAMissingDefinitionFails()
        {
            // For a definition path with no file, GetVMDefinition gives null,
            // ImportSystemDefinition fails with a message, and validation then fails as well.
            using (var manager = new HyperVManager("127.0.0.3", null, null))
            {
                string errors;
                Assert.Null(manager.GetVMDefinition(@"C:\" + this.folder + @"\none.xml"));
                var context = new VMImportContext { Manager = manager, DefinitionFile = @"C:\" + this.folder + @"\none.xml" };
                Assert.False(manager.ImportSystemDefinition(context, out errors));
                Assert.False(string.IsNullOrEmpty(errors));
                Assert.False(manager.ValidatePlannedSystem(context, out errors));
            }
        }

        [Fact]
        public void ExportFolderIsImportedWithANewIdButNotTwiceInPlaceNorCopiedOverADisk()
        {
            // ImportVM runs the whole import from an export folder and reports failures in the
            // context's Errors. Of three attempts only the new-id import may add a machine, which
            // the count taken first checks.
            using (var manager = new HyperVManager("127.0.0.4", null, null))
            {
                string file;
                GuestInfo guest = Export(manager, "127.0.0.4", "Web Server", out file);
                string location = @"C:\" + this.folder + @"\Web Server\";
                int before = manager.GetGuest().Count;

                var inPlace = new VMImportContext { Manager = manager, Location = location };
                // An in-place import that keeps the exported id is refused with a message.
                Assert.False(manager.ImportVM(inPlace));
                Assert.False(string.IsNullOrEmpty(inPlace.Errors));

                // With a new id the in-place import succeeds, and its disk stays in the export
                // folder.
                Assert.True(manager.ImportVM(new VMImportContext { Manager = manager, Location = location, CreateNewId = true }));
                // The original's disk is in the host's default disk folder, where a copy would go.
                var copy = new VMImportContext { Manager = manager, Location = location, CreateNewId = true, CreateDuplicateCopy = true };
                Assert.False(manager.ImportVM(copy));
                // Only a fragment of the message is matched: the relative disk path followed by
                // "already exists".
                Assert.Contains(@"Virtual Hard Disks\Web Server.vhdx already exists", copy.Errors);
                GuestInfo imported = manager.GetGuest().Single(g => g.Name == "Web Server" && g.Id != guest.Id);
                Assert.Equal(before + 1, manager.GetGuest().Count);
                // location ends with a backslash, so appending the relative path gives the disk
                // path inside the export.
                Assert.Equal(location + @"Virtual Hard Disks\Web Server.vhdx", manager.GetVMDiskImages(imported.Id).Single().Connection);
            }
        }

        [Fact]
        public void MigrationSettingsAndNetworksAreSavedOnTheHost()
        {
            // Settings travel as a Hashtable of property names to values, and an empty table is
            // rejected. A read fills in the values of the names it is given, which is why they are
            // entered with null first. The storage limit reads 2 although only the system limit
            // was set to 5.
            using (var manager = new HyperVManager("127.0.0.5", null, null))
            {
                string errors;
                Assert.False(manager.SetMigrationServiceSetting(new Hashtable(), out errors));
                Assert.True(manager.SetMigrationServiceSetting(new Hashtable { { HyperVManager.MaximumActiveVirtualSystemMigrationProperty, 5U } }, out errors), errors);
                var settings = new Hashtable { { HyperVManager.MaximumActiveVirtualSystemMigrationProperty, null }, { HyperVManager.MaximumActiveStorageMigrationProperty, null } };
                Assert.True(manager.GetMigrationServiceSetting(settings));
                Assert.Equal(5U, settings[HyperVManager.MaximumActiveVirtualSystemMigrationProperty]);
                Assert.Equal(2U, settings[HyperVManager.MaximumActiveStorageMigrationProperty]);

                MigrationNetworkSetting seeded = manager.GetMigrationNetworkSettings().Single();
                Assert.Equal("192.168.10.0/24", seeded.ToString());
                seeded.Metric = 3;
                // Status flags choose what Set does with each setting: Modified updates it, Added
                // creates it, Deleted removes it. |= keeps any flags already set.
                seeded.Status |= DeviceStatus.Modified;
                var added = new MigrationNetworkSetting { SubnetNumber = "10.1.0.0", PrefixLength = 16, Tags = new[] { MigrationNetworkSetting.ManagedUserManagedNetworksTag }, Status = DeviceStatus.Added };
                // An empty collection is rejected.
                Assert.False(manager.SetMigrationNetworkSettings(new ReadOnlyCollection<MigrationNetworkSetting>(new MigrationNetworkSetting[0]), out errors));
                Assert.True(manager.SetMigrationNetworkSettings(new ReadOnlyCollection<MigrationNetworkSetting>(new[] { seeded, added }), out errors), errors);
                var networks = manager.GetMigrationNetworkSettings();
                // Both lists are compared sorted, so the order the host returns does not matter.
                Assert.Equal(new[] { "10.1.0.0/16", "192.168.10.0/24" }, networks.Select(n => n.ToString()).OrderBy(n => n));
                Assert.Equal(3, networks.Single(n => n.SubnetNumber == "192.168.10.0").Metric);

                MigrationNetworkSetting removed = networks.Single(n => n.SubnetNumber == "192.168.10.0");
                removed.Status |= DeviceStatus.Deleted;
                Assert.True(manager.SetMigrationNetworkSettings(new ReadOnlyCollection<MigrationNetworkSetting>(new[] { removed }), out errors), errors);
                Assert.Equal("10.1.0.0/16", manager.GetMigrationNetworkSettings().Single().ToString());
            }
        }

        /// <summary>
        /// Builds a migration context for one guest and gives it a BackgroundWorker that reports
        /// progress. Worker is set through a cast to IBackgroundJobTracker.
        /// </summary>
        private static MigrationContext Migration(GuestInfo source, MigrationType type, HyperVManager target)
        {
            var context = new MigrationContext { Source = source, MigrationType = type, TargetManager = target };
            ((IBackgroundJobTracker)context).Worker = new BackgroundWorker { WorkerReportsProgress = true };
            return context;
        }

        [Fact]
        public void MachinesMigrateToTheSecondHostWithTheirStorage()
        {
            using (var manager = new HyperVManager("127.0.0.6", null, null))
            using (var target = new HyperVManager("127.0.0.7", null, null))
            {
                string errors;
                GuestInfo saved = manager.GetGuest().First(g => g.Name == "Database");
                var context = Migration(saved, MigrationType.VirtualSystem, target);
                Assert.True(target.SetMigrationServiceSetting(new Hashtable { { HyperVManager.AllowInboundVirtualSystemMigrationProperty, false } }, out errors), errors);
                Assert.False(manager.MigrateSystem(context, out errors));
                Assert.False(string.IsNullOrEmpty(errors));
                Assert.True(target.SetMigrationServiceSetting(new Hashtable { { HyperVManager.AllowInboundVirtualSystemMigrationProperty, true } }, out errors), errors);

                // Its disks are not on the second host: the migration stops at the conflicts.
                Assert.False(manager.MigrateSystem(context, out errors));
                Assert.Equal(2, context.Conflicts.Length);
                Assert.All(context.Conflicts, c => Assert.Equal(CompatibilityErrorId.VirtualDiskResourceIsMissing, c.Id));
                // The failed Database attempt reports saved state among its conflicts, and
                // clearing the error state removes the planned system, so the target never lists
                // the machine.
                Assert.True(manager.HasSavedStateInConflicts(context));
                Assert.True(manager.ClearMigrationErrorState(context, out errors), errors);
                Assert.Null(context.PlannedSystemId);
                Assert.DoesNotContain(target.GetGuest(), g => g.Id == saved.Id);

                GuestInfo agent = manager.GetGuest().First(g => g.Name == "Build Agent");
                GuestHardDiskDrive disk = manager.GetVMDiskImages(agent.Id).Single();
                // These contents are written on the source so the test can check they arrive at
                // the target's new path.
                File.WriteAllText(TestHosts.Local("127.0.0.6", disk.Connection), "agent");
                context = Migration(agent, MigrationType.VirtualSystemAndStorage, target);
                // The single disk moves from its Path to NewPath, the test folder on the target,
                // and keeps its file name.
                context.ItemsToMove = new[] { new MigrationItem { Type = MigrationItemType.VHD, SourceObject = disk, Path = @"D:\Hyper-V\Virtual Hard Disks", NewPath = @"C:\" + this.folder } };
                Assert.True(manager.MigrateSystem(context, out errors), errors);
                // After success the machine is gone from the source, and its disk file no longer
                // exists there.
                Assert.DoesNotContain(manager.GetGuest(), g => g.Id == agent.Id);
                Assert.Equal(@"C:\" + this.folder + @"\Build Agent.vhdx", target.GetVMDiskImages(agent.Id).Single().Connection);
                Assert.Equal("agent", File.ReadAllText(TestHosts.Local("127.0.0.7", @"C:\" + this.folder + @"\Build Agent.vhdx")));
                Assert.False(File.Exists(TestHosts.Local("127.0.0.6", disk.Connection)));
            }
        }
    }
}

namespace LanreNo.Commander.Tests
{
    using System.Collections.Generic;
    using System.Drawing.Design;
    using System.Reflection;
    using System.Windows.Forms;
    using System.Windows.Forms.Design;
    using LanreNo.Commander.Dialogs;
    using LanreNo.Commander.Wizards.ImportGuest;
    using RalnoTor.UIExtensions.Wizards;

    /// <summary>
    /// The import wizard, the simple import dialog and the migration network dialog, run through
    /// their own handlers on hosts of their own (127.0.0.x).
    /// </summary>
    [Collection("UI")]
    public class ImportScreensTests
    {
        /// <summary>
        /// A fresh folder for each test, as in the first class, keeps exports apart.
        /// </summary>
        private readonly string folder = "Screens" + Guid.NewGuid().ToString("N");

        /// <summary>
        /// Searches the whole control tree by designer name. Single fails the test if the name is
        /// missing or repeated.
        /// </summary>
        private static T Find<T>(Control root, string name) where T : Control
        {
            return (T)root.Controls.Find(name, true).Single();
        }

        /// <summary>
        /// Takes the user's place for the wizard and the property grid editors. Errors are recorded
        /// instead of shown, GetService returns this object as the editor service, and
        /// DropDownControl picks Choice on the conflict selector at once instead of opening a
        /// drop-down. PropertyDescriptor, Instance and Choice must be set before an editor runs.
        /// </summary>
        private sealed class RecordingUIService : IWizardUIService, IServiceProvider, IWindowsFormsEditorService, ITypeDescriptorContext
        {
            public readonly List<string> Errors = new List<string>();
            public int Choice;
            public PropertyDescriptor PropertyDescriptor { get; set; }
            public object Instance { get; set; }
            public Cursor Cursor { get; set; }
            public IContainer Container { get { return null; } }
            public void ShowError(string message) { Errors.Add(message); }
            public DialogResult ShowDialog(IWin32Window owner, Form dialog) { return dialog.ShowDialog(); }
            public object GetService(Type serviceType) { return serviceType == typeof(IWindowsFormsEditorService) ? this : null; }
            /// <summary>
            /// The cast assumes every drop-down opened here is a ConflictUISelector.
            /// </summary>
            public void DropDownControl(Control control) { ((ConflictUISelector)control).Choose(this.Choice); }
            public void CloseDropDown() { }
            public DialogResult ShowDialog(Form dialog) { return dialog.ShowDialog(); }
            public void OnComponentChanged() { }
            public bool OnComponentChanging() { return true; }
        }

        [Fact]
        public void WizardPlacesTheDisksFixesTheConflictsAndImports()
        {
            // The exported definition is changed to 16 processors. Finishing with the conflict
            // still open must show one error and keep the wizard running, and choosing the second
            // proposed value, 2, lets the import finish.
            const string host = "127.0.0.8";
            using (var manager = new HyperVManager(host, null, null))
            {
                GuestInfo guest = manager.GetGuest().First(g => g.Name == "Build Agent");
                File.WriteAllText(TestHosts.Local(host, manager.GetVMDiskImages(guest.Id).Single().Connection), "agent");
                Assert.True(manager.ExportGuestV3(guest, @"C:\" + this.folder));
                string file = @"C:\" + this.folder + @"\Build Agent\Virtual Machines\" + guest.Id + ".xml";
                XElement saved = XElement.Load(TestHosts.Local(host, file));
                saved.Elements("INSTANCE").Single(i => (string)i.Attribute("CLASSNAME") == "Msvm_ProcessorSettingData")
                    .Elements().Single(p => (string)p.Attribute("NAME") == "VirtualQuantity").Element("VALUE").Value = "16";
                saved.Save(TestHosts.Local(host, file));

                // Prepare reads the definition and proposes the machine's export folder as
                // Location, with no errors.
                VMImportContext context = ImportCommand.Prepare(manager, file);
                Assert.Null(context.Errors);
                Assert.Equal(@"C:\" + this.folder + @"\Build Agent", context.Location);
                var ui = new RecordingUIService();
                var definition = new WizardDefinition { Finish = ImportManager.Import, Cancel = ImportManager.CancelImport };
                var destination = new ChooseDestination();
                var conflicts = new ResolveConflicts();
                using (var wizard = new Wizard(definition, destination, conflicts) { TransientData = context, UIService = ui })
                {
                    wizard.MoveNext();
                    // Choosing different locations enables paths for each item. The grid's object
                    // exposes them as properties, which are set here through their descriptor the
                    // way the grid sets them.
                    Find<RadioButton>(destination, "rbutStoreInDifferentLocations").Checked = true;
                    object locations = Find<PropertyGrid>(destination, "pgLocations").SelectedObject;
                    PropertyDescriptor disks = TypeDescriptor.GetConverter(locations).GetProperties(locations)["Virtual Hard Disks"];
                    disks.SetValue(locations, @"C:\" + this.folder + @"\Imported");
                    TestHosts.Local(host, @"C:\" + this.folder + @"\Imported\x");

                    // Moving on to the conflicts page shows no error, even though a processor
                    // conflict is open.
                    wizard.MoveNext();
                    Assert.Empty(ui.Errors);

                    // Finishing with the conflict left as it is keeps the wizard on the page.
                    wizard.FinishWizard();
                    Assert.Single(ui.Errors);
                    Assert.NotEqual(DialogResult.OK, wizard.DialogResult);
                    ui.Errors.Clear();
                    // The conflicts grid shows one property for each open conflict, and Single
                    // confirms there is one. Its value reads 16, the edited count.
                    object shim = Find<PropertyGrid>(conflicts, "pgConflicts").SelectedObject;
                    ui.PropertyDescriptor = TypeDescriptor.GetConverter(shim).GetProperties(shim).Cast<PropertyDescriptor>().Single();
                    ui.Instance = shim;
                    Assert.Equal("16", ui.PropertyDescriptor.GetValue(shim));
                    // Choice 1 picks the second entry of the selector. EditValue runs the editor
                    // through the recording service, and its result is written back through the
                    // descriptor, so the value turns from 16 to 2.
                    ui.Choice = 1;
                    var editor = (UITypeEditor)ui.PropertyDescriptor.GetEditor(typeof(UITypeEditor));
                    ui.PropertyDescriptor.SetValue(shim, editor.EditValue(ui, ui, ui.PropertyDescriptor.GetValue(shim)));
                    Assert.Equal("2", ui.PropertyDescriptor.GetValue(shim));

                    wizard.FinishWizard();
                    Assert.Empty(ui.Errors);
                    Assert.Equal(DialogResult.OK, wizard.DialogResult);
                }
                // The wizard imported a copy with a new id, and its disk sits at the Imported path
                // chosen on the first page.
                GuestInfo copy = manager.GetGuest().Single(g => g.Id == context.PlannedSystemId);
                Assert.Equal(@"C:\" + this.folder + @"\Imported\Build Agent.vhdx", manager.GetVMDiskImages(copy.Id).Single().Connection);

                // A wizard cancelled removes what the definition planned.
                context = ImportCommand.Prepare(manager, file);
                // The wizard needs no pages here because only the cancel handler is called on it.
                using (var wizard = new Wizard(definition) { TransientData = context })
                {
                    ImportManager.CancelImport(wizard);
                }
                Assert.Null(context.PlannedSystemId);
            }
        }

        [Fact]
        public void FileThatIsNoDefinitionEndsInAnError()
        {
            const string host = "127.0.12.1";
            using (var manager = new HyperVManager(host, null, null))
            {
                // A well-formed XML file that is no definition and a malformed one must both come
                // back from Prepare with errors instead of throwing.
                foreach (string text in new[] { "<notes/>", "<notes>" })
                {
                    File.WriteAllText(TestHosts.Local(host, @"C:\" + this.folder + @"\notes.xml"), text);
                    Assert.False(string.IsNullOrEmpty(ImportCommand.Prepare(manager, @"C:\" + this.folder + @"\notes.xml").Errors));
                }
            }
        }

        [Fact]
        public void ExportFolderIsImportedThroughTheSimpleDialog()
        {
            // ImportCommand.Import reads the dialog's fields. The export root is rejected, while
            // the machine folder with copy and duplicate checked adds a second Database. A later
            // move of the same folder is rejected.
            const string host = "127.0.0.9";
            using (var manager = new HyperVManager(host, null, null))
            using (var dialog = new ImportGuestDlg { Manager = manager })
            {
                GuestInfo guest = manager.GetGuest().First(g => g.Name == "Database");
                Assert.True(manager.ExportGuestV3(guest, @"C:\" + this.folder));
                Find<TextBox>(dialog, "txtPath").Text = @"C:\" + this.folder;
                string errors;
                Assert.False(ImportCommand.Import(manager, dialog, out errors));
                Assert.False(string.IsNullOrEmpty(errors));

                Find<TextBox>(dialog, "txtPath").Text = @"C:\" + this.folder + @"\Database";
                Find<RadioButton>(dialog, "rbutCopy").Checked = true;
                Find<CheckBox>(dialog, "cbxDuplicate").Checked = true;
                Assert.True(ImportCommand.Import(manager, dialog, out errors), errors);
                Assert.Equal(2, manager.GetGuest().Count(g => g.Name == "Database"));

                Find<RadioButton>(dialog, "rbutMove").Checked = true;
                Assert.False(ImportCommand.Import(manager, dialog, out errors));
                Assert.False(string.IsNullOrEmpty(errors));
            }
        }

        [Fact]
        public void MigrationNetworksAreAddedAndChangedThroughTheDialog()
        {
            using (var manager = new HyperVManager("127.0.0.10", null, null))
            {
                // OnAccept is private, so reflection calls it the way the OK button's Click
                // handler would.
                MethodInfo accept = typeof(EditIPAddressDlg).GetMethod("OnAccept", BindingFlags.NonPublic | BindingFlags.Instance);
                string errors;
                using (var dialog = new EditIPAddressDlg())
                {
                    Find<TextBox>(dialog, "txtAddress").Text = "10.2.0.0/33";
                    accept.Invoke(dialog, new object[] { null, EventArgs.Empty });
                    // A prefix length of 33 is rejected: DialogResult stays None and Settings
                    // stays null. /16 is then accepted.
                    Assert.Equal(DialogResult.None, dialog.DialogResult);
                    Assert.Null(dialog.Settings);

                    Find<TextBox>(dialog, "txtAddress").Text = "10.2.0.0/16";
                    accept.Invoke(dialog, new object[] { null, EventArgs.Empty });
                    Assert.Equal(DialogResult.OK, dialog.DialogResult);
                    // Save with null as the existing setting adds the new network.
                    Assert.True(MigrationNetworkCommand.Save(manager, null, dialog.Settings, out errors), errors);
                }

                MigrationNetworkSetting seeded = manager.GetMigrationNetworkSettings().Single(n => n.SubnetNumber == "192.168.10.0");
                using (var dialog = new EditIPAddressDlg { Settings = seeded })
                {
                    Find<TextBox>(dialog, "txtAddress").Text = "192.168.20.0/24";
                    accept.Invoke(dialog, new object[] { null, EventArgs.Empty });
                    Assert.True(MigrationNetworkCommand.Save(manager, seeded, dialog.Settings, out errors), errors);
                }
                Assert.Equal(new[] { "10.2.0.0/16", "192.168.20.0/24" }, manager.GetMigrationNetworkSettings().Select(n => n.ToString()).OrderBy(n => n));
            }
        }
    }
}
