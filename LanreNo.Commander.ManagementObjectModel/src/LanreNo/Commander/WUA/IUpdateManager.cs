using System;
using System.Runtime.InteropServices;

namespace LanreNo.Commander.WUA
{
    /// <summary>
    /// These numbers are passed to and from the COM NotificationLevel property, so they must keep
    /// their values.
    /// </summary>
    public enum AutomaticUpdatesNotificationLevel
    {
        aunlNotConfigured             = 0,
        aunlDisabled                  = 1,
        aunlNotifyBeforeDownload      = 2,
        aunlNotifyBeforeInstallation  = 3,
        aunlScheduledInstallation     = 4
    }

    /// <summary>
    /// 0 means every day and 1 to 7 run Sunday to Saturday.
    /// </summary>
    internal enum AutomaticUpdatesScheduledInstallationDay
    {
        ausidEveryDay       = 0,
        ausidEverySunday    = 1,
        ausidEveryMonday    = 2,
        ausidEveryTuesday   = 3,
        ausidEveryWednesday = 4,
        ausidEveryThursday  = 5,
        ausidEveryFriday    = 6,
        ausidEverySaturday  = 7
    }

    // http://msdn.microsoft.com/en-us/library/aa385429%28v=VS.85%29.aspx
    // IAutomaticUpdates2: http://msdn.microsoft.com/en-us/library/aa385542%28VS.85%29.aspx
    [Guid("4A2F5C31-CFD9-410E-B7FB-29A653973A0F"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    internal interface IAutomaticUpdates2
    {
        /// <summary>
        /// A dual interface is also called through IDispatch, so each DispId must match the id the
        /// COM server uses.
        /// </summary>
        [DispId(0x60020001)] void DetectNow();
        [DispId(0x60020002)] void Pause();
        [DispId(0x60020003)] void Resume();
        [DispId(0x60020004)] void ShowSettingsDialog();

        [DispId(0x60020005)] IAutomaticUpdatesSettings Settings { get; }

        [DispId(0x60020006)] bool ServiceEnabled { get; }

        [DispId(0x60020007)] void EnableService();

        /// <summary>
        /// This id is in the 0x6003 range, unlike the other members, which are in 0x6002.
        /// </summary>
        [DispId(0x60030001)] IAutomaticUpdatesResults Results { get; }
    }

    // TYPE INFO: http://msdn.microsoft.com/en-us/library/aa385430%28VS.85%29.aspx
    [Guid("E7A4D634-7942-4DD9-A111-82228BA33901"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    internal interface IAutomaticUpdatesResults
    {
        /// <summary>
        /// The dates are returned as object because COM passes them as a VARIANT. Convert them
        /// before use.
        /// </summary>
        [DispId(0x60020001)] object LastSearchSuccessDate { get; }
        [DispId(0x60020002)] object LastInstallationSuccessDate { get; }
    }

    // IAutomaticUpdatesSettings: http://msdn.microsoft.com/en-us/library/aa385403%28v=VS.85%29.aspx
    [Guid("2EE48F22-AF3C-405F-8970-F71BE12EE9A2"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    internal interface IAutomaticUpdatesSettings
    {
        /// <summary>
        /// The enum is marshalled as its int value.
        /// </summary>
        [DispId(0x60020001)] AutomaticUpdatesNotificationLevel NotificationLevel { get; set; }
        [DispId(0x60020002)] bool ReadOnly { get; }
        [DispId(0x60020003)] bool Required { get; }
        [DispId(0x60020004)] AutomaticUpdatesScheduledInstallationDay ScheduledInstallationDay { get; set; }
        /// <summary>
        /// Plain int; the code does not constrain its range.
        /// </summary>
        [DispId(0x60020005)] int ScheduledInstallationTime { get; set; }

        /// <summary>
        /// Refresh and Save are separate calls. Properties set here are written only by calling
        /// Save.
        /// </summary>
        [DispId(0x60020006)] void Refresh();
        [DispId(0x60020007)] void Save();
    }
}
