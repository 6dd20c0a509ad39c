/*
 * Exercises the virtual switch, port, extension, resource pool, Fibre Channel SAN and host
 * address-range model, first through the model classes and then through the Network Manager and
 * Storage Manager dialogs. Model tests build or change objects, mark them with DeviceStatus flags,
 * commit them with SetVirtualNetworks or a pool manager's ApplyChanges, and read them back to
 * check what the host kept. Dialog tests fill in the views' controls by name, apply or press OK,
 * then open a fresh dialog on the same host to see the change. Names carry a per-test prefix so
 * each test can find and remove only its own objects.
 */
using System;
using System.Collections;
using System.Linq;
using System.Windows.Forms;
using LanreNo.Commander.Dialogs;
using LanreNo.Commander.ManagementObjectModel;
using Xunit;

namespace LanreNo.Commander.Tests
{
    /// <summary>
    /// Switches, ports, extensions, pools, SANs and the host's address ranges through the model,
    /// against the host stand-in. Each test works on switches of its own.
    /// </summary>
    public class VirtualNetworkTests
    {
        /// <summary>
        /// xUnit builds a new instance of the class for every test, so each test gets a manager of
        /// its own on the host named ".".
        /// </summary>
        private readonly HyperVManager manager = new HyperVManager(".", null, null);

        /// <summary>
        /// Builds a switch locally, commits it as a new network, then returns a copy read back by
        /// name, so callers see the host's state rather than the object they built.
        /// </summary>
        private VirtualNetwork Create(string name, VPortConnectionType type, bool hostConnection = false, ushort vlan = 0, bool sriov = false)
        {
            var network = new VirtualNetwork(this.manager) { Name = name, IOVPreferred = sriov };
            // Only an External binding gets a physical adapter, the first one the host lists; the
            // other connection types get none.
            SwitchEthernetPort external = type == VPortConnectionType.External ? this.manager.GetExternalEthernetPortAdapters()[0] : null;
            network.UpdateBindInfo(new VirtualNetwork.VirtualNetworkBindingInfo(name, type, hostConnection, vlan, external, null));
            // Added asks SetVirtualNetworks to create the switch; a network flagged both Added and
            // Existing is refused, as the last model test shows.
            network.Status = DeviceStatus.Added;
            string errors;
            // The error text is passed as the assertion message, so a failed commit reports why.
            Assert.True(this.manager.SetVirtualNetworks(new[] { network }, out errors), errors);
            return this.Find(name);
        }

        private VirtualNetwork Find(string name)
        {
            // SingleOrDefault gives null when no switch has the name and throws when two do, which
            // is why every test uses names of its own.
            return this.manager.GetVirtualNetworks(true).SingleOrDefault(n => n.Name == name);
        }

        /// <summary>
        /// Commits one network that has already been changed locally and fails the test with the
        /// host's error text.
        /// </summary>
        private void Apply(VirtualNetwork network)
        {
            string errors;
            Assert.True(this.manager.SetVirtualNetworks(new[] { network }, out errors), errors);
        }

        [Fact]
        public void ListsSwitchesWithTheirPortsAndTheHostsEnabledCards()
        {
            // The host comes with a switch named External Switch that has one port bound to a
            // physical card and one connected to a virtual machine.
            VirtualNetwork external = this.Find("External Switch");
            Assert.Contains(external.Ports, p => p.ConnectionType == VPortConnectionType.External && p.ConnectionEndPoint == "Intel(R) 82574L Gigabit Network Connection");
            Assert.Contains(external.Ports, p => p.ConnectionType == VPortConnectionType.PrivateSynthetic && p.ConnectionEndPoint == "Web Server");
            // GetVirtualNetworkPorts reports success as a bool.
            Assert.True(this.manager.GetVirtualNetworkPorts(external));
            // Both lists are sorted, so the check does not depend on the order in which the host
            // lists its adapters.
            Assert.Equal(new[] { "Broadcom NetXtreme Gigabit Ethernet", "Intel(R) 82574L Gigabit Network Connection" },
                this.manager.GetExternalEthernetPortAdapters().Select(p => p.Name).OrderBy(n => n));
        }

