/*
 * Grades an auto-function outcome, with explicit values that keep Bad, Improved, Good and Unknown
 * stable as integers.
 */
namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    public enum AutoFunctionResultQuality
    {
        Bad = 0,
        Improved = 1,
        Good = 2,
        Unknown = 3
    }
}
