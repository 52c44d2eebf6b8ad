namespace TorneRex.Properties
{
    /// <summary>
    /// The user's view choices kept between runs (written by hand in the form of the Settings designer's output).
    /// </summary>
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase
    {
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        // Show the photo list panel.
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool ShowImages
        {
            get { return ((bool)(this["ShowImages"])); }
            set { this["ShowImages"] = value; }
        }

        // Show the filter settings panel.
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool ShowFiltersSettings
        {
            get { return ((bool)(this["ShowFiltersSettings"])); }
            set { this["ShowFiltersSettings"] = value; }
        }

        // Show the global filter (excludes for all filters).
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool ShowGlobalFilter
        {
            get { return ((bool)(this["ShowGlobalFilter"])); }
            set { this["ShowGlobalFilter"] = value; }
        }

        // Zoom and pan the original and the processed photo together.
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool SyncedImageView
        {
            get { return ((bool)(this["SyncedImageView"])); }
            set { this["SyncedImageView"] = value; }
        }
    }
}
