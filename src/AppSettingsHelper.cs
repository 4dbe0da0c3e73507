using System;
using System.Configuration;
using System.Globalization;
using Maps.Common.Utils.Logging;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    public static class AppSettingsHelper
    {
        /// <summary>
        /// Gets an entries from the appSettings section, if not found uses the default.
        /// </summary>
        public static T GetFromAppSettingsWithFallback<T>(AppSettingsSection appSettings, string keyName, T defaultValue) where T : IConvertible
        {
            // A missing key, an empty value and a value that fails to parse all return the
            // default.
            if (appSettings.Settings[keyName] == null)
                return defaultValue;

            if (string.IsNullOrEmpty(appSettings.Settings[keyName].Value))
                return defaultValue;

            var stringValue = appSettings.Settings[keyName].Value;
            var value = defaultValue;
            try
            {
                // Enums need Enum.Parse, because Convert.ChangeType cannot produce an enum from a
                // string; parsing is case sensitive and also accepts numbers.
                if (typeof(T).IsEnum)
                {
                    value = (T) Enum.Parse(typeof(T), stringValue);
                }
                else
                {
                    value = (T) Convert.ChangeType(stringValue, typeof(T));
                }
            }
            catch (FormatException)
            {
                // Retries with en-US when the current culture rejects the text, e.g. "1.5" on a
                // system using a decimal comma; if this retry fails too, the default is kept.
                try
                {
                    value = (T)Convert.ChangeType(stringValue, typeof(T), CultureInfo.CreateSpecificCulture("en-US"));
                }
                catch
                {
                    Log.Write($"Could not parse the value '{stringValue}' for key '{keyName}'", LogSeverity.Warning);
                }
            }
            catch
            {
                // Other errors, such as an unknown enum name or an overflow, are logged and the
                // default is kept.
                Log.Write($"Could not parse the value '{stringValue}' for key '{keyName}'", LogSeverity.Warning);
            }

            return value;
        }
    }
}
