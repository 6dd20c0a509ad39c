// Stand-in for the product's monitoring service (not in the commit): it samples the connected
// Hyper-V host's processor counters into histories and keeps the monitor configuration in a file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.Serialization;
using System.Threading;
using LanreNo.Commander.Extendibility.Monitor;

namespace LanreNo.Commander.Monitoring
{
    /// <summary>
    /// Samples the hypervisor's processor counters of one host every minute. A period's history
    /// is the average of the samples in each of its intervals, counted back from the request: a
    /// quarter of an hour for a day, a day for a month.
    /// </summary>
    internal sealed class MonitoringService : IMonitorDataSource, IDisposable
    {
        private static readonly TimeSpan SampleInterval = TimeSpan.FromMinutes(1);

        private readonly ManagementScope scope;
        private readonly string configurationFile;
        private readonly List<KeyValuePair<DateTime, Dictionary<Guid, float>>> samples = new List<KeyValuePair<DateTime, Dictionary<Guid, float>>>();
        private readonly Timer timer;

        /// <summary>
        /// Connects to a host's counters, reads the configuration file and takes the first sample.
        /// </summary>
        /// <param name="host">The host's name; "." for this machine.</param>
        /// <param name="configurationFile">The file the configuration is kept in.</param>
        public MonitoringService(string host, string configurationFile)
        {
            this.scope = new ManagementScope(@"\\" + host + @"\root\cimv2");
            this.configurationFile = configurationFile;
            this.Configuration = this.LoadConfiguration();
            this.Sample();
            this.timer = new Timer(state => this.SampleInBackground(), null, SampleInterval, SampleInterval);
        }

        /// <summary>
        /// Gets the configuration file of the user: Monitor.config in the application data folder.
        /// </summary>
        public static string DefaultConfigurationFile
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LanreNo", "Monitor.config");
            }
        }

        /// <summary>
        /// Gets the configuration in force: the last one read or saved.
        /// </summary>
        public MonitorConfiguration Configuration { get; private set; }

        /// <summary>
        /// Reads the counters now and adds them to the history; samples older than a month go.
        /// </summary>
        private void Sample()
        {
            var values = new Dictionary<Guid, float>();
            this.Read("Win32_PerfFormattedData_HvStats_HyperVHypervisorLogicalProcessor", values,
                MonitoredIndicators.HypervisorLogicalProcessorGuest, MonitoredIndicators.HypervisorLogicalProcessorHypervisor);
            this.Read("Win32_PerfFormattedData_HvStats_HyperVHypervisorVirtualProcessor", values,
                MonitoredIndicators.HypervisorVirtualProcessorGuest, MonitoredIndicators.HypervisorVirtualProcessorHypervisor);

            DateTime now = DateTime.Now;
            lock (this.samples)
            {
                this.samples.RemoveAll(sample => sample.Key < now - Length(MonitorPeriod.Month));
                this.samples.Add(new KeyValuePair<DateTime, Dictionary<Guid, float>>(now, values));
            }
        }

        /// <summary>
        /// Gets the history of an indicator over a period, oldest first.
        /// </summary>
        public float[] GetValues(Guid indicator, MonitorPeriod period, out DateTime start, out DateTime end)
        {
            DateTime now = DateTime.Now;
            long interval = (period == MonitorPeriod.Day ? TimeSpan.FromMinutes(15) : TimeSpan.FromDays(1)).Ticks;
            List<IGrouping<long, KeyValuePair<DateTime, Dictionary<Guid, float>>>> intervals;
            lock (this.samples)
            {
                intervals = this.samples.Where(sample => sample.Key > now - Length(period) && sample.Value.ContainsKey(indicator))
                    .GroupBy(sample => (now - sample.Key).Ticks / interval)
                    .OrderByDescending(group => group.Key).ToList();
            }

            start = intervals.Count == 0 ? now : now - TimeSpan.FromTicks(interval * (intervals[0].Key + 1));
            end = intervals.Count == 0 ? now : now - TimeSpan.FromTicks(interval * intervals[intervals.Count - 1].Key);
            return intervals.Select(group => group.Average(sample => sample.Value[indicator])).ToArray();
        }

        /// <summary>
        /// Reads the configuration file; without one, the default configuration: the processor
        /// alerts at 60 (warning) and 90 (critical), no actions and no mail settings.
        /// </summary>
        public MonitorConfiguration LoadConfiguration()
        {
            if (!File.Exists(this.configurationFile))
            {
                return new MonitorConfiguration
                {
                    Alerts = new List<AlertDefinition>
                    {
                        Alert(AlertIds.HostLogicalProcessorAlertId, "Logical processor load", Scope.Host),
                        Alert(AlertIds.HostVirtualProcessorAlertId, "Virtual processor load", Scope.Host),
                        Alert(AlertIds.GuestProcessorAlertId, "Processor load", Scope.Guest)
                    }
                };
            }

            using (FileStream stream = File.OpenRead(this.configurationFile))
            {
                return (MonitorConfiguration)new DataContractSerializer(typeof(MonitorConfiguration)).ReadObject(stream);
            }
        }

        /// <summary>
        /// Writes a configuration to the file and puts it in force.
        /// </summary>
        public void SaveConfiguration(MonitorConfiguration configuration)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(this.configurationFile)));
            using (FileStream stream = File.Create(this.configurationFile))
            {
                new DataContractSerializer(typeof(MonitorConfiguration)).WriteObject(stream, configuration);
            }

            this.Configuration = configuration;
        }

        /// <summary>
        /// Stops sampling.
        /// </summary>
        public void Dispose()
        {
            this.timer.Dispose();
        }

        private static TimeSpan Length(MonitorPeriod period)
        {
            return period == MonitorPeriod.Day ? TimeSpan.FromDays(1) : TimeSpan.FromDays(30);
        }

        private static AlertDefinition Alert(Guid id, string name, Scope scope)
        {
            return new AlertDefinition { Id = id, Name = name, Scope = scope, WarningThreshold = 60f, CriticalThreshold = 90f, Condition = Condition.InRange };
        }

        /// <summary>
        /// Reads the guest and hypervisor run time of a counter class's _Total instance.
        /// </summary>
        private void Read(string className, Dictionary<Guid, float> values, Guid guestIndicator, Guid hypervisorIndicator)
        {
            using (var searcher = new ManagementObjectSearcher(this.scope, new ObjectQuery("SELECT Name, PercentGuestRunTime, PercentHypervisorRunTime FROM " + className)))
            {
                foreach (ManagementObject counter in searcher.Get())
                {
                    if ((string)counter["Name"] == "_Total")
                    {
                        values[guestIndicator] = Convert.ToSingle(counter["PercentGuestRunTime"]);
                        values[hypervisorIndicator] = Convert.ToSingle(counter["PercentHypervisorRunTime"]);
                    }
                }
            }
        }

        /// <summary>
        /// A sample the timer takes; a host that can't be read leaves a gap in the history.
        /// </summary>
        private void SampleInBackground()
        {
            try
            {
                this.Sample();
            }
            catch (ManagementException)
            {
            }
        }
    }
}