        [Fact]
        public void CreatesExternalInternalAndPrivateSwitchesAndRemovesThem()
        {
            // SR-IOV is requested only for the external switch, and VLAN 5 only for the internal
            // one; the private switch keeps VLAN 0.
            VirtualNetworkBindingInfoCheck(this.Create("T External", VPortConnectionType.External, sriov: true), VPortConnectionType.External, 0);
            VirtualNetworkBindingInfoCheck(this.Create("T Internal", VPortConnectionType.Internal, vlan: 5), VPortConnectionType.Internal, 5);
            VirtualNetworkBindingInfoCheck(this.Create("T Private", VPortConnectionType.None), VPortConnectionType.None, 0);
            // Reading the switch back again confirms that the SR-IOV preference was stored and not
            // just kept on the local object.
            Assert.True(this.Find("T External").IOVPreferred);

            // Ordinal StartsWith selects only this test's switches, so the predefined switches are
            // left alone.
            var removed = this.manager.GetVirtualNetworks(false).Where(n => n.Name.StartsWith("T ", StringComparison.Ordinal)).ToList();
            // OR-ing in Deleted keeps the flags the switches already carry.
            removed.ForEach(n => n.Status |= DeviceStatus.Deleted);
            string errors;
            Assert.True(this.manager.SetVirtualNetworks(removed, out errors), errors);
            Assert.DoesNotContain(this.manager.GetVirtualNetworks(false), n => n.Name.StartsWith("T ", StringComparison.Ordinal));
        }

        /// <summary>
        /// Compares the connection type and VLAN that the host stored against the values requested.
        /// </summary>
        private static void VirtualNetworkBindingInfoCheck(VirtualNetwork network, VPortConnectionType type, ushort vlan)
        {
            Assert.Equal(type, network.GetBindingInfo().ConnectionType);
            Assert.Equal(vlan, network.GetBindingInfo().VlanId);
        }

        [Fact]
        public void ChangesNameNotesBindingHostSharingAndVlan()
        {
            // Starts as a private switch and is changed into an external switch shared with the
            // host in one commit.
            VirtualNetwork network = this.Create("C Private", VPortConnectionType.None);
            network.Name = "C Shared";
            network.Notes = "Shared with the host";
            // A host port named after the switch is added, to go with AllowHostConnection being
            // set to true in the binding below.
            network.AddPort(network.CreateHostPort(network.Name));
            // Index 1 of the adapter list is expected to be the Broadcom card, as the last
            // assertion of this test checks.
            network.UpdateBindInfo(new VirtualNetwork.VirtualNetworkBindingInfo(network.Name, VPortConnectionType.External, true, 7, this.manager.GetExternalEthernetPortAdapters()[1], null));
            this.Apply(network);

            VirtualNetwork again = this.Find("C Shared");
            Assert.Equal("Shared with the host", again.Notes);
            VirtualNetwork.VirtualNetworkBindingInfo binding = again.GetBindingInfo();
            Assert.Equal(VPortConnectionType.External, binding.ConnectionType);
            Assert.True(binding.AllowHostConnection);
            Assert.Equal(7, binding.VlanId);
            Assert.Equal("Broadcom NetXtreme Gigabit Ethernet", binding.ExternalInterface.Name);
        }

