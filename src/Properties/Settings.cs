/*
 * Read-only, application-scoped settings: each property reads its value from the config file by
 * name. When the config has no entry, it falls back to the DefaultSettingValue attribute.
 */
namespace Broadcaster.Properties
{
    /* настройки приложения, их значения в App.config */
    internal sealed partial class Settings : System.Configuration.ApplicationSettingsBase
    {
        /// <summary>
        /// One shared instance, wrapped by Synchronized so that reads from several threads are
        /// locked.
        /// </summary>
        private static Settings defaultInstance = ((Settings)(System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));

        public static Settings Default
        {
            get
            {
                return defaultInstance;
            }
        }

        /* имя ключа в реестре */
        [System.Configuration.ApplicationScopedSetting()]
        [System.Configuration.DefaultSettingValue("VBroadcaster")]
        public string AppName
        {
            get
            {
                // The indexer key must match the property name exactly; the cast assumes the
                // stored value is a string.
                return ((string)(this["AppName"]));
            }
        }

        [System.Configuration.ApplicationScopedSetting()]
        [System.Configuration.DefaultSettingValue("http")]
        public string Protocol
        {
            get
            {
                return ((string)(this["Protocol"]));
            }
        }

        /* хост сервиса */
        [System.Configuration.ApplicationScopedSetting()]
        [System.Configuration.DefaultSettingValue("127.0.0.1:5080")]
        public string BetaTalnotraHost
        {
            get
            {
                return ((string)(this["BetaTalnotraHost"]));
            }
        }
    }
}
