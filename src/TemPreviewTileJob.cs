using System.Collections.Generic;
using System.Drawing;
using Rendario.Applications.Perseus.Base.Interfaces;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    /// <summary>
    /// Specifies which tiles are to be acquired and are to be shown in the Polaris montage
    /// This is used for a TEM preview run of a few tiles
    /// The difference with TemTileJob is that TemTileJob specifies a number of tiles to be 
    /// acquired (maybe more because they are needed as background tiles) and a Polaris 
    /// loadmontage command is sent after the acquisition of the tiles
    /// </summary>
    public class TemPreviewTileJob : TemAcquistionJobBase, ITilePreviewJob
    {
        /// <summary>
        /// Tile grid positions to acquire and show in the preview; unlike TemTileJob, no extra
        /// background tiles are implied.
        /// </summary>
        public IList<Point> Tiles { get; set; }
    }
}
