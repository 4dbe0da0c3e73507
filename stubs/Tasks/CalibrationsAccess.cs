// Stand-in for the microscope's calibration library (Rendario.Applications.Common.CalibrationsAccess): imaging contexts, coordinate systems, pixel sizes, reference matrices and conversions.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Media;
using Rendario.Applications.Common.Omp.Interface;
using Rendario.Applications.Common.Omp.Simulation;

namespace Rendario.Applications.Common.CalibrationsAccess
{
    /// <summary>Coordinate systems the calibrations convert between.</summary>
    public enum CoordinateSystem
    {
        /// <summary>Image/beam shift deflectors, metres.</summary>
        Deflector,
        /// <summary>Image as displayed, pixels.</summary>
        LogicalImage,
        /// <summary>Camera sensor as read out, pixels.</summary>
        OpticalDetector,
        /// <summary>Image pixels around the image centre, pixels.</summary>
        PhysicalPixelCenter,
        /// <summary>Stage axes as displayed, metres.</summary>
        PhysicalStageDisplay,
        /// <summary>Stage axes, metres.</summary>
        Stage,
        /// <summary>Stage axes at zero tilt, metres.</summary>
        StageReference,
        /// <summary>STEM scan coils (before scan rotation), metres.</summary>
        Stem,
    }

    /// <summary>Unit of the output of a physical transformation.</summary>
    public enum PhysicalUnit
    {
        Meters,
    }

    /// <summary>The optical state a calibration applies to.</summary>
    public class MicroscopeImagingContext
    {
        public InstrumentMode InstrumentMode { get; set; }
        public MagnificationSeries LensSeries { get; set; }
        public bool LorentzMode { get; set; }
        public OpticalMode OpticalMode { get; set; }
        public OpticalSubMode OpticalSubMode { get; set; }
        public Rendario.SharedObjects.ProbeMode ProbeMode { get; set; }
        public ProjectionMode ProjectorMode { get; set; }

        /// <summary>Diameter of the C2 aperture in metres (0 when none is inserted).</summary>
        public double C2ApertureSize { get; set; }
        public string CameraName { get; set; }
        public int CameraLengthIndex { get; set; }
        public int GunLensIndex { get; set; }

        /// <summary>Acceleration voltage in volts.</summary>
        public double HighTension { get; set; }

        /// <summary>1-based magnification index.</summary>
        public int MagnificationIndex { get; set; }
        public int SpotSizeIndex { get; set; }

        public bool IsStem => InstrumentMode == InstrumentMode.InstrumentModeStem;

        /// <summary>Reads the context the instrument is in now; skipCameraName leaves CameraName null.</summary>
        public static MicroscopeImagingContext GetCurrentContext(bool skipCameraName)
        {
            var instrument = OmpFactory.Instrument;
            var context = new MicroscopeImagingContext { InstrumentMode = instrument.Mode };
            var optics = instrument.Column.Optics;
            Try(() => context.HighTension = instrument.Column.Source.HighTension);
            Try(() => context.LensSeries = optics.Projection.MagnificationSeries);
            Try(() => context.OpticalMode = optics.Projection.OpticalMode);
            Try(() => context.OpticalSubMode = optics.Projection.OpticalSubMode);
            Try(() => context.MagnificationIndex = (int)optics.Projection.MagnificationIndex);
            Try(() => context.CameraLengthIndex = optics.Projection.CameraLengthIndex);
            Try(() => context.ProbeMode = optics.Illumination.ProbeMode);
            Try(() => context.SpotSizeIndex = (int)optics.Illumination.SpotSizeIndex);
            Try(() => context.ProjectorMode = instrument.Column.Mode.ProjectorMode == Rendario.SharedObjects.ProjectorMode.tsm_ProjectorMode_diff
                ? ProjectionMode.Diffraction
                : ProjectionMode.Imaging);
            Try(() =>
            {
                var c2 = instrument.Column.ApertureMechanisms.FirstOrDefault(m => m.Id == ApertureMechanismId.C2);
                context.C2ApertureSize = c2 != null && c2.State == ApertureMechanismState.Inserted ? c2.SelectedAperture?.Diameter ?? 0 : 0;
            });
            if (!skipCameraName)
            {
                Try(() => context.CameraName = context.IsStem ? "STEM" : instrument.Acquisition.CurrentCamera?.Name);
            }

            return context;
        }

