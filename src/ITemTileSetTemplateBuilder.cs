using Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction;
using Maps.Plugins.Interfaces;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    /// <summary>
    /// Interface which provides methods to create a new TileSetTemplate
    /// </summary>
    public interface ITemTileSetTemplateBuilder
    {
        /// <summary>
        /// Stores the given acquisition parameters within the current template.
        /// </summary>
        /// <param name="parameters"></param>
        ITemTileSetTemplateBuilder WithAcquisitionParameters(ITemAcquisitionParameters parameters);

        /// <summary>
        /// Gets the Template after filling the designated properties
        /// </summary>
        /// <returns></returns>
        ITileSetTemplate GetTemplate();
        
        /// <summary>
        /// Creates a new template
        /// </summary>
        /// <returns></returns>
        ITemTileSetTemplateBuilder CreateTemplate();

        /// <summary>
        /// Sets the basic template properties (mode, preset name)
        /// </summary>
        /// <param name="presetName"></param>
        /// <param name="mode"></param>
        ITemTileSetTemplateBuilder WithBasics(string presetName, InstrumentMode mode);

        /// <summary>
        /// Sets the default properties supported by all layer types
        /// </summary>
        ITemTileSetTemplateBuilder WithDefaultTileLayerProperties();

        /// <summary>
        /// Also adds resolution and hfw in their specific format depending on the instrument mode.
        /// </summary>
        ITemTileSetTemplateBuilder WithTileLayerResolutionHfwAndOrientation(InstrumentMode mode,
            IMicroscope microscope,
            ITemAcquisitionParameters acqParams);
    }
}
