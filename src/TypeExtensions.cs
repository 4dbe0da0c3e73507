/*
 * Formats a position's X and Y in micrometers with three decimals, writing null for a missing
 * axis, e.g. "(1.500 um, null um)".
 */
namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    using Base.Types;

    public static class TypeExtensions
    {
        public static string ToLogString(this Position position)
        {
            return $"({(position.X.HasValue ? position.X.Value.Micrometers.ToString("0.000") : "null")} um, {(position.Y.HasValue ? position.Y.Value.Micrometers.ToString("0.000") : "null")} um)";
        }
    }
}