        /// <summary>Some readings do not exist in every mode (the instrument throws); they keep their default.</summary>
        private static void Try(Action read)
        {
            try
            {
                read();
            }
            catch (Exception e) when (e is MicroscopeException || e is InvalidOperationException || e is NotSupportedException)
            {
            }
        }

        public override string ToString() =>
            $"{InstrumentMode}, {OpticalMode}/{OpticalSubMode}, mag index {MagnificationIndex}, camera {CameraName}, {HighTension} V";
    }

    /// <summary>A magnification that has a calibration.</summary>
    public class CalibratedMagnification
    {
        public CalibratedMagnification(int index, double nominalValue, OpticalMode opticalMode, OpticalSubMode? opticalSubMode)
        {
            Index = index;
            NominalValue = nominalValue;
            OpticalMode = opticalMode;
            OpticalSubMode = opticalSubMode;
        }

        /// <summary>1-based index of the magnification.</summary>
        public int Index { get; }
        public double NominalValue { get; }
        public OpticalMode OpticalMode { get; }

        /// <summary>Sub mode of the Mag range; null in LM.</summary>
        public OpticalSubMode? OpticalSubMode { get; }

        public override string ToString() => $"[{Index}] {OpticalMode}/{OpticalSubMode} {NominalValue}x";
    }

    /// <summary>A linear map between two coordinate systems, with the unit of its output.</summary>
    public class PhysicalTransformation
    {
        public PhysicalTransformation(Matrix matrix, PhysicalUnit unit)
        {
            Matrix = matrix;
            Unit = unit;
        }

        public Matrix Matrix { get; }
        public PhysicalUnit Unit { get; }

        /// <summary>Applies the linear part (row vector times matrix, as WPF does).</summary>
        public SizeF Apply(SizeF v) => new SizeF(
            (float)(v.Width * Matrix.M11 + v.Height * Matrix.M21),
            (float)(v.Width * Matrix.M12 + v.Height * Matrix.M22));
    }

    /// <summary>Calibrations of the column (stage, deflectors, coordinate systems).</summary>
    public interface IBasicCalibration
    {
        /// <summary>Distance (m) of the specimen from the tilt axis that a stage tilt pivots around.</summary>
        double StagePivotRadius { get; }

        bool IsCalibrated(MicroscopeImagingContext context);

        /// <summary>Map from PhysicalPixelCenter (pixels) to PhysicalStageDisplay (metres).</summary>
        PhysicalTransformation GetReferenceMatrix(MicroscopeImagingContext context);

        SizeF ConvertVector(MicroscopeImagingContext context, PointF? stagePosition, CoordinateSystem from, CoordinateSystem to, SizeF vector);

        SizeF ConvertVector(MicroscopeImagingContext context, PhysicalTransformation transformation, PointF? stagePosition, CoordinateSystem from, CoordinateSystem to, SizeF vector);

        /// <summary>Converts a direction angle (radians).</summary>
        double ConvertAngle(MicroscopeImagingContext context, PointF? stagePosition, CoordinateSystem from, CoordinateSystem to, double angle);
    }

    /// <summary>Calibrations of the cameras (magnifications, pixel sizes).</summary>
    public interface ICameraCalibration
    {
        /// <summary>Edge (m) of one unbinned pixel in the specimen.</summary>
        SizeF GetPhysicalPixelSize(MicroscopeImagingContext context);

        List<CalibratedMagnification> GetCalibratedMagnifications(MicroscopeImagingContext context);
    }

