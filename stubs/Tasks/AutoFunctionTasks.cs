// Stand-in for the microscope's auto-function library (Rendario.Applications.AutoFunctions.*): auto focus by beam tilt and auto eucentric height by stage tilt, which take the simulated instrument's focus and height error (rounded) instead of measuring an image shift, and STEM linear auto focus, which compares the sharpness of simulated scans.
using System;
using System.Collections.Generic;
using System.Linq;
using Rendario.Applications.AutoFunctions.Datamodel;
using Rendario.Applications.Common.Omp.Interface;
using Rendario.Applications.Common.Services;
using Rendario.Applications.Common.Tasks;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.SharedObjects;

namespace Rendario.Applications.AutoFunctions.Datamodel
{
    /// <summary>
    /// What an auto focus changes to reach focus: the stage height or the objective lens. The
    /// other names are the same two adjustments under the names the tile-set UI offers (the
    /// plug-in records the result of Defocus and ObjectiveLensCalibration only).
    /// </summary>
    public enum FocusAdjustmentMethod
    {
        /// <summary>The stage height (Z).</summary>
        Defocus,
        /// <summary>The objective lens focus, with the objective lens calibration.</summary>
        ObjectiveLensCalibration,
        /// <summary>The objective excitation: the objective lens adjustment.</summary>
        ObjectiveExcitation = ObjectiveLensCalibration,
        /// <summary>The main (objective) lens: the objective lens adjustment.</summary>
        MainLens = ObjectiveLensCalibration,
        /// <summary>Focus found from two tilted images and set with the stage height.</summary>
        TwoImageMethod = Defocus,
    }
}

namespace Rendario.Applications.AutoFunctions.BusinessLogic.Tasks
{
    /// <summary>One measurement of the STEM linear auto focus: a focus value and the image sharpness there.</summary>
    public class DefocusPoint
    {
        public DefocusPoint(double focus, double sharpness)
        {
            Focus = focus;
            Sharpness = sharpness;
        }

        /// <summary>Focus value (m) the image was taken at.</summary>
        public double Focus { get; }

        /// <summary>Sharpness of the image (larger is sharper).</summary>
        public double Sharpness { get; }

        public override string ToString() => $"{Focus * 1e6:F3} µm: {Sharpness:G4}";
    }

    /// <summary>
    /// Auto focus by beam tilt (TEM). The images of the tilted beam (±TiltAngle) are taken only to
    /// check their contrast; the defocus is not measured from them: it is the simulator's focus
    /// error, rounded to the shift (2·tilt·defocus) of a twentieth of a pixel (a fiftieth with the
    /// three-image method). The correction is repeated until that defocus is within
    /// tolerance (1 % of the aim, at least 10 nm; lens hysteresis is taken out the same way), or
    /// MaximumIterations is reached, which fails the task. It first iterates to IterateToDefocus and then steps by the known difference to DesiredDefocus.
    /// FocusMethod Defocus moves the stage height; the others change the objective focus.
    /// </summary>
    public class AutoFocusBeamTiltTask : ControllableTaskBase
    {
        /// <summary>Beam tilt (rad) of the image pair.</summary>
        public const double TiltAngle = 5e-3;

        private readonly IImagingTask imageReturningTask;

        public AutoFocusBeamTiltTask(IImagingTask imageReturningTask)
        {
            this.imageReturningTask = imageReturningTask ?? throw new ArgumentNullException(nameof(imageReturningTask));
        }

        /// <summary>Defocus (m) to end at.</summary>
        public double DesiredDefocus { get; set; }

        /// <summary>Defocus (m) at which the correction iterates (0: iterate at DesiredDefocus).</summary>
        public double IterateToDefocus { get; set; }

        public bool UseThreeImageMethod { get; set; }

        /// <summary>Correct objective astigmatism as well (the simulated lens has none).</summary>
        public bool AutoStigmate { get; set; }

        public FocusAdjustmentMethod FocusMethod { get; set; } = FocusAdjustmentMethod.ObjectiveLensCalibration;

        public int MaximumIterations { get; set; } = 10;

        /// <summary>Filters of the shift measurement (kept; the simulated images need none).</summary>
        public MeasureShiftSettings MeasureShiftSettings { get; set; }

