// Stand-in for the microscope: the simulated cameras, STEM detectors and the images they form from the stage position and the optics.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rendario.Applications.Common.Omp.Interface;
using Rendario.Common.Metadata;
using Rendario.Imaging;
using Rendario.SharedObjects;

namespace Rendario.Applications.Common.Omp.Simulation
{
    #region Cameras

    /// <summary>A simulated camera: a square sensor of SensorPixels pixels of PixelPitch metres.</summary>
    public class SimulatedCamera : ICameraDetector
    {
        internal SimulatedCamera(string name, Detector id, CameraLocation location, CameraDetectorType type, int sensorPixels, double pixelPitch)
        {
            Name = name;
            Id = id;
            Location = location;
            Type = type;
            SensorPixels = sensorPixels;
            PixelPitch = pixelPitch;
        }

        public string Name { get; }
        public Detector Id { get; }
        public CameraLocation Location { get; }
        public CameraDetectorType Type { get; }

        /// <summary>Pixels per side of the sensor.</summary>
        public int SensorPixels { get; }

        /// <summary>Edge of one sensor pixel (m).</summary>
        public double PixelPitch { get; }

        /// <summary>
        /// Whether the camera's own control software is running; while it is not, the instrument
        /// does not list the camera among its available cameras.
        /// </summary>
        public bool IsAvailable { get; set; } = true;

        public ICameraAcqParams GetDefaultAcqParams()
        {
            var readout = new SimReadoutParams(new Rectangle(0, 0, SensorPixels, SensorPixels),
                new[] { 1, 2, 4, 8 }.Where(b => SensorPixels % b == 0).Select(b => (IResolution)new Resolution(b, b)).ToList());
            var exposure = new SimExposureParams { ExposureMode = ExposureMode.ManualExposure, ExposureTime = 1.0 };
            return CreateParams(exposure, readout);
        }

        internal virtual ICameraAcqParams CreateParams(SimExposureParams exposure, SimReadoutParams readout) =>
            new SimCameraAcqParams(exposure, readout);

        public override string ToString() => Name;
    }

    internal sealed class SimCetaCamera : SimulatedCamera, ICetaCameraDetector
    {
        public SimCetaCamera(string name, int sensorPixels, double pixelPitch)
            : base(name, Detector.CetaCam, CameraLocation.OnAxis, CameraDetectorType.Cmos, sensorPixels, pixelPitch)
        {
        }

        internal override ICameraAcqParams CreateParams(SimExposureParams exposure, SimReadoutParams readout) =>
            new SimCetaAcqParams(exposure, readout);
    }

    internal sealed class SimBioQuantumCamera : SimulatedCamera, IBioQuantumCameraDetector
    {
        public SimBioQuantumCamera(string name, int sensorPixels, double pixelPitch)
            : base(name, Detector.EFTEMCam, CameraLocation.BehindEnergyFilter, CameraDetectorType.DirectElectron, sensorPixels, pixelPitch)
        {
        }

        internal override ICameraAcqParams CreateParams(SimExposureParams exposure, SimReadoutParams readout) =>
            new SimCountingAcqParams(exposure, readout);
    }

    internal sealed class SimExposureParams : ICameraExposureParams
    {
        public ExposureMode ExposureMode { get; set; }
        public double ExposureTime { get; set; }
    }

    internal sealed class SimReadoutParams : ICameraReadoutParams
    {
        public SimReadoutParams(Rectangle maxArea, IList<IResolution> supportedBinnings)
        {
            MaxArea = maxArea;
            SupportedBinnings = supportedBinnings;
            Binning = new Resolution(1, 1);
            Area = maxArea;
        }

        public IResolution Binning { get; set; }
        public Rectangle Area { get; set; }
        public Rectangle MaxArea { get; }
        public IList<IResolution> SupportedBinnings { get; }
    }

    internal class SimCameraAcqParams : ICameraAcqParams
    {
        public SimCameraAcqParams(ICameraExposureParams exposure, ICameraReadoutParams readout)
        {
            Exposure = exposure;
            Readout = readout;
        }

