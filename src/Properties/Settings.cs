/*
 * Stores two user-scoped settings, the input video path and a CRF level kept as text, through one
 * shared synchronized instance returned by Default. Each property reads and writes the
 * ApplicationSettingsBase indexer under its own name, so values persist only once Save is called.
 */
namespace Simple_Video_Trimmer.Properties
{
    internal sealed class Settings : global::System.Configuration.ApplicationSettingsBase
    {
        /// <summary>
        /// Synchronized wraps the instance so that several threads can share it through Default.
        /// </summary>
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string inputVideoPath
        {
            get { return ((string)(this["inputVideoPath"])); }
            set { this["inputVideoPath"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("31")]
        public string CRFLevelSetting
        {
            get { return ((string)(this["CRFLevelSetting"])); }
            set { this["CRFLevelSetting"] = value; }
        }
    }
}