    /// <summary>A source of calibrations.</summary>
    public interface ICalibrationService
    {
        IBasicCalibration BasicCalibration { get; }
        ICameraCalibration CameraCalibration { get; }
    }

    /// <summary>Access to the calibrations installed for the process (SetCalibrationService); the offline ones when none was installed.</summary>
    public class CalibrationService : ICalibrationService
    {
        private static readonly object Sync = new object();
        private static ICalibrationService current;

        /// <summary>Installs the calibrations every CalibrationService then reads.</summary>
        public static void SetCalibrationService(ICalibrationService service)
        {
            lock (Sync)
            {
                current = service;
            }
        }

        private static ICalibrationService Current
        {
            get
            {
                lock (Sync)
                {
                    return current ?? (current = new Offline.OfflineCalibrations());
                }
            }
        }

        public IBasicCalibration BasicCalibration => Current.BasicCalibration;
        public ICameraCalibration CameraCalibration => Current.CameraCalibration;
    }
}


namespace Rendario.Applications.Common.CalibrationsAccess.Offline
{
    /// <summary>
    /// Calibrations computed from the simulated instrument: its magnification table, its cameras'
    /// pixel pitch and STEM scan field. The simulated cameras image the specimen in stage
    /// orientation and the scan coils are rotated only by the scan rotation (clockwise for a
    /// positive one), so every coordinate system but the scan's (Stem: minus the current scan
    /// rotation) has zero rotation against the stage; pixel systems differ from metre systems by
    /// the pixel size (field of view / image width).
    /// </summary>
    public class OfflineCalibrations : ICalibrationService, IBasicCalibration, ICameraCalibration
    {
        /// <summary>Distance (m) from the tilt axis to the specimen plane of the simulated holder.</summary>
        public const double DefaultStagePivotRadius = 1.0e-3;

        /// <summary>Rotation (radians) of each coordinate system against the stage (all zero for the simulator).</summary>
        private readonly Dictionary<CoordinateSystem, double> rotations = Enum.GetValues(typeof(CoordinateSystem))
            .Cast<CoordinateSystem>().ToDictionary(c => c, c => 0.0);

        public IBasicCalibration BasicCalibration => this;
        public ICameraCalibration CameraCalibration => this;

        public double StagePivotRadius => DefaultStagePivotRadius;

        public List<CalibratedMagnification> GetCalibratedMagnifications(MicroscopeImagingContext context)
        {
            if (context == null)
                throw new ArgumentNullException(nameof(context));
            if (context.IsStem || !CameraKnown(context.CameraName))
                return new List<CalibratedMagnification>();
            return SimulatedInstrument.TemMagnifications
                .Select(m => new CalibratedMagnification(m.Index, m.Nominal, m.OpticalMode,
                    m.OpticalMode == OpticalMode.OpticalModeLm ? (OpticalSubMode?)null : m.OpticalSubMode))
                .ToList();
        }

        public bool IsCalibrated(MicroscopeImagingContext context)
        {
            if (context == null)
                throw new ArgumentNullException(nameof(context));
            if (context.IsStem)
                return true;
            return CameraKnown(context.CameraName) &&
                   context.MagnificationIndex >= 1 && context.MagnificationIndex <= SimulatedInstrument.TemMagnifications.Count;
        }

        public SizeF GetPhysicalPixelSize(MicroscopeImagingContext context)
        {
            double size = PixelSize(context);
            return new SizeF((float)size, (float)size);
        }

        public PhysicalTransformation GetReferenceMatrix(MicroscopeImagingContext context)
        {
            double p = PixelSize(context);
            double r = rotations[CoordinateSystem.PhysicalPixelCenter] - rotations[CoordinateSystem.PhysicalStageDisplay];
            double c = Math.Cos(r), s = Math.Sin(r);
            return new PhysicalTransformation(new Matrix(p * c, p * s, -p * s, p * c, 0, 0), PhysicalUnit.Meters);
        }