        public ICameraExposureParams Exposure { get; }
        public ICameraReadoutParams Readout { get; }
    }

    internal sealed class SimCetaAcqParams : SimCameraAcqParams, ICetaAcqParams
    {
        public SimCetaAcqParams(ICameraExposureParams exposure, ICameraReadoutParams readout)
            : base(exposure, readout)
        {
        }

        public bool NoiseReduction { get; set; }
        public int FramesSummed { get; set; } = 1;
        public int MaxFramesSummed => 64;
        public int MinFramesSummed => 1;
    }

    internal sealed class SimCountingAcqParams : SimCameraAcqParams, ICountingParams
    {
        public SimCountingAcqParams(ICameraExposureParams exposure, ICameraReadoutParams readout)
            : base(exposure, readout)
        {
        }

        public bool ElectronCounting { get; set; }
        public bool AlignIntegratedImage { get; set; }
    }

    #endregion

    #region STEM detectors

    /// <summary>A simulated STEM detector.</summary>
    public class SimStemDetector : IStemDetector
    {
        private readonly object sync = new object();
        private double gain = 50;
        private double offset;
        private DetectorInsertionState insertionState;

        internal SimStemDetector(string name, Detector id, ScanningDetectorType kind, bool retractable)
        {
            Name = name;
            Id = id;
            Kind = kind;
            IsRetractable = retractable;
            insertionState = retractable ? DetectorInsertionState.Retracted : DetectorInsertionState.Enabled;
        }

        public string Name { get; }
        public Detector Id { get; }

        /// <summary>What the detector collects.</summary>
        public ScanningDetectorType Kind { get; }

        public bool IsRetractable { get; }

        public double Gain
        {
            get { lock (sync) return gain; }
            set
            {
                if (double.IsNaN(value) || value < 0 || value > 100)
                    throw new ArgumentOutOfRangeException(nameof(value), value, "The gain must be 0..100.");
                lock (sync) gain = value;
            }
        }

        public double Offset
        {
            get { lock (sync) return offset; }
            set
            {
                if (double.IsNaN(value) || value < -100 || value > 100)
                    throw new ArgumentOutOfRangeException(nameof(value), value, "The offset must be -100..100.");
                lock (sync) offset = value;
            }
        }

        public DetectorInsertionState InsertionState
        {
            get { lock (sync) return insertionState; }
        }

        public void Insert()
        {
            lock (sync) insertionState = DetectorInsertionState.Enabled;
        }

        public override string ToString() => Name;
    }

    /// <summary>
    /// A segmented dark-field detector: four quadrants (1..4 at 270°, 180°, 90°, 0° of the scan
    /// frame: D, C, B, A), each an inner and an outer ring segment ("Inner1".."Outer4").
    /// </summary>
    internal sealed class SimMultiSegmentStemDetector : SimStemDetector, IMultiSegmentStemDetector
    {
        public SimMultiSegmentStemDetector(string name)
            : base(name, Detector.DarkField, ScanningDetectorType.DarkField, true)
        {
            Segments = Enumerable.Range(1, 4).Select(i => (IStemDetectorSegment)new SimSegment("Inner" + i, i, inner: true))
                .Concat(Enumerable.Range(1, 4).Select(i => (IStemDetectorSegment)new SimSegment("Outer" + i, i, inner: false)))
                .ToList();
        }

        public IList<IStemDetectorSegment> Segments { get; }
    }

    internal sealed class SimSegment : IStemDetectorSegment
    {
        public SimSegment(string name, int quadrant, bool inner)
        {
            Name = name;
            Quadrant = quadrant;
            Inner = inner;
        }

        public string Name { get; }

        /// <summary>1..4: the quadrant at angle (4 - Quadrant) * 90° of the scan frame.</summary>
        public int Quadrant { get; }

        public bool Inner { get; }
    }

