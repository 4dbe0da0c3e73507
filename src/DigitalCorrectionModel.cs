/*
 * Shrinks TEM tile images and tile-set metadata so that the cropped area fits inside an image
 * rotated by up to 3 degrees. One static size rule, GetCorrectedTileImageSize, serves two paths.
 * The per-image path rotates the image and crops a centred rectangle of that size. The tile-set
 * path sets the scan resolution to the cropped size and scales the tile HFW by the ratio of kept
 * width to acquired width. Guards compare the tile set's current pixel size with the acquisition
 * resolution and with its corrected size, to refuse a second correction or a second reset. Every
 * instance path reads the acquisition resolution and throws when it is unset.
 */
using System;
using System.Drawing;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction;
using Rendario.Applications.Perseus.Plugin.TEM.Manager.Properties;
using Rendario.Imaging;
using Maps.Common.Extensions;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    public class DigitalCorrectionModel : IDigitalCorrectionModel
    {
        private readonly ITileLayer tileSet;
        private readonly ITemAcquisitionParameters tileSetAcquisitionParams;
        /// <summary>
        /// Bounds every correction angle; the crop size is always computed for this 3-degree
        /// maximum, whatever smaller angle is actually applied.
        /// </summary>
        private static readonly Angle MaxDigitalCorrectionAngle = Angle.FromDegrees(3.0);
        /// <summary>
        /// Computed once for ShrinkToFit's scale factor.
        /// </summary>
        private static readonly double SinOfMaxDigitalCorrectionAngle = Math.Sin(MaxDigitalCorrectionAngle.Radians);
        private static readonly double CosOfMaxDigitalCorrectionAngle = Math.Cos(MaxDigitalCorrectionAngle.Radians);

        public DigitalCorrectionModel(ITileLayer tileSetLayer, ITemAcquisitionParameters acquisitionParameters)
        {
            tileSet = tileSetLayer;
            tileSetAcquisitionParams = acquisitionParameters;
        }

        /// <summary>
        /// Refuses when correction is disabled, or when the image already has the corrected size of
        /// the acquisition resolution, then rotates and crops; the returned image is not disposed
        /// here, so the caller must dispose it.
        /// </summary>
        public RawImage ApplyCorrectionToTileImage(RawImage tileImage, Angle correctionAngle, IImageProcessingService imageProcessingService)
        {
            ThrowIfDigitalCorrectionDisabled();
            ThrowIfAlreadyCorrected(tileImage.Size, correctionAngle);

            return ApplyImageCorrection(tileImage, correctionAngle, imageProcessingService);
        }

        private void ThrowIfDigitalCorrectionDisabled()
        {
            // A null setting counts as disabled, so only an explicit true passes.
            if (tileSetAcquisitionParams.DigitalCorrectionEnabled == false || !tileSetAcquisitionParams.DigitalCorrectionEnabled.HasValue)
            {
                throw new InvalidOperationException(Resources.DigitalCorrectionModel_ThrowIfDigitalCorrectionDisabled_DigitalCorrectionIsDisabled);
            }
        }

        private void ThrowIfAlreadyCorrected(Size tileImageSize, Angle correctionAngle)
        {
            // Matching the expected corrected size is taken as proof of an earlier correction;
            // this also throws when the acquisition resolution is unset.
            Size correctedImageSize = GetCorrectedTileImageSize(GetImageSizeFromAcquisitionParameters(), correctionAngle);
            if (correctedImageSize == tileImageSize)
            {
                throw new InvalidOperationException(Resources.DigitalCorrectionModel_ThrowIfAlreadyCorrected_CorrectionCannotBeAppliedTwice);
            }
        }

        /// <summary>
        /// Checks the tile set's current pixel size instead of an image's size.
        /// </summary>
        private void ThrowIfAlreadyCorrected(Angle angle)
        {
            ThrowIfAlreadyCorrected(new Size(tileSet.TilePixelWidth, tileSet.TilePixelHeight), angle);
        }

        internal static RawImage ApplyImageCorrection(RawImage image, Angle correctionAngle, IImageProcessingService imageProcessingService)
        {
            ThrowIfAngleTooLarge(correctionAngle);
            Size cropRectangle = GetCorrectedTileImageSize(image.Size, correctionAngle);
            return RotateAndCropImage(image, correctionAngle, cropRectangle, imageProcessingService);
        }

        private static RawImage RotateAndCropImage(RawImage image, Angle angle, Size cropRectangle, IImageProcessingService imageProcessingService)
        {
            ImageHelper.LogImage(image, @"DigitalCorrectionModel_RotateAndCropImage_Input");

            // Both the RIPL instance and the rotated intermediate are disposed when the block
            // ends; only the cropped result leaves the method.
            using (var ripl = new RIPL())
            using (RawImage rotatedImage = ImageHelper.RotateImage(image, angle.Radians, imageProcessingService))
            {
                ImageHelper.LogImage(rotatedImage, @"DigitalCorrectionModel_RotateAndCropImage_Rotated");

                // Centred crop: 1024x1024 cropped to 1000x1000 starts at (12,12); for 2000 to 1812
                // the offset is 188/2 = 94, and an odd difference rounds the offset down.
                Rectangle copyRectangle = CreateRotationCropRectangle(image.Size, cropRectangle);
                RawImage result = ripl.Conversions.Copy(rotatedImage, copyRectangle);

                ImageHelper.LogImage(result, @"DigitalCorrectionModel_RotateAndCropImage_RotatedCropped");

                return result;
            }
        }

        private static Rectangle CreateRotationCropRectangle(Size originalSize, Size croppedSize)
        {
            return new Rectangle((originalSize.Width - croppedSize.Width) / 2,
                                 (originalSize.Height - croppedSize.Height) / 2,
                                 croppedSize.Width, croppedSize.Height);
        }

        private Size GetImageSizeFromAcquisitionParameters()
        {
            if (tileSetAcquisitionParams.Resolution == null)
            {
                throw new InvalidOperationException(Resources.DigitalCorrectionModel_GetImageSizeFromAcquisitionParameters_ResolutionRequired_);
            }
            return new Size(tileSetAcquisitionParams.Resolution.Value.Width, tileSetAcquisitionParams.Resolution.Value.Height);
        }

        /// <summary>
        /// The angle is only range-checked, and the result depends on the input size alone. The
        /// four listed square sizes use a fixed 125/128 ratio, so 1024x1024 becomes 1000x1000;
        /// every other size goes through ShrinkToFit with its longer side as width.
        /// </summary>
        internal static Size GetCorrectedTileImageSize(Size uncorrectedImageSize, Angle correctionAngle)
        {
            ThrowIfAngleTooLarge(correctionAngle);
            if (UseOldAlgorithm(uncorrectedImageSize))
            {
                return new Size(uncorrectedImageSize.Width * 125 / 128, uncorrectedImageSize.Height * 125 / 128);
            }

            if (uncorrectedImageSize.Width >= uncorrectedImageSize.Height)
            {
                return ShrinkToFit(uncorrectedImageSize);
            }

            // Portrait sizes are swapped, shrunk and swapped back, so 1000x2000 gives 906x1812.
            Size landscapeResults = ShrinkToFit(new Size(uncorrectedImageSize.Height, uncorrectedImageSize.Width));
            return new Size(landscapeResults.Height, landscapeResults.Width);
        }

        private static bool UseOldAlgorithm(Size uncorrectedImageSize)
        {
            return uncorrectedImageSize == new Size(512, 512) ||
                   uncorrectedImageSize == new Size(1024, 1024) ||
                   uncorrectedImageSize == new Size(2048, 2048) ||
                   uncorrectedImageSize == new Size(4096, 4096);
        }

        private static Size ShrinkToFit(Size size)
        {
            // Callers must pass width >= height; GetCorrectedTileImageSize ensures this by
            // swapping.
            if (size.Width < size.Height)
            {
                throw new ArgumentException(string.Format(Resources.DigitalCorrectionModel_ShrinkToFit_WidthMustBeLargerOrEqualToHeight, size.Width, size.Height), "Height");
            }
            // The factor is (w/h)*sin3° + cos3°. For 2000x1000 it is 2*0.0523 + 0.9986 = 1.1033,
            // giving 1812x906 after truncation; 800x800 gives 1.0510 and 761x761.
            double scaleFactor = (double)size.Width / size.Height * SinOfMaxDigitalCorrectionAngle + CosOfMaxDigitalCorrectionAngle;
            var width = (int)(size.Width / scaleFactor);
            var height = (int)(size.Height / scaleFactor);
            return new Size(width, height);
        }

        /// <summary>
        /// The already-corrected guard reads the tile set's current pixel size, so it must run
        /// before SetScanResolution changes that size; the guard also keeps HFW from being scaled
        /// down twice.
        /// </summary>
        public void ApplyCorrectionToTileSet()
        {
            ThrowIfDigitalCorrectionDisabled();
            Angle correctionAngle = Angle.Empty;
            ThrowIfAlreadyCorrected(correctionAngle);
            ApplyCorrectionToTilePixelSize(correctionAngle);
            ApplyCorrectionToTileHfw(correctionAngle);
        }

        private void ApplyCorrectionToTilePixelSize(Angle correctionAngle)
        {
            Size acquisitionSize = GetImageSizeFromAcquisitionParameters();
            Size croppedSize = GetCorrectedTileImageSize(acquisitionSize, correctionAngle);
            tileSet.SetScanResolution(croppedSize.Width, croppedSize.Height);
        }

        private void ApplyCorrectionToTileHfw(Angle correctionAngle)
        {
            Size acquisitionSize = GetImageSizeFromAcquisitionParameters();
            Size croppedSize = GetCorrectedTileImageSize(acquisitionSize, correctionAngle);
            double croppedWidth = croppedSize.Width;
            double acquisitionWidth = acquisitionSize.Width;
            // HFW shrinks by the share of width kept; a 1024-wide acquisition cropped to 1000
            // keeps 1000/1024 = 0.977 of the old value.
            tileSet.TileHfw = (tileSet.TileHfw.ToBaseType() * (croppedWidth / acquisitionWidth)).ToPluginType();
        }

        /// <summary>
        /// This method and the next skip the already-corrected guard and recompute only one of the
        /// two corrected values.
        /// </summary>
        public void UpdateCorrectionAfterResolutionChanged()
        {
            ThrowIfDigitalCorrectionDisabled();
            ApplyCorrectionToTilePixelSize(Angle.Empty);
        }

        public void UpdateCorrectionAfterMagnificationChanged()
        {
            ThrowIfDigitalCorrectionDisabled();
            ApplyCorrectionToTileHfw(Angle.Empty);
        }

        /// <summary>
        /// Compares against the corrected size of the acquisition resolution, and throws if that
        /// resolution is unset.
        /// </summary>
        public bool IsTileSetAlreadyCorrected()
        {
            Size uncorrectedSize = GetImageSizeFromAcquisitionParameters();
            Size correctedSize = GetCorrectedTileImageSize(uncorrectedSize, Angle.Empty);
            return (tileSet.TilePixelWidth == correctedSize.Width) && (tileSet.TilePixelHeight == correctedSize.Height);
        }

        public void ResetTileSetCorrection()
        {
            // A reset needs correction explicitly switched off; both null and true are refused.
            if (tileSetAcquisitionParams.DigitalCorrectionEnabled == null || tileSetAcquisitionParams.DigitalCorrectionEnabled.Value == true)
            {
                throw new InvalidOperationException(Resources.DigitalCorrectionModel_ResetTileSetCorrection_CannotResetDigitalCorrectionIsEnabled);
            }

            // A tile set already at the acquisition size has nothing to undo.
            ThrowIfAlreadyUncorrected(new Size(tileSet.TilePixelWidth, tileSet.TilePixelHeight));

            Size acquisitionSize = GetImageSizeFromAcquisitionParameters();
            tileSet.SetScanResolution(acquisitionSize.Width, acquisitionSize.Height);
            double correctedImageWidth = GetCorrectedTileImageSize(acquisitionSize, Angle.Empty).Width;
            double acquisitionWidth = acquisitionSize.Width;
            // Inverse of ApplyCorrectionToTileHfw: for a 1024-wide acquisition, HFW grows by
            // 1024/1000.
            tileSet.TileHfw = (tileSet.TileHfw.ToBaseType() * (acquisitionWidth / correctedImageWidth)).ToPluginType();
        }

        private void ThrowIfAlreadyUncorrected(Size tileImageSize)
        {
            if (GetImageSizeFromAcquisitionParameters() == tileImageSize)
            {
                throw new InvalidOperationException(Resources.DigitalCorrectionModel_ThrowIfAlreadyUncorrected_CannotUncorrectTwice);
            }
        }

        private static void ThrowIfAngleTooLarge(Angle smallCorrectionInRads)
        {
            // Exactly 3 degrees, of either sign, is accepted.
            if (Math.Abs(smallCorrectionInRads.Radians) > MaxDigitalCorrectionAngle.Radians)
            {
                throw new ArgumentException(
                    string.Format(Resources.DigitalCorrectionModel_ThrowIfAngleTooLarge_CorrectionAngleTooLarge, smallCorrectionInRads, MaxDigitalCorrectionAngle));
            }
        }
    }
}
