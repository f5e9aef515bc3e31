namespace SIM100_GUI.Properties
{
    /// <summary>
    /// The user's settings, kept between runs by Save().
    /// </summary>
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase
    {
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        /// <summary>
        /// Serial number of the FTDI adapter the module is reached through; empty until one is
        /// chosen in Settings.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string CAN_dongle_ID
        {
            get { return ((string)(this["CAN_dongle_ID"])); }
            set { this["CAN_dongle_ID"] = value; }
        }
    }
}