    internal sealed class SimDetectors : IDetectors
    {
        public SimDetectors(SimulatedInstrument instrument)
        {
            All = instrument.Settings.StemAvailable
                ? new List<SimStemDetector>
                {
                    new SimStemDetector(OmpStemDetectorNameHelper.HAADF, Detector.HAADF, ScanningDetectorType.HAADF, false),
                    new SimMultiSegmentStemDetector(OmpStemDetectorNameHelper.DFS),
                    new SimStemDetector(OmpStemDetectorNameHelper.BFS, Detector.BrightField, ScanningDetectorType.BrightField, true),
                }
                : new List<SimStemDetector>();
        }

        public IReadOnlyList<SimStemDetector> All { get; }

        public IList<IStemDetector> StemDetectors => All.Cast<IStemDetector>().ToList();
    }

    #endregion

    internal sealed class SimAcquisition : IAcquisition
    {
        /// <summary>Shortest and longest STEM dwell time (s).</summary>
        public const double MinDwell = 1e-7;
        public const double MaxDwell = 2e-3;

        private readonly SimulatedInstrument instrument;
        private SimulatedCamera current;

        public SimAcquisition(SimulatedInstrument instrument)
        {
            this.instrument = instrument;
            var cameras = new List<SimulatedCamera>
            {
                new SimCetaCamera("BM-Ceta", 4096, 14e-6),
                new SimulatedCamera("FluCam", Detector.FluCam, CameraLocation.WideAngle, CameraDetectorType.Ccd, 1024, 25e-6),
            };
            if (instrument.Settings.EnergyFilterAvailable)
                cameras.Add(new SimBioQuantumCamera("BioQuantum", 2048, 15e-6));
            Cameras = cameras;
            current = cameras[0];
        }

        public IReadOnlyList<SimulatedCamera> Cameras { get; }

        public IList<ICameraDetector> AvailableCameras => Cameras.Where(c => c.IsAvailable).Cast<ICameraDetector>().ToList();

        public ICameraDetector CurrentCamera
        {
            get { lock (instrument.Sync) return current; }
            set
            {
                var camera = Cameras.FirstOrDefault(c => ReferenceEquals(c, value) || (value != null && c.Name == value.Name))
                             ?? throw new AcquisitionException($"Camera '{value?.Name}' is not on this instrument.");
                lock (instrument.Sync) current = camera;
            }
        }

        public RawImageResult AcquireCcdImage(ICameraSetting cameraSetting)
        {
            if (cameraSetting == null)
                throw new ArgumentNullException(nameof(cameraSetting));
            var camera = Cameras.FirstOrDefault(c => ReferenceEquals(c, cameraSetting.Detector) || c.Name == cameraSetting.Detector?.Name)
                         ?? throw new AcquisitionException($"Camera '{cameraSetting.Detector?.Name}' is not on this instrument.");
            lock (instrument.Sync) current = camera;
            return instrument.ImageFormation.AcquireCamera(camera, cameraSetting.AcqParams);
        }

        public Dictionary<string, RawImageResult> AcquireImagesWithMetadata(IEnumerable<IStemDetector> detectors, IRasterScanParams rasterScanParams)
        {
            if (detectors == null)
                throw new ArgumentNullException(nameof(detectors));
            if (rasterScanParams == null)
                throw new ArgumentNullException(nameof(rasterScanParams));
            if (rasterScanParams.DwellTime < MinDwell || rasterScanParams.DwellTime > MaxDwell)
                throw new AcquisitionException($"The dwell time {rasterScanParams.DwellTime} s is outside {MinDwell}..{MaxDwell} s.");
            var list = detectors.ToList();
            if (list.Count == 0)
                throw new AcquisitionException("No detector to scan with.");
            var simulated = list.Select(d => instrument.StemDetectors.FirstOrDefault(s => ReferenceEquals(s, d) || s.Name == d?.Name)
                                              ?? throw new AcquisitionException($"Detector '{d?.Name}' is not on this instrument.")).ToList();
            if (instrument.OtherApplicationScanning)
                throw new System.Runtime.InteropServices.COMException("Another scantask is already active.");
            return instrument.ImageFormation.Scan(simulated, rasterScanParams);
        }

        /// <summary>The simulated acquisitions end within their call: there is nothing to stop.</summary>
        public void DeactivateAcquisition() { }

