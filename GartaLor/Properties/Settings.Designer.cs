namespace GartaLor.Properties
{
    /// <summary>
    /// Application-scope settings of Settings.settings; the values live in App.config.
    /// </summary>
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase
    {
        private static Settings defaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        [global::System.Configuration.ApplicationScopedSetting()]
        [global::System.Configuration.DefaultSettingValue("False")]
        public bool FullLogging
        {
            get { return (bool)this["FullLogging"]; }
        }

        [global::System.Configuration.ApplicationScopedSetting()]
        [global::System.Configuration.DefaultSettingValue("wss://service.example/ws/agents/")]
        public string Url
        {
            get { return (string)this["Url"]; }
        }

        [global::System.Configuration.ApplicationScopedSetting()]
        [global::System.Configuration.DefaultSettingValue("https://service.example/agents/token/")]
        public string TokenUrl
        {
            get { return (string)this["TokenUrl"]; }
        }

        [global::System.Configuration.ApplicationScopedSetting()]
        [global::System.Configuration.DefaultSettingValue("203.0.113.10")]
        public string SftpHost
        {
            get { return (string)this["SftpHost"]; }
        }

        [global::System.Configuration.ApplicationScopedSetting()]
        [global::System.Configuration.DefaultSettingValue(@"\\192.168.22.102\sto-storage")]
        public string ReleasesShare
        {
            get { return (string)this["ReleasesShare"]; }
        }
    }
}
