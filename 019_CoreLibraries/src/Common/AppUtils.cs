using System.Configuration;

namespace CoreLibraries.Common
{
    /// <summary>
    /// Application-wide helpers.
    /// </summary>
    public static class AppUtils
    {
        /// <summary>
        /// Reads a key of the application's appSettings, converted to T; defaultValue when the key
        /// is missing.
        /// </summary>
        public static T GetAppSettingsKey<T>(string key, T defaultValue = default)
        {
            var value = ConfigurationManager.AppSettings[key];
            return value == null ? defaultValue : (T)Converter.ChangeType(value, typeof(T));
        }
    }
}