        public void GetDwellTimeMinMax(out double min, out double max)
        {
            min = MinDwell;
            max = MaxDwell;
        }

        public IList<IResolution> GetSupportedScanningResolutions() =>
            new[] { 256, 512, 1024, 2048, 4096 }.Select(n => (IResolution)new Resolution(n, n)).ToList();
    }

    /// <summary>Forms camera images and STEM scans of the specimen from the microscope's state.</summary>
    internal sealed class ImageFormation
    {
        private readonly SimulatedInstrument instrument;

        public ImageFormation(SimulatedInstrument instrument)
        {
            this.instrument = instrument;
        }

        /// <summary>A snapshot of what the image depends on.</summary>
        private sealed class Snapshot
        {
            public StagePosition Stage;
            public double FocusError;
            public double EucentricError;
            public bool BeamOn;
            public double Emission;
            public int Counter;
            public SimulatorState State;
        }

        private Snapshot TakeSnapshot(bool coldFeg)
        {
            lock (instrument.Sync)
            {
                var s = instrument.State;
                var snapshot = new Snapshot
                {
                    Stage = s.Stage.Clone(),
                    FocusError = s.FocusError(instrument.Specimen),
                    EucentricError = s.Stage.Z - instrument.Specimen.EucentricHeightAt(s.Stage.X, s.Stage.Y),
                    BeamOn = s.BeamReachesSpecimen,
                    Emission = s.EmissionLevel,
                    Counter = ++s.AcquisitionCount,
                    State = s.Clone(),
                };
                // A cold FEG loses a little emission with every exposure; flashing restores it.
                if (coldFeg && s.BeamReachesSpecimen)
                    s.EmissionLevel = Math.Max(0.5, s.EmissionLevel * 0.999);
                return snapshot;
            }
        }

        public RawImageResult AcquireCamera(SimulatedCamera camera, ICameraAcqParams acqParams)
        {
            if (acqParams == null)
                throw new ArgumentNullException(nameof(acqParams));
            int binning = acqParams.Readout.Binning?.X ?? 1;
            if (binning <= 0 || camera.SensorPixels % binning != 0)
                throw new AcquisitionException($"Binning {binning} is not supported by {camera.Name}.");
            var area = acqParams.Readout.Area;
            if (area.IsEmpty)
                area = new Rectangle(0, 0, camera.SensorPixels / binning, camera.SensorPixels / binning);
            if (area.X < 0 || area.Y < 0 || area.Width <= 0 || area.Height <= 0 ||
                area.Right * binning > camera.SensorPixels || area.Bottom * binning > camera.SensorPixels)
                throw new AcquisitionException($"Read-out area {area} at binning {binning} does not fit the {camera.SensorPixels}-pixel sensor of {camera.Name}.");
            double exposure = acqParams.Exposure.ExposureTime;
            if (!(exposure > 0) || exposure > 60)
                throw new AcquisitionException($"Exposure time {exposure} s is outside 0..60 s.");
            int frames = acqParams is ICetaAcqParams ceta ? Math.Max(1, ceta.FramesSummed) : 1;

            var snap = TakeSnapshot(instrument.Settings.ColdFeg);
            var s = snap.State;
            var magnification = SimulatedInstrument.GetMagnification(s.MagnificationIndex);
            double pixel = camera.PixelPitch * binning / magnification.Nominal;

            // Centre of the read-out area relative to the sensor centre, in the specimen. Image rows
            // run down, towards -y on the stage (row 0 is the top, at +y).
            double areaCentreX = ((area.X + area.Width / 2.0) * binning - camera.SensorPixels / 2.0) * camera.PixelPitch / magnification.Nominal;
            double areaCentreY = -((area.Y + area.Height / 2.0) * binning - camera.SensorPixels / 2.0) * camera.PixelPitch / magnification.Nominal;

            // Centre of the field in stage coordinates: stage, image shifts, and the lateral shift
            // a specimen off eucentric height makes when the stage is tilted.
            double cx = snap.Stage.X + s.ImageShift.Width + s.ImageBeamShift.Width + areaCentreX;
            double cy = snap.Stage.Y + s.ImageShift.Height + s.ImageBeamShift.Height + areaCentreY + snap.EucentricError * Math.Sin(snap.Stage.A);
            double cosA = Math.Cos(snap.Stage.A);
            int w = area.Width;
            int h = area.Height;
            double x0 = cx - (w - 1) / 2.0 * pixel;
            double y0 = cy + (h - 1) / 2.0 * pixel * cosA;

            // Defocus blurs with the illumination's aperture angle (2 mrad).
            double blur = Math.Abs(snap.FocusError) * 2e-3;
            double[] mass = instrument.Specimen.RenderMassThickness(w, h, x0, y0, pixel, 0, 0, -pixel * cosA,
                pixel, Math.Max(w, h) * pixel, blur);

            // Transmitted electrons: counts per binned pixel follow exposure, binning, spot size,
            // intensity and emission. Behind the energy filter with the slit in, inelastic
            // electrons are removed: less signal, more contrast.
            bool filtered = camera.Id == Detector.EFTEMCam && s.SlitInserted;
            double absorption = filtered ? 2.2 : 1.5;
            double spotFactor = Math.Pow(2, (5.0 - s.SpotSizeIndex) / 2.0);
            double dose = 2500.0 * exposure * binning * spotFactor * (0.5 + s.Intensity) * snap.Emission * frames;
            if (filtered)
                dose *= 0.4 + 0.6 * (1 - Math.Exp(-s.SlitWidth / 20.0));
            if (!snap.BeamOn)
                dose = 0;
            var random = new Random(Seed(snap));
            for (int i = 0; i < mass.Length; i++)
            {
                // 100 counts of dark level; Poisson noise approximated by a Gaussian.
                double mean = 100 + dose * Math.Exp(-absorption * mass[i]);
                mass[i] = mean + Gaussian(random) * Math.Sqrt(mean);
            }

            var image = ToImage(mass, w, h);
            return new RawImageResult { RawImage = image, Metadata = Metadata() };
        }

