using Maps.Plugins.Interfaces;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    /// <summary>
    /// Holds the acquisition parameters and limits that apply to every tile of one tile layer.
    /// </summary>
    public class TileLayerData
    {
        private readonly ITileLayer tileLayer;

        /// <summary>
        /// Gets or sets the acquisition parameters which correpond to all tiles in the tile layer.
        /// </summary>
        /// <value>The acquisition parameters.</value>
        public AcquisitionParametersTem AcquisitionParameters { get; set; }

        /// <summary>
        /// Gets or sets the limits for the tile layer.
        /// </summary>
        /// <value>The limits.</value>
        public TemTileLayerLimits Limits { get; set; }

        public TileLayerData(ITileLayer associatedLayer)
        {
            // Neither property is set here, so both stay null until they are assigned.
            tileLayer = associatedLayer;
        }
    }
}