        protected override void Run()
        {
            var simulator = TaskSimulation.Simulator;
            double target = IterateToDefocus != 0 ? IterateToDefocus : DesiredDefocus;
            int iterations = Math.Max(1, MaximumIterations);
            bool converged = false;
            double defocus = 0; // the simulator's focus error, rounded
            for (int i = 1; i <= iterations && !converged; i++)
            {
                var image = AcquirePair(i);
                double pixel = TaskSimulation.PixelSize(image);
                double precision = UseThreeImageMethod ? 0.02 : 0.05;
                double shiftPixels = 2 * TiltAngle * simulator.FocusError / pixel;
                defocus = TaskSimulation.RoundPixels(shiftPixels, precision) * pixel / (2 * TiltAngle);
                double tolerance = Math.Max(Math.Max(10e-9, 0.01 * Math.Abs(target)), 2 * precision * pixel / (2 * TiltAngle));
                double deviation = defocus - target;
                if (Math.Abs(deviation) <= tolerance)
                    converged = true;
                else
                    ChangeDefocus(-deviation);
                ThrowIfStopped();
            }

            if (!converged)
                throw Fail($"Auto focus did not converge in {iterations} iterations (last defocus {defocus * 1e6:F3} µm, aim {target * 1e6:F3} µm).");
            if (target != DesiredDefocus)
                ChangeDefocus(DesiredDefocus - target);
        }

        /// <summary>Takes the tilted images (two, or three with an untilted one) and returns the last.</summary>
        private MicroscopeImage AcquirePair(int iteration)
        {
            MicroscopeImage image = null;
            if (UseThreeImageMethod)
                image = Acquire(imageReturningTask, $"Auto focus {iteration}: no tilt");
            var plus = Acquire(imageReturningTask, $"Auto focus {iteration}: beam tilt +");
            image = Acquire(imageReturningTask, $"Auto focus {iteration}: beam tilt -");
            double contrast = Math.Min(TaskSimulation.Contrast(plus), TaskSimulation.Contrast(image));
            if (contrast < 1e-3)
                throw Fail($"Auto focus: the images have no contrast ({contrast:G3}); is the beam on the specimen?");
            return image;
        }

        /// <summary>Changes the defocus by delta (m) in the way FocusMethod says.</summary>
        private void ChangeDefocus(double delta)
        {
            var instrument = TaskSimulation.Instrument;
            if (FocusMethod == FocusAdjustmentMethod.Defocus)
            {
                // Raising the specimen by delta raises the focus error by delta.
                var position = TaskSimulation.StagePosition();
                position.Z += delta;
                TaskSimulation.MoveStage(position, StageAxisMask.Z);
            }
            else
            {
                instrument.Column.Optics.Projection.Focus += delta;
            }
        }
    }

    /// <summary>
    /// Auto eucentric height by stage tilt. The images at a tilt of ±a are taken only to check their
    /// contrast; the height error dz is not measured from them: it is the simulator's, rounded to
    /// the shift (2·dz·sin a) of a tenth of a pixel, and Z is corrected by it. The tilt starts at 2° and doubles up to FinalStageTiltAngle
    /// whenever a correction was within MaximumZMoveDeviationFromExpectation; the task is done
    /// when such a small correction happens at the final angle. The tilt is restored at the end.
    /// </summary>
    public abstract class EucentricHeightStageTiltTaskBase : ControllableTaskBase
    {
        /// <summary>First tilt angle (rad).</summary>
        public const double StartAngle = 2.0 * Math.PI / 180.0;

        private readonly IImagingTask imageReturningTask;

        protected EucentricHeightStageTiltTaskBase(IImagingTask imageReturningTask)
        {
            this.imageReturningTask = imageReturningTask ?? throw new ArgumentNullException(nameof(imageReturningTask));
        }

        public int MaximumIterations { get; set; } = 5;

        /// <summary>Smallest image contrast (standard deviation over mean) the cross-correlation accepts.</summary>
        public double MinimumCrossCorrelationQuality { get; set; } = 0.01;

        /// <summary>Largest tilt (rad).</summary>
        public double FinalStageTiltAngle { get; set; } = 15.0 * Math.PI / 180.0;

        /// <summary>Z correction (m) small enough to count as converged.</summary>
        public double MaximumZMoveDeviationFromExpectation { get; set; } = 250e-9;

