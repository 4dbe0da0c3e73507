// Stand-in for the microscope's task library (Rendario.Applications.Common.Tasks): stage moves, camera and STEM acquisition, normalisation, FEG flashing, delays and metadata, acting on the simulated instrument.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using Rendario.Applications.Common.Omp.Interface;
using Rendario.Applications.Common.Omp.Simulation;
using Rendario.Applications.Common.Services;
using Rendario.Common.Metadata;
using Rendario.Common.Metadata.Interfaces;
using Rendario.SharedObjects;

namespace Rendario.Applications.Common.Tasks
{
    /// <summary>Creates the tasks the host hands out (it is registered as a host service).</summary>
    public class TaskFactory
    {
        private readonly IMicroscopeService microscopeService;

        public TaskFactory()
        {
        }

        public IAcquireImageTask CreateAcquireImageTask() => new AcquireImageTask(microscopeService);

        public IFegFlashingTask CreateFegFlashingTask(bool highTemperatureFlashingAllowed, IReportingService reportingService) =>
            new FegFlashingTask(microscopeService, highTemperatureFlashingAllowed, reportingService);
    }

    internal static class InstrumentOf
    {
        public static IInstrument Get(IMicroscopeService service) => service?.Instrument ?? OmpFactory.Instrument;
    }

    /// <summary>
    /// Moves the stage to TargetStagePosition on the axes of MovementMask (by it, when
    /// DoMoveRelative). Backlash correction approaches X and Y from the same side (from below),
    /// wind-up correction approaches the tilt the same way; then the stage settles for
    /// RelaxationTime milliseconds.
    /// </summary>
    public class MoveStageTask : ITask
    {
        /// <summary>Distance (m) of the backlash pre-approach on X and Y.</summary>
        public const double BacklashDistance = 10e-6;

        /// <summary>Angle (rad) of the wind-up pre-approach on the tilt axes.</summary>
        public const double WindUpAngle = 0.5 * Math.PI / 180.0;

        private readonly IDelayTask delayTask;
        private readonly IMicroscopeService microscopeService;

        public MoveStageTask(IDelayTask delayTask, IMicroscopeService microscopeService)
        {
            this.delayTask = delayTask;
            this.microscopeService = microscopeService;
        }

        /// <summary>Raised with the settling time (ms) the move waits after arriving.</summary>
        public event EventHandler<int> SettlingTimeUpdateNotification;

        public StagePosition TargetStagePosition { get; set; }
        public StageAxisMask MovementMask { get; set; } = StageAxisMask.X | StageAxisMask.Y;
        public bool DoMoveRelative { get; set; }
        public bool DoApplyBacklash { get; set; }
        public bool DoApplyWindUp { get; set; }

        /// <summary>Settling time in milliseconds.</summary>
        public int RelaxationTime { get; set; }

        public void Execute()
        {
            if (TargetStagePosition == null)
                throw new TaskFailedException("The move has no target position.");
            var stage = InstrumentOf.Get(microscopeService).Column.Stage;
            try
            {
                if (DoMoveRelative)
                {
                    stage.MoveBy(TargetStagePosition, MovementMask);
                }
                else
                {
                    var approach = PreApproach(stage.Position);
                    if (approach != null)
                        stage.MoveTo(approach.Value.Position, approach.Value.Axes);
                    stage.MoveTo(TargetStagePosition, MovementMask);
                }
            }
            catch (Exception e) when (!(e is TaskFailedException))
            {
                throw new TaskFailedException($"Failed to move to position: Exception: {e.Message}", e);
            }

            if (RelaxationTime > 0)
            {
                SettlingTimeUpdateNotification?.Invoke(this, RelaxationTime);
                if (delayTask != null)
                {
                    delayTask.Execute();
                }
                else
                {
                    Thread.Sleep(RelaxationTime);
                }
            }
        }