        [Fact]
        public void AddsAndRemovesHostPortsAndChangesTheirVlanAndAcls()
        {
            // An internal switch is created with a host port named after the switch itself, so
            // adding P Extra leaves two ports.
            VirtualNetwork network = this.Create("P Internal", VPortConnectionType.Internal, vlan: 3);
            network.AddPort(network.CreateHostPort("P Extra"));
            this.Apply(network);
            Assert.Equal(new[] { "P Extra", "P Internal" }, this.Find("P Internal").Ports.Select(p => p.Name).OrderBy(n => n));

            // The switch is read back again so that the port objects being edited are the ones the
            // host now holds.
            network = this.Find("P Internal");
            // A copy of the port is edited and handed to UpdatePort, rather than editing the port
            // that sits in the switch's list.
            VirtualSwitchPort port = network.Ports.Single(p => p.Name == "P Internal").DeepClone();
            port.AclSettingsData = new[] { new PortAclSettingsData { Name = "Deny peer", AclType = AclType.IPv4, Action = AclAction.Deny, Applicability = AclApplicability.Remote, Direction = AclDirection.Incoming, RemoteAddress = "10.0.0.5", RemoteAddressPrefixLength = 32, Status = DeviceStatus.Added } };
            network.UpdatePort(port);
            // Keeps the existing internal interfaces while moving the VLAN from 3 to 9 and turning
            // host connection off.
            network.UpdateBindInfo(new VirtualNetwork.VirtualNetworkBindingInfo(network.Name, VPortConnectionType.Internal, false, 9, null, network.GetBindingInfo().InternalInterfaces));
            network.RemovePort(network.Ports.Single(p => p.Name == "P Extra"));
            this.Apply(network);
            // Single holds only if removing P Extra took effect, leaving only the port named after
            // the switch.
            VirtualSwitchPort changed = this.Find("P Internal").Ports.Single();
            // The remaining port now carries the switch's VLAN, 9.
            Assert.Equal(9, changed.VLanId);
            Assert.Equal(new[] { "Deny peer 10.0.0.5/32 Deny Incoming" }, changed.AclSettingsData.Select(a => a.Name + " " + a.RemoteAddress + "/" + a.RemoteAddressPrefixLength + " " + a.Action + " " + a.Direction));
            // Removing a port that does not belong to the switch throws instead of being ignored.
            Assert.Throws<ArgumentException>(() => network.RemovePort(new VirtualSwitchPort()));
        }

        [Fact]
        public void EnablesAndDisablesAnExtension()
        {
            VirtualNetwork network = this.Create("E Private", VPortConnectionType.None);
            // The new switch is expected to have exactly one Capture extension and one Filter
            // extension.
            VirtualSwitchExtension capture = network.Extensions.Single(e => e.ExtensionType == ExtensionType.Capture);
            capture.EnabledState = EnabledState.Disabled;
            // The network is flagged Modified by hand alongside the extension's state change
            // before the commit.
            network.Status |= DeviceStatus.Modified;
            this.Apply(network);
            Assert.Equal(EnabledState.Disabled, this.Find("E Private").Extensions.Single(e => e.ExtensionType == ExtensionType.Capture).EnabledState);
            // The Filter extension is still enabled, so only the changed extension was affected.
            Assert.Equal(EnabledState.Enabled, this.Find("E Private").Extensions.Single(e => e.ExtensionType == ExtensionType.Filter).EnabledState);
        }

        [Fact]
        public void CreatesChangesMovesAndDeletesNetworkPools()
        {
            // Pool changes go through a VirtualNetworkManager, which gathers adds, edits and
            // removals until ApplyChanges commits them.
            VirtualNetwork network = this.Create("N Private", VPortConnectionType.None);
            var pools = new VirtualNetworkManager(this.manager);
            NetworkResourcePool parent = pools.AddResourcePool("N Parent");
            // The parent pool holds the switch itself.
            parent.Resources = new[] { network.Path };
            pools.AddResourcePool("N Child");
            string errors;
            Assert.True(pools.ApplyChanges(out errors), errors);
            // A switch that belongs to a pool cannot be removed.
            Assert.False(pools.CanRemoveVirtualNetwork(pools.GetVirtualNetworks(DeviceStatus.Existing, DeviceStatus.Unknown).Single(n => n.Name == "N Private")));

            // After a commit the pools are looked up again, since the objects gathered before may
            // not match what the host now holds.
            parent = pools.GetResourcePools(DeviceStatus.Existing, DeviceStatus.Unknown).Single(p => p.Name == "N Parent");
            NetworkResourcePool child = pools.GetResourcePools(DeviceStatus.Existing, DeviceStatus.Unknown).Single(p => p.Name == "N Child");
            child.Name = "N Moved";
            // AdjustPoolGraph is called with the new parent path before the child's Parent is set
            // to that path.
            pools.AdjustPoolGraph(child, parent.Path);
            child.Parent = parent.Path;
            child.Resources = new[] { network.Path };
            Assert.True(pools.ApplyChanges(out errors), errors);
            child = pools.GetResourcePools(DeviceStatus.Existing, DeviceStatus.Unknown).Single(p => p.Name == "N Moved");
            Assert.Equal(parent.Path, child.Parent);
            Assert.Equal(new[] { network.Path }, child.Resources);
            // The parent is now expected to have a current child.
            Assert.True(pools.PoolHasCurrentChildren(pools.GetPool(parent.Path)));

            // Only the parent is removed, yet the check below expects no N pool to remain, the
            // moved child included.
            pools.RemoveResourcePool(pools.GetPool(parent.Path));
            Assert.True(pools.ApplyChanges(out errors), errors);
            Assert.DoesNotContain(pools.GetResourcePools(DeviceStatus.Unknown, DeviceStatus.Unknown), p => p.Name.StartsWith("N ", StringComparison.Ordinal));
            // A null pool list throws rather than returning false.
            Assert.Throws<ArgumentNullException>(() => this.manager.SetPools<NetworkResourcePool>(null, out errors));
        }

