using System;
using System.Collections.Generic;
using System.Globalization;
using System.Management;
using LanreNo.Commander.Firewall;
using LanreNo.Commander.WUA;

namespace LanreNo.Commander
{
    /// <summary>
    /// A server's security overview: its firewall profiles and its Windows Update settings and
    /// results, read from the server through WMI.
    /// </summary>
    internal sealed class ServerSummary
    {
        private const uint LocalMachine = 0x80000002;
        private const string AutoUpdateKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update";

        public List<FirewallProfile> FirewallProfiles { get; private set; }

        public AutomaticUpdatesNotificationLevel UpdatesNotificationLevel { get; private set; }

        /// <summary>
        /// When updates were last searched for, in UTC; default(DateTime) when never.
        /// </summary>
        public DateTime UpdatesLastChecked { get; private set; }

        /// <summary>
        /// When updates were last installed, in UTC; default(DateTime) when never.
        /// </summary>
        public DateTime UpdatesLastInstalled { get; private set; }

        /// <summary>
        /// Reads the summary of a server: the firewall profiles (MSFT_NetFirewallProfile, Enabled
        /// 1 is on) and the Automatic Updates level and last success times from its registry
        /// (StdRegProv).
        /// </summary>
        public static ServerSummary Read(string target)
        {
            var summary = new ServerSummary { FirewallProfiles = new List<FirewallProfile>() };
            var firewall = new ManagementScope(@"\\" + target + @"\root\StandardCimv2");
            using (var searcher = new ManagementObjectSearcher(firewall, new ObjectQuery("SELECT Name, Enabled FROM MSFT_NetFirewallProfile")))
            {
                foreach (ManagementObject profile in searcher.Get())
                {
                    summary.FirewallProfiles.Add(new FirewallProfile
                    {
                        ProfileType = Utils.GetPropertyValue<string>(profile, "Name"),
                        IsOn = Utils.GetPropertyValue<ushort>(profile, "Enabled") == 1
                    });
                }
            }

            using (var registry = new ManagementClass(new ManagementScope(@"\\" + target + @"\root\default"), new ManagementPath("StdRegProv"), null))
            {
                ManagementBaseObject level = ReadValue(registry, "GetDWORDValue", AutoUpdateKey, "AUOptions");
                summary.UpdatesNotificationLevel = level != null ? (AutomaticUpdatesNotificationLevel)(uint)level["uValue"] : AutomaticUpdatesNotificationLevel.aunlNotConfigured;
                summary.UpdatesLastChecked = ReadTime(registry, AutoUpdateKey + @"\Results\Detect");
                summary.UpdatesLastInstalled = ReadTime(registry, AutoUpdateKey + @"\Results\Install");
            }

            return summary;
        }

        /// <summary>
        /// Reads a registry value of HKEY_LOCAL_MACHINE; null when the server has none.
        /// </summary>
        private static ManagementBaseObject ReadValue(ManagementClass registry, string method, string key, string name)
        {
            ManagementBaseObject inParams = registry.GetMethodParameters(method);
            inParams["hDefKey"] = LocalMachine;
            inParams["sSubKeyName"] = key;
            inParams["sValueName"] = name;
            ManagementBaseObject result = registry.InvokeMethod(method, inParams, null);
            return (uint)result["ReturnValue"] == 0 ? result : null;
        }

        /// <summary>
        /// Reads a key's LastSuccessTime ("yyyy-MM-dd HH:mm:ss", UTC).
        /// </summary>
        private static DateTime ReadTime(ManagementClass registry, string key)
        {
            ManagementBaseObject time = ReadValue(registry, "GetStringValue", key, "LastSuccessTime");
            return time != null ? DateTime.ParseExact((string)time["sValue"], "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) : default(DateTime);
        }
    }
}