        /// <summary>The point to approach first so the last stretch comes from below; null when none is needed.</summary>
        private (StagePosition Position, StageAxisMask Axes)? PreApproach(StagePosition current)
        {
            var target = TargetStagePosition;
            var axes = StageAxisMask.None;
            var p = new StagePosition(current.X, current.Y, current.Z, current.A, current.B);
            if (DoApplyBacklash)
            {
                if (MovementMask.HasFlag(StageAxisMask.X) && current.X > target.X - BacklashDistance)
                {
                    p.X = target.X - BacklashDistance;
                    axes |= StageAxisMask.X;
                }

                if (MovementMask.HasFlag(StageAxisMask.Y) && current.Y > target.Y - BacklashDistance)
                {
                    p.Y = target.Y - BacklashDistance;
                    axes |= StageAxisMask.Y;
                }
            }

            if (DoApplyWindUp && MovementMask.HasFlag(StageAxisMask.A) && current.A > target.A - WindUpAngle)
            {
                p.A = target.A - WindUpAngle;
                axes |= StageAxisMask.A;
            }

            if (axes == StageAxisMask.None)
                return null;
            // Points just beyond a limit are clipped to the limit.
            var stage = InstrumentOf.Get(microscopeService).Column.Stage;
            p.X = Clip(p.X, stage.GetAxesLimits(StageAxisMask.X));
            p.Y = Clip(p.Y, stage.GetAxesLimits(StageAxisMask.Y));
            p.A = Clip(p.A, stage.GetAxesLimits(StageAxisMask.A));
            return (p, axes);
        }

        private static double Clip(double value, Rendario.Applications.Common.Types.RangeData<double> range) =>
            Math.Max(range.Minimum, Math.Min(range.Maximum, value));
    }

    /// <summary>
    /// Acquires one image from the camera named in AcquisitionSettings (the current camera when
    /// none is named), with its exposure time, binning and camera-specific inputs.
    /// </summary>
    public class AcquireImageTask : IAcquireImageTask
    {
        private readonly IMicroscopeService microscopeService;

        public AcquireImageTask(IMicroscopeService microscopeService = null)
        {
            this.microscopeService = microscopeService;
        }

        public Acquisition AcquisitionSettings { get; set; } = new Acquisition();

        public bool UnblankBeamBeforeAcquisition { get; set; }

        public MicroscopeImage Image { get; private set; }

        public void Execute()
        {
            var instrument = InstrumentOf.Get(microscopeService);
            var settings = AcquisitionSettings ?? new Acquisition();
            string name = settings.Camera?.Name;
            var camera = string.IsNullOrEmpty(name)
                ? instrument.Acquisition.CurrentCamera
                : instrument.Acquisition.AvailableCameras.FirstOrDefault(c => c.Name == name);
            if (camera == null)
                throw new AcquisitionException($"There is no camera named '{name}'.");

            var acqParams = camera.GetDefaultAcqParams();
            int binning = 1;
            if (settings.Camera != null)
            {
                if (settings.Camera.ExposureTime > 0)
                    acqParams.Exposure.ExposureTime = settings.Camera.ExposureTime;
                if (settings.Camera.Binning.X > 0)
                    binning = settings.Camera.Binning.X;
                ApplyCameraSpecificInput(acqParams, settings.Camera.CameraSpecificInput);
            }

            var maxArea = acqParams.Readout.MaxArea;
            acqParams.Readout.Binning = new Resolution(binning, binning);
            // The read-out area is in binned pixels; without one the whole sensor is read.
            var area = settings.Camera?.ReadoutArea ?? Rectangle.Empty;
            acqParams.Readout.Area = area.IsEmpty || area.Right * binning > maxArea.Width || area.Bottom * binning > maxArea.Height
                ? new Rectangle(0, 0, maxArea.Width / binning, maxArea.Height / binning)
                : area;

            if (UnblankBeamBeforeAcquisition)
                instrument.Column.Optics.UnblankBeam();

            var result = instrument.Acquisition.AcquireCcdImage(new CameraSetting(camera, acqParams));
            var image = new MicroscopeImage(result.RawImage) { AcquisitionTime = DateTime.Now };
            if (instrument is SimulatedInstrument simulator)
            {
                double pixel = simulator.GetCameraPixelSize(camera.Name, (int)instrument.Column.Optics.Projection.MagnificationIndex) * binning;
                image.PixelSize = new SizeF((float)pixel, (float)pixel);
            }

            new FillMetadataTask(settings, image, result.Metadata).Execute();
            Image = image;
        }

        private static void ApplyCameraSpecificInput(ICameraAcqParams acqParams, Dictionary<string, object> input)
        {
            if (input == null)
                return;
            if (acqParams is ICetaAcqParams ceta)
            {
                if (input.TryGetValue("CetaNoiseReductionEnabled", out var noiseReduction))
                    ceta.NoiseReduction = Convert.ToBoolean(noiseReduction);
                if (input.TryGetValue("CetaFramesSummed", out var frames))
                    ceta.FramesSummed = Math.Max(ceta.MinFramesSummed, Math.Min(ceta.MaxFramesSummed, Convert.ToInt32(frames)));
            }

            if (acqParams is ICountingParams counting)
            {
                if (input.TryGetValue(PresetUtils.ElectronCountingEnabled, out var electronCounting))
                    counting.ElectronCounting = Convert.ToBoolean(electronCounting);
                if (input.TryGetValue("AlignIntegratedImageEnabled", out var align))
                    counting.AlignIntegratedImage = Convert.ToBoolean(align);
            }
        }
    }

