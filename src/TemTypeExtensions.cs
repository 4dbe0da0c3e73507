/*
 * Formats a stage position's X and Y in micrometers to three decimals for log output, leaving out
 * Z and the other axes.
 */
using Rendario.Applications.Perseus.Base.Types;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    public static class TemTypeExtensions
    {
        /// <summary>
        /// Returns a friendly format of the Position object.
        /// </summary>
        /// <param name="position"></param>
        /// <returns></returns>
        public static string ToLogString(this Position position)
        {
            // A missing coordinate still gets the unit suffix: X of 1.5 micrometers and no Y gives
            // "(1.500 um, null um)".
            return string.Format("({0} um, {1} um)",
                                 position.X.HasValue ? position.X.Value.Micrometers.ToString("0.000") : "null",
                                 position.Y.HasValue ? position.Y.Value.Micrometers.ToString("0.000") : "null"
                );
        }
    }
}
