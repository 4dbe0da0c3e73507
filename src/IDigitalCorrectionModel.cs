/*
 * Specifies digital correction of tile images. One method returns a corrected RawImage for a given
 * angle using an image processing service. The others apply or reset the tile set correction,
 * report whether it is already applied, and refresh it after resolution or magnification changes.
 */
using Rendario.Imaging;
using Rendario.Applications.Perseus.Base.Types;
using Maps.Plugins.Interfaces.Services;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    public interface IDigitalCorrectionModel
    {
        RawImage ApplyCorrectionToTileImage(RawImage tileImage, Angle correctionAngle, IImageProcessingService imageProcessingService);

        void ApplyCorrectionToTileSet();

        void UpdateCorrectionAfterResolutionChanged();

        void UpdateCorrectionAfterMagnificationChanged();

        bool IsTileSetAlreadyCorrected();

        void ResetTileSetCorrection();
    }
}