        protected override void Run()
        {
            var simulator = TaskSimulation.Simulator;
            var start = TaskSimulation.StagePosition();
            double finalAngle = Math.Abs(FinalStageTiltAngle);
            if (finalAngle <= 0)
                throw Fail("The final stage tilt angle must be larger than 0.");
            double angle = Math.Min(StartAngle, finalAngle);
            int iterations = Math.Max(1, MaximumIterations);
            bool converged = false;
            double heightError = 0; // the simulator's, rounded
            try
            {
                for (int i = 1; i <= iterations && !converged; i++)
                {
                    var plus = AcquireAtTilt(start, angle, i);
                    var minus = AcquireAtTilt(start, -angle, i);
                    double quality = Math.Min(TaskSimulation.Contrast(plus), TaskSimulation.Contrast(minus));
                    if (quality < MinimumCrossCorrelationQuality)
                        throw Fail($"Cross-correlation quality {quality:G3} is below the minimum {MinimumCrossCorrelationQuality:G3}.");

                    double pixel = TaskSimulation.PixelSize(minus);
                    double shiftPixels = 2 * simulator.EucentricHeightError * Math.Sin(angle) / pixel;
                    heightError = TaskSimulation.RoundPixels(shiftPixels, 0.1) * pixel / (2 * Math.Sin(angle));

                    var position = TaskSimulation.StagePosition();
                    position.Z -= heightError;
                    position.A = start.A;
                    TaskSimulation.MoveStage(position, StageAxisMask.Z | StageAxisMask.A);

                    if (Math.Abs(heightError) <= MaximumZMoveDeviationFromExpectation)
                    {
                        if (angle >= finalAngle)
                            converged = true;
                        else
                            angle = Math.Min(2 * angle, finalAngle);
                    }

                    ThrowIfStopped();
                }
            }
            finally
            {
                RestoreTilt(start.A);
            }

            if (!converged)
            {
                throw Fail(angle < finalAngle
                    ? $"LoopToFinalAngle: the final angle {finalAngle * 180 / Math.PI:F1}° was not reached in {iterations} iterations (last at {angle * 180 / Math.PI:F1}°)."
                    : $"Eucentric height did not converge in {iterations} iterations (last correction {heightError * 1e6:F3} µm).");
            }
        }

        private MicroscopeImage AcquireAtTilt(StagePosition start, double angle, int iteration)
        {
            ThrowIfStopped();
            var position = TaskSimulation.StagePosition();
            position.A = start.A + angle;
            TaskSimulation.MoveStage(position, StageAxisMask.A);
            return Acquire(imageReturningTask, $"Auto eucentric {iteration}: stage tilt {angle * 180 / Math.PI:+0.0;-0.0}°");
        }

        private static void RestoreTilt(double alpha)
        {
            try
            {
                var position = TaskSimulation.StagePosition();
                if (position.A != alpha)
                {
                    position.A = alpha;
                    TaskSimulation.MoveStage(position, StageAxisMask.A);
                }
            }
            catch (TaskFailedException)
            {
                // The original failure (if any) matters more than a failed return to the start tilt.
            }
        }
    }

    /// <summary>Auto eucentric height by stage tilt with camera images (TEM).</summary>
    public class AutoEucentricHeightStageTiltTask : EucentricHeightStageTiltTaskBase
    {
        public AutoEucentricHeightStageTiltTask(IImagingTask imageReturningTask) : base(imageReturningTask)
        {
        }

        /// <summary>Filters of the shift measurement (kept; the simulated images need none).</summary>
        public MeasureShiftSettings MeasureShiftSettings { get; set; }
    }

    /// <summary>Auto eucentric height by stage tilt with STEM scans.</summary>
    public class StemAutoEucentricHeightStageTiltTask : EucentricHeightStageTiltTaskBase
    {
        public StemAutoEucentricHeightStageTiltTask(IImagingTask imageReturningTask) : base(imageReturningTask)
        {
        }
    }

    /// <summary>Steps of the STEM linear auto focus.</summary>
    public interface IStemAutoFocusLinearParameters
    {
        /// <summary>Focus step (m) of the coarse search.</summary>
        double CoarseStep { get; set; }

        /// <summary>Focus step (m) of the fine search.</summary>
        double FineStep { get; set; }

        /// <summary>Images per search.</summary>
        int NumberOfSteps { get; set; }

        /// <summary>Skip the coarse search.</summary>
        bool FineSearchOnly { get; set; }
    }

    public class StemAutoFocusLinearParameters : IStemAutoFocusLinearParameters
    {
        public double CoarseStep { get; set; } = 3e-6;
        public double FineStep { get; set; } = 6e-7;
        public int NumberOfSteps { get; set; } = 10;
        public bool FineSearchOnly { get; set; }
    }

