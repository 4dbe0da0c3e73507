using Rendario.Applications.Common.Omp.Interface;
using Rendario.Applications.Perseus.Base.Types;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction
{
    /// <summary>
    /// STEM acquisition, detector tuning and scan timing. Contrast and brightness are user-facing
    /// values, while gain (0 to 1) and offset (-1 to 1) are detector values; the To* methods
    /// convert between them for each detector.
    /// </summary>
    public interface IImageAcquisitionStem : IAcquisition<IAcquisitionParametersStem>
    {
        /// <summary>
        /// Gets the stem detectors that are available for the current scan resolution.
        /// </summary>
        IEnumerable<string> CurrentAvailableStemDetectorNames { get; }



        /// <summary>
        /// Returns the supported scan resolutions.
        /// </summary>
        IEnumerable<ScanResolution> GetSupportedResolutions();

        /// <summary>
        /// Returs the frame time in seconds.
        /// </summary>
        /// <param name="dwellTime">Us/pixel</param>
        /// <param name="size">in pixels</param>
        /// <returns>measured in seconds</returns>
        double GetFrameTime(double dwellTime, Size size);

        /// <summary>
        /// Returns the dwell time range.
        /// </summary>
        /// <param name="min">min dwell time in us/pixel</param>
        /// <param name="max">max dwell time in us/pixel</param>
        void GetDwellTimeMinMax(out double min, out double max);

        /// <summary>
        /// Returns the parameters for the given STEM detector
        /// </summary>
        IStemDetectorParameters GetStemDetectorParameters(string stemDetectorName);

        /// <summary>
        /// Converts contrast to gain.
        /// </summary>
        /// <param name="stemDetectorName">Name of the STEM detector whose contrast value should be set</param>
        /// <param name="contrast">contrast</param>
        /// <returns>gain [0.0 - 1.0]</returns>
        double ToGain(string stemDetectorName, double contrast);

        /// <summary>
        /// Gets the contrast applied to the image for the named STEM detector.
        /// </summary>
        /// <param name="stemDetectorName">Name of the STEM detector to use to get this value</param>
        /// <returns>contrast</returns>
        double GetContrast(string stemDetectorName);

        /// <summary>
        /// Converts gain to contrast.
        /// </summary>
        /// <param name="stemDetectorName">Name of the STEM detector whose parameter is used to convert</param>
        /// <param name="gain">gain [0.0 - 1.0]</param>
        /// <returns>contrast</returns>
        double ToContrast(string stemDetectorName, double gain);

        /// <summary>
        /// Sets the contrast to be applied to an acquired image for the named STEM detector.
        /// </summary>
        /// <param name="stemDetectorName">Name of the STEM detector whose contrast value should be set</param>
        /// <param name="contrast">contrast</param>
        void SetContrast(string stemDetectorName, double contrast);

        /// <summary>
        /// Converts brightness to offset.
        /// </summary>
        /// <param name="stemDetectorName">Name of the STEM detector whose parameters are used to convert</param>
        /// <param name="brightness">brightness</param>
        /// <returns>offset [-1.0 - 1.0]</returns>
        double ToOffset(string stemDetectorName, double brightness);

        /// <summary>
        /// Gets the brightness applied to the image for the named STEM detector.
        /// </summary>
        /// <param name="stemDetectorName">Name of the STEM detector to use to get this value</param>
        /// <returns>brightness</returns>
        double GetBrightness(string stemDetectorName);

        /// <summary>
        /// Converts offset to brightness.
        /// </summary>
        /// <param name="stemDetectorName">Name of the STEM detector whose parameter is used to convert</param>
        /// <param name="offset">offset [-1.0 - 1.0]</param>
        /// <returns>brightness</returns>
        double ToBrightness(string stemDetectorName, double offset);

        /// <summary>
        /// Sets the brightness to be applied to an acquired image for the named STEM detector.
        /// </summary>
        /// <param name="stemDetectorName">Name of the STEM detector whose brightness value should be set</param>
        /// <param name="brightness">brightness</param>
        void SetBrightness(string stemDetectorName, double brightness);

        /// <summary>
        /// Turns health monitoring reporting during acquisition on or off.
        /// </summary>
        void SetHealthMonitoringReporting(bool allowed);

        /// <summary>
        /// Returns one image for each detector name. isMultiSegmentEnabled decides whether segment
        /// images are returned.
        /// </summary>
        Dictionary<string, RawImageResult>  AcquireMultipleImages(IAcquisitionParametersStem acquisitionParamsStem, bool isMultiSegmentEnabled, CancellationToken cancellationToken = default(CancellationToken));

        /// <summary>
        /// Builds a detector name from a segment name.
        /// </summary>
        string ComposeNameFromSegments(string detectorSegmentName);
    }
}