        public Dictionary<string, RawImageResult> Scan(IList<SimStemDetector> detectors, IRasterScanParams p)
        {
            double[] mass = ScanMassThickness(p, out var snap, out int w, out int h, out double electrons);
            double noise = electrons > 0 ? 1 / Math.Sqrt(electrons) : 0;

            var result = new Dictionary<string, RawImageResult>();
            var random = new Random(Seed(snap));
            foreach (var detector in detectors)
            {
                if (detector.InsertionState != DetectorInsertionState.Enabled)
                    throw new AcquisitionException($"Detector {detector.Name} is not inserted.");
                IReadOnlyCollection<string> segments = null;
                p.ScanParameters?.TryGetValue(detector.Name, out segments);
                if (detector is SimMultiSegmentStemDetector multi && segments != null && segments.Count > 0)
                {
                    foreach (var segmentName in segments)
                    {
                        var segment = multi.Segments.Cast<SimSegment>().FirstOrDefault(x => x.Name == segmentName)
                                      ?? throw new AcquisitionException($"Detector {detector.Name} has no segment '{segmentName}'.");
                        var signal = SegmentSignal(mass, w, h, segment);
                        result[detector.Name + "." + segment.Name] = Detect(detector, signal, snap.BeamOn, noise, random, w, h);
                    }
                }
                else
                {
                    var signal = DetectorSignal(mass, detector.Kind);
                    result[detector.Name] = Detect(detector, signal, snap.BeamOn, noise, random, w, h);
                }
            }

            return result;
        }