        public SizeF ConvertVector(MicroscopeImagingContext context, PointF? stagePosition, CoordinateSystem from, CoordinateSystem to, SizeF vector)
        {
            if (from == to)
                return vector;
            // To metres in stage orientation, then out to the target system.
            var (sx, sy) = ToStage(context, from, vector.Width, vector.Height);
            var (tx, ty) = FromStage(context, to, sx, sy);
            return new SizeF((float)tx, (float)ty);
        }

        public SizeF ConvertVector(MicroscopeImagingContext context, PhysicalTransformation transformation, PointF? stagePosition, CoordinateSystem from, CoordinateSystem to, SizeF vector)
        {
            if (transformation == null)
                return ConvertVector(context, stagePosition, from, to, vector);
            // The transformation replaces the reference matrix (PhysicalPixelCenter -> PhysicalStageDisplay).
            var inPixels = ConvertVector(context, stagePosition, from, CoordinateSystem.PhysicalPixelCenter, vector);
            var inDisplay = transformation.Apply(inPixels);
            return ConvertVector(context, stagePosition, CoordinateSystem.PhysicalStageDisplay, to, inDisplay);
        }

        public double ConvertAngle(MicroscopeImagingContext context, PointF? stagePosition, CoordinateSystem from, CoordinateSystem to, double angle)
        {
            // A direction turns by the rotation between the systems; scales do not change angles.
            double result = angle + Rotation(from) - Rotation(to);
            return Math.IEEERemainder(result, 2 * Math.PI);
        }

        private static bool IsPixelSystem(CoordinateSystem system) =>
            system == CoordinateSystem.LogicalImage || system == CoordinateSystem.OpticalDetector || system == CoordinateSystem.PhysicalPixelCenter;

        private (double, double) ToStage(MicroscopeImagingContext context, CoordinateSystem system, double x, double y)
        {
            if (IsPixelSystem(system))
            {
                double p = PixelSize(context);
                x *= p;
                y *= p;
            }

            return Rotate(x, y, Rotation(system));
        }

        private (double, double) FromStage(MicroscopeImagingContext context, CoordinateSystem system, double x, double y)
        {
            var (rx, ry) = Rotate(x, y, -Rotation(system));
            if (IsPixelSystem(system))
            {
                double p = PixelSize(context);
                rx /= p;
                ry /= p;
            }

            return (rx, ry);
        }

        /// <summary>Rotation (radians) of a coordinate system against the stage; the scan's turns with the scan rotation.</summary>
        private double Rotation(CoordinateSystem system) =>
            system == CoordinateSystem.Stem ? rotations[system] - Simulator().Column.ScanRotation : rotations[system];

        private static (double, double) Rotate(double x, double y, double angle)
        {
            if (angle == 0)
                return (x, y);
            double c = Math.Cos(angle), s = Math.Sin(angle);
            return (x * c - y * s, x * s + y * c);
        }

        /// <summary>Pixel edge (m): camera pitch / magnification (TEM) or scan field / full scan pixels (STEM).</summary>
        private static double PixelSize(MicroscopeImagingContext context)
        {
            if (context == null)
                throw new ArgumentNullException(nameof(context));
            var instrument = Simulator();
            if (context.IsStem)
            {
                double fieldOfView = instrument.Column.FullScanFieldOfViewAsVector.X;
                return fieldOfView / Rendario.Applications.Common.Omp.Interface.HelperClasses.Conversions.FullScanPixels;
            }

            if (!CameraKnown(context.CameraName))
                throw new InvalidOperationException($"Camera '{context.CameraName}' is not calibrated.");
            return instrument.GetCameraPixelSize(context.CameraName, context.MagnificationIndex);
        }

        private static bool CameraKnown(string cameraName) =>
            !string.IsNullOrEmpty(cameraName) && Simulator().Cameras.Any(c => c.Name == cameraName);

        private static SimulatedInstrument Simulator() =>
            OmpFactory.Instrument as SimulatedInstrument
            ?? throw new InvalidOperationException("The offline calibrations need the simulated instrument.");
    }
}
