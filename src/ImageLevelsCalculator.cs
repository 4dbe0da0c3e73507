/*
 * Derives black and white display levels from a histogram by cutting off the given fractions of
 * the total pixel count at the dark and bright ends.
 */
namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    public static class ImageLevelsCalculator
    {
        public static ImageLevels CalculateLevels(double blackLevelOutlierFraction,
            double whiteLevelOutlierFraction, int[] histogram, double width, double height, double defaultGamma)
        {
            var pixelCount = width * height;

            var minPixelCount = blackLevelOutlierFraction * pixelCount;
            var maxPixelCount = whiteLevelOutlierFraction * pixelCount;

            var maximumHistogramIndex = histogram.Length - 1;
            var maxAccumulatedPixels = histogram[maximumHistogramIndex];

            // Sums bins from the top down until the white fraction of pixels is covered, stopping
            // at index 1. Example: 256 bins, 100×100 pixels and fraction 0.01 give 100 pixels. If
            // the top bins hold 40, 30 and 50, the sum reaches 120 and the loop stops at index
            // 253.
            while (maxAccumulatedPixels < maxPixelCount && maximumHistogramIndex > 1)
            {
                maximumHistogramIndex--;
                maxAccumulatedPixels += histogram[maximumHistogramIndex];
            }

            var minimumHistogramIndex = 0;
            var minAccumulatedPixels = histogram[minimumHistogramIndex];

            // The same walk from bin 0 upward, but it never passes one below the white index, so
            // the black index stays under it.
            while (minAccumulatedPixels < minPixelCount && minimumHistogramIndex < maximumHistogramIndex - 1)
            {
                minimumHistogramIndex++;
                minAccumulatedPixels += histogram[minimumHistogramIndex];
            }

            // True only for a single-bin histogram, where both indices are 0; the white index is
            // then moved one above black.
            if (maximumHistogramIndex <= minimumHistogramIndex)
            {
                maximumHistogramIndex = minimumHistogramIndex + 1;
            }

            // Each level is its bin index divided by the bin count; in the example above the white
            // level is 253/256.
            var blackLevel = minimumHistogramIndex / (double) histogram.Length;
            var whiteLevel = maximumHistogramIndex / (double) histogram.Length;
            var gammaLevel = defaultGamma;

            return new ImageLevels(blackLevel, whiteLevel, gammaLevel);
        }
    }
}
