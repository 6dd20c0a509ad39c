/*
 * Shows a server's firewall profile states and Windows Update settings in a fixed two-column label
 * grid. The host hands in a ServerSummary through Context, and when the control loads, Bind reads
 * that summary once and writes formatted text into the data labels. If no summary was set, the
 * labels stay empty. Notification levels map to resource strings, and update timestamps are read
 * as UTC and shown in local time.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using LanreNo.Commander.AssemblyResources;
using LanreNo.Commander.Extendibility;
using LanreNo.Commander.Firewall;
using LanreNo.Commander.ManagementObjectModel;
using LanreNo.Commander.WUA;
using LanreNo.Diagnostic.ExceptionHandling;

namespace LanreNo.Commander.Controls
{
    internal partial class Security : UserControl, ICategoryContent
    {
        /// <summary>
        /// Holds the summary assigned through Context; it is null when the assigned object is not a
        /// ServerSummary.
        /// </summary>
        private ServerSummary context;

        public Security()
        {
            InitializeComponent();
            Bitmap bmp = Resource.Security;
            bmp.MakeTransparent();
            pbImage.Image = bmp;
        }

        #region ICategoryContent Members

        public GuestDefinition Model
        {
            get { throw new NotImplementedException(); }
            set { throw new NotImplementedException(); }
        }

        public object Context
        {
            get { return context; }
            // The "as" cast gives null for any other type, so a wrong object makes Bind return
            // early instead of throwing.
            set { context = value as ServerSummary; }
        }

        public void OnCategoryRemoved()
        {
            ExceptionPolicy.RaiseException(new InvalidOperationException("This content can't be removed"));
        }

        #endregion

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // Bind runs only from here within this class, so Context must be assigned before the
            // control first loads.
            Bind();
        }

        private void Bind()
        {
            if (context == null)
            {
                return;
            }

            // Builds one line such as "A: x; B: y", adding the separator only before the second
            // and later profiles; with no profiles the label ends up empty.
            string firewallData = string.Empty;
            foreach (FirewallProfile profile in context.FirewallProfiles)
            {
                if (firewallData.Length > 0)
                {
                    firewallData += "; ";
                }
                firewallData += string.Format("{0}: {1}", profile.ProfileType, Utils.FormatBoolAsOn(profile.IsOn));
            }

            this.lFirewallData.Text = firewallData;

            lUpdatesData.Text = FormatUpdatesNotificationLevel(context.UpdatesNotificationLevel);
            lLastCheckedData.Text = FormatUpdateDate(context.UpdatesLastChecked);
            lLastInstalledData.Text = FormatUpdateDate(context.UpdatesLastInstalled);
        }

        private static string FormatUpdatesNotificationLevel(AutomaticUpdatesNotificationLevel level)
        {
            string data = string.Empty;
            switch (level)
            {
                case AutomaticUpdatesNotificationLevel.aunlNotConfigured:
                    data = Resource.UpdatesNotConfigured;
                    break;
                case AutomaticUpdatesNotificationLevel.aunlDisabled:
                    data = Resource.UpdatesDisabled;
                    break;
                case AutomaticUpdatesNotificationLevel.aunlNotifyBeforeDownload:
                    data = Resource.UpdatesNotifyBeforeDownload;
                    break;
                case AutomaticUpdatesNotificationLevel.aunlNotifyBeforeInstallation:
                    data = Resource.UpdatesNotifyBeforeInstallation;
                    break;
                case AutomaticUpdatesNotificationLevel.aunlScheduledInstallation:
                    data = Resource.UpdatesScheduledInstallation;
                    break;
                default:
                    // Values not listed above fall back to the same text as the not-configured
                    // case.
                    data = Resource.UpdatesNotConfigured;
                    break;
            }
            return data;
        }

        private static string FormatUpdateDate(DateTime time)
        {
            // default(DateTime) means no recorded time, so both the last-checked and
            // last-installed labels show the never-checked text for it.
            if (time == default(DateTime))
            {
                return Resource.UpdatesNeverChecked;
            }
            // SpecifyKind relabels the value as UTC without shifting it, and the offset then
            // converts it to local time; for example, 12:00 on a UTC+2 machine shows as 14:00.
            DateTime updateTime = new DateTimeOffset(DateTime.SpecifyKind(time, DateTimeKind.Utc)).LocalDateTime;
            return updateTime.ToString(); 
        }
    }
}
