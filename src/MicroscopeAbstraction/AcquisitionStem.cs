/*
 * Drives STEM imaging on the microscope: it checks acquisition parameters, prepares the chosen
 * STEM detectors, scans with the beam unblanked, and returns raw images keyed by name. It also
 * reads and sets the optics that the scan depends on. Acquire and AcquireMultipleImages validate
 * input and turn contrast and brightness into detector gain and offset. They then pass through
 * AcquireImages and AcquireImageViaOmp, which insert detectors, lift the screen when needed,
 * unblank, scan and blank again; multi-segment scans run as a task and sum each Inner/Outer
 * segment pair into one image. Optics are set in two groups, one before normalization and one
 * after, with the beam blanked while the normalized group is set.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Rendario.Applications.Common.CalibrationsAccess;
using Rendario.Applications.Common.Omp.Interface;
using Rendario.Applications.Common.Services.PerformanceLoggingService;
using Rendario.Applications.Common.Tasks;
using Rendario.Applications.Common.Types;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Plugin.TEM.HealthMonitoring;
using Rendario.Applications.Perseus.Plugin.TEM.Manager.Properties;
using Rendario.Imaging;
using Rendario.SharedObjects;
using Rendario.Types;
using Maps.Common.Types;
using Maps.LoggingService;
using Decimal = Maps.Common.Types.Decimal;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction
{
    /// <summary>
    /// Every instrument reading here, such as scan rotation, field of view, magnification mode and
    /// detector list, is fetched from the wrappers on each access rather than cached; the supported
    /// scan resolutions are the one exception.
    /// </summary>
    internal sealed class AcquisitionStem : AbstractionBase, IAcquisitionStem, ISetOpticsInternal<IAcquisitionParametersStem>
    {
        private readonly LoggingColumn column;
        private readonly LoggingProjection projection;
        private readonly LoggingScreen screen;
        private readonly LoggingOptics optics;
        private readonly LoggingAcquisition acquisition;
        private readonly LoggingScan scan;
        private readonly LoggingDetectors detectors;
        private readonly LoggingIllumination illumination;
        private readonly LoggingConversions conversions;
        private readonly LoggingOmpConfiguration ompConfiguration;
        /// <summary>
        /// Used to build imaging contexts and to convert the STEM scan angle into the stage
        /// coordinate system.
        /// </summary>
        private readonly ICalibrations calibrations;
        /// <summary>
        /// Receives this instance as its ISetOpticsInternal target, so normalized optics setting
        /// can call back into the two optics groups below.
        /// </summary>
        private readonly NormalizedOpticsSetter<IAcquisitionParametersStem> normalizedOpticsSetter;
        /// <summary>
        /// Wraps the optics wrapper so the beam can be forced blank while optics are normalized and
        /// then put back as it was.
        /// </summary>
        private readonly BeamBlanker beamBlanker;
        /// <summary>
        /// Filled on the first GetSupportedResolutions call; afterwards the instrument is not asked
        /// again.
        /// </summary>
        private readonly Lazy<IEnumerable<ScanResolution>> supportedScanningResolutions;
        private readonly IHealthMonitoringAcquisitionReporter acquisitionReporter;
        private readonly ITacFactory tacFactory;

        /// <summary>
        /// Starts true, so acquisitions report started, completed and failed events until
        /// SetHealthMonitoringReporting(false) is called.
        /// </summary>
        private bool allowHealthMonitoringReporting = true;

        internal AcquisitionStem(
            LoggingColumn column,
            LoggingProjection projection,
            LoggingScreen screen,
            LoggingOptics optics,
            LoggingAcquisition acquisition,
            LoggingScan scan,
            LoggingDetectors detectors,
            LoggingIllumination illumination,
            LoggingOmpConfiguration ompConfiguration,
            LoggingConversions conversions,
            ICalibrations calibrations,
            ITacFactory tacFactory,
            IHealthMonitoringAcquisitionReporter acquisitionReporter)
        {
            this.column = column;
            this.projection = projection;
            this.screen = screen;
            this.optics = optics;
            this.acquisition = acquisition;
            this.scan = scan;
            this.detectors = detectors;
            this.illumination = illumination;
            this.conversions = conversions;
            this.ompConfiguration = ompConfiguration;
            this.acquisitionReporter = acquisitionReporter;
            this.tacFactory = tacFactory;
            // Created here rather than injected because it needs this object as its callback
            // target.
            normalizedOpticsSetter = new NormalizedOpticsSetter<IAcquisitionParametersStem>(tacFactory, this);
            beamBlanker = new BeamBlanker(this.optics);
            this.calibrations = calibrations;
            this.supportedScanningResolutions = new Lazy<IEnumerable<ScanResolution>>(this.SupportedScanningResolutionsFactory);
        }

        /// <summary>
        /// Re-reads the instrument's detector list on every get, so a name that disappears between
        /// calls is not returned.
        /// </summary>
        public IEnumerable<string> CurrentAvailableStemDetectorNames
        {
            get
            {
                // Here we ask for detectors that belong to the current microscope configuration,
                // as new detectors can be added & removed by the user, or by calibrations or acquire stem detectors tasks.
                return RetrieveAvailableStemDetectorsFromInstrument()
                    .Select(detector => detector.Name);
            }
        }

        /// <summary>
        /// Sorted by name so callers see a stable order even if the instrument returns detectors in
        /// a different order.
        /// </summary>
        private IEnumerable<IStemDetector> RetrieveAvailableStemDetectorsFromInstrument()
        {
            return detectors.StemDetectors.OrderBy(detector => detector.Name);
        }

        /// <summary>
        /// Uses LINQ First, so an unknown name throws InvalidOperationException instead of
        /// returning null. Every per-detector method below that takes a name goes through this
        /// lookup.
        /// </summary>
        private IStemDetector ToIStemDetector(string stemDetectorName)
        {
            return detectors.StemDetectors.First(detector => detector.Name == stemDetectorName);
        }

        /// <summary>
        /// A null sequence is accepted and does nothing.
        /// </summary>
        private static void InsertStemDetectors(IEnumerable<LoggingStemDetector> stemDetectorsToInsert)
        {
            if (stemDetectorsToInsert == null)
            {
                return;
            }

            foreach (var detector in stemDetectorsToInsert)
            {
                // A detector is inserted only when it is not the direct electron camera, not
                // already enabled, not in the invalid state, and can be retracted at all; all
                // other detectors are left as they are.
                if (detector.Id != Detector.DirectElectronCamera
                    && detector.InsertionState != DetectorInsertionState.Enabled
                    && detector.InsertionState != DetectorInsertionState.Invalid
                    && detector.IsRetractable)
                {
                    detector.Insert();
                }
            }
        }

        public void SetHealthMonitoringReporting(bool allowed)
        {
            allowHealthMonitoringReporting = allowed; 
        }

        /// <summary>
        /// The first call queries the acquisition wrapper through the Lazy factory; later calls
        /// return the same sequence.
        /// </summary>
        public IEnumerable<ScanResolution> GetSupportedResolutions()
        {
            return supportedScanningResolutions.Value;
        }

        private IEnumerable<ScanResolution> SupportedScanningResolutionsFactory()
        {
            // The projection into ScanResolution is deferred and runs on each enumeration, but the
            // instrument is called only once. Fractional X and Y values are truncated by the int
            // casts.
            return acquisition.GetSupportedScanningResolutions()
                .Select(supportedScanningResolution => new ScanResolution((int)supportedScanningResolution.X, (int)supportedScanningResolution.Y));
        }

        /// <summary>
        /// Single-detector path: it uses DefaultStemDetectorName and the default contrast and
        /// brightness, scans without multi-segment handling, and returns the value of the first
        /// dictionary entry.
        /// </summary>
        public RawImageResult Acquire(IAcquisitionParametersStem acquisitionParamsStem, CancellationToken cancellationToken)
        {
            ThrowIfInvalidAcquisitionParameters(acquisitionParamsStem);
            // The availability check walks SelectedStemDetectors, the same list
            // AcquireMultipleImages acquires from.
            ThrowIfSelectedDetectorIsUnavailable(acquisitionParamsStem);

            var detectorToAcquireFrom = new LoggingStemDetector(ToIStemDetector(acquisitionParamsStem.DefaultStemDetectorName));
            // Gain and offset are written to the detector before the scan; a null contrast or
            // brightness leaves that detector setting unchanged.
            ApplyDetectorParameters(detectorToAcquireFrom, acquisitionParamsStem.DefaultDetectorContrast, acquisitionParamsStem.DefaultDetectorBrightness);

            return AcquireImages(acquisitionParamsStem, new List<LoggingStemDetector> { detectorToAcquireFrom }, false).First().Value;
        }

        /// <summary>
        /// Each selected name needs an entry in StemDetectorParameters, because its contrast and
        /// brightness are read from there before any image is taken.
        /// </summary>
        public Dictionary<string, RawImageResult> AcquireMultipleImages(IAcquisitionParametersStem acquisitionParamsStem,
            bool isMultiSegmentEnabled, CancellationToken cancellationToken)
        {
            ThrowIfInvalidAcquisitionParameters(acquisitionParamsStem);
            ThrowIfSelectedDetectorIsUnavailable(acquisitionParamsStem);

            var detectorsToAcquireFrom = new List<LoggingStemDetector>();
            foreach (string selectedDetectorName in acquisitionParamsStem.SelectedStemDetectors)
            {
                var loggingStemDetector = new LoggingStemDetector(ToIStemDetector(selectedDetectorName));
                IStemDetectorParameters detectorParameters = acquisitionParamsStem.StemDetectorParameters[selectedDetectorName];
                ApplyDetectorParameters(loggingStemDetector, detectorParameters.Contrast, detectorParameters.Brightness);
                detectorsToAcquireFrom.Add(loggingStemDetector);
            }

            return AcquireImages(acquisitionParamsStem, detectorsToAcquireFrom, isMultiSegmentEnabled);
        }

        /// <summary>
        /// Checks run in this order: resolution and bit depth present, binning from resolution,
        /// dwell time present, then dwell time within the instrument's limits. All of these checks
        /// happen before any hardware action.
        /// </summary>
        private Dictionary<string, RawImageResult> AcquireImages(IAcquisitionParametersStem acquisitionParamsStem, List<LoggingStemDetector> stemDetectors,
            bool isMultiSegmentEnabled)
        {
            ApplyAcquisitionParameters(acquisitionParamsStem);

            // Only the binning height is passed on to the scan below; the width is computed but
            // not used.
            Size binning = conversions.GetSTEMBinning(new Size(acquisitionParamsStem.Resolution.Value.Width, acquisitionParamsStem.Resolution.Value.Height));

            if (acquisitionParamsStem.DwellTime == null)
            {
                throw new ArgumentException(Resources.AcquisitionStem_AcquireImage_UnspecifiedDwellTime, nameof(acquisitionParamsStem));
            }

            // Both limits are in seconds; they are also formatted as seconds in the out-of-range
            // message.
            this.GetDwellTimeMinMax(out double minDwell, out double maxDwell);

            // Both bounds are inclusive. For example, with limits 1e-7 and 1e-3, a dwell of
            // exactly 1e-3 is accepted and 1.1e-3 throws.
            if (acquisitionParamsStem.DwellTime < minDwell || acquisitionParamsStem.DwellTime > maxDwell)
            {
                throw new ArgumentException(
                    string.Format(Resources.AcquisitionStem_AcquireImage_DwellTimeValueNotInValidRange,
                    new Dwell(minDwell, TimeUnit.Seconds).ToString("0.####"),
                    new Dwell(maxDwell, TimeUnit.Seconds).ToString("0.####")),
                    nameof(acquisitionParamsStem));
            }

            try
            {
                // The completed event is sent only if the scan returns. A COMException sends the
                // failed event instead, and other exception types send neither.
                if (allowHealthMonitoringReporting)
                {
                    acquisitionReporter.ReportAcquisitionStarted();
                }

                var imageData = this.AcquireImageViaOmp(stemDetectors, (double)acquisitionParamsStem.DwellTime, binning.Height, RasterScanImageSize.Full, isMultiSegmentEnabled);

                if (allowHealthMonitoringReporting)
                {
                    acquisitionReporter.ReportAcquisitionCompleted();
                }

                // Log the generated images
                foreach (var image in imageData.Values)
                {
                    ImageHelper.LogImage(image.RawImage, "StemAcquisition_AcquireImage", image.Metadata as Rendario.Common.Metadata.Interfaces.Quantified.IMetadataQuantified);
                }

                return imageData;
            }
            catch (COMException exception)
            {
                if (allowHealthMonitoringReporting)
                {
                    acquisitionReporter.ReportAcquisitionFailed();
                }
                // If the message shows another scan task holds the detector, this throws
                // CameraDetectorInUseException; otherwise it returns and the bare throw rethrows
                // the original with its stack trace.
                ThrowWrappedExceptionIfCausedByExclusiveUse(exception);

                throw;
            }
        }

        /// <summary>
        /// Takes a fresh snapshot of names for the membership test; a name not on the instrument
        /// throws ArgumentException naming the detector.
        /// </summary>
        private void ThrowIfSelectedDetectorIsUnavailable(IAcquisitionParametersStem acquisitionParamsStem)
        {
            // Grab new references to the detectors, so that we can check we are about to use the current ones
            // These could have been changed since we were last asked for servos etc
            var availableDetectorNames = CurrentAvailableStemDetectorNames;
            foreach (var detectorName in acquisitionParamsStem.SelectedStemDetectors)
            {
                if (!availableDetectorNames.Contains(detectorName))
                {
                    throw new ArgumentException(
                                string.Format(Resources.AcquisitionStem_AcquireImage_STEMDetectorNotAvailable,
                                              detectorName),
                                nameof(acquisitionParamsStem));
                }
            }
        }

        /// <summary>
        /// Matching is done on message text only, so any COMException carrying that phrase is
        /// mapped to CameraDetectorInUseException, with the original kept as inner exception.
        /// </summary>
        private static void ThrowWrappedExceptionIfCausedByExclusiveUse(Exception ex)
        {
            if (ex.Message.Contains("Another scantask is already active"))
            {
                throw new CameraDetectorInUseException(
                    Resources.AcquisitionStem_ThrowWrappedExceptionIfCausedByExclusiveUse_STEMDetectorIsUsedByAnotherApplication,
                    ex);
            }
        }

        /// <summary>
        /// Only checks that Resolution and BitDepth are not null and throws ArgumentNullException
        /// otherwise; it writes nothing to the instrument.
        /// </summary>
        private void ApplyAcquisitionParameters(IAcquisitionParametersStem acquisitionParamsStem)
        {
            if (acquisitionParamsStem.Resolution == null)
            {
                throw new ArgumentNullException(nameof(acquisitionParamsStem), Resources.AcquisitionStem_ApplyAcquisitionParameters_ResolutionRequired);
            }

            if (acquisitionParamsStem.BitDepth == null)
            {
                throw new ArgumentNullException(nameof(acquisitionParamsStem), Resources.Acquisition_BitDepthRequired);
            }
        }

        /// <summary>
        /// Contrast and brightness are per-detector user values; ToGain and ToOffset convert them
        /// through the conversions wrapper into the raw gain and offset the detector takes.
        /// </summary>
        private void ApplyDetectorParameters(LoggingStemDetector stemDetector, double? contrast, double? brightness)
        {
            if (contrast != null)
            {
                stemDetector.Gain = ToGain(stemDetector.Name, (double)contrast);
            }

            if (brightness != null)
            {
                stemDetector.Offset = ToOffset(stemDetector.Name, (double)brightness);
            }
        }

        /// <summary>
        /// Hardware order matters: detectors are inserted and the screen lifted before unblanking,
        /// so the beam is only on while the detectors are ready to scan.
        /// </summary>
        private Dictionary<string, RawImageResult> AcquireImageViaOmp(List<LoggingStemDetector> stemDetectors, double dwellTime, int initBinning, RasterScanImageSize rasterScanImageSize, bool isMultiSegmentEnabled)
        {
            using (Rendario.Applications.Common.Services.PerformanceLoggingService.IPerformanceLog insertStemDetectorLog = Rendario.Applications.Perseus.Plugin.TEM.Manager.Properties.Performance.Log("InsertStemDetector"))
            {
                InsertStemDetectors(stemDetectors);
            }

            // Called after insertion with the names of every detector about to be used.
            LiftScreenIfApplicableForStemDetectors(stemDetectors.Select(detector => detector.Name));

            // The settling time is copied from configuration on every acquisition, so a
            // configuration change takes effect on the next scan.
            ompConfiguration.BeamBlankerUnblankSettingTime = (uint)TemConfiguration.Current.MicroscopeSettings.BeamBlankerUnblankSettingTime;
            using (Rendario.Applications.Common.Services.PerformanceLoggingService.IPerformanceLog unblankBeamLog = Rendario.Applications.Perseus.Plugin.TEM.Manager.Properties.Performance.Log("optics.UnblankBeam"))
            {
                optics.UnblankBeam();
            }

            Dictionary<string, RawImageResult> imageResults;
            try
            {
                using (Rendario.Applications.Common.Services.PerformanceLoggingService.IPerformanceLog unblankBeamLog = Rendario.Applications.Perseus.Plugin.TEM.Manager.Properties.Performance.Log("AcquireImage"))
                {
                    // The multi-segment path builds its own task and scan parameters; the plain
                    // path hands the detectors straight to the acquisition wrapper.
                    if (isMultiSegmentEnabled)
                    {
                        imageResults = this.AcquireImagesUsingMultiSegmentDetector(stemDetectors, dwellTime, initBinning, rasterScanImageSize);
                    }
                    else
                    {
                        IRasterScanParams rasterScanParams = new RasterScanParams(dwellTime, initBinning, rasterScanImageSize);
                        imageResults = acquisition.AcquireImagesWithMetadata(stemDetectors.Select(detector => detector.StemDetector), rasterScanParams);
                    }
                }
            }
            finally
            {
                // BlankBeam runs whether acquisition returns normally or throws, so the beam is
                // blanked again in both cases.
                using (Rendario.Applications.Common.Services.PerformanceLoggingService.IPerformanceLog blankBeamLog = Rendario.Applications.Perseus.Plugin.TEM.Manager.Properties.Performance.Log("optics.BlankBeam"))
                {
                    optics.BlankBeam();
                }
            }

            // log the generated image
            using (Rendario.Applications.Common.Services.PerformanceLoggingService.IPerformanceLog logImageLog = Rendario.Applications.Perseus.Plugin.TEM.Manager.Properties.Performance.Log("ImageHelper.LogImage, StemAcquisition_AcquireImageViaOmp"))
            {
                // Every returned image is logged, including combined segment images from the
                // multi-segment path.
                foreach (var image in imageResults.Values)
                {
                    ImageHelper.LogImage(image.RawImage, "StemAcquisition_AcquireImageViaOmp", image.Metadata as Rendario.Common.Metadata.Interfaces.Quantified.IMetadataQuantified);
                }
            }

            return imageResults;
        }


        /// <summary>
        /// Builds one ScanningDetector per LoggingStemDetector, copying name, gain and offset, and
        /// marking it inserted only when the insertion state is Enabled.
        /// </summary>
        private Dictionary<string, RawImageResult> AcquireImagesUsingMultiSegmentDetector(List<LoggingStemDetector> stemDetectors, double dwellTime, int initBinning, RasterScanImageSize rasterScanImageSize)
        {
            // Construct the scanning detector list in the TDU format
            var scanningDetectors = new List<ScanningDetector>();
            var multisegmentDetectors = new Dictionary<string, IReadOnlyCollection<string>>();
            foreach (var stemDetector in stemDetectors)
            {
                var detector = new ScanningDetector()
                {
                    Name = stemDetector.Name,
                    Gain = stemDetector.Gain,
                    Offset = stemDetector.Offset,
                    Inserted = stemDetector.InsertionState == DetectorInsertionState.Enabled,
                };

                // Only the four known names map to a scanning detector type; any other name throws
                // a plain Exception before the task is created.
                switch (stemDetector.Name)
                {
                    case OmpStemDetectorNameHelper.HAADF:
                        detector.DetectorType = ScanningDetectorType.HAADF;
                        break;
                    case OmpStemDetectorNameHelper.BFS:
                        detector.DetectorType = ScanningDetectorType.BrightField;
                        break;
                    case OmpStemDetectorNameHelper.BS:
                        detector.DetectorType = ScanningDetectorType.BackScattered;
                        break;
                    case OmpStemDetectorNameHelper.DFS:
                        detector.DetectorType = ScanningDetectorType.DarkField;
                        break;
                    default:
                        throw new Exception("Unknown detector type");
                }

                // For multi-segment detectors the segment names are collected under the detector
                // name and travel to the task inside the scan parameters.
                if (stemDetector.IsMultiSegmentDetector)
                {
                    var detectorSegmentNames = stemDetector.Segments.Select(segment => segment.Name).ToList();
                    multisegmentDetectors.Add(stemDetector.Name, detectorSegmentNames);
                }

                scanningDetectors.Add(detector);
            }

            IAcquireStemImageFromMultipleDetectorsTask acquireStemImageFromMultipleDetectorsTask = tacFactory.CreateAcquireImageImageFromMultipleDetectorTask();
            // The dictionary is wrapped read-only, so the task sees a fixed detector-to-segments
            // mapping.
            IRasterScanParams rasterScanParams = new RasterScanParams(dwellTime, initBinning, rasterScanImageSize, null, scanParameters: new ReadOnlyDictionary<string, IReadOnlyCollection<string>>(multisegmentDetectors));
            acquireStemImageFromMultipleDetectorsTask.RasterScanParams = rasterScanParams;
            acquireStemImageFromMultipleDetectorsTask.ScanningDetectors = scanningDetectors;
            // Execute is synchronous here; ImageDictionary is read straight after it returns.
            acquireStemImageFromMultipleDetectorsTask.Execute();
            var imageDictionary = new Dictionary<string, RawImageResult>();
            foreach(var image in acquireStemImageFromMultipleDetectorsTask.ImageDictionary)
            {
                RawImageResult rawImageResult = new RawImageResult()
                {
                    RawImage = image.Value.RawImage,
                };

                // The new metadata carries only the acquisition date and time from the task's
                // microscope data; nothing else from that data is copied.
                var metadata = new Rendario.Common.Metadata.MetadataQuantified
                {
                    Acquisition = new Rendario.Common.Metadata.AcquisitionQuantified(image.Value.MicroscopeData.Acquisition.AcquisitionDateTime),
                };

                rawImageResult.Metadata = metadata;

                imageDictionary.Add(image.Key, rawImageResult);
            }

            RIPL ripl = new RIPL();
            var proccessedImageDictionary = new Dictionary<string, RawImageResult>();
            var combinedSegmentImageDictionary = new Dictionary<string, RawImageResult>();
            // Keys without Inner or Outer pass through unchanged. Segment keys are grouped by the
            // name ComposeNameFromSegments gives them and summed pairwise, and the segment images
            // themselves are not returned.
            foreach (var capturedImage in imageDictionary)
            {
                if(!capturedImage.Key.Contains("Inner") && !capturedImage.Key.Contains("Outer"))
                {
                    proccessedImageDictionary.Add(capturedImage.Key, capturedImage.Value);
                    continue;
                }

                // multisegment image handling
                var detectorName = this.ComposeNameFromSegments(capturedImage.Key);
                // Both halves of a pair map to the same combined name, so whichever comes first
                // builds the sum and the second is skipped.
                if (!combinedSegmentImageDictionary.ContainsKey(detectorName))
                {
                    RawImage capturedRawImageLeft = imageDictionary[capturedImage.Key].RawImage;
#pragma warning disable CA1866 // Use char overload
                    // The partner key is found by swapping Inner and Outer in the key; if the
                    // partner is not in the dictionary, the indexer throws KeyNotFoundException.
                    RawImage capturedRawImageRight = capturedImage.Key.Contains("Inner") ? imageDictionary[capturedImage.Key.Replace("Inner", "Outer")].RawImage : imageDictionary[capturedImage.Key.Replace("Outer", "Inner")].RawImage;
#pragma warning restore CA1866 // Use char overload
                    // The pixelwise sum comes from the imaging library; the combined result reuses
                    // the metadata of whichever segment was met first.
                    RawImage combinedRawImage = ripl.Basic.Add(capturedRawImageLeft, capturedRawImageRight);
                    RawImageResult combinedRawImageResult = new RawImageResult()
                    {
                        RawImage = combinedRawImage,
                        Metadata = capturedImage.Value.Metadata
                    }; 
                    combinedSegmentImageDictionary.Add(detectorName, combinedRawImageResult);
                }
            }

            // A combined name equal to an unsegmented key would make ToDictionary throw
            // ArgumentException for the duplicate key.
            return proccessedImageDictionary.Concat(combinedSegmentImageDictionary).ToDictionary(pair => pair.Key, pair => pair.Value);
        }

        /// <summary>
        /// Builds a combined name from the first two characters, a hyphen and a letter picked by
        /// the final digit. For example, "DFInner3" gives "DF-B" and "DFOuter3" gives "DF-B" too,
        /// which is what pairs them. Keys without Inner or Outer give an empty string.
        /// </summary>
        public string ComposeNameFromSegments(string detectorSegmentName)
        {
            StringBuilder combinedName = new StringBuilder();
            if (!detectorSegmentName.Contains("Outer") && !detectorSegmentName.Contains("Inner"))
            {
                return combinedName.ToString();
            }

            // Substring assumes at least two characters; any key that reaches this line contains
            // Inner or Outer, so it is at least five long.
            combinedName.Append(detectorSegmentName.Substring(0, 2));
            combinedName.Append("-");
            // The digits map in reverse order: 1 to D, 2 to C, 3 to B, 4 to A. Any other final
            // character adds no letter, leaving a name that ends in the hyphen.
            switch (detectorSegmentName.Last())
            {
                case '1':
                    combinedName.Append("D");
                    break;
                case '2':
                    combinedName.Append("C");
                    break;
                case '3':
                    combinedName.Append("B");
                    break;
                case '4':
                    combinedName.Append("A");
                    break;
                default:
                    break;
            }

            return combinedName.ToString();
        }

        internal void LiftScreenIfApplicableForStemDetectors(IEnumerable<string> stemDetectorNames)
        {
            // The screen is raised if any detector is not HAADF. A HAADF-only list, or an empty
            // list, leaves the screen where it is.
            if (stemDetectorNames.Any(detectorName => !detectorName.Equals(OmpStemDetectorNameHelper.HAADF)))
            {
                screen.SetScreenPosition(ScreenPosition.Up);
            }
        }

        /// <summary>
        /// Stops acquisition on the wrapper directly; it does not touch beam blanking or the health
        /// monitoring reports.
        /// </summary>
        public void AbortAcquisition()
        {
            acquisition.DeactivateAcquisition();
        }

        /// <summary>
        /// Checks null first, so the later checks can read properties without a null guard.
        /// </summary>
        private static void ThrowIfInvalidAcquisitionParameters(IAcquisitionParametersStem acquisitionParamsStem)
        {
            ThrowIfNullAcquisitionParameters(acquisitionParamsStem);
            ThrowIfNoStemDetectorName(acquisitionParamsStem);
            ThrowIfInvalidBitDepth(acquisitionParamsStem);
        }

        private static void ThrowIfNullAcquisitionParameters(IAcquisitionParametersStem acquisitionParamsStem)
        {
            if (acquisitionParamsStem == null)
            {
                throw new ArgumentNullException(nameof(acquisitionParamsStem));
            }
        }

        /// <summary>
        /// Only DefaultStemDetectorName is checked here, in both the single and the multiple
        /// acquisition paths.
        /// </summary>
        private static void ThrowIfNoStemDetectorName(IAcquisitionParametersStem acquisitionParamsStem)
        {
            if (string.IsNullOrEmpty(acquisitionParamsStem.DefaultStemDetectorName))
            {
                throw new ArgumentException(Resources.AcquisitionStem_ThrowIfNoStemDetectorName_STEMDetectorNotSpecified, nameof(acquisitionParamsStem));
            }
        }

        private static void ThrowIfInvalidBitDepth(IAcquisitionParametersStem acquisitionParamsStem)
        {
            if (acquisitionParamsStem.BitDepth == null)
            {
                throw new ArgumentNullException(nameof(acquisitionParamsStem), Resources.Acquisition_BitDepthRequired);
            }

            // Only 8 and 16 are accepted; for example, 12 throws ArgumentException.
            if ((acquisitionParamsStem.BitDepth != 8) && (acquisitionParamsStem.BitDepth != 16))
            {
                throw new ArgumentException(Resources.Acquisition_ThrowIfInvalidBitDepth_Only8Or16BitAcquisitionSupported, nameof(acquisitionParamsStem));
            }
        }

        /// <summary>
        /// Passed through to the scan wrapper; the units follow what it expects for dwell time and
        /// pixel size.
        /// </summary>
        public double GetFrameTime(double dwellTime, System.Drawing.Size size)
        {
            return scan.GetFrameTime(dwellTime, size);
        }

        public void GetDwellTimeMinMax(out double min, out double max)
        {
            acquisition.GetDwellTimeMinMax(out min, out max);
        }

        // Scan Field of View (ie the whole scan) in Microscope (ie calibrated) units
        public FieldSize GetViewSize(FovContextStem fovContext)
        {
            return this.GetCalibratedScanFieldOfViewSize(fovContext);
        }

        private FieldSize GetCalibratedScanFieldOfViewSize(FovContextStem fovContext)
        {
            return fovContext.FullScanFieldOfView;
        }

        /// <summary>
        /// Reads mode, field of view and rotation from the instrument as three separate reads, so
        /// the context is a snapshot at call time.
        /// </summary>
        private FovContextStem GetFovContextForCurrentState()
        {
            return new FovContextStem(this.CurrentMagnificationModeStem, this.CurrentFullScanFieldOfView, this.CurrentScanRotation);
        }

        public Angle GetCurrentViewOrientation()
        {
            // The context here holds the live scan rotation, so the rotation added inside the
            // calibration angle and the rotation subtracted in GetViewOrientation cancel out.
            var fovContext = this.GetFovContextForCurrentState();
            return this.GetViewOrientation(fovContext);
        }

        /// <summary>
        /// Converts the angle at the centre point (0,0) from the STEM to the stage coordinate
        /// system for the given mode, then adds the rotation currently on the instrument.
        /// </summary>
        private Angle GetStemScanOrientationInStageSystemFromCalibrations(MagnificationModeStem magnificationModeStem)
        {
            MicroscopeImagingContext microscopeImagingContext = CreateMicroscopeContextForStem(magnificationModeStem);
            PointF position = new PointF(0, 0);
            return Angle.FromRadians(calibrations.ConvertAngle(microscopeImagingContext, position, CoordinateSystem.Stem, CoordinateSystem.Stage)) + this.CurrentScanRotation;
        }

        /// <summary>
        /// Orientation is the calibrated angle plus the configured correction minus the context's
        /// rotation. For example, calibration 0.2 rad, live rotation 0.5, correction 0.1 and
        /// context rotation 0.5 give 0.2 + 0.5 + 0.1 - 0.5 = 0.3 rad.
        /// </summary>
        public Angle GetViewOrientation(FovContextStem fovContext)
        {
            var stemScanOrientationFromCalibrations = GetStemScanOrientationInStageSystemFromCalibrations(fovContext.MagnificationMode);
            var stemScanOrientationCorrection = TemConfiguration.Current.MicroscopeSettings.StemScanOrientationCorrection;
            var currentScanRotation = fovContext.ScanRotation;
            return stemScanOrientationFromCalibrations + stemScanOrientationCorrection - currentScanRotation;
        }

        /// <summary>
        /// Solves the GetViewOrientation sum for the rotation. With the same numbers, asking for
        /// orientation 0.3 rad gives 0.2 + 0.5 + 0.1 - 0.3 = 0.5 rad.
        /// </summary>
        public Angle ToScanRotation(MagnificationModeStem magnificationModeStem, Angle viewOrientation)
        {
            var stemScanOrientationFromCalibrations = GetStemScanOrientationInStageSystemFromCalibrations(magnificationModeStem);
            var stemScanOrientationCorrection = TemConfiguration.Current.MicroscopeSettings.StemScanOrientationCorrection;

            return stemScanOrientationFromCalibrations + stemScanOrientationCorrection - viewOrientation;
        }

        public Angle CurrentScanRotation
        {
            get { return this.ReadCurrentScanRotationFromInstrument(); }
        }

        /// <summary>
        /// Writes radians straight to the column; callers reach it only after
        /// ThrowIfNoScanRotation.
        /// </summary>
        private void SetScanRotation(Angle value)
        {
            this.column.ScanRotation = value.Radians;
        }

        /// <summary>
        /// A ColumnException is logged and replaced by a fallback angle, so callers always get a
        /// value; other exception types are not caught.
        /// </summary>
        private Angle ReadCurrentScanRotationFromInstrument()
        {
            try
            {
                return Angle.FromRadians(column.ScanRotation);
            }
            catch (ColumnException e)
            {
                Log.Error(this, $"Could not read the ScanRotation from the instrument, returning a fixed value as fallback.", e);
                return FovModel.UnknownFovOrientationFallback;
            }
        }

        public FovContextStem GetCurrentFovContext()
        {
            return new FovContextStem(this.CurrentMagnificationModeStem, this.CurrentFullScanFieldOfView, this.CurrentScanRotation);
        }

        public FieldSize CurrentFullScanFieldOfView
        {
            get { return ReadFullScanFieldOfViewFromInstrument(); }
        }

        /// <summary>
        /// Same pattern as the rotation read: a ColumnException is logged and the fallback size is
        /// returned.
        /// </summary>
        private FieldSize ReadFullScanFieldOfViewFromInstrument()
        {
            try
            {
                var fullScanFovVector = column.FullScanFieldOfViewAsVector;
                return new FieldSize(fullScanFovVector.X, fullScanFovVector.Y);
            }
            catch (ColumnException e)
            {
                Log.Error(this, $"Could not read the FullScanFieldOfView from the instrument, returning a fixed value as fallback.", e);
                return FovModel.UnknownFovSizeFallback;
            }
        }

        public bool IsScanFieldOfViewCalibrated(FovContextStem fovContext)
        {
            MicroscopeImagingContext microscopeImagingContext = this.CreateMicroscopeContextForStem(fovContext.MagnificationMode);
            return this.calibrations.IsCalibrated(microscopeImagingContext);
        }

        public bool IsMagnificationCalibrated(MagnificationModeStem magnificationMode)
        {
            MicroscopeImagingContext microscopeImagingContext = this.CreateMicroscopeContextForStem(magnificationMode);
            return calibrations.IsCalibrated(microscopeImagingContext);
        }

        /// <summary>
        /// Starts from the current calibration context turned into a STEM context, then replaces
        /// optical mode, sub-mode and probe mode with those of the requested mode. The rest of the
        /// live context is kept, so the result describes the current instrument in another mode.
        /// </summary>
        private MicroscopeImagingContext CreateMicroscopeContextForStem(MagnificationModeStem magnificationModeStem)
        {
            MicroscopeImagingContext microscopeImagingContext = this.calibrations.GetCurrentContext(false).ToStemContext();
            OmpConvert.ToOmpOpticalMode(magnificationModeStem, out OpticalMode opticalMode, out OpticalSubMode opticalSubMode);
            ProbeMode probeMode = OmpConvert.ToProbeMode(magnificationModeStem);
            microscopeImagingContext.OpticalMode = opticalMode;
            microscopeImagingContext.OpticalSubMode = opticalSubMode;
            microscopeImagingContext.ProbeMode = probeMode;
            return microscopeImagingContext;
        }

        public IEnumerable<MagnificationModeStem> AvailableMagnificationModeStems
        {
            // Lists every value the enum declares, not only those the instrument supports.
            get { return Enum.GetValues(typeof(MagnificationModeStem)).Cast<MagnificationModeStem>().ToList(); }
        }

        public MagnificationModeStem CurrentMagnificationModeStem
        {
            get { return ReadStemMagnificationModeFromInstrument(); }
        }

        private MagnificationModeStem ReadStemMagnificationModeFromInstrument()
        {
            return OmpConvert.ToMagnificationModeStem(projection.OpticalMode, illumination.ProbeMode);
        }

        public IEnumerable<uint> CurrentAvailableSpotSizes
        {
            get
            {
                RangeData<Int32> range = this.illumination.GetSpotSizeRange();
                return Enumerable.Range(range.Minimum, range.Maximum).Select(i => (uint)i).ToList();
            }
        }

        // spot 1 => big spot, spot 5 => small spot
        public uint CurrentSpotSize
        {
            // Lower indices give a larger spot.
            get { return illumination.SpotSizeIndex; }
        }

        public double CurrentCameraLength
        {
            get { return projection.CameraLength; }
        }

        /// <summary>
        /// Readable only in three-condenser mode; otherwise InvalidOperationException is thrown.
        /// </summary>
        public Angle CurrentBeamConvergenceAngle
        {
            get
            {
                if (illumination.CondenserMode != Common.Omp.Interface.CondenserMode.ThreeCondenser)
                {
                    throw new InvalidOperationException(Resources.AcquisitionStem_CurrentBeamConvergenceAngle_UseBeamConvergenceAngleInThreeCondenserMode);
                }

                return new Angle(illumination.BeamConvergence, Angle.AngleUnit.Radians);
            }
        }

        public BeamConvergenceAngleRange CurrentBeamConvergenceAngleRange
        {
            get
            {
                if (illumination.CondenserMode != Common.Omp.Interface.CondenserMode.ThreeCondenser)
                {
                    throw new InvalidOperationException(Resources.AcquisitionStem_CurrentBeamConvergenceAngleRange_UseBeamConvergenceAngleRangeInThreeCondenserMode);
                }

                // The range comes from the C2 crossover setting currently on the instrument.
                return OmpConvert.ToBeamConvergenceAngleRange(illumination.C2Crossover);
            }
        }

        /// <summary>
        /// Returns null outside three-condenser mode. Inside it, Nanoprobe picks the small
        /// crossover range, and any other mode, null included, picks the large one.
        /// </summary>
        public BeamConvergenceAngleRange? ToBeamConvergenceAngleRange(IlluminationProbeSubMode? mode)
        {
            BeamConvergenceAngleRange? range = null;
            if (illumination.CondenserMode == Common.Omp.Interface.CondenserMode.ThreeCondenser)
            {
                C2CrossoverMode crossoverMode = (mode.HasValue && mode == IlluminationProbeSubMode.Nanoprobe) ? C2CrossoverMode.Small : C2CrossoverMode.Large;
                range = OmpConvert.ToBeamConvergenceAngleRange(crossoverMode);
            }

            return range; // may return null
        }

        /// <summary>
        /// Contrast and brightness are read from the instrument on each call, as are segment names
        /// and the multi-segment flag.
        /// </summary>
        public IStemDetectorParameters GetStemDetectorParameters(string stemDetectorName)
        {
            return new StemDetectorParameters(GetContrast(stemDetectorName),
                                              GetBrightness(stemDetectorName),
                                              GetSegmentNames(stemDetectorName),
                                              false,
                                              true,
                                              IsMultiSegmentDetector(stemDetectorName));
        }

        public double ToGain(string stemDetectorName, double contrast)
        {
            return conversions.ToGain(ToIStemDetector(stemDetectorName), contrast);
        }

        public double GetContrast(string stemDetectorName)
        {
            return conversions.ToContrast(ToIStemDetector(stemDetectorName));
        }

        public double ToContrast(string stemDetectorName, double gain)
        {
            return conversions.ToContrast(ToIStemDetector(stemDetectorName), gain);
        }

        /// <summary>
        /// Writes the gain through a logging wrapper around the looked-up detector; nothing is
        /// returned.
        /// </summary>
        public void SetContrast(string stemDetectorName, double contrast)
        {
            var detector = new LoggingStemDetector(ToIStemDetector(stemDetectorName));
            detector.Gain = conversions.ToGain(ToIStemDetector(stemDetectorName), contrast);
        }

        public double ToOffset(string stemDetectorName, double brightness)
        {
            return conversions.ToOffset(ToIStemDetector(stemDetectorName), brightness);
        }

        public double GetBrightness(string stemDetectorName)
        {
            return conversions.ToBrightness(ToIStemDetector(stemDetectorName));
        }

        public double ToBrightness(string stemDetectorName, double offset)
        {
            return conversions.ToBrightness(ToIStemDetector(stemDetectorName), offset);
        }

        /// <summary>
        /// Mirrors SetContrast, writing an offset derived from brightness.
        /// </summary>
        public void SetBrightness(string stemDetectorName, double brightness)
        {
            var detector = new LoggingStemDetector(ToIStemDetector(stemDetectorName));
            detector.Offset = conversions.ToOffset(ToIStemDetector(stemDetectorName), brightness);
        }

        /// <summary>
        /// Decided by whether the detector object implements IMultiSegmentStemDetector.
        /// </summary>
        public bool IsMultiSegmentDetector(string stemDetectorName)
        {
            bool isMultiSegmentDetector = false;
            if (this.ToIStemDetector(stemDetectorName) is IMultiSegmentStemDetector)
            {
                isMultiSegmentDetector = true;
            }

            return isMultiSegmentDetector;
        }

        /// <summary>
        /// Non-segmented detectors get an empty list rather than null.
        /// </summary>
        private IList<string> GetSegmentNames(string stemDetectorName)
        {
            List<string> segmentNames = new List<string>();
            if (!this.IsMultiSegmentDetector(stemDetectorName))
            {
                return segmentNames;
            }

            IMultiSegmentStemDetector multiSegmentStemDetector = this.ToIStemDetector(stemDetectorName) as IMultiSegmentStemDetector;
            if (multiSegmentStemDetector != null)
            {
                segmentNames.AddRange(multiSegmentStemDetector.Segments.Select(segment => segment.Name));
            }

            return segmentNames;
        }

        /// <summary>
        /// Reads as 0 when intensity focus is unavailable, so callers always get a number.
        /// </summary>
        public double CurrentIntensityFocus
        {
            get
            {
                if (!illumination.IsIntensityFocusAvailable)
                {
                    // Zero as in 0% focus
                    return 0;
                }

                return illumination.IntensityFocus;
            }
            set
            {
                if (illumination.IsIntensityFocusAvailable)  // M1300 & up
                {
                    // The equality test uses a delta, so values differing only by rounding noise
                    // are not rewritten.
                    if (!Decimal.DoubleEqualsWithDelta(illumination.IntensityFocus, value))  // Don't set to the same value (generates LensCommunicationEx)
                    {
                        illumination.IntensityFocus = value;
                    }
                }
                else // M900
                {
                    // Instruments without intensity focus get the value through SetStemFocus, with
                    // no same-value check.
                    illumination.SetStemFocus(value);
                }
            }
        }
        /// <summary>
        /// Parallel beam reads C2; micro and nano probe read C3. For an unknown sub-mode, the
        /// condenser mode decides: two-condenser reads C2, and every other condenser mode reads C3.
        /// </summary>
        public double CurrentIntensityLens
        {
            get
            {
                switch (illumination.CondenserSubMode)
                {
                    case CondenserSubMode.ParallelBeam:
                        return illumination.C2LensPercentage;
                    case CondenserSubMode.MicroProbe:
                    case CondenserSubMode.NanoProbe:
                        return illumination.C3LensPercentage;
                    case CondenserSubMode.Unknown:
                        return illumination.CondenserMode != Common.Omp.Interface.CondenserMode.TwoCondenser
                               ? illumination.C3LensPercentage
                               : illumination.C2LensPercentage;
                    default:
                        // Any sub-mode outside the four listed throws.
                        throw new ArgumentOutOfRangeException(nameof(illumination.CondenserSubMode));
                }
            }
        }

        public double CurrentObjectiveFocus
        {
            get
            {
                if (projection.IsObjectiveFocusAvailable && !IsOpticalModeLmStem())  // Poorly named if-statement; reads: "Is Objective Focus Intensity & not in LM-STEM?"
                {
                    return projection.ObjectiveFocus;
                }
                else
                {
                    // Zero as in 0% focus
                    return 0;
                }
            }
            // When objective focus is unavailable or the column is in LM-STEM, the set is silently
            // ignored.
            set
            {
                if (projection.IsObjectiveFocusAvailable && !IsOpticalModeLmStem())  // Poorly named if-statement; reads: "Is Objective Focus Intensity & not in LM-STEM?"
                {
                    // Don't set to the same value (generates LensCommunicationEx)
                    if (!Decimal.DoubleEqualsWithDelta(projection.ObjectiveFocus, value))
                    {
                        projection.ObjectiveFocus = value;
                    }
                }
            }
        }
        public double CurrentObjectiveExcitation
        {
            get { return projection.ObjectiveExcitation; }
        }

        /// <summary>
        /// Returns null unless the C2 aperture mechanism reports Inserted.
        /// </summary>
        public double? CurrentC2ApertureDiameter
        {
            get
            {
                if (column.C2ApertureMechanism.ApertureMechanismState != ApertureMechanismState.Inserted)
                {
                    return null;
                }

                return column.C2ApertureMechanism?.SelectedAperture.Diameter;
            }
        }

        /// <summary>
        /// Only null is checked here; the per-group checks run when each group is applied.
        /// </summary>
        public void SetOpticsAndNormalize(IAcquisitionParametersStem acquisitionParams, bool waitForSettling = true)
        {
            ThrowIfNullAcquisitionParameters(acquisitionParams);

            this.SetOpticsWithNormalizationStrategy(acquisitionParams, waitForSettling);
        }

        public void SetParametersThatDoNotRequireNormalization(IAcquisitionParametersStem acquisitionParams)
        {
            this.SetOpticsThatShouldBeSetAfterNormalization(acquisitionParams);
        }

        /// <summary>
        /// The normalization strategy is read from configuration on each call.
        /// </summary>
        private void SetOpticsWithNormalizationStrategy(IAcquisitionParametersStem acquisitionParams,
            bool waitForSettling = true)
        {
            NormalizationStrategy normalizationStrategy = TemConfiguration.Current.NormalizationStrategy;

            // The beam is forced blank while lenses change, and RestoreState afterwards puts back
            // whichever state it had before.
            beamBlanker.AssureBlanked();

            normalizedOpticsSetter.SetOpticsAndNormalize(acquisitionParams, normalizationStrategy, waitForSettling);

            beamBlanker.RestoreState();
        }

        /// <summary>
        /// Order matters: the column mode is set first, because field-of-view limits are read for
        /// that mode. Spot size, camera length and convergence angle follow, each set only when its
        /// parameter is not null.
        /// </summary>
        public void SetOpticsThatRequireNormalization(IAcquisitionParametersStem acquisitionParamsStem)
        {
            ThrowIfInvalidMagnification(acquisitionParamsStem);

            SetMagnificationMode(acquisitionParamsStem);
            SetScanFieldOfView(
                acquisitionParamsStem.ScanFieldOfView.Value,
                acquisitionParamsStem.StemMagnificationMode.Value);
            SetOmpSpotSizeIfRequired(acquisitionParamsStem);
            SetOmpCameraLengthIfRequired(acquisitionParamsStem);
            SetBeamConvergenceAngleIfRequired(acquisitionParamsStem);
        }

        /// <summary>
        /// Scan rotation is required; intensity and objective focus are each applied only when
        /// given.
        /// </summary>
        public void SetOpticsThatShouldBeSetAfterNormalization(IAcquisitionParametersStem acquisitionParamsStem)
        {
            ThrowIfNoScanRotation(acquisitionParamsStem);

            SetScanRotation(acquisitionParamsStem.ScanRotation.Value);
            SetOmpFocusIfRequired(acquisitionParamsStem);
        }

        private static void ThrowIfInvalidMagnification(IAcquisitionParametersStem acquisitionParamsStem)
        {
            if (acquisitionParamsStem.StemMagnificationMode == null)
            {
                throw new ArgumentException(Resources.AcquisitionStem_ThrowIfInvalidMagnification_UnspecifiedSTEMMode,
                                            nameof(acquisitionParamsStem));
            }

            if (acquisitionParamsStem.ScanFieldOfView == null)
            {
                throw new ArgumentException(Resources.AcquisitionStem_ThrowIfInvalidMagnification_UnspecifiedScanFieldOfView,
                                            nameof(acquisitionParamsStem));
            }
        }

        private static void ThrowIfNoScanRotation(IAcquisitionParametersStem acquisitionParamsStem)
        {
            if (acquisitionParamsStem.ScanRotation == null)
            {
                throw new ArgumentException(Resources.AcquisitionStem_ThrowIfNoScanRotation_UnspecifiedScanRotation,
                                            nameof(acquisitionParamsStem));
            }
        }

        private void SetOmpSpotSizeIfRequired(IAcquisitionParametersStem acquisitionParamsStem)
        {
            if (acquisitionParamsStem.SpotSize != null)
            {
                // The nullable value is cast to uint, which becomes the instrument's spot index.
                illumination.SpotSizeIndex = (uint)acquisitionParamsStem.SpotSize;
            }
        }

        private void SetOmpFocusIfRequired(IAcquisitionParametersStem acquisitionParamsStem)
        {
            this.SetOmpIntensityFocusIfRequired(acquisitionParamsStem.IntensityFocus);
            this.SetOmpObjectiveFocusIfRequired(acquisitionParamsStem.ObjectiveFocus);
        }

        internal void SetOmpIntensityFocusIfRequired(double? intensityFocus)
        {
            if (intensityFocus == null)
            {
                return;
            }

            // Goes through the property setter, so the same-value check and the alternative focus
            // call apply.
            this.CurrentIntensityFocus = (double)intensityFocus;
        }

        internal void SetOmpObjectiveFocusIfRequired(double? objectiveFocus)
        {
            if (objectiveFocus == null)
            {
                return;
            }

            // Through the property setter, which ignores the value when objective focus is
            // unavailable or in LM-STEM.
            this.CurrentObjectiveFocus = (double)objectiveFocus;
        }

        private bool IsOpticalModeLmStem()
        {
            return projection.OpticalMode == OpticalMode.LM_STEM;
        }

        private void SetOmpCameraLengthIfRequired(IAcquisitionParametersStem acquisitionParamsStem)
        {
            if (acquisitionParamsStem.CameraLength != null)
            {
                IList<double> cameraLengths = projection.CameraLengths;
                // The instrument list is zero-based here, so one is added when the index is
                // written.
                int closestCameraLengthIndex = ClosestCameraLengthIndex((double)acquisitionParamsStem.CameraLength, cameraLengths);

                // CameraLengthIndex is one index
                projection.CameraLengthIndex = closestCameraLengthIndex + 1;
            }
        }

        /// <summary>
        /// Picks the nearest value by absolute difference; ties keep the earlier index because the
        /// test is strict. For example, lengths 100, 150 and 200 with a request of 160 give
        /// differences 60, 10 and 40, so index 1 is chosen and CameraLengthIndex is set to 2. An
        /// empty list returns -1.
        /// </summary>
        private static int ClosestCameraLengthIndex(double newCameraLength, IList<double> cameraLengths)
        {
            double minDiff = Double.MaxValue;
            int closestIndex = -1;

            for (int index = 0; index < cameraLengths.Count; index++)
            {
                var diff = Math.Abs(cameraLengths[index] - newCameraLength);
                if (diff < minDiff)
                {
                    minDiff = diff;
                    closestIndex = index;
                }
            }
            return closestIndex;
        }

        /// <summary>
        /// The column mode combines the current condenser sub-mode with the requested magnification
        /// mode, so the limits depend on both.
        /// </summary>
        public double GetMaximumFullScanFieldOfView(MagnificationModeStem magnificationModeStem)
        {
            ColumnMode columnMode = OmpConvert.ToColumnMode(illumination.CondenserSubMode, magnificationModeStem);
            return AssumeFovSquare(column.GetFullScanFieldOfViewRange(OmpConvert.ConvertColumnModeToLegacyOptics(columnMode)).MaximumFieldOfViewAsVector);
        }

        public double GetMinimumFullScanFieldOfView(MagnificationModeStem magnificationModeStem)
        {
            ColumnMode columnMode = OmpConvert.ToColumnMode(illumination.CondenserSubMode, magnificationModeStem);
            return AssumeFovSquare(column.GetFullScanFieldOfViewRange(OmpConvert.ConvertColumnModeToLegacyOptics(columnMode)).MinimumFieldOfViewAsVector);
        }

        /// <summary>
        /// Only square fields are handled: X and Y must match within the delta, or
        /// NotSupportedException is thrown; the X value is returned.
        /// </summary>
        private static double AssumeFovSquare(Vector vector)
        {
            if (!Decimal.DoubleEqualsWithDelta(vector.X, vector.Y))
            {
                throw new NotSupportedException(Resources.AcquisitionStem_AssumeFovSquare_NonSquareItemsNotSupported);
            }

            return vector.X;
        }

        /// <summary>
        /// Checks in order: non-positive, below the mode's minimum, then above its maximum. Both
        /// limits are inclusive, and messages show the limit to five decimals. For example, with a
        /// minimum of 1e-6 and a maximum of 1e-3, 5e-7 fails as too small.
        /// </summary>
        private void ValidateScanFieldOfViewValue(double scanFieldOfView, MagnificationModeStem magnificationModeStem)
        {
            if (scanFieldOfView <= 0)
            {
                throw new ArgumentException(Resources.AcquisitionStem_ValidateScanFieldOfViewValue_ScanFieldOfViewValueNotPositive, nameof(scanFieldOfView));
            }

            var max = GetMaximumFullScanFieldOfView(magnificationModeStem);
            var min = this.GetMinimumFullScanFieldOfView(magnificationModeStem);

            if (scanFieldOfView < min)
            {
                throw new ArgumentException(
                    string.Format(Resources.AcquisitionStem_ValidateScanFieldOfViewValue_ScanFieldOfViewValueTooSmall, min.ToString("F5")),
                    nameof(scanFieldOfView));
            }
            else if (scanFieldOfView > max)
            {
                throw new ArgumentException(
                    string.Format(Resources.AcquisitionStem_ValidateScanFieldOfViewValue_ScanFieldOfViewValueTooLarge, max.ToString("F5")),
                    nameof(scanFieldOfView));
            }
        }

        private void SetBeamConvergenceAngleIfRequired(IAcquisitionParametersStem acquisitionParametersStem)
        {
            if (acquisitionParametersStem.BeamConvergenceAngle != null)
            {
                // Written in radians; a null angle leaves the convergence unchanged.
                illumination.BeamConvergence = ((Angle)acquisitionParametersStem.BeamConvergenceAngle).Radians;
            }
        }

        private void SetMagnificationMode(IAcquisitionParametersStem acquisitionParamsStem)
        {
            // Also passes the requested convergence angle range, which may be null.
            column.Mode = OmpConvert.ToColumnMode(
                this.illumination.CondenserSubMode,
                acquisitionParamsStem.StemMagnificationMode.Value,
                acquisitionParamsStem.BeamConvergenceAngleRange);
        }

        private void SetScanFieldOfView(double scanFieldOfView, MagnificationModeStem magnificationModeStem)
        {
            this.ValidateScanFieldOfViewValue(scanFieldOfView, magnificationModeStem);
            // A single value is written to both axes, matching the square-field assumption used
            // when the limits are read.
            this.column.FullScanFieldOfViewAsVector = new Vector(scanFieldOfView, scanFieldOfView);
        }
    }
}
