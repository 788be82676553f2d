using System.Collections.Specialized;
using System.Configuration;

namespace EcoUpdater.Properties
{
    /// <summary>
    /// The program's settings (App.config): the last port and firmware, and the firmware read for
    /// each device, kept per user; the skip-all password is set by an operator in the config.
    /// </summary>
    public sealed class Settings : ApplicationSettingsBase
    {
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string LastUsedComPort
        {
            get { return (string)this[nameof(LastUsedComPort)]; }
            set { this[nameof(LastUsedComPort)] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string LastFirmware
        {
            get { return (string)this[nameof(LastFirmware)]; }
            set { this[nameof(LastFirmware)] = value; }
        }

        [UserScopedSetting]
        public StringCollection AllReadedFirmwares
        {
            get { return (StringCollection)this[nameof(AllReadedFirmwares)]; }
            set { this[nameof(AllReadedFirmwares)] = value; }
        }

        [ApplicationScopedSetting]
        public string Password_SkipAll
        {
            get { return (string)this[nameof(Password_SkipAll)]; }
        }
    }
}
