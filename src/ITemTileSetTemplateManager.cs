using Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction;
using Maps.Plugins.Interfaces;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    /// <summary>
    /// Provides with tile set template management methods
    /// </summary>
    public interface ITemTileSetTemplateManager : ITileSetTemplateManager, IPluginDescriptor
    {
        /// <summary>
        /// Checks if the given template mode is the currently active instrument mode
        /// </summary>
        /// <param name="templateMode"></param>
        bool IsActiveTemplateMode(InstrumentMode templateMode);

        /// <summary>
        /// Checks if a tile set template was build within tem mode
        /// </summary>
        /// <returns></returns>
        bool IsTemTemplate(ITileSetTemplate template);

        /// <summary>
        /// Checks if a tile set template was build within eftem mode
        /// </summary>
        /// <returns></returns>
        bool IsEftemTemplate(ITileSetTemplate template);

        /// <summary>
        /// Checks if a tile set template was build within stem mode
        /// </summary>
        /// <returns></returns>
        bool IsStemTemplate(ITileSetTemplate template);
    }
}