        [Fact]
        public void CreatesChangesAndDeletesFibreChannelSans()
        {
            // The host has exactly one HBA port, and its WWPN is checked as stored, as plain hex
            // digits without separators.
            FcPort hba = this.manager.GetHBAPorts().Single();
            Assert.Equal("10000000C9A1B2C3", hba.WWPN);
            var sans = new StoragePoolManager(this.manager);
            // AddSAN returns the new SAN, so its resources can be set directly to the HBA's path.
            sans.AddSAN("S Fabric").Resources = new[] { hba.Path };
            string errors;
            Assert.True(sans.ApplyChanges(out errors), errors);
            FcSAN san = sans.GetSANs().Single(s => s.Name == "S Fabric");
            Assert.Equal(new[] { hba.Path }, san.Resources);

            // The SAN is renamed in place; ApplyChanges picks the rename up without a status flag
            // being set here.
            san.Name = "S Renamed";
            Assert.True(sans.ApplyChanges(out errors), errors);
            sans.RemovePool(sans.GetSANs().Single(s => s.Name == "S Renamed"));
            Assert.True(sans.ApplyChanges(out errors), errors);
            Assert.DoesNotContain(sans.GetSANs(), s => s.Name.StartsWith("S ", StringComparison.Ordinal));
        }

        [Fact]
        public void GeneratesUnusedWwpnsFromTheHostsRange()
        {
            // GenerateWwpn fills the array in place, one new WWPN per slot, two here.
            var wwpns = new string[2];
            string error;
            Assert.True(this.manager.GenerateWwpn(wwpns, out error), error);
            // Both names start with the same hex prefix taken from the host's WWPN range, and the
            // next assertion requires them to differ.
            Assert.All(wwpns, w => Assert.StartsWith("C003FF4CFC2E", w));
            Assert.NotEqual(wwpns[0], wwpns[1]);
            // An empty array and a null array are refused with different exception types.
            Assert.Throws<ArgumentException>(() => this.manager.GenerateWwpn(new string[0], out error));
            Assert.Throws<ArgumentNullException>(() => this.manager.GenerateWwpn(null, out error));
        }

        [Fact]
        public void HostRefusesAMacOrWwpnRangeThatIsNotHexadecimal()
        {
            // A separate host is used so that refused settings cannot affect the tests on the
            // local manager.
            using (var host = new HyperVManager("127.0.14.2", null, null))
            {
                string error;
                // G is not a hex digit, so the minimum MAC is refused and the error text quotes
                // the rejected value.
                Assert.False(host.SetManagementServiceSetting(new Hashtable { { HyperVManager.MinimumMacAddressProperty, "00155D01GG00" } }, out error));
                Assert.Contains("00155D01GG00", error);
                Assert.False(host.SetManagementServiceSetting(new Hashtable { { HyperVManager.MinimumWWPNAddressProperty, "ZZ03FF4CFC2E1000" } }, out error));
                Assert.Contains("ZZ03FF4CFC2E1000", error);
                // Keys with empty values ask GetManagementServiceSetting to fill in the current
                // setting for each key.
                var settings = new Hashtable { { HyperVManager.MinimumMacAddressProperty, string.Empty }, { HyperVManager.MinimumWWPNAddressProperty, string.Empty } };
                host.GetManagementServiceSetting(settings);
                // Both minimums still hold their earlier values, so the refused writes changed
                // nothing.
                Assert.Equal(new object[] { "00155D010200", "C003FF4CFC2E0000" }, new[] { settings[HyperVManager.MinimumMacAddressProperty], settings[HyperVManager.MinimumWWPNAddressProperty] });
            }
        }

