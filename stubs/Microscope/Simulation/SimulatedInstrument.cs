// Stand-in for the microscope: the simulated instrument (state of stage, optics, source, vacuum, screen) behind IInstrument.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rendario.Applications.Common.Omp.Base;
using Rendario.Applications.Common.Omp.Interface;
using Rendario.Applications.Common.Types;
using Rendario.SharedObjects;
using Rendario.Types;

namespace Rendario.Applications.Common.Omp.Simulation
{
    /// <summary>One calibrated TEM magnification of the simulated instrument.</summary>
    public sealed class SimulatedMagnification
    {
        public SimulatedMagnification(int index, double nominal, OpticalMode opticalMode, OpticalSubMode opticalSubMode)
        {
            Index = index;
            Nominal = nominal;
            OpticalMode = opticalMode;
            OpticalSubMode = opticalSubMode;
        }

        /// <summary>1-based index as the projection reports it.</summary>
        public int Index { get; }

        public double Nominal { get; }

        public OpticalMode OpticalMode { get; }

        /// <summary>Sub mode; OpticalSubModeLm for the LM range.</summary>
        public OpticalSubMode OpticalSubMode { get; }

        public override string ToString() => $"[{Index}] {OpticalMode}/{OpticalSubMode} {Nominal}x";
    }

    /// <summary>
    /// The simulated microscope. It keeps the state of the column and the stage in memory; the
    /// setters store what the getters return, the stage moves within its limits, and the cameras
    /// and STEM detectors form images of <see cref="Specimen"/> from the stage position and the
    /// optics. Reach the current one through <see cref="Current"/>.
    /// </summary>
    public sealed class SimulatedInstrument : IInstrument
    {
        /// <summary>Stage limits: X, Y ±1 mm, Z ±0.375 mm, alpha ±70°, beta ±30°.</summary>
        public const double StageXyLimit = 1.0e-3;
        public const double StageZLimit = 0.375e-3;
        public static readonly double StageAlphaLimit = 70.0 * Math.PI / 180.0;
        public static readonly double StageBetaLimit = 30.0 * Math.PI / 180.0;

        /// <summary>Calibrated TEM magnifications (LM, Mi, SA, Mh), index 1-based.</summary>
        public static readonly IReadOnlyList<SimulatedMagnification> TemMagnifications = BuildMagnifications();

        /// <summary>Camera lengths (m) of the projection; CameraLengthIndex is 1-based into it.</summary>
        public static readonly IReadOnlyList<double> CameraLengthTable = new[]
            { 0.024, 0.030, 0.038, 0.048, 0.060, 0.077, 0.096, 0.120, 0.150, 0.190, 0.240, 0.300 };

        internal readonly object Sync = new object();

        private readonly SimColumn column;
        private readonly SimAcquisition acquisition;
        private readonly SimDetectors detectors;
        private readonly SimConfiguration configuration;
        private readonly SimOmpConfiguration ompConfiguration;
        private readonly SimScan scan;
        private readonly SimScreen screen;
        private readonly SimVacuum vacuum;
        private volatile bool disposed;
        private readonly SimulatorState state;

        public SimulatedInstrument()
            : this(OmpConfigurationBase.Load())
        {
        }

        public SimulatedInstrument(OmpConfigurationBase settings)
        {
            Settings = settings ?? OmpConfigurationBase.Load();
            Specimen = new SpecimenModel();
            state = new SimulatorState();
            configuration = new SimConfiguration(this);
            ompConfiguration = new SimOmpConfiguration(this);
            column = new SimColumn(this);
            acquisition = new SimAcquisition(this);
            detectors = new SimDetectors(this);
            scan = new SimScan(this);
            screen = new SimScreen();
            vacuum = new SimVacuum(this);
            ImageFormation = new ImageFormation(this);
        }

        /// <summary>The current instrument of OmpFactory, when it is a simulated one.</summary>
        public static SimulatedInstrument Current => OmpFactory.IsInstrumentCreated ? OmpFactory.Instrument as SimulatedInstrument : null;

        /// <summary>What was configured (STEM unit, energy filter, source).</summary>
        public OmpConfigurationBase Settings { get; }

        /// <summary>The specimen in the holder.</summary>
        public SpecimenModel Specimen { get; }

        /// <summary>
        /// The state behind every member; once the instrument is disposed (its control server
        /// stopped) reading it throws, so every call to the instrument fails.
        /// </summary>
        internal SimulatorState State => !disposed ? state : throw new MicroscopeException("The instrument is not running: its control server has stopped.");

