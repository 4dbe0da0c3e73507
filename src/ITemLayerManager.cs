using Maps.Plugins.Interfaces;
using System.Collections.Generic;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    /// <summary>
    /// Sorts layers into pre-acquisition (area of interest) and post-acquisition (site of interest)
    /// groups. The Get methods return lists for the caller to use.
    /// </summary>
    public interface ITemLayerManager : IPluginInteroperability, IPluginDescriptor
    {
        /// <summary>
        /// Checks if a tile is a pre-acquisition layer.
        /// </summary>
        /// <param name="layer">The layer to check.</param>
        /// <returns><see langword="true"/> if it is a system template derivate layer and thus a pre-acquisition layer, <see langword="false"/> otherwise.</returns>
        bool IsAreaOfInterestLayer(ILayer layer);

        /// <summary>
        /// Checks if a tile is a post-acquisition layer.
        /// </summary>
        /// <param name="layer">The layer to check.</param>
        /// <returns><see langword="true"/> if it is a post-acquisition layer, <see langword="false"/> otherwise.</returns>
        bool IsSiteOfInterestLayer(ILayer layer);

        /// <summary>
        /// Gets all pre-acquisition layers
        /// </summary>
        /// <returns></returns>
        List<ILayer> GetAllAreaOfInterestLayers();

        /// <summary>
        /// Gets all post acquisition layers
        /// </summary>
        /// <returns></returns>
        List<ILayer> GetAllSiteOfInterestLayers();
    }
}
