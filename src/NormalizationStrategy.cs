/*
 * Normalization policy options; Always is the default value, zero.
 */
namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    public enum NormalizationStrategy
    {
        Always,
        User,
        Off
    }
}
