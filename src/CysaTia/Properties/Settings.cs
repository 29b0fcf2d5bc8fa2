// CysaTia.Properties.Settings: the user settings of the program in the form Visual Studio generates
// for Properties/Settings.settings (ApplicationSettingsBase, stored per user in user.config).
// Written from its callers (MainWindow, DockPlacement).
namespace CysaTia.Properties
{
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase
    {
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));

        public static Settings Default
        {
            get
            {
                return defaultInstance;
            }
        }

        /// <summary>
        /// Layout of the docking panes, written by DockPlacement.SaveSettings.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string AvalonDockLayout
        {
            get
            {
                return ((string)(this["AvalonDockLayout"]));
            }
            set
            {
                this["AvalonDockLayout"] = value;
            }
        }

        /// <summary>
        /// Layout of the docking panes as first started, for DockPlacement.ResetSettings.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string DefaultAvalonDockLayout
        {
            get
            {
                return ((string)(this["DefaultAvalonDockLayout"]));
            }
            set
            {
                this["DefaultAvalonDockLayout"] = value;
            }
        }

        /// <summary>
        /// Position and size of the main window as XML (WindowPlacement.GetPlacement).
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string MainWindowPlacement
        {
            get
            {
                return ((string)(this["MainWindowPlacement"]));
            }
            set
            {
                this["MainWindowPlacement"] = value;
            }
        }
    }
}
