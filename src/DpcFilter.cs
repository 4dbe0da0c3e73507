/*
 * Builds a differential phase contrast (DPC) image from the four DF-S segment images. The
 * A-minus-C and B-minus-D difference images each have their mean taken, and their pixels are
 * centered on that mean. Each centered pixel pair is then rotated by a fixed angle, scaled by a
 * constant, and reduced to the modulus of the resulting vector. The modulus is stored as a 16-bit
 * unsigned pixel in a new image. The difference images come from the shared SubtractImages helper,
 * which keeps the first operand's metadata.
 */
using System;
using System.Collections.Generic;
using Rendario.Applications.Common.Omp.Interface;
using Rendario.Common.Metadata;
using Rendario.Imaging;
using Rendario.Imaging.Math;
using Maps.Plugins.DataTypes;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    public static class DpcFilter
    {
        /// <summary>
        /// Computes a Dpc image associated with given stem detector segment images.
        /// </summary>
        /// <param name="segmentImages">The stem detector segment acquired images.</param>
        public static AcquiredImage ComputeDpc(Dictionary<string, RawImageResult> segmentImages)
        {
            // All four segments must be present, even though each difference image only needs two
            // of them; GetACImage and GetBDImage repeat the same check when called on their own.
            if (!segmentImages.ContainsKey("DF-A")
                || !segmentImages.ContainsKey("DF-B")
                || !segmentImages.ContainsKey("DF-C")
                || !segmentImages.ContainsKey("DF-D"))
            {
                throw new ArgumentException("The dictionary must contain the four segment images of the DF-S detector (DF-A, DF-B, DF-C, DF-D)");
            }

            // With an angle of zero, cos is 1 and sin is 0, so the rotation below leaves the
            // centered pair unchanged and only the constant scaling applies.
            var dpcAngle = new AngleValue(0);

            var dfac = GetACImage(segmentImages);
            var dfbd = GetBDImage(segmentImages);

            // Evaluates to about 1.1107 and multiplies both rotated components.
            var constFactors = Math.PI / (2 * Math.Sqrt(2));
            var angleCos = Math.Cos(dpcAngle.Radians);
            var angleSin = Math.Sin(dpcAngle.Radians);

            // The output size comes from the AC image alone; the BD image is read with the same
            // row and column indices, so it must have at least the same dimensions.
            var numRows = dfac.RawImage.Size.Height;
            var numColumns = dfac.RawImage.Size.Width;

            float meanAc, meanBd;
            using (var ripl = new RIPL())
            {
                // The means are computed once over whole images before the pixel loop, so every
                // pixel is centered against the same value.
                meanAc = (float)ripl.Statistics.Mean(dfac.RawImage);
                meanBd = (float)ripl.Statistics.Mean(dfbd.RawImage);
            }

            // Both difference images are read as 16-bit unsigned pixels.
            Rendario.Imaging.RawImage.ReadAccessor<ushort> imageAccessorDfac = dfac.RawImage.GetReadAccess<ushort>();
            Rendario.Imaging.RawImage.ReadAccessor<ushort> imageAccessorDfbd = dfbd.RawImage.GetReadAccess<ushort>();

            // The output is a 16-bit raw image of the AC size, opened for writing so the loop can
            // fill each pixel.
            RawImage dpcRawImage = new RawImage(
                dfac.RawImage.Size,
                Rendario.Imaging.RawImage.Encoding.Raw,
                16,
                Rendario.Imaging.RawImage.Access.ReadWrite);

            Rendario.Imaging.RawImage.WriteAccessor<ushort> dpcWriteAccess = dpcRawImage.GetWriteAccess<ushort>();
            for (var i = 0; i < numRows; i++)
            {
                for (var j = 0; j < numColumns; j++)
                {
                    // Subtract the mean value
                    var pixelDfX = imageAccessorDfac[i, j] - meanAc;
                    var pixelDfY = imageAccessorDfbd[i, j] - meanBd;

                    // Apply the rotational transformations and the constant distortion factors (for the linear regime)
                    var pixelRotatedDfX = constFactors * (angleCos * pixelDfX - angleSin * pixelDfY);
                    var pixelRotatedDfY = constFactors * (angleSin * pixelDfX + angleCos * pixelDfY);

                    // Get the Double Difference signal
                    var pixelValue = ComplexFloat.Modulus(new ComplexFloat((float)pixelRotatedDfX, (float)pixelRotatedDfY));
                    // Map the value to unsigned short
                    pixelValue = (float)Math.Min(pixelValue, ushort.MaxValue);
                    // Example: a centered AC value of 10 and BD value of 0 give (11.107, 0),
                    // modulus 11.107, stored as 11. The modulus is never negative and is capped at
                    // 65535, so the conversion stays in range.
                    dpcWriteAccess[i, j] = Convert.ToUInt16(pixelValue);
                }
            }

            // The result carries new, empty quantified metadata; none of the segment metadata is
            // carried over.
            return new AcquiredImage(dpcRawImage, new MetadataQuantified());
        }

        /// <summary>
        /// Gets the AC image by subtracting images A and C.
        /// </summary>
        public static RawImageResult GetACImage(Dictionary<string, RawImageResult> segmentImages)
        {
            if (!segmentImages.ContainsKey("DF-A")
                || !segmentImages.ContainsKey("DF-B")
                || !segmentImages.ContainsKey("DF-C")
                || !segmentImages.ContainsKey("DF-D"))
            {
                throw new ArgumentException("The dictionary must contain the four segment images of the DF-S detector (DF-A, DF-B, DF-C, DF-D)");
            }

            // The difference is A minus C, in that order.
            var image1 = segmentImages["DF-A"];
            var image2 = segmentImages["DF-C"];
            return SubtractImages(image1, image2);
        }

        /// <summary>
        /// Gets the BD image by subtracting images B and D.
        /// </summary>
        public static RawImageResult GetBDImage(Dictionary<string, RawImageResult> segmentImages)
        {
            if (!segmentImages.ContainsKey("DF-A")
                || !segmentImages.ContainsKey("DF-B")
                || !segmentImages.ContainsKey("DF-C")
                || !segmentImages.ContainsKey("DF-D"))
            {
                throw new ArgumentException("The dictionary must contain the four segment images of the DF-S detector (DF-A, DF-B, DF-C, DF-D)");
            }

            // The difference is B minus D, in that order.
            var image1 = segmentImages["DF-B"];
            var image2 = segmentImages["DF-D"];
            return SubtractImages(image1, image2);
        }

        /// <summary>
        /// Subtracts two images
        /// </summary>
        /// <param name="image1">Image1 result</param>
        /// <param name="image2">Image2 result</param>
        /// <returns>The result (image1 - image2)</returns>
        private static RawImageResult SubtractImages(RawImageResult image1, RawImageResult image2)
        {
            // The result's metadata is the metadata assigned from image1; image2's metadata is not
            // used.
            RawImageResult subtractImageResult = new RawImageResult();

            using (var ripl = new RIPL())
            {
                var subtractImage = ripl.Basic.Subtract(image1.RawImage, image2.RawImage);
                subtractImageResult.RawImage = subtractImage;
                subtractImageResult.Metadata = image1.Metadata;
            }

            return subtractImageResult;
        }
    }
}
