/*
 * Builds text keys for magnifications. The magnification is rounded to an integer and formatted
 * with its mode, for example 2499.5 becomes "(mode, 2500)".
 */
using System;
using System.Globalization;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    internal static class MagnificationKeyHelper
    {
        internal static int RoundMagnification(double magnification)
        {
            // Midpoints round away from zero, so 2.5 becomes 3 instead of banker's 2.
            return (int) Math.Round(magnification, MidpointRounding.AwayFromZero);
        }

        internal static string ToString<TMagMode>(TMagMode magnificationMode, int magnificationValue)
        {
            return $"({magnificationMode}, {magnificationValue.ToString(CultureInfo.InvariantCulture)})";
        }
    }
}