        [Fact]
        public void RefusesAnInvalidBindingOrNetworkList()
        {
            // An External binding given no external adapter but an internal interface list is
            // refused when it is built.
            Assert.Throws<ArgumentException>(() => new VirtualNetwork.VirtualNetworkBindingInfo("x", VPortConnectionType.External, false, 0, null, new[] { new SwitchEthernetPort() }));
            string errors;
            Assert.Throws<ArgumentNullException>(() => this.manager.SetVirtualNetworks(null, out errors));
            var existing = new VirtualNetwork(this.manager) { Name = "Existing" };
            existing.Status = DeviceStatus.Added | DeviceStatus.Existing;
            // A network flagged both Added and Existing is refused with false, not an exception.
            Assert.False(this.manager.SetVirtualNetworks(new[] { existing }, out errors));
        }
    }

    /// <summary>
    /// The Virtual Network Manager and the Storage Manager, driven through their views as the
    /// program shows them; each change is applied and seen again in a new manager.
    /// </summary>
    [Collection("UI")]
    public class VirtualNetworkManagerTests
    {
        /// <summary>
        /// Each test gets its own manager on the local host, as in the model tests.
        /// </summary>
        private readonly HyperVManager manager = new HyperVManager(".", null, null);
        /// <summary>
        /// The UI service is given a new form as its owner.
        /// </summary>
        private readonly UIService uiService = new UIService(new Form());

        /// <summary>
        /// Searches only the direct children of the parent, not nested ones, and a null name takes
        /// the first control of that type; First throws when nothing matches.
        /// </summary>
        private static T Find<T>(Control parent, string name = null) where T : Control
        {
            return parent.Controls.OfType<T>().First(c => name == null || c.Name == name);
        }

        [Fact]
        public void NetworkManagerCreatesASwitchAndAPoolHoldingIt()
        {
            using (var dialog = new NetworkManager(this.manager, this.uiService))
            {
                dialog.Show();
                // A predicate that is always true navigates to the first item of that type.
                dialog.NavigateToItem<NewVirtualNetworkItem>(i => true);
                Find<TextBox>(dialog.CurrentView, "txtName").Text = "M Internal";
                Find<RadioButton>(dialog.CurrentView, "rbutInternal").Checked = true;
                // Adding the switch moves the dialog to the new switch's own view, which the next
                // assertion checks.
                Find<Button>(dialog.CurrentView, "butAdd").PerformClick();
                Assert.IsType<VirtualNetworkView>(dialog.CurrentView);
                // A switch not yet created has no ports or extensions to edit, and SR-IOV can be
                // chosen only now, for an external connection.
                Assert.False(Find<Button>(dialog.CurrentView, "butPorts").Enabled);
                Assert.False(Find<Button>(dialog.CurrentView, "butExtensions").Enabled);
                // Picking External turns the SR-IOV box on, and the test then returns to Internal
                // so that the switch is created as internal.
                Find<RadioButton>(dialog.CurrentView, "rbutExternal").Checked = true;
                Assert.True(Find<CheckBox>(dialog.CurrentView, "cbxEnableSRIOV").Enabled);
                Find<RadioButton>(dialog.CurrentView, "rbutInternal").Checked = true;
                Assert.True(dialog.Apply());

                dialog.NavigateToItem<NewNetworkResourcePoolItem>(i => true);
                // The pool view's first text box and first button are the name field and the add
                // button.
                Find<TextBox>(dialog.CurrentView).Text = "M Pool";
                Find<Button>(dialog.CurrentView).PerformClick();
                ListView switches = Find<ListView>(dialog.CurrentView, "lvSwitches");
                // Checking the switch in the list puts it into the new pool.
                switches.Items.Cast<ListViewItem>().Single(i => i.Text == "M Internal").Checked = true;
                Assert.True(dialog.Apply());
            }
            // A second dialog reads everything back from the host, so only committed changes are
            // seen.
            using (var dialog = new NetworkManager(this.manager, this.uiService))
            {
                VirtualNetwork network = dialog.VirtualNetworkManager.GetVirtualNetworks(DeviceStatus.Existing, DeviceStatus.Unknown).Single(n => n.Name == "M Internal");
                Assert.Equal(VPortConnectionType.Internal, network.GetBindingInfo().ConnectionType);
                NetworkResourcePool pool = dialog.VirtualNetworkManager.GetResourcePools(DeviceStatus.Existing, DeviceStatus.Unknown).Single(p => p.Name == "M Pool");
                // The pool's resources hold the switch's path converted by
                // GetVirtualSwitchPathInV2NameSpace, not the path the switch itself reports.
                Assert.Equal(new[] { VirtualNetwork.GetVirtualSwitchPathInV2NameSpace(network.Path) }, pool.Resources);
                // The view's Remove shows CanNotDeleteVirtualSwitchFromPool when this is false.
                Assert.False(dialog.VirtualNetworkManager.CanRemoveVirtualNetwork(network));
            }
        }

