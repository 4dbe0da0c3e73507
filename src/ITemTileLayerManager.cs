using Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Services.Layers.DataCache;
using System;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    /// <summary>
    /// Provides methods for handling tile acquisition parameters
    /// and the building of tile templates.
    /// </summary>
    public interface ITemTileLayerManager : ITileLayerManager, IPluginInteroperability, IPluginDescriptor
    {
        /// <summary>
        /// Writing to this properties means setting and overriding the default template manger implementation
        /// which can be provided from inside this or an other plugin implementation
        /// </summary>
        ITemTileSetTemplateManager TemplateManager { set; }

        /// <summary>
        /// Gets the layer data cache for eftem tilt layers.
        /// </summary>
        ILayerDataCache<AcquisitionParametersEftem> EftemTileLayerDataCache { get; }

        /// <summary>
        /// Gets the layer data cache for stem tilt layers.
        /// </summary>
        ILayerDataCache<AcquisitionParametersStem> StemTileLayerDataCache { get; }

        /// <summary>
        /// Gets the layer data cache for tem tilt layers.
        /// </summary>
        ILayerDataCache<AcquisitionParametersTem> TemTileLayerDataCache { get; }

        /// <summary>
        /// Checks if the given tile layer was defined within EFTEM mode.
        /// </summary>
        /// <param name="tileLayer">The tile layer.</param>
        /// <returns></returns>
        bool IsEftemTileLayer(ILayer tileLayer);

        /// <summary>
        /// Checks if the given tile layer was defined within STEM mode.
        /// </summary>
        /// <param name="tileLayer">The tile layer.</param>
        /// <returns></returns>
        bool IsStemTileLayer(ILayer tileLayer);

        /// <summary>
        /// Checks if the given tile layer was defined within TEM mode.
        /// </summary>
        /// <param name="tileLayer">The tile layer.</param>
        /// <returns></returns>
        bool IsTemTileLayer(ILayer tileLayer);

        /// <summary>
        /// Determines whether the given tile layer instrument mode equals to the given instrument modes.
        /// </summary>
        /// <param name="mode"></param>
        /// <param name="tileLayer"></param>
        bool IsTileLayerOfMode(InstrumentMode mode, ILayer tileLayer);

        /// <summary>
        /// Returns the tem tile layer parameters. Will throw if the given tile layer is of another mode than tem.
        /// </summary>
        /// <param name="tileLayer"></param>
        ITemAcquisitionParameters GetTileLayerParameters(ILayer tileLayer);
        
        /// <summary>
        /// Returns the tile layer parameters and its instrument mode independent of the mode it was acquired in.
        /// Throws if the given layer has an unknown mode.
        /// </summary>
        /// <param name="tileLayer"></param>
        /// <returns></returns>
        (ITemAcquisitionParameters parameters, InstrumentMode instrumentMode) GetTileLayerParametersWithMode(ILayer tileLayer);

        /// <summary>
        /// Checks whether there are non critical acquisition warnings available which depends on the external context the tile layer got acquired in
        /// </summary>
        bool HasAcquisitionWarnings(ITileLayer layer, out string warnings);

        /// <summary>
        /// Returns mode specific acquisition parameters of the given tile layer.
        /// </summary>
        /// <param name="layer"></param>
        /// <param name="template"></param>
        /// <param name="mode"></param>
        /// <param name="updateCache"></param>
        AcquisitionParametersBase GetLayerAcquisitionParametersForMode(ILayer layer, ITileSetTemplate template, InstrumentMode mode, bool updateCache = true);

        /// <summary>
        /// Fires when the default template manager for auto functions has been changed
        /// </summary>
        event EventHandler AutoFunctionsDefaultTemplatesChanged;
    }
}