        internal ImageFormation ImageFormation { get; }

        #region IInstrument

        public InstrumentMode Mode
        {
            get { lock (Sync) return State.Mode; }
            set
            {
                if (value == InstrumentMode.InstrumentModeStem && !Settings.StemAvailable)
                    throw new MicroscopeException("This instrument has no STEM unit.");
                bool changed;
                lock (Sync)
                {
                    changed = State.Mode != value;
                    State.Mode = value;
                }

                if (changed)
                    column.RaiseColumnModeChanged();
            }
        }

        public bool IsRunning
        {
            get { lock (Sync) return !disposed; }
        }

        public IAcquisition Acquisition => acquisition;
        public IColumn Column => column;
        public IConfiguration Configuration => configuration;
        public IDetectors Detectors => detectors;
        public IOmpConfiguration OmpConfiguration => ompConfiguration;

        public IScan Scan
        {
            get
            {
                if (!Settings.StemAvailable)
                    throw new MicroscopeException("Not supported by IOM: this instrument has no STEM unit.");
                return scan;
            }
        }

        public IScreen Screen => screen;
        public IVacuum Vacuum => vacuum;

        public void Dispose()
        {
            lock (Sync)
            {
                disposed = true;
            }
        }

        #endregion

        #region Truth for the simulated tasks (auto functions, normaliser, FEG flashing)

        /// <summary>Stage Z minus the Z that puts the specimen under the beam at eucentric height (m).</summary>
        public double EucentricHeightError
        {
            get
            {
                lock (Sync)
                {
                    var p = State.Stage;
                    return p.Z - Specimen.EucentricHeightAt(p.X, p.Y);
                }
            }
        }

        /// <summary>Current focus error (m) of the image (TEM) or of the probe (STEM), lens hysteresis included.</summary>
        public double FocusError
        {
            get { lock (Sync) return State.FocusError(Specimen); }
        }

        /// <summary>Focus error (m) left by magnification changes since the last normalisation.</summary>
        public double LensHysteresis
        {
            get { lock (Sync) return State.LensHysteresis; }
        }

        /// <summary>Number of lens normalisations done.</summary>
        public int NormalizationCount
        {
            get { lock (Sync) return State.NormalizationCount; }
        }

        /// <summary>Normalises the lenses given: removes the hysteresis they hold.</summary>
        public void NormalizeLenses(Lenses lenses)
        {
            lock (Sync)
            {
                if ((lenses & Lenses.Objective) != 0 || (lenses & Lenses.Projector) != 0)
                    State.LensHysteresis = 0;
                State.NormalizationCount++;
            }
        }

        /// <summary>Number of images taken (cameras and scans).</summary>
        public int AcquisitionCount
        {
            get { lock (Sync) return State.AcquisitionCount; }
        }

        /// <summary>Edge (m) in the specimen of one unbinned pixel of the camera at the magnification index.</summary>
        public double GetCameraPixelSize(string cameraName, int magnificationIndex)
        {
            var camera = acquisition.Cameras.FirstOrDefault(c => c.Name == cameraName)
                         ?? throw new ArgumentException($"No camera named '{cameraName}'.", nameof(cameraName));
            return camera.PixelPitch / GetMagnification(magnificationIndex).Nominal;
        }

        /// <summary>The calibrated magnification with the 1-based index.</summary>
        public static SimulatedMagnification GetMagnification(int index)
        {
            if (index < 1 || index > TemMagnifications.Count)
                throw new ArgumentOutOfRangeException(nameof(index), index, $"Magnification index must be 1..{TemMagnifications.Count}.");
            return TemMagnifications[index - 1];
        }

        /// <summary>The cameras of the instrument.</summary>
        public IReadOnlyList<SimulatedCamera> Cameras => acquisition.Cameras;

        /// <summary>The STEM detectors of the instrument.</summary>
        public IReadOnlyList<SimStemDetector> StemDetectors => detectors.All;

        #endregion

        /// <summary>
        /// Whether another application on the microscope (its own user interface, say) is running a
        /// STEM scan: the scan service runs one scan task at a time and refuses a second one.
        /// </summary>
        public bool OtherApplicationScanning { get; set; }

