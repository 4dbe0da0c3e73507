using System;
using System.Globalization;

using Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager.Helper
{
	/// <summary>
	/// Converts string representation of instrument mode to enum.
	/// </summary>
	public static class InstrumentModeConverter
	{
		/// <summary>
		/// Converts string representation of instrument mode to enum.
		/// <param name="instrumentMode">the instrument mode that has to be converted.</param>
		/// <returns>the converted instrument mode.</returns>
		/// </summary>
		public static InstrumentMode StringToInstrumentMode(String instrumentMode)
		{
			// Case insensitive; null or any other text maps to Unknown.
			if (string.Equals(instrumentMode, "TEM", StringComparison.OrdinalIgnoreCase))
			{
				return InstrumentMode.Tem;
			}
			if (string.Equals(instrumentMode, "STEM", StringComparison.OrdinalIgnoreCase))
			{
				return InstrumentMode.Stem;
			}
			if (string.Equals(instrumentMode, "EFTEM", StringComparison.OrdinalIgnoreCase))
			{
				return InstrumentMode.Eftem;
			}
			return InstrumentMode.Unknown;
		}

		/// <summary>
		/// Converts enum representation of instrument mode to string.
		/// <param name="instrumentMode">the instrument mode that has to be converted.</param>
		/// <returns>the converted instrument mode.</returns>
		/// </summary>
		public static String InstrumentModeToString(InstrumentMode instrumentMode)
		{
			// Produces "TEM", "STEM" and "EFTEM" for the three known modes, which the reverse
			// conversion reads back; Unknown becomes "UNKNOWN".
			return (instrumentMode).ToString().ToUpper(CultureInfo.InvariantCulture);
		}
	}
}
