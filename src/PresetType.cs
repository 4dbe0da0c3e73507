/*
 * Preset kinds; Unknown is the default value, zero.
 */
namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    public enum PresetType
    {
        Unknown,
        Atlas,
        Overview,
        Template,
        Exposure,
        AllManual
    }
}