    /// <summary>
    /// STEM linear auto focus: scans at NumberOfSteps focus values around the current one
    /// (CoarseStep apart, then FineStep apart around the sharpest), measures each image's
    /// sharpness and sets the sharpest focus. It changes the objective focus, or the intensity
    /// (probe) focus in STEM LM.
    /// </summary>
    public class StemAutoFocusLinearTask : ControllableTaskBase
    {
        private readonly IImagingTask imagingTask;
        private readonly List<DefocusPoint> measurements = new List<DefocusPoint>();

        public StemAutoFocusLinearTask(IImagingTask imagingTask)
        {
            this.imagingTask = imagingTask ?? throw new ArgumentNullException(nameof(imagingTask));
        }

        public event EventHandler<EventArgs<DefocusPoint>> MeasurementUpdated;

        public IStemAutoFocusLinearParameters AutofocusParameters { get; set; } = new StemAutoFocusLinearParameters();

        /// <summary>The measurements of the current (or last) run.</summary>
        public IReadOnlyList<DefocusPoint> CurrentMeasurements
        {
            get { lock (measurements) return measurements.ToList(); }
        }

        protected override void Run()
        {
            var parameters = AutofocusParameters ?? new StemAutoFocusLinearParameters();
            if (parameters.NumberOfSteps < 2)
                throw Fail("The linear auto focus needs at least 2 steps.");
            lock (measurements) measurements.Clear();
            double start = Focus;
            double centre = start;
            try
            {
                if (!parameters.FineSearchOnly)
                    centre = Search(centre, parameters.CoarseStep, parameters.NumberOfSteps, "coarse");
                centre = Search(centre, parameters.FineStep, parameters.NumberOfSteps, "fine");
            }
            catch
            {
                Focus = start;
                throw;
            }
            Focus = centre;
        }

        /// <summary>Scans the focus values around centre and returns the sharpest.</summary>
        private double Search(double centre, double step, int steps, string name)
        {
            if (!(step > 0))
                throw Fail($"The {name} focus step must be positive.");
            var points = new List<DefocusPoint>();
            for (int k = 0; k < steps; k++)
            {
                double focus = centre + (k - (steps - 1) / 2.0) * step;
                Focus = focus;
                var image = Acquire(imagingTask, $"Auto focus ({name}) step {k + 1}/{steps}");
                var point = new DefocusPoint(focus, TaskSimulation.Sharpness(image));
                points.Add(point);
                lock (measurements) measurements.Add(point);
                MeasurementUpdated?.Invoke(this, new EventArgs<DefocusPoint>(point));
            }

            double max = points.Max(p => p.Sharpness), min = points.Min(p => p.Sharpness);
            if (!(max > 0) || max - min <= 1e-6 * max)
                throw Fail($"Auto focus: the sharpness does not change over the {name} search; is the beam on the specimen?");
            return points.First(p => p.Sharpness == max).Focus;
        }

        /// <summary>The focus the search changes: intensity focus in STEM LM, objective focus otherwise.</summary>
        private static double Focus
        {
            get
            {
                var optics = TaskSimulation.Instrument.Column.Optics;
                return UsesIntensityFocus ? optics.Illumination.IntensityFocus : optics.Projection.Focus;
            }
            set
            {
                var optics = TaskSimulation.Instrument.Column.Optics;
                if (UsesIntensityFocus)
                    optics.Illumination.IntensityFocus = value;
                else
                    optics.Projection.Focus = value;
            }
        }

        private static bool UsesIntensityFocus =>
            TaskSimulation.Instrument.Column.Mode.ObjectiveLensMode == ObjectiveLensMode.tsm_ObjectiveLensMode_lowmag;
    }
}

namespace Rendario.Applications.AutoFunctions.BusinessLogic.Tasks.Alignment.ConditionerLensAberrations.PlumaArrangement
{
    /// <summary>First-order condenser aberrations: defocus (C1) and two-fold astigmatism (A1).</summary>
    public struct FirstOrderAberrations
    {
        public FirstOrderAberrations(double c1, double a1X, double a1Y)
        {
            C1 = c1;
            A1X = a1X;
            A1Y = a1Y;
        }

        /// <summary>Defocus (m).</summary>
        public double C1 { get; }

        /// <summary>Astigmatism components (m).</summary>
        public double A1X { get; }
        public double A1Y { get; }

        /// <summary>Size of the aberrations (m).</summary>
        public double Magnitude => Math.Sqrt(C1 * C1 + A1X * A1X + A1Y * A1Y);

        public override string ToString() => $"C1 {C1 * 1e9:F1} nm, A1 ({A1X * 1e9:F1}, {A1Y * 1e9:F1}) nm";
    }
}
