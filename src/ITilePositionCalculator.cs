using Rendario.Applications.Perseus.Base.Types;
using Maps.Plugins.Interfaces;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    /// <summary>
    /// Provides all methods to calculate new tile positions
    /// </summary>
    public interface ITilePositionCalculator
    {
        /// <summary>
        /// Gets or sets a reference to the tile layer of interest
        /// </summary>
        ITileLayer TileLayer { get; set; }

        /// <summary>
        /// Calculates a new tile position
        /// </summary>
        /// <param name="tileIndexX"></param>
        /// <param name="tileIndexY"></param>
        Position CalcTilePosition(int tileIndexX, int tileIndexY);
    }
}
