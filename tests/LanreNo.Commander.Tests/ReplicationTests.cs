/*
 * Tests Hyper-V Replica through HyperVManager instances that each open one host. The tests cover
 * enabling, reading and changing replication, initial replication by export and import,
 * statistics, suspend and resume, test, planned and unplanned failover, and reverse and extended
 * replication. They also cover the wizard, dialog and status parts that show these. Most tests
 * call Enable first, which makes the replica host accept any primary and removes replication that
 * earlier tests left on either side. Many manager calls report failure as false with a message in
 * an out string, which the tests pass to Assert as the failure text. Tests that need other layouts
 * open extra hosts of their own.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using LanreNo.Commander.Controls;
using LanreNo.Commander.Dialogs;
using LanreNo.Commander.ManagementObjectModel;
using LanreNo.Commander.Wizards.EnableReplication;
using RalnoTor.UIExtensions.Wizards;
using Xunit;

namespace LanreNo.Commander.Tests
{
    /// <summary>
    /// Hyper-V Replica between the local stand-in host (".") as primary and a second stand-in host
    /// as replica server (127.0.7.5, so that the machines replicated there stay out of the other
    /// tests' "localhost").
    /// </summary>
    [Collection("UI")]
    public class ReplicationTests : IDisposable
    {
        /// <summary>
        /// This is the replica server that every Enable call targets; its name goes into
        /// RecoveryConnection and is later compared with what settings and statistics report.
        /// </summary>
        private const string ReplicaServer = "127.0.7.5";

        /// <summary>
        /// xUnit builds these two managers for each test, and Dispose releases them.
        /// </summary>
        private readonly HyperVManager primary = new HyperVManager(".", null, null);
        private readonly HyperVManager replica = new HyperVManager(ReplicaServer, null, null);
        /// <summary>
        /// Receives the error text of the latest manager call made with an out argument, and each
        /// test reuses it.
        /// </summary>
        private string errors;

        public void Dispose()
        {
            this.primary.Dispose();
            this.replica.Dispose();
        }

        /// <summary>
        /// Makes a host a replica server that takes replication from any primary.
        /// </summary>
        private static void EnableReplicaServer(HyperVManager server)
        {
            string error;
            // The Hashtable names each replication service property to set together with its
            // value; if the call fails, error becomes the assert's message.
            Assert.True(server.SetReplicationServiceSetting(new Hashtable { { "RecoveryServerEnabled", true }, { "AllowedAuthenticationType", 1 }, { "HttpPort", 80 } }, out error), error);
            // A wildcard authorization entry is added only when none exists, so repeated calls do
            // not pile up duplicates.
            if (!server.GetReplicationAuthorizationSettings().Any(s => s.AllowedPrimaryServer == "*"))
            {
                // Status Added marks the entry as new; the settings test later uses Existing
                // combined with Modified or Deleted to change or remove a stored entry.
                var entry = new ReplicationAuthorizationSetting { AllowedPrimaryServer = "*", RecoveryTag = HyperVManager.DefaultReplicationSecurityTag, ReplicaStorageLocation = @"D:\Replica", Status = DeviceStatus.Added };
                Assert.True(server.SetReplicationAuthorizationSettings(new[] { entry }.ToList().AsReadOnly(), out error), error);
            }
        }

        /// <summary>
        /// Enables replication of a machine of the primary to the replica server, after removing
        /// any replication an earlier test left on either side.
        /// </summary>
        private static string Enable(HyperVManager primary, HyperVManager replica, string name, InitialReplicationMethod method, string exportLocation = null)
        {
            string error;
            EnableReplicaServer(replica);
            // Single throws when no guest or more than one guest has this name, so each name
            // passed here must be unique on the primary.
            string id = primary.GetGuest().Single(g => g.Name == name).Id;
            foreach (HyperVManager manager in new[] { primary, replica })
            {
                // The guest may not exist on the replica yet, so its settings are read only when
                // it does; replication in any mode other than None is removed before it is set up
                // again.
                ReplicationSettings current = manager.GetGuest().Any(g => g.Id == id) ? manager.GetReplicationSettings(id, false) : null;
                if (current != null && current.ReplicationMode != ReplicationMode.None)
                {
                    Assert.True(manager.RemoveReplication(id, false, out error), error);
                }
            }
            // A copy left running on the replica is turned off before replication is enabled
            // again.
            if (replica.GetGuest().Any(g => g.Id == id && g.State == GuestState.Running))
            {
                Assert.True(replica.ChangeGuestState(id, GuestState.Off, out error), error);
            }
            // Integrated authentication on port 80 matches the replica server setup above; the
            // RecoveryWindow of 4 is what the network replication test reads back before changing
            // it to 7.
            var settings = new ReplicationSettings
            {
                VirtualSystemId = id, VirtualSystemName = name, RecoveryConnection = ReplicaServer, RecoveryConnectionPort = 80,
                AuthenticationType = ReplicationAuthentication.Integrated, RecoveryWindow = 4, CompressData = true,
                InitialReplicationMethod = method, InitialReplicationExportLocation = exportLocation
            };
            Assert.True(primary.EnableReplication(settings, out error), error);
            // The returned id is used with both managers, since the same guest id identifies the
            // machine on the primary and on the replica.
            return id;
        }

        [Fact]
        public void ReplicaServerSettingsAndAuthorizationEntriesAreKept()
        {
            // Settings are written from a Hashtable of property names and values; reading takes a
            // Hashtable whose keys are the names with null values and fills in the values.
            Assert.True(this.replica.SetReplicationServiceSetting(new Hashtable { { "RecoveryServerEnabled", true }, { "HttpPort", 8080 } }, out this.errors), this.errors);
            var read = new Hashtable { { "RecoveryServerEnabled", null }, { "HttpPort", null } };
            Assert.True(this.replica.GetReplicationServiceSetting(read));
            Assert.Equal(true, read["RecoveryServerEnabled"]);
            // The port was written as an int but is read back as a ushort, so the expected value
            // is cast to match.
            Assert.Equal((ushort)8080, read["HttpPort"]);
            // Reading with no keys at all returns false.
            Assert.False(this.replica.GetReplicationServiceSetting(new Hashtable()));

            // The primary's full DNS name is the key of the authorization entry, and IsHostAllowed
            // checks the primary against the stored entries.
            string name = this.primary.GetFullDNSName();
            var entry = new ReplicationAuthorizationSetting { AllowedPrimaryServer = name, RecoveryTag = "Tag", ReplicaStorageLocation = @"D:\Replica", Status = DeviceStatus.Added };
            Assert.True(this.replica.SetReplicationAuthorizationSettings(new[] { entry }.ToList().AsReadOnly(), out this.errors), this.errors);
            ReplicationAuthorizationSetting stored = this.replica.GetReplicationAuthorizationSettings().Single(s => s.AllowedPrimaryServer == name);
            Assert.True(this.primary.IsHostAllowed(new[] { stored }.ToList().AsReadOnly()));

            stored.ReplicaStorageLocation = @"E:\Replica";
            // Existing combined with Modified updates the stored entry, and Existing combined with
            // Deleted further down removes it.
            stored.Status = DeviceStatus.Existing | DeviceStatus.Modified;
            Assert.True(this.replica.SetReplicationAuthorizationSettings(new[] { stored }.ToList().AsReadOnly(), out this.errors), this.errors);
            Assert.Equal(@"E:\Replica", this.replica.GetReplicationAuthorizationSettings().Single(s => s.AllowedPrimaryServer == name).ReplicaStorageLocation);

            stored.Status = DeviceStatus.Existing | DeviceStatus.Deleted;
            Assert.True(this.replica.SetReplicationAuthorizationSettings(new[] { stored }.ToList().AsReadOnly(), out this.errors), this.errors);
            Assert.DoesNotContain(this.replica.GetReplicationAuthorizationSettings(), s => s.AllowedPrimaryServer == name);
            // An empty list of entries makes the call return false.
            Assert.False(this.replica.SetReplicationAuthorizationSettings(new List<ReplicationAuthorizationSetting>().AsReadOnly(), out this.errors));
        }

        [Fact]
        public void ReplicationOverTheNetworkIsEnabledAndItsSettingsAreReadAndChanged()
        {
            // With online initial replication both sides reach Replicating, the replica is in
            // Recovery mode, and it already holds at least one recovery point.
            string id = Enable(this.primary, this.replica, "Database", InitialReplicationMethod.Online);
            Assert.Equal(ReplicationState.Replicating, this.primary.GetGuestReplicationState(id));
            Assert.Equal(ReplicationState.Replicating, this.replica.GetGuestReplicationState(id));
            ReplicationSettings settings = this.primary.GetReplicationSettings(id, false);
            Assert.Equal(ReplicationMode.Primary, settings.ReplicationMode);
            Assert.Equal(ReplicaServer, settings.RecoveryConnection);
            Assert.Equal(ReplicationMode.Recovery, this.replica.GetReplicationSettings(id, false).ReplicationMode);
            Assert.NotEmpty(this.replica.GetRecoveryPoints(id));

            // Changes go through a GuestDefinition with CanAcceptChanges set: a deep clone is
            // edited, assigned back to the property and saved, and then read again from the
            // manager.
            var guest = new GuestDefinition(this.primary, id, "Database") { CanAcceptChanges = true };
            ReplicationSettings changed = guest.ReplicationSettings.DeepClone();
            Assert.Equal((ushort)4, changed.RecoveryWindow);
            changed.RecoveryWindow = 7;
            guest.ReplicationSettings = changed;
            Assert.True(guest.Save(out this.errors), this.errors);
            Assert.Equal((ushort)7, this.primary.GetReplicationSettings(id, false).RecoveryWindow);

            // On the replica, the extended settings describe replication onward to a third server;
            // none is set up here, so the state is Disabled, yet the port can still be saved and
            // read back with true as the second argument.
            var replicaGuest = new GuestDefinition(this.replica, id, "Database") { CanAcceptChanges = true };
            ReplicationSettings extended = replicaGuest.ExtendedReplicationSettings.DeepClone();
            Assert.True(extended.IsExtendedReplication);
            Assert.Equal(ReplicationState.Disabled, extended.ReplicationState);
            extended.RecoveryConnectionPort = 8080;
            replicaGuest.ExtendedReplicationSettings = extended;
            Assert.True(replicaGuest.Save(out this.errors), this.errors);
            Assert.Equal((ushort)8080, this.replica.GetReplicationSettings(id, true).RecoveryConnectionPort);
        }

        [Fact]
        public void InitialReplicationExportedToAFolderIsImportedOnTheReplicaServer()
        {
            string folder = "Export" + Guid.NewGuid().ToString("N");
            // The offline method exports the initial copy to a folder on the primary's C: drive,
            // and both sides wait for initial replication to complete.
            string id = Enable(this.primary, this.replica, "Web Server", InitialReplicationMethod.Offline, @"C:\" + folder);
            Assert.Equal(ReplicationState.WaitingToCompleteInitialReplication, this.primary.GetGuestReplicationState(id));
            Assert.Equal(ReplicationState.WaitingToCompleteInitialReplication, this.replica.GetGuestReplicationState(id));

            var import = new ReplicationSettings { VirtualSystemId = id, InitialReplicationExportLocation = @"D:\" + folder };
            // The import looks for the folder on the replica's D: drive, which does not exist yet,
            // so it fails with a not-found message.
            Assert.False(this.replica.ImportInitialReplication(import, out this.errors));
            Assert.Contains("was not found", this.errors);

            // Each host's drives are folders under TestHosts.Root named by host and drive letter,
            // so carrying the export over is a plain file copy from this machine's C folder to the
            // replica's D folder.
            string root = TestHosts.Root;
            string exported = Path.Combine(root, Environment.MachineName, "C", folder);
            string carried = Path.Combine(root, ReplicaServer.ToUpperInvariant(), "D", folder);
            Directory.CreateDirectory(carried);
            foreach (string file in Directory.GetFiles(exported))
            {
                File.Copy(file, Path.Combine(carried, Path.GetFileName(file)));
            }
            Assert.True(this.replica.ImportInitialReplication(import, out this.errors), this.errors);
            Assert.Equal(ReplicationState.Replicating, this.replica.GetGuestReplicationState(id));
            Assert.Equal(ReplicationState.Replicating, this.primary.GetGuestReplicationState(id));
        }

        [Fact]
        public void StatisticsCountReplicationCyclesAndAreReset()
        {
            string id = Enable(this.primary, this.replica, "Database", InitialReplicationMethod.Online);
            var guest = new GuestDefinition(this.primary, id, "Database");
            // Passing false resets the primary's own statistics, while true resets the extended
            // statistics, as the replica side does further down.
            Assert.True(guest.ResetReplicationStatistics(false));
            Assert.Equal(0, guest.ReplicationStatistics.Statistics.Single().ReplicationSuccessCount);

            // A suspend followed by a resume with resynchronization counts as one successful
            // cycle, so the count goes from 0 to 1.
            Assert.True(this.primary.ChangeGuestReplicationState(id, ReplicationState.Suspended, out this.errors), this.errors);
            Assert.True(this.primary.ResumeReplication(id, true, out this.errors), this.errors);
            // This call refreshes the statistics that the following lines read back from the
            // guest.
            Assert.True(this.primary.GetReplicationStatistics(guest, null));
            ReplicationStatisticsInstance counters = guest.ReplicationStatistics.Statistics.Single();
            Assert.Equal(1, counters.ReplicationSuccessCount);
            Assert.Equal(ReplicationHealth.Ok, counters.MonitoringIntervalReplicationHealth);
            Assert.Equal(ReplicaServer, guest.ReplicationStatistics.RecoveryConnection);

            var replicaGuest = new GuestDefinition(this.replica, id, "Database");
            Assert.NotNull(replicaGuest.ExtendedReplicationStatistics);
            Assert.True(replicaGuest.ResetReplicationStatistics(true));
            Assert.Equal(0, replicaGuest.ExtendedReplicationStatistics.Statistics.Single().ReplicationSuccessCount);
        }

        [Fact]
        public void ReplicationIsSuspendedAndResumedWithAndWithoutResynchronization()
        {
            string id = Enable(this.primary, this.replica, "Database", InitialReplicationMethod.Online);
            // The number of recovery points is the baseline: resuming without resynchronization
            // adds none, and resuming with it adds one.
            int points = this.replica.GetRecoveryPoints(id).Count();
            Assert.True(this.primary.ChangeGuestReplicationState(id, ReplicationState.Suspended, out this.errors), this.errors);
            Assert.Equal(ReplicationState.Suspended, this.primary.GetGuestReplicationState(id));
            Assert.True(this.primary.ResumeReplication(id, false, out this.errors), this.errors);
            Assert.Equal(ReplicationState.Replicating, this.primary.GetGuestReplicationState(id));
            Assert.Equal(points, this.replica.GetRecoveryPoints(id).Count());

            Assert.True(this.primary.ChangeGuestReplicationState(id, ReplicationState.Suspended, false, out this.errors), this.errors);
            Assert.True(this.primary.ResumeReplication(id, true, out this.errors), this.errors);
            Assert.Equal(ReplicationState.Replicating, this.primary.GetGuestReplicationState(id));
            Assert.Equal(points + 1, this.replica.GetRecoveryPoints(id).Count());
            // Critical cannot be requested as a target state, so the call returns false.
            Assert.False(this.primary.ChangeGuestReplicationState(id, ReplicationState.Critical, out this.errors));
        }

        [Fact]
        public void TestFailoverMakesATestMachineThatStopTestFailoverRemoves()
        {
            string id = Enable(this.primary, this.replica, "Database", InitialReplicationMethod.Online);
            // Test failover from the first listed recovery point creates a separate machine named
            // after the guest with " - Test" appended; stopping it removes that machine and clears
            // HasTestReplica.
            Snapshot point = this.replica.GetRecoveryPoints(id).First();
            Assert.True(this.replica.TestFailover(new ReplicationSettings { VirtualSystemId = id, RecoveryPoint = point.InstanceId }, out this.errors), this.errors);
            Assert.True(this.replica.GetReplicationSettings(id, false).HasTestReplica);
            Assert.Contains(this.replica.GetGuest(), g => g.Name == "Database - Test");

            Assert.True(this.replica.StopTestFailover(id, out this.errors), this.errors);
            Assert.False(this.replica.GetReplicationSettings(id, false).HasTestReplica);
            Assert.DoesNotContain(this.replica.GetGuest(), g => g.Name == "Database - Test");
        }

        [Fact]
        public void FailoverToAChosenRecoveryPointIsCancelledOrCommittedAndReversed()
        {
            string id = Enable(this.primary, this.replica, "Database", InitialReplicationMethod.Online);
            Assert.True(this.primary.ChangeGuestReplicationState(id, ReplicationState.Suspended, out this.errors), this.errors);
            Assert.True(this.primary.ResumeReplication(id, true, out this.errors), this.errors);
            // The suspend and the resynchronizing resume add another recovery point, so the oldest
            // point by creation time is a real choice among several.
            Snapshot first = this.replica.GetRecoveryPoints(id).OrderBy(p => p.Created).First();

            // Failover to a chosen point puts the replica copy in the Recovered state and running;
            // cancelling returns it to Replicating and turns it off.
            Assert.True(this.replica.Failover(new ReplicationSettings { VirtualSystemId = id, RecoveryPoint = first.InstanceId }, out this.errors), this.errors);
            Assert.Equal(ReplicationState.Recovered, this.replica.GetGuestReplicationState(id));
            Assert.Equal(GuestState.Running, this.replica.GetGuest().Single(g => g.Id == id).State);
            Assert.True(this.replica.CancelFailover(id, out this.errors), this.errors);
            Assert.Equal(ReplicationState.Replicating, this.replica.GetGuestReplicationState(id));
            Assert.Equal(GuestState.Off, this.replica.GetGuest().Single(g => g.Id == id).State);

            // This failover names no RecoveryPoint; committing it leaves the state Committed with
            // no recovery points.
            Assert.True(this.replica.Failover(new ReplicationSettings { VirtualSystemId = id }, out this.errors), this.errors);
            Assert.True(this.replica.CommitFailover(id, out this.errors), this.errors);
            Assert.Equal(ReplicationState.Committed, this.replica.GetGuestReplicationState(id));
            Assert.Empty(this.replica.GetRecoveryPoints(id));

            // The old primary is made a replica server before replication is reversed toward it on
            // port 80; afterwards the former replica is the primary and the former primary is the
            // recovery side.
            EnableReplicaServer(this.primary);
            var reverse = new ReplicationSettings { VirtualSystemId = id, RecoveryConnection = ".", RecoveryConnectionPort = 80, AuthenticationType = ReplicationAuthentication.Integrated, IsReverseReplicationSettings = true };
            Assert.True(this.replica.EnableReverseReplication(reverse, out this.errors), this.errors);
            Assert.Equal(ReplicationMode.Primary, this.replica.GetReplicationSettings(id, false).ReplicationMode);
            Assert.Equal(ReplicationMode.Recovery, this.primary.GetReplicationSettings(id, false).ReplicationMode);
            Assert.Equal(ReplicationState.Replicating, this.primary.GetGuestReplicationState(id));
        }

        [Fact]
        public void PlannedFailoverOfAnOffPrimaryReversesReplication()
        {
            // The replica of "Web Server" fails over and replicates back, so that the primary is a
            // machine that is off: the copy on the replica server.
            string id = Enable(this.primary, this.replica, "Web Server", InitialReplicationMethod.Online);
            EnableReplicaServer(this.primary);
            Assert.True(this.replica.Failover(new ReplicationSettings { VirtualSystemId = id }, out this.errors), this.errors);
            Assert.True(this.replica.CommitFailover(id, out this.errors), this.errors);
            var reverse = new ReplicationSettings { VirtualSystemId = id, RecoveryConnection = ".", RecoveryConnectionPort = 80, AuthenticationType = ReplicationAuthentication.Integrated };
            Assert.True(this.replica.EnableReverseReplication(reverse, out this.errors), this.errors);

            // The context carries the settings, the reverse flag and a BackgroundWorker that
            // reports progress; the error text of a failed attempt is read from its BackgroundJob.
            var context = new FailoverOperationContext(this.replica.GetReplicationSettings(id, false))
            {
                ReverseReplicationDirection = true, Worker = new BackgroundWorker { WorkerReportsProgress = true }
            };
            // The copy that failed over is still running, so the planned failover is refused with
            // the invalid-state message; once it is turned off, the same context succeeds.
            Assert.False(this.replica.PlannedFailover(context));
            Assert.Equal(LanreNo.Commander.ManagementObjectModel.AssemblyResources.Resource.InvalidVMStateForPlannedFailover, context.BackgroundJob.Errors);

            Assert.True(this.replica.ChangeGuestState(id, GuestState.Off, out this.errors), this.errors);
            Assert.True(this.replica.PlannedFailover(context), context.BackgroundJob.Errors);
            Assert.Equal(ReplicationMode.Primary, this.primary.GetReplicationSettings(id, false).ReplicationMode);
            Assert.Equal(ReplicationMode.Recovery, this.replica.GetReplicationSettings(id, false).ReplicationMode);
            // After the planned failover the original host is primary again and holds a recovery
            // point whose name contains "Recovery point".
            Assert.Contains(this.primary.GetRecoveryPoints(id), p => p.Name.Contains("Recovery point"));
        }

        [Fact]
        public void FailedOverReplicaBecomesAPrimaryAndReplicationIsRemoved()
        {
            string id = Enable(this.primary, this.replica, "Database", InitialReplicationMethod.Online);
            Assert.True(this.replica.Failover(new ReplicationSettings { VirtualSystemId = id }, out this.errors), this.errors);
            // The failed-over copy is switched to primary mode on the replica host; the original
            // primary then removes its replication and ends at mode None and state Disabled.
            Assert.True(this.replica.ChangeReplicationModeToPrimary(id, out this.errors), this.errors);
            Assert.Equal(ReplicationMode.Primary, this.replica.GetReplicationSettings(id, false).ReplicationMode);

            Assert.True(this.primary.RemoveReplication(id, false, out this.errors), this.errors);
            Assert.Equal(ReplicationMode.None, this.primary.GetReplicationSettings(id, false).ReplicationMode);
            Assert.Equal(ReplicationState.Disabled, this.primary.GetGuestReplicationState(id));
        }

        [Fact]
        public void ReplicationIsRefusedByAServerThatDoesNotAcceptIt()
        {
            // There is no Enable here: the replica server named is "." itself, the primary, so the
            // request is refused with a message that it cannot be the primary.
            string id = this.primary.GetGuest().Single(g => g.Name == "Web Server").Id;
            if (this.primary.GetReplicationSettings(id, false).ReplicationMode != ReplicationMode.None)
            {
                Assert.True(this.primary.RemoveReplication(id, false, out this.errors), this.errors);
            }
            var settings = new ReplicationSettings { VirtualSystemId = id, RecoveryConnection = ".", RecoveryConnectionPort = 80, AuthenticationType = ReplicationAuthentication.Integrated };
            Assert.False(this.primary.EnableReplication(settings, out this.errors));
            Assert.Contains("cannot be the primary", this.errors);
            // Settings without a VirtualSystemId, and a null id for recovery points, raise an
            // ArgumentException instead of returning false.
            Assert.Throws<ArgumentException>(() => this.primary.EnableReplication(new ReplicationSettings(), out this.errors));
            Assert.Throws<ArgumentException>(() => this.primary.GetRecoveryPoints(null));
        }
        /// <summary>
        /// Reads a private instance field by name through reflection; GetField returns null for a
        /// name that does not exist, and GetValue then fails with a NullReferenceException.
        /// </summary>
        private static T Field<T>(object owner, string name)
        {
            return (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(owner);
        }

        [Fact]
        public void EnableReplicationWizardRetrievesTheReplicaConfigurationAndEnablesReplication()
        {
            EnableReplicaServer(this.replica);
            GuestInfo guest = this.primary.GetGuest().Single(g => g.Name == "Web Server");
            string error;
            if (this.primary.GetReplicationSettings(guest.Id, false).ReplicationMode != ReplicationMode.None)
            {
                Assert.True(this.primary.RemoveReplication(guest.Id, false, out error), error);
            }
            // The recording UI service collects errors instead of showing them, so the test can
            // count them.
            var ui = new RecordingUIService();
            // The two false arguments give the enable-replication wizard; the extend test later
            // passes true as the fourth argument and gets the extend wizard.
            using (Wizard wizard = ReplicationCommand.CreateWizard(this.primary, guest, false, false, ui))
            {
                wizard.Show();
                var connection = (SpecifyConnectionParameters)wizard.Controls.OfType<Panel>().Single().Controls[0];
                // Verifying with the primary's own name gives the same-host error; verifying with
                // the replica server adds no error and fills in port 80.
                Field<TextBox>(connection, "txtLocation").Text = ".";
                Field<Button>(connection, "butVerifyConfig").PerformClick();
                Assert.Equal(AssemblyResources.Resource.ReplicationIsNotAllowedToSameHost, ui.Errors.Single());

                Field<TextBox>(connection, "txtLocation").Text = ReplicaServer;
                Field<Button>(connection, "butVerifyConfig").PerformClick();
                Assert.Single(ui.Errors);
                Assert.Equal("80", Field<TextBox>(connection, "txtPort").Text);
                Assert.Equal("Enable Replication for Web Server", wizard.Text);

                // Three MoveNext calls advance through the wizard's pages before FinishWizard
                // enables replication and closes with OK.
                wizard.MoveNext();
                wizard.MoveNext();
                wizard.MoveNext();
                wizard.FinishWizard();
                Assert.Equal(DialogResult.OK, wizard.DialogResult);
            }
            Assert.Equal(ReplicationState.Replicating, this.primary.GetGuestReplicationState(guest.Id));
            Assert.Equal(ReplicationMode.Recovery, this.replica.GetReplicationSettings(guest.Id, false).ReplicationMode);
        }

        [Fact]
        public void StatusPartShowsTheReplicationHealthAndResetNeedsAConfirmation()
        {
            string id = Enable(this.primary, this.replica, "Database", InitialReplicationMethod.Online);
            // Assigning Model fills the part, whose replication health control shows the type,
            // state and health and, in the first counter row, the success count.
            using (var part = new GuestStatusPart())
            {
                var guest = new GuestDefinition(this.primary, id, "Database");
                part.Model = guest;
                // The expected count is read from the same GuestDefinition that the part shows, so
                // the check holds whatever count earlier tests left.
                string cycles = guest.ReplicationStatistics.Statistics[0].ReplicationSuccessCount.ToString();
                GuestReplicationHealth health = part.Controls.OfType<GuestReplicationHealth>().Single();
                Assert.True(health.Visible);
                Assert.Equal("Primary", Field<Label>(health, "lTypeData").Text);
                Assert.Equal("Replicating", Field<Label>(health, "lStateData").Text);
                Assert.Equal("Normal", Field<Label>(health, "lReplicationHealthData").Text);
                Assert.Equal(cycles, Field<ListView>(health, "lvCounters").Items[0].SubItems[1].Text);

                // Outside a view there is no one to confirm the reset: the statistics stay.
                health.GetType().GetMethod("OnResetStatistics", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(health, new object[] { null, EventArgs.Empty });
                // RefreshStatus reads the data again after the reset attempt, and the unchanged
                // count shows that the reset was not carried out.
                part.RefreshStatus();
                Assert.Equal(cycles, Field<ListView>(health, "lvCounters").Items[0].SubItems[1].Text);
            }
        }

        [Fact]
        public void ReplicaExtendedToAThirdServerShowsTheExtendedHealth()
        {
            string id = Enable(this.primary, this.replica, "Web Server", InitialReplicationMethod.Online);
            using (var third = new HyperVManager("127.0.7.6", null, null))
            {
                EnableReplicaServer(third);
                // The extension request carries IsExtendedReplication and is sent to the replica's
                // manager; the replica's extended settings, read with true, then report
                // Replicating, and the third host holds the guest as ExtendedReplica.
                var settings = new ReplicationSettings { VirtualSystemId = id, RecoveryConnection = "127.0.7.6", RecoveryConnectionPort = 80, AuthenticationType = ReplicationAuthentication.Integrated, IsExtendedReplication = true };
                Assert.True(this.replica.EnableReplication(settings, out this.errors), this.errors);
                Assert.Equal(ReplicationState.Replicating, this.replica.GetReplicationSettings(id, true).ReplicationState);
                Assert.Equal(ReplicationMode.ExtendedReplica, third.GetReplicationSettings(id, false).ReplicationMode);
                Assert.NotEmpty(third.GetRecoveryPoints(id));
            }

            using (var part = new GuestStatusPart())
            {
                part.Model = new GuestDefinition(this.replica, id, "Web Server");
                GuestExtendedReplicationHealth health = part.Controls.OfType<GuestExtendedReplicationHealth>().Single();
                Assert.True(health.Visible);
                Assert.Equal("Replicating", Field<Label>(health, "lStateData").Text);
                Assert.Equal("127.0.7.6", Field<Label>(health, "lReplicaServerData").Text);
            }
            // Removing with true ends the extended replication, whose state then reads Disabled.
            Assert.True(this.replica.RemoveReplication(id, true, out this.errors), this.errors);
            Assert.Equal(ReplicationState.Disabled, this.replica.GetReplicationSettings(id, true).ReplicationState);
        }

        [Fact]
        public void OnlyAReplicaIsExtended()
        {
            string primaryId = Enable(this.primary, this.replica, "Database", InitialReplicationMethod.Online);
            // Build Agent has no replication and Database is a primary; neither is a replica, so
            // both extension requests fail with the same state message and nothing reaches the
            // third host.
            string idleId = this.primary.GetGuest().Single(g => g.Name == "Build Agent").Id;
            using (var third = new HyperVManager("127.0.7.6", null, null))
            {
                EnableReplicaServer(third);
                foreach (string id in new[] { primaryId, idleId })
                {
                    var settings = new ReplicationSettings { VirtualSystemId = id, RecoveryConnection = "127.0.7.6", RecoveryConnectionPort = 80, AuthenticationType = ReplicationAuthentication.Integrated, IsExtendedReplication = true };
                    Assert.False(this.primary.EnableReplication(settings, out this.errors));
                    Assert.Equal("The replication state of the virtual machine does not allow this operation.", this.errors);
                    Assert.Equal(ReplicationState.Disabled, this.primary.GetReplicationSettings(id, true).ReplicationState);
                    Assert.DoesNotContain(third.GetGuest(), g => g.Id == id);
                }
            }
        }

        [Fact]
        public void CreatedAndImportedMachinesReplicate()
        {
            EnableReplicaServer(this.replica);
            using (var host = new HyperVManager("127.0.7.7", null, null))
            {
                // A generation 1 machine with a VirtualQuantity of 512, a boot order and one added
                // network adapter is created on a separate host, and created.Id then names it.
                var created = new VMCreationContext { Manager = host, Name = "New Machine", Generation = 1, Memory = new Memory { VirtualQuantity = 512 }, BIOS = new BIOS { BootOrder = new ushort[] { 1, 2, 3, 0 } }, NetworkAdapters = new NetworkAdapter[] { new GuestNetworkAdapter { Name = "Network Adapter", Status = DeviceStatus.Added } } };
                Assert.True(host.CreateVM(created), created.Errors);
                string folder = @"C:\Export" + Guid.NewGuid().ToString("N");
                GuestInfo original = host.GetGuest().Single(g => g.Name == "Build Agent");
                // Build Agent is exported to a unique folder and imported from its subfolder with
                // a new id as a duplicate copy, so two machines share the name and the copy is
                // told apart by its id.
                Assert.True(host.ExportGuestV3(original, folder));
                var imported = new VMImportContext { Manager = host, Location = folder + @"\Build Agent\", CreateNewId = true, CreateDuplicateCopy = true };
                Assert.True(host.ImportVM(imported), imported.Errors);
                string copyId = host.GetGuest().Single(g => g.Name == "Build Agent" && g.Id != original.Id).Id;
                // The created machine and the imported machine both replicate online to the
                // replica server.
                foreach (string id in new[] { created.Id, copyId })
                {
                    var settings = new ReplicationSettings { VirtualSystemId = id, RecoveryConnection = ReplicaServer, RecoveryConnectionPort = 80, AuthenticationType = ReplicationAuthentication.Integrated, InitialReplicationMethod = InitialReplicationMethod.Online };
                    Assert.True(host.EnableReplication(settings, out this.errors), this.errors);
                    Assert.Equal(ReplicationState.Replicating, host.GetGuestReplicationState(id));
                    Assert.Contains(this.replica.GetGuest(), g => g.Id == id);
                }
            }
        }

        [Fact]
        public void FailoverDialogListsTheRecoveryPointsOfAReplica()
        {
            string id = Enable(this.primary, this.replica, "Database", InitialReplicationMethod.Online);
            ReplicationSettings settings = this.replica.GetReplicationSettings(id, false);
            // The settings read from the replica are given its manager and the guest's name before
            // the dialog receives them.
            settings.Manager = this.replica;
            settings.VirtualSystemName = "Database";
            using (var owner = new Form())
            using (var dialog = new FailoverDlg { UIService = new UIService(owner), ReplicationSetting = settings })
            {
                dialog.Show();
                ComboBox points = Field<ComboBox>(dialog, "cbxSnapshots");
                // The list has one more entry than there are recovery points; before any choice
                // the selected entry has a null InstanceId, and index 1 picks a recovery point.
                Assert.Equal(this.replica.GetRecoveryPoints(id).Count() + 1, points.Items.Count);
                Assert.Null(dialog.SelectedSnapshot.InstanceId);
                points.SelectedIndex = 1;
                // The chosen point's id is copied into the settings that the failover after the
                // dialog uses.
                settings.RecoveryPoint = dialog.SelectedSnapshot.InstanceId;
            }
            Assert.True(this.replica.Failover(settings, out this.errors), this.errors);
            Assert.Equal(ReplicationState.Recovered, this.replica.GetGuestReplicationState(id));

            Assert.True(this.replica.CancelFailover(id, out this.errors), this.errors);
            using (var resume = new ResumeReplicationDlg())
            {
                // The resume dialog is never shown; its Resynchronize value after
                // ForceCheckResynchronize is passed straight to ResumeReplication.
                resume.ForceCheckResynchronize();
                Assert.True(this.primary.ResumeReplication(id, resume.Resynchronize, out this.errors), this.errors);
            }
        }

        [Fact]
        public void EveryHostStartsAsAReplicaServerThatAcceptsAnyPrimary()
        {
            // A host that nothing here has configured reports the starting replica server state:
            // enabled, authentication type 1, port 80, and a single wildcard authorization entry
            // that stores on C:.
            using (var first = new HyperVManager("127.0.15.1", null, null))
            using (var second = new HyperVManager("127.0.15.2", null, null))
            {
                var read = new Hashtable { { "RecoveryServerEnabled", null }, { "AllowedAuthenticationType", null }, { "HttpPort", null } };
                Assert.True(second.GetReplicationServiceSetting(read));
                Assert.Equal(new object[] { true, (ushort)1, (ushort)80 }, new[] { read["RecoveryServerEnabled"], read["AllowedAuthenticationType"], read["HttpPort"] });
                ReplicationAuthorizationSetting entry = second.GetReplicationAuthorizationSettings().Single();
                Assert.Equal("*", entry.AllowedPrimaryServer);
                Assert.StartsWith(@"C:", entry.ReplicaStorageLocation);
                // Because the single entry is the wildcard, the first host is allowed, and
                // replication to the second host works without calling EnableReplicaServer.
                Assert.True(first.IsHostAllowed(second.GetReplicationAuthorizationSettings()));

                string id = first.GetGuest().Single(g => g.Name == "Database").Id;
                var settings = new ReplicationSettings { VirtualSystemId = id, RecoveryConnection = "127.0.15.2", RecoveryConnectionPort = 80, AuthenticationType = ReplicationAuthentication.Integrated };
                Assert.True(first.EnableReplication(settings, out this.errors), this.errors);
                Assert.Equal(ReplicationState.Replicating, second.GetGuestReplicationState(id));
            }
        }

        [Fact]
        public void ExtendReplicationWizardReplicatesAReplicaToAThirdServer()
        {
            // Replication is enabled from the first host to the second, and then the wizard on the
            // second host, with true as its fourth argument, extends it to the third.
            using (var primaryHost = new HyperVManager("127.0.15.3", null, null))
            using (var replicaHost = new HyperVManager("127.0.15.4", null, null))
            using (var third = new HyperVManager("127.0.15.5", null, null))
            {
                string id = primaryHost.GetGuest().Single(g => g.Name == "Web Server").Id;
                var settings = new ReplicationSettings { VirtualSystemId = id, RecoveryConnection = "127.0.15.4", RecoveryConnectionPort = 80, AuthenticationType = ReplicationAuthentication.Integrated };
                Assert.True(primaryHost.EnableReplication(settings, out this.errors), this.errors);

                var ui = new RecordingUIService();
                using (Wizard wizard = ReplicationCommand.CreateWizard(replicaHost, replicaHost.GetGuest().Single(g => g.Id == id), false, true, ui))
                {
                    wizard.Show();
                    Assert.Equal("Extend Replication for Web Server", wizard.Text);
                    var connection = (SpecifyConnectionParameters)wizard.Controls.OfType<Panel>().Single().Controls[0];
                    Field<TextBox>(connection, "txtLocation").Text = "127.0.15.5";
                    Field<Button>(connection, "butVerifyConfig").PerformClick();
                    // The third host accepts replication from the start, so verifying it records
                    // no error.
                    Assert.Empty(ui.Errors);
                    wizard.MoveNext();
                    wizard.MoveNext();
                    wizard.MoveNext();
                    wizard.FinishWizard();
                    Assert.Equal(DialogResult.OK, wizard.DialogResult);
                }
                Assert.Equal(ReplicationState.Replicating, replicaHost.GetReplicationSettings(id, true).ReplicationState);
                Assert.Equal(ReplicationMode.ExtendedReplica, third.GetReplicationSettings(id, false).ReplicationMode);
            }
        }

        /// <summary>
        /// Records the errors a wizard shows.
        /// </summary>
        private sealed class RecordingUIService : IWizardUIService
        {
            /// <summary>
            /// Every message passed to ShowError, in the order it arrived.
            /// </summary>
            public readonly List<string> Errors = new List<string>();

            public Cursor Cursor { get; set; }

            public void ShowError(string message)
            {
                this.Errors.Add(message);
            }

            public DialogResult ShowDialog(IWin32Window owner, Form dialog)
            {
                // Any dialog the wizard opens is answered OK without being shown.
                return DialogResult.OK;
            }
        }
    }
}
