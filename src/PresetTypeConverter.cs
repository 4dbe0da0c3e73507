/*
 * Maps a preset name to its PresetType by exact, case-sensitive match on the four known names; any
 * other string, including null or a differently cased name such as "atlas", yields Unknown instead
 * of throwing.
 */
using Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    public static class PresetTypeConverter
    {
        public static PresetType ConvertFromString(string presetName)
        {
            switch (presetName)
            {
                case "Atlas":
                    return PresetType.Atlas;
                case "Overview":
                    return PresetType.Overview;
                case "Template":
                    return PresetType.Template;
                case "Exposure":
                    return PresetType.Exposure;
                default:
                    return PresetType.Unknown;
            }
        }
    }
}