        /// <summary>The specimen's mass thickness under a raster scan (w x h pixels) and the electrons per pixel.</summary>
        private double[] ScanMassThickness(IRasterScanParams p, out Snapshot snap, out int w, out int h, out double electrons)
        {
            int fullPixels = HelperClassesFullScan / Math.Max(1, p.Binning);
            w = fullPixels;
            h = fullPixels;
            switch (p.ImageSize)
            {
                case RasterScanImageSize.Half:
                    w /= 2;
                    h /= 2;
                    break;
                case RasterScanImageSize.Quarter:
                    w /= 4;
                    h /= 4;
                    break;
            }

            snap = TakeSnapshot(instrument.Settings.ColdFeg);
            var s = snap.State;
            double fov = s.FullScanFieldOfView;
            double pixel = fov / fullPixels;
            double rot = s.ScanRotation;
            double cosR = Math.Cos(rot), sinR = Math.Sin(rot);
            double cosA = Math.Cos(snap.Stage.A);
            double cx = snap.Stage.X + s.BeamShift.Width;
            double cy = snap.Stage.Y + s.BeamShift.Height + snap.EucentricError * Math.Sin(snap.Stage.A);
            if (p.ReducedArea.HasValue)
            {
                var r = p.ReducedArea.Value;
                w = Math.Max(1, (int)(fullPixels * r.Width));
                h = Math.Max(1, (int)(fullPixels * r.Height));
                double du = (r.X + r.Width / 2 - 0.5) * fov;
                double dv = (r.Y + r.Height / 2 - 0.5) * fov;
                cx += du * cosR - dv * sinR;
                cy += (-du * sinR - dv * cosR) * cosA;
            }

            // Scan direction u (columns) and v (rows: down, towards -y at no rotation). A positive
            // scan rotation turns the scan frame clockwise on the stage: the plug-in takes the view
            // orientation as calibration minus scan rotation (AcquisitionStem.GetViewOrientation).
            double ax = pixel * cosR, ay = -pixel * sinR * cosA;
            double bx = -pixel * sinR, by = -pixel * cosR * cosA;
            double x0 = cx - (w - 1) / 2.0 * ax - (h - 1) / 2.0 * bx;
            double y0 = cy - (w - 1) / 2.0 * ay - (h - 1) / 2.0 * by;

            // The probe: its size grows with the focus error and the convergence angle; a larger
            // spot size index gives a smaller, weaker probe.
            double probe = 0.1e-9 * Math.Pow(1.4, 11 - (int)s.SpotSizeIndex) + Math.Abs(snap.FocusError) * s.BeamConvergence;
            double[] mass = instrument.Specimen.RenderMassThickness(w, h, x0, y0, ax, ay, bx, by, pixel, Math.Max(w, h) * pixel, probe);

            // Beam current (relative) and dose per pixel set the noise.
            double current = Math.Pow(2, (5.0 - s.SpotSizeIndex) / 2.0) * snap.Emission;
            electrons = snap.BeamOn ? 2e8 * current * p.DwellTime : 0;
            return mass;
        }

        /// <summary>
        /// An EDS scan: the HAADF image and the X-ray maps of the carbon film (C K: the mass
        /// thickness up to 1) and of the copper grid bars (Cu K: the mass thickness above 1), one
        /// X-ray per 10 electrons and unit of mass thickness, with shot noise.
        /// </summary>
        public Dictionary<string, RawImage> ScanEds(SimStemDetector haadf, IRasterScanParams p)
        {
            double[] mass = ScanMassThickness(p, out var snap, out int w, out int h, out double electrons);
            var random = new Random(Seed(snap));
            var carbon = new double[mass.Length];
            var copper = new double[mass.Length];
            for (int i = 0; i < mass.Length; i++)
            {
                double c = electrons / 10 * Math.Min(mass[i], 1), cu = electrons / 10 * Math.Max(mass[i] - 1, 0);
                carbon[i] = c + Gaussian(random) * Math.Sqrt(c);
                copper[i] = cu + Gaussian(random) * Math.Sqrt(cu);
            }

            return new Dictionary<string, RawImage>
            {
                ["HAADF"] = Detect(haadf, DetectorSignal(mass, haadf.Kind), snap.BeamOn, electrons > 0 ? 1 / Math.Sqrt(electrons) : 0, random, w, h).RawImage,
                ["C K"] = ToImage(carbon, w, h),
                ["Cu K"] = ToImage(copper, w, h),
            };
        }

        private const int HelperClassesFullScan = Rendario.Applications.Common.Omp.Interface.HelperClasses.Conversions.FullScanPixels;

