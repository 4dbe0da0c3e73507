using System;
using System.Configuration;
using System.Globalization;

using Rendario.Applications.Perseus.Plugin.TEM.Manager.Properties;

using Maps.LoggingService;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager.Helper
{
	/// <summary>
	/// Helper methods for app settings.
	/// </summary>
	public static class AppSettingsHelper
	{
		/// <summary>
		/// Returns an appSetting value as type T if possible, otherwise returns the fallback default value.
		/// </summary>
		public static T GetFromAppSettingsWithFallback<T>(this AppSettingsSection appSettings, string keyName, T defaultValue) where T : IConvertible
		{
			// A missing key and an empty value both yield the default without logging; only a
			// failed conversion logs.
			if (appSettings.Settings[keyName] == null)
			{
				return defaultValue;
			}

			if (String.IsNullOrEmpty(appSettings.Settings[keyName].Value))
			{
				return defaultValue;
			}

			string args = appSettings.Settings[keyName].Value;
			T setting = defaultValue;
			try
			{
				if (typeof(T).IsEnum)
				{
					setting = (T)Enum.Parse(typeof(T), args);
				}
				else
				{
					setting = (T)Convert.ChangeType(args, typeof(T));
				}
			}
			catch (FormatException)
			{
				// Retries with en-US number formatting so values such as "1.5" still parse under a
				// culture using a comma decimal separator; if this also fails, the default value is kept.
				try
				{
					setting = (T)Convert.ChangeType(args, typeof(T), CultureInfo.CreateSpecificCulture("en-US"));
				}
				catch
				{
					Log.Warning(typeof(AppSettingsHelper), string.Format(Resources.AppSettingsHelper_GetFromAppSettingsWithFallback_CouldNotParseValueForKey, args, keyName, typeof(T).Name));
				}
			}
			catch
			{
				// Any other conversion failure keeps the default value.
				Log.Warning(typeof(AppSettingsHelper), string.Format(Resources.AppSettingsHelper_GetFromAppSettingsWithFallback_CouldNotParseValueForKey, args, keyName, typeof(T).Name));
			}

			return setting;
		}
	}
}
