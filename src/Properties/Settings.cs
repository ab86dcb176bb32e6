/*
 * Read-only application settings; each default applies when the configuration file gives no value.
 */
using System.Configuration;

namespace SqlAServer.Properties
{
    internal sealed class Settings : ApplicationSettingsBase
    {
        /// <summary>
        /// Synchronized wraps the single shared instance for use from several threads.
        /// </summary>
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        [ApplicationScopedSetting]
        [DefaultSettingValue("False")]
        public bool DebugMode => (bool)this["DebugMode"];

        /// <summary>
        /// The %USERPROFILE% text is returned as written; nothing here expands it.
        /// </summary>
        [ApplicationScopedSetting]
        [DefaultSettingValue(@"%USERPROFILE%\SqlA\Files")]
        public string RepositoryPath => (string)this["RepositoryPath"];

        [ApplicationScopedSetting]
        [DefaultSettingValue(@"%USERPROFILE%\SqlA")]
        public string SqlADBPath => (string)this["SqlADBPath"];

        [ApplicationScopedSetting]
        [DefaultSettingValue("")]
        public string SqlADBUser => (string)this["SqlADBUser"];

        [ApplicationScopedSetting]
        [DefaultSettingValue("")]
        public string SqlADBPassword => (string)this["SqlADBPassword"];
    }
}