    /// <summary>Scans once with several STEM detectors and keeps one image per detector (or segment).</summary>
    public interface IAcquireStemImageFromMultipleDetectorsTask : ITask
    {
        IRasterScanParams RasterScanParams { get; set; }

        /// <summary>The detectors to read, with the gain and offset to use when given.</summary>
        IList<ScanningDetector> ScanningDetectors { get; set; }

        /// <summary>The images of the last scan, keyed by detector name ("detector.segment" for segments).</summary>
        Dictionary<string, MicroscopeImage> ImageDictionary { get; }
    }

    /// <summary>Creates the acquisition tasks that scripts use.</summary>
    public class AcquireImageTaskFactory
    {
        private readonly IMicroscopeService microscopeService;
        private readonly IReportingService reportingService;

        public AcquireImageTaskFactory(IMicroscopeService microscopeService, IReportingService reportingService)
        {
            this.microscopeService = microscopeService;
            this.reportingService = reportingService;
        }

        public IAcquireStemImageFromMultipleDetectorsTask CreateAcquireStemImageFromMultipleDetectorsTask() =>
            new AcquireStemImageFromMultipleDetectorsTask(microscopeService, reportingService);
    }

    /// <summary>Scans with the instrument's STEM detectors of the given names.</summary>
    public class AcquireStemImageFromMultipleDetectorsTask : IAcquireStemImageFromMultipleDetectorsTask
    {
        private readonly IMicroscopeService microscopeService;
        private readonly IReportingService reportingService;

        public AcquireStemImageFromMultipleDetectorsTask(IMicroscopeService microscopeService, IReportingService reportingService)
        {
            this.microscopeService = microscopeService;
            this.reportingService = reportingService;
        }

        public IRasterScanParams RasterScanParams { get; set; }
        public IList<ScanningDetector> ScanningDetectors { get; set; } = new List<ScanningDetector>();
        public Dictionary<string, MicroscopeImage> ImageDictionary { get; } = new Dictionary<string, MicroscopeImage>();

        public void Execute()
        {
            if (RasterScanParams == null)
                throw new ArgumentNullException(nameof(RasterScanParams), "No raster scan parameters are set.");
            if (ScanningDetectors == null || ScanningDetectors.Count == 0)
                throw new ArgumentException("No scanning detector is selected.", nameof(ScanningDetectors));
            var instrument = InstrumentOf.Get(microscopeService);
            var detectors = new List<IStemDetector>();
            foreach (var wanted in ScanningDetectors)
            {
                var detector = instrument.Detectors.StemDetectors.FirstOrDefault(d => d.Name == wanted.Name)
                               ?? throw new AcquisitionException($"There is no STEM detector named '{wanted.Name}'.");
                if (wanted.Gain.HasValue)
                    detector.Gain = wanted.Gain.Value;
                if (wanted.Offset.HasValue)
                    detector.Offset = wanted.Offset.Value;
                detectors.Add(detector);
            }

            reportingService?.Report($"Scanning with {string.Join(", ", detectors.Select(d => d.Name))}");
            var results = instrument.Acquisition.AcquireImagesWithMetadata(detectors, RasterScanParams);
            double fieldOfView = instrument.Column.FullScanFieldOfViewAsVector.X;
            ImageDictionary.Clear();
            foreach (var pair in results)
            {
                var image = new MicroscopeImage(pair.Value.RawImage) { AcquisitionTime = DateTime.Now };
                double pixel = fieldOfView * RasterScanParams.Binning / Omp.Interface.HelperClasses.Conversions.FullScanPixels;
                image.PixelSize = new SizeF((float)pixel, (float)pixel);
                new FillMetadataTask(null, image, pair.Value.Metadata).Execute();
                ImageDictionary[pair.Key] = image;
            }
        }
    }

