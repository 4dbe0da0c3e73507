/*
 * Builds MeasureShiftSettings from a field of view and the acquisition resolution. It starts from
 * the default adaptive filter preset and sets the high-pass length to a twentieth of the field
 * width, with the low-pass length a tenth of that. GetFrequencies turns these lengths into
 * frequencies normalized by pixel size. The remaining preset flags are copied over, and fixed
 * values are used for padding, maximum image size and frame size.
 */
using Rendario.Applications.Common.Services;
using Rendario.Applications.Common.Tasks;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager.AutoFunctions
{
    public static class MeasureShiftSettingsHelper
    {
        /// <summary>
        /// Lengths and sigmas at or below this threshold count as zero, which keeps them out of the
        /// divisions.
        /// </summary>
        private const double TenZepto = 1E-20;

        private static double GetPixelSize(FieldSize fovSize, ITemAcquisitionParameters acquisitionParameters)
        {
            // Gives the width of one pixel in meters; for example, a field 10e-6 m wide at 1024
            // pixels gives about 9.77e-9 m.
            return (fovSize.Width.Meters / acquisitionParameters.Resolution.Value.Width);
        }

        public static MeasureShiftSettings GetMeasureShiftSettings(this FieldSize fovSize, ITemAcquisitionParameters acquisitionParameters)
        {
            var filterSettings = new DefaultAdaptiveFilterParameters();

            // The factor is 0.25 × 0.2 = 0.05, so a field 10e-6 m wide gives a high-pass length of
            // 5e-7 m and a low-pass length of 5e-8 m.
            filterSettings.HighPassFilter.Radius = fovSize.Width.Meters * 0.25 * 0.2;
            filterSettings.LowPassFilter.Radius = filterSettings.HighPassFilter.Radius * 0.1;

            var pixelSize = GetPixelSize(fovSize, acquisitionParameters);
            // The pixel size divided by a length gives a frequency in which 1 is the maximum. The
            // short low-pass length therefore sets the upper band edge, and the long high-pass
            // length sets the lower edge.
            var (bandPassHigh, bandPassLow) = GetFrequencies(filterSettings.HighPassFilter, filterSettings.LowPassFilter, pixelSize);

            var measureShiftSettings = new MeasureShiftSettings
            {
                RelativeFrameSizeImage1 = 0.0,
                GaussianLaplacianScale = 0.0,
                PadToDoubleSize = false,
                MaximumImageSize = 2048,
                ExcludePeakAtZero = false,

                RemoveHotPixels = filterSettings.RemoveXRays,
                SuppressPeakAtZero = filterSettings.SuppressPeakAtZero,
                ApplyHanningWindow = filterSettings.AddHanningWindow,
                MedianFilterSize = filterSettings.AddMedianFilter ? 3 : 0,
                UseMutualCorrelation = filterSettings.AddMutualCorrelationFilter,
                RelativeTaperSize = TaperingConverter.GetValue(filterSettings.Tapering),
                BandPassGaussianHighFrequency = bandPassHigh.Radius,
                BandPassGaussianHighSigma = bandPassHigh.Sigma,
                BandPassGaussianLowFrequency = bandPassLow.Radius,
                BandPassGaussianLowSigma = bandPassLow.Sigma
            };

            return measureShiftSettings;
        }

        /// <summary>
        /// Calculating recommended filter frequencies
        /// </summary>
        /// <returns>High pass and low pass filter frequencies, normalized to range (0, 1>, where 1 is maximum frequency</returns>
        private static (BandPassFilter BandPassHigh, BandPassFilter BandPassLow) GetFrequencies(BandPassFilter highPassWaveLength, BandPassFilter lowPassWaveLength, double pixelSize)
        {
            var highPassFrequency = highPassWaveLength.Radius;
            var highPassSigma = highPassWaveLength.Sigma;
            var lowPassFrequency = lowPassWaveLength.Radius;
            var lowPassSigma = lowPassWaveLength.Sigma;

            var bandPassHigh = new BandPassFilter();
            var bandPassLow = new BandPassFilter();

            // With a pixel of 9.77e-9 m and a length of 5e-8 m, this gives 0.195. The result is
            // capped at 1, and a length of zero also gives 1, which means no upper cut.
            bandPassHigh.Radius = lowPassFrequency > TenZepto ? System.Math.Min(pixelSize / lowPassFrequency, 1.0) : 1.0;
            // The sigma is the frequency step from moving the length down by sigma: 9.77e-9/4.9e-8
            // − 0.195 ≈ 0.004. It becomes 1 when sigma reaches the length, and 0 when sigma is
            // zero.
            bandPassHigh.Sigma = lowPassSigma > TenZepto
                ? lowPassFrequency - lowPassSigma > TenZepto
                    ? System.Math.Min(pixelSize / (lowPassFrequency - lowPassSigma) - pixelSize / lowPassFrequency, 1.0)
                    : 1.0
                : 0.0;

            // With a length of 5e-7 m this gives about 0.0195, and a length of zero gives 0, which
            // means no lower cut.
            bandPassLow.Radius = highPassFrequency > TenZepto ? System.Math.Min(pixelSize / highPassFrequency, 1.0) : 0.0;
            // The sigma is the frequency step from moving the length up by sigma; with a sigma of
            // 1e-9 this gives 0.0195 − 0.01949 ≈ 3.9e-5, capped at 1.
            bandPassLow.Sigma = highPassSigma > TenZepto ? System.Math.Min(pixelSize / highPassFrequency - pixelSize / (highPassFrequency + highPassSigma), 1.0) : 0.0;

            return (bandPassHigh, bandPassLow);
        }
    }
}
