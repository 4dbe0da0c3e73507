/*
 * Applies one AlignmentCorrection to a set of tile layers, and updates the layer positions unless
 * the caller passes false.
 */
using System.Collections.Generic;
using Maps.Plugins.Interfaces;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    public interface IAlignmentCorrector
    {
        void ApplyAlignmentCorrection(IEnumerable<ITileLayer> layersToAlign, AlignmentCorrection correction, bool updateLayerPositions = true);
    }
}