    /// <summary>
    /// Brings acquisition settings, image and metadata into line: the settings get the image's
    /// size as resolution when they have none, and the image and its metadata share one
    /// acquisition time (the metadata's when it has one).
    /// </summary>
    public class FillMetadataTask : ITask
    {
        private readonly Acquisition settings;
        private readonly MicroscopeImage image;
        private readonly IMetadata metadata;

        public FillMetadataTask(Acquisition settings, MicroscopeImage image, IMetadata metadata)
        {
            this.settings = settings;
            this.image = image ?? throw new ArgumentNullException(nameof(image));
            this.metadata = metadata;
        }

        public void Execute()
        {
            if (settings?.ScanSettings != null && settings.ScanSettings.Resolution.IsEmpty)
                settings.ScanSettings.Resolution = image.Size;
            if (metadata is MetadataQuantified quantified)
            {
                if (quantified.Acquisition == null)
                    quantified.Acquisition = new AcquisitionQuantified(image.AcquisitionTime);
                else
                    image.AcquisitionTime = quantified.Acquisition.AcquisitionDateTime;
            }
        }
    }

    /// <summary>
    /// Normalises lenses on the simulated instrument (clearing their hysteresis). The beam is
    /// blanked while the lenses cycle; RestoreSettings unblanks it again when it was unblanked
    /// before. Normalize advises a settling time of the given full time times the share of the
    /// three lens groups normalised.
    /// </summary>
    public class Normalizer : INormalizer
    {
        private readonly double fullSettlingTime;
        private bool? beamWasBlanked;

        public Normalizer(double fullSettlingTime)
        {
            if (fullSettlingTime < 0)
                throw new ArgumentOutOfRangeException(nameof(fullSettlingTime), fullSettlingTime, "The settling time cannot be negative.");
            this.fullSettlingTime = fullSettlingTime;
        }

        public double Normalize(Lenses lenses)
        {
            if (lenses == Lenses.None)
                return 0;
            var instrument = OmpFactory.Instrument;
            var optics = instrument.Column.Optics;
            if (beamWasBlanked == null)
                beamWasBlanked = optics.IsBeamBlanked();
            optics.BlankBeam();
            if (instrument is SimulatedInstrument simulator)
                simulator.NormalizeLenses(lenses);
            int groups = new[] { Lenses.Condenser, Lenses.Objective, Lenses.Projector }.Count(g => (lenses & g) != 0);
            return fullSettlingTime * groups / 3.0;
        }

        public void RestoreSettings()
        {
            if (beamWasBlanked == false)
                OmpFactory.Instrument.Column.Optics.UnblankBeam();
            beamWasBlanked = null;
        }
    }

    /// <summary>
    /// Flashes the tip of the cold field emission gun and reports the emission before and after.
    /// When the emission is still low after a normal flash and high-temperature flashing is
    /// allowed, it flashes once more at high temperature.
    /// </summary>
    public class FegFlashingTask : IFegFlashingTask
    {
        private readonly IMicroscopeService microscopeService;
        private readonly bool highTemperatureFlashingAllowed;
        private readonly IReportingService reportingService;

        public FegFlashingTask(IMicroscopeService microscopeService, bool highTemperatureFlashingAllowed, IReportingService reportingService)
        {
            this.microscopeService = microscopeService;
            this.highTemperatureFlashingAllowed = highTemperatureFlashingAllowed;
            this.reportingService = reportingService;
        }

        public void Execute()
        {
            var source = InstrumentOf.Get(microscopeService).Column.Source;
            if (source.Type != SourceType.FieldEmissionSource)
                throw new TaskFailedException("The source is not a field emission gun; it cannot be flashed.");
            var gun = source.FieldEmissionSource;
            if (gun.TipType != FegType.Cold)
                throw new TaskFailedException($"A {gun.TipType} FEG is not flashed.");
            double before = gun.EmissionCurrent;
            Report($"FEG flashing: emission {before * 1e9:F2} nA, flashing the tip.");
            Flash(gun);
            if (gun.IsFlashingAdvised && highTemperatureFlashingAllowed)
            {
                Report("FEG flashing: emission still low, flashing at high temperature.");
                Flash(gun);
            }

            Report($"FEG flashing done: emission {gun.EmissionCurrent * 1e9:F2} nA (was {before * 1e9:F2} nA).");
        }

        private void Flash(IFieldEmissionSource gun)
        {
            try
            {
                gun.Flash();
            }
            catch (MicroscopeException e)
            {
                throw new TaskFailedException("FEG flashing failed: " + e.Message, e);
            }
        }

        private void Report(string message) => reportingService?.Report(message);
    }
}