        /// <summary>Fraction of the beam a detector collects from a specimen point of the given mass thickness.</summary>
        private static double[] DetectorSignal(double[] mass, ScanningDetectorType kind)
        {
            var signal = new double[mass.Length];
            for (int i = 0; i < mass.Length; i++)
            {
                double m = mass[i];
                switch (kind)
                {
                    case ScanningDetectorType.BrightField:
                        signal[i] = Math.Exp(-1.5 * m);
                        break;
                    case ScanningDetectorType.DarkField:
                        signal[i] = 0.5 * (1 - Math.Exp(-1.5 * m)) * Math.Exp(-0.3 * m) + 0.05;
                        break;
                    case ScanningDetectorType.BackScattered:
                        signal[i] = 0.3 * m / (1 + m);
                        break;
                    default: // HAADF: grows with mass thickness
                        signal[i] = 1 - Math.Exp(-0.8 * m);
                        break;
                }
            }

            return signal;
        }

        /// <summary>
        /// One segment of the dark-field detector: an eighth of the dark-field signal, plus the
        /// deflection of the beam by the specimen's gradient towards that quadrant (DPC).
        /// </summary>
        private static double[] SegmentSignal(double[] mass, int w, int h, SimSegment segment)
        {
            var df = DetectorSignal(mass, ScanningDetectorType.DarkField);
            double angle = (4 - segment.Quadrant) * Math.PI / 2;
            double dirX = Math.Cos(angle), dirY = Math.Sin(angle);
            double ring = segment.Inner ? 0.6 : 0.4;
            var signal = new double[mass.Length];
            for (int row = 0; row < h; row++)
            {
                for (int col = 0; col < w; col++)
                {
                    int i = row * w + col;
                    double gx = (mass[row * w + Math.Min(w - 1, col + 1)] - mass[row * w + Math.Max(0, col - 1)]) / 2;
                    double gy = (mass[Math.Min(h - 1, row + 1) * w + col] - mass[Math.Max(0, row - 1) * w + col]) / 2;
                    double deflection = 2.0 * (gx * dirX + gy * dirY);
                    signal[i] = ring * (df[i] / 4 + 0.1 * Math.Tanh(deflection) + 0.1);
                }
            }

            return signal;
        }

        /// <summary>Detector output: offset and gain applied to the collected signal, with shot noise.</summary>
        private static RawImageResult Detect(SimStemDetector detector, double[] signal, bool beamOn, double noise, Random random, int w, int h)
        {
            double gain = detector.Gain;
            double offset = detector.Offset;
            var values = new double[signal.Length];
            for (int i = 0; i < signal.Length; i++)
            {
                double collected = beamOn ? signal[i] * (1 + noise * Gaussian(random)) : 0;
                values[i] = 32768 + offset * 250 + gain * 1000 * (collected - 0.25);
            }

            return new RawImageResult { RawImage = ToImage(values, w, h), Metadata = Metadata() };
        }

        private static RawImage ToImage(double[] values, int w, int h)
        {
            var image = new RawImage(w, h, RawImage.Encoding.Integer, 16, RawImage.Access.ReadWrite);
            var pixels = image.GetWriteAccess<ushort>();
            for (int row = 0; row < h; row++)
            {
                for (int col = 0; col < w; col++)
                {
                    double v = values[row * w + col];
                    pixels[row, col] = (ushort)(v <= 0 ? 0 : v >= 65535 ? 65535 : Math.Round(v));
                }
            }

            return image;
        }

        private static MetadataQuantified Metadata() =>
            new MetadataQuantified { Acquisition = new AcquisitionQuantified(DateTime.Now) };

        private static int Seed(Snapshot snap)
        {
            unchecked
            {
                int h = snap.Counter;
                h = h * 31 + snap.Stage.X.GetHashCode();
                h = h * 31 + snap.Stage.Y.GetHashCode();
                return h;
            }
        }

        private static double Gaussian(Random random)
        {
            double u1 = 1.0 - random.NextDouble();
            double u2 = random.NextDouble();
            return Math.Sqrt(-2.0 * Math.Log(u1)) * Math.Cos(2 * Math.PI * u2);
        }
    }
}