        private static IReadOnlyList<SimulatedMagnification> BuildMagnifications()
        {
            var list = new List<SimulatedMagnification>();
            void Add(OpticalMode mode, OpticalSubMode subMode, params double[] values)
            {
                foreach (var value in values)
                    list.Add(new SimulatedMagnification(list.Count + 1, value, mode, subMode));
            }

            Add(OpticalMode.OpticalModeLm, OpticalSubMode.OpticalSubModeLm, 46, 66, 94, 135, 190, 270, 390, 560, 790, 1150, 1650, 2300);
            Add(OpticalMode.OpticalModeMag, OpticalSubMode.OpticalSubModeMi, 3400, 4800, 6800);
            Add(OpticalMode.OpticalModeMag, OpticalSubMode.OpticalSubModeSa, 9600, 13500, 19500, 28500, 38000, 57000, 79000, 115000, 160000, 225000);
            Add(OpticalMode.OpticalModeMag, OpticalSubMode.OpticalSubModeMh, 320000, 450000, 630000, 890000, 1250000);
            return list;
        }
    }

    /// <summary>The state of the simulated microscope (guarded by the instrument's lock).</summary>
    internal sealed class SimulatorState
    {
        // Mode
        public InstrumentMode Mode = InstrumentMode.InstrumentModeTem;
        public MagnificationSeries MagnificationSeries = MagnificationSeries.Imaging;
        public ObjectiveLensMode StemObjectiveLensMode = ObjectiveLensMode.tsm_ObjectiveLensMode_stem;
        public ProjectorMode ProjectorMode = ProjectorMode.tsm_ProjectorMode_im;
        public IlluminationMode? IlluminationMode;
        public IlluminationProbeSubMode? IlluminationProbeSubMode;

        // Stage
        public StagePosition Stage = new StagePosition(0, 0, 0, 0, 0);

        // Projection
        public int MagnificationIndex = 17; // SA 13500x
        public double Focus;
        public double IntensityFocus;
        public SizeF ImageShift;
        public SizeF ImageBeamShift;
        public int CameraLengthIndex = 7;
        public double LensHysteresis;
        public int NormalizationCount;

        // Illumination
        public CondenserMode CondenserMode = CondenserMode.ThreeLenses;
        public CondenserSubMode CondenserSubMode = CondenserSubMode.MicroProbe;
        public ProbeMode ProbeMode = ProbeMode.tsm_ProbeMode_micro;
        public uint SpotSizeIndex = 5;
        public double Intensity = 0.5;
        public double IlluminatedAreaDiameter = 10e-6;
        public double BeamConvergence = 10e-3;
        public C2CrossoverMode C2Crossover = C2CrossoverMode.C2CrossoverNormal;
        public SizeF BeamShift;
        public PointD CondenserStigmator = new PointD(0, 0);
        public bool BeamBlanked;

        // STEM
        public double FullScanFieldOfView = 2e-6;
        public double ScanRotation;

        // Source, vacuum, screen, filter
        public bool Emission = true;
        public double HighTension = 300e3;
        public double EmissionLevel = 1.0;
        public bool FegOperating = true;
        public ValveState Valves = ValveState.OPEN;
        public bool SlitInserted;
        public double SlitWidth = 20.0;
        public double BeamBlankerUnblankSettingTime = 0.001;

        // Counters
        public int AcquisitionCount;

        public SimulatorState Clone()
        {
            var copy = (SimulatorState)MemberwiseClone();
            copy.Stage = Stage.Clone();
            return copy;
        }

        public bool IsStem => Mode == InstrumentMode.InstrumentModeStem;

        public bool IsStemLm => IsStem && StemObjectiveLensMode != ObjectiveLensMode.tsm_ObjectiveLensMode_stem;

        public bool BeamReachesSpecimen => Emission && Valves == ValveState.OPEN && !BeamBlanked;

        public double InFocusObjectiveFocus(SpecimenModel specimen)
        {
            double dz = Stage.Z - specimen.EucentricHeightAt(Stage.X, Stage.Y);
            return specimen.FocusOffset - dz;
        }

        public double InFocusIntensityFocus(SpecimenModel specimen)
        {
            double dz = Stage.Z - specimen.EucentricHeightAt(Stage.X, Stage.Y);
            return -dz;
        }

        public double FocusError(SpecimenModel specimen)
        {
            if (IsStemLm)
                return IntensityFocus - InFocusIntensityFocus(specimen);
            return Focus - InFocusObjectiveFocus(specimen) + LensHysteresis;
        }
    }
}