        [Fact]
        public void NetworkManagerChangesTheMacRangeAConnectionsBindingsAndASwitchsPortsAndExtensions()
        {
            using (var dialog = new NetworkManager(this.manager, this.uiService))
            {
                dialog.Show();
                dialog.NavigateToItem<MacAddressRangeItem>(i => true);
                // The mask takes the address with dashes; the view later reports it as
                // 00155D0103FF with the dashes removed.
                Find<MaskedTextBox>(dialog.CurrentView, "mtxtMACMax").Text = "00-15-5D-01-03-FF";
                dialog.NavigateToItem<NetworkInterfaceItem>(i => i.Name == "Ethernet 2");
                // Checks the first entry in the interface's list of bindings.
                Find<CheckedListBox>(dialog.CurrentView).SetItemChecked(0, true);

                // The sub-dialogs below work on the same switch object the Network Manager holds,
                // so their edits are committed by the dialog's Apply further down.
                VirtualNetwork external = dialog.VirtualNetworkManager.GetVirtualNetworks(DeviceStatus.Existing, DeviceStatus.Unknown).Single(n => n.Name == "External Switch");
                using (var ports = new VirtualNetworkPortsDlg { UIService = this.uiService, VirtualNetwork = external })
                using (var extensions = new VirtualNetworkExtensionsDlg { VirtualNetwork = external })
                {
                    ports.Show();
                    // The port bound to the physical card is listed under the switch name followed
                    // by _External.
                    Assert.Contains(Find<ListView>(ports).Items.Cast<ListViewItem>(), i => i.Text == "External Switch_External");
                    extensions.Show();
                    // Checking Microsoft NDIS Capture and pressing the dialog's first button
                    // enables that extension on the shared switch object.
                    Find<ListView>(extensions).Items.Cast<ListViewItem>().Single(i => i.Text == "Microsoft NDIS Capture").Checked = true;
                    Find<Button>(extensions).PerformClick();
                }
                Assert.True(dialog.Apply());
            }
            using (var dialog = new NetworkManager(this.manager, this.uiService))
            {
                dialog.Show();
                dialog.NavigateToItem<MacAddressRangeItem>(i => true);
                Assert.Equal("00155D0103FF", ((MacAddressRangeView)dialog.CurrentView).NetworkManagerItem.MACMax);
                dialog.NavigateToItem<NetworkInterfaceItem>(i => i.Name == "Ethernet 2");
                Assert.True(Find<CheckedListBox>(dialog.CurrentView).GetItemChecked(0));
                Assert.Equal(EnabledState.Enabled, dialog.VirtualNetworkManager.GetVirtualNetworks(DeviceStatus.Existing, DeviceStatus.Unknown)
                    .Single(n => n.Name == "External Switch").Extensions.Single(e => e.Name == "Microsoft NDIS Capture").EnabledState);
            }
        }

        [Fact]
        public void OkKeepsAnAddedSwitchWithItsHostConnectionAndAnAddedPool()
        {
            // A separate host keeps the switch and pool created here out of the local host's
            // tests.
            using (var host = new HyperVManager("127.0.14.1", null, null))
            {
                using (var dialog = new NetworkManager(host, this.uiService))
                using (var storage = new StorageManager(host, this.uiService))
                {
                    dialog.Show();
                    dialog.NavigateToItem<NewVirtualNetworkItem>(i => true);
                    Find<TextBox>(dialog.CurrentView, "txtName").Text = "LabInternal";
                    Find<RadioButton>(dialog.CurrentView, "rbutInternal").Checked = true;
                    Find<Button>(dialog.CurrentView, "butAdd").PerformClick();
                    storage.Show();
                    storage.NavigateToItem<NewStorageResourcePoolItem>(i => true);
                    Find<TextBox>(storage.CurrentView, "txtName").Text = "EmptyPool";
                    Find<Button>(storage.CurrentView, "butAdd").PerformClick();
                    foreach (Form form in new Form[] { dialog, storage })
                    {
                        // The OK button is searched for among the buttons inside each form's
                        // panels; pressing it must both close the form with OK and commit the
                        // changes.
                        form.Controls.OfType<Panel>().SelectMany(p => p.Controls.OfType<Button>()).Single(b => b.Text == "OK").PerformClick();
                        Assert.Equal(DialogResult.OK, form.DialogResult);
                    }
                }
                using (var dialog = new NetworkManager(host, this.uiService))
                {
                    Assert.Contains(dialog.VirtualNetworkManager.GetVirtualNetworks(DeviceStatus.Existing, DeviceStatus.Unknown), n => n.Name == "LabInternal");
                    // An internal switch created with the dialog is expected to give the host an
                    // adapter named vEthernet (LabInternal).
                    Assert.True(dialog.CanNavigateToItem("vEthernet (LabInternal)"));
                    Assert.Contains(new StorageManager(host, this.uiService).StoragePoolManager.GetPools(), p => p.Name == "EmptyPool");
                }
            }
        }

        [Fact]
        public void StorageManagerCreatesASanAPoolAndChangesTheWorldWideNames()
        {
            using (var dialog = new StorageManager(this.manager, this.uiService))
            {
                dialog.Show();
                dialog.NavigateToItem<GlobalFcSettingsItem>(i => true);
                // The WWNN is typed with colons and is stored as 16 hex digits, C003FF0000FFFF01,
                // as the last assertion of this test checks.
                Find<MaskedTextBox>(dialog.CurrentView, "mtxtWWNN").Text = "C0:03:FF:00:00:FF:FF:01";
                dialog.NavigateToItem<NewFcSANItem>(i => true);
                Find<TextBox>(dialog.CurrentView).Text = "G Fabric";
                // Checks the first HBA in the list, which the later check expects to be the SAN's
                // only resource.
                Find<CheckedListBox>(dialog.CurrentView).SetItemChecked(0, true);
                Find<Button>(dialog.CurrentView).PerformClick();
                dialog.NavigateToItem<NewStorageResourcePoolItem>(i => true);
                Find<TextBox>(dialog.CurrentView, "txtName").Text = "G Disks";
                Find<Button>(dialog.CurrentView, "butAdd").PerformClick();
                // After the storage pool is added, the current view is expected to be an
                // FcSANView.
                Assert.IsType<FcSANView>(dialog.CurrentView);
                Assert.True(dialog.Apply());
            }
            using (var dialog = new StorageManager(this.manager, this.uiService))
            {
                Assert.Equal(new[] { this.manager.GetHBAPorts()[0].Path }, dialog.StoragePoolManager.GetSANs().Single(s => s.Name == "G Fabric").Resources);
                Assert.Contains(dialog.StoragePoolManager.GetPools(), p => p.Name == "G Disks");
                var settings = new Hashtable { { HyperVManager.CurrentWWNNAddressProperty, string.Empty } };
                this.manager.GetManagementServiceSetting(settings);
                // The new WWNN is read straight from the host's management settings rather than
                // from the dialog.
                Assert.Equal("C003FF0000FFFF01", settings[HyperVManager.CurrentWWNNAddressProperty]);
            }
        }
    }
}
