// Stand-in for the optics automation library (Asc.AutoStar, OptiSTEM): tuning the first-order aberrations of the STEM probe, which it reads from the simulated instrument (rounded) rather than measures.
using System;
using System.Linq;
using Rendario.Applications.AutoFunctions.BusinessLogic.Tasks.Alignment.ConditionerLensAberrations.PlumaArrangement;
using Rendario.Applications.Common.Omp.Interface;
using Rendario.Applications.Common.Omp.Simulation;
using Rendario.SharedObjects;
using Asc.AutoStar.Common.Task;
using Asc.AutoStar.Common.Types;
using Asc.AutoStar.OpticsAutomation.Client;

namespace Asc.AutoStar.Common.Types
{
    /// <summary>Quality of a tuning result.</summary>
    public enum ResultQuality
    {
        Bad,
        Improved,
        Good,
    }
}

namespace Asc.AutoStar.Common.Exceptions
{
    /// <summary>An optics automation task was aborted.</summary>
    public class TaskAbortedException : Exception
    {
        public TaskAbortedException() : base("The task was aborted.")
        {
        }

        public TaskAbortedException(string message) : base(message)
        {
        }
    }
}

namespace Rendario.AutoStar.Tasks
{
    /// <summary>An optics automation task run through the application's task layer was aborted.</summary>
    public class TaskAbortedException : Exception
    {
        public TaskAbortedException() : base("The task was aborted.")
        {
        }
    }
}

namespace Asc.AutoStar.Common.Task
{
    /// <summary>States of an optics automation task.</summary>
    public enum TaskState
    {
        Idle,
        Running,
        Paused,
        Stopping,
        Completed,
        Error,
        Aborted,
        Cancelled,
    }

    /// <summary>An optics automation task: run, stop, state and messages.</summary>
    public interface IAutoStarTask
    {
        event EventHandler<TaskState> SubscribeStateChange;
        event EventHandler<string> SubscribeMessage;

        TaskState GetState();
        bool CanPause();

        /// <summary>Whether the instrument can run the task now.</summary>
        bool IsSupported();

        /// <summary>Runs the task; throws Common.Exceptions.TaskAbortedException when stopped.</summary>
        void Execute();

        void Stop();
    }
}

namespace Asc.AutoStar.OpticsAutomation.Client
{
    /// <summary>Connection of the optics automation to an instrument.</summary>
    public interface IOpticsAutomationClient
    {
        IInstrument Instrument { get; }
    }
}

namespace Asc.AutoStar.TuneFirstOrderAberrations
{
    /// <summary>Outcome of a tuning: quality, message and the aberrations before and after.</summary>
    public class Result
    {
        public Result(ResultQuality quality, string message, FirstOrderAberrations before, FirstOrderAberrations after)
        {
            Quality = quality;
            Message = message;
        }

        public ResultQuality Quality { get; }
        public string Message { get; }

        public override string ToString() => $"{Quality}: {Message}";
    }

    /// <summary>Tunes defocus (C1) and two-fold astigmatism (A1) of the probe.</summary>
    public interface ITuneFirstOrderAberrations
    {
        IAutoStarTask Task();

        /// <summary>The result of the last run; throws before a run has finished.</summary>
        Result GetResult();
    }

    /// <summary>
    /// Takes C1 from the simulator (its focus error, rounded to 2 nm; not measured from images) and
    /// A1 (the condenser stigmator's offset from its stigmatic setting, scaled to metres) and
    /// corrects both: C1 with the objective focus (the
    /// intensity focus in STEM LM), A1 with the condenser stigmator. A scan before and after checks
    /// that the beam reaches the specimen. Quality: Good below 5 nm left, Improved when smaller
    /// than before, otherwise Bad.
    /// </summary>
    internal sealed class TuneFirstOrderAberrationsTask : ITuneFirstOrderAberrations, IAutoStarTask
    {
        /// <summary>Astigmatism (m) per unit of condenser stigmator.</summary>
        public const double StigmatorScale = 100e-9;

        public const double C1Precision = 2e-9;
        public const double GoodResidual = 5e-9;

        private readonly IOpticsAutomationClient client;
        private readonly object sync = new object();
        private TaskState state = TaskState.Idle;
        private volatile bool stopRequested;
        private Result result;

        public TuneFirstOrderAberrationsTask(IOpticsAutomationClient client)
        {
            this.client = client;
        }

        public event EventHandler<TaskState> SubscribeStateChange;
        public event EventHandler<string> SubscribeMessage;

        public IAutoStarTask Task() => this;

        public Result GetResult() => result ?? throw new InvalidOperationException("The tuning has not finished.");

        public TaskState GetState()
        {
            lock (sync) return state;
        }

        public bool CanPause() => false;

        public bool IsSupported()
        {
            var instrument = Instrument;
            return instrument.Configuration.StemAvailable && instrument.Mode == InstrumentMode.InstrumentModeStem;
        }

        public void Stop()
        {
            stopRequested = true;
            if (GetState() == TaskState.Running)
                SetState(TaskState.Stopping);
        }

        public void Execute()
        {
            stopRequested = false;
            result = null;
            SetState(TaskState.Running);
            try
            {
                if (!IsSupported())
                    throw new InvalidOperationException("OptiSTEM needs the instrument in STEM mode.");
                var simulator = Instrument as SimulatedInstrument
                                ?? throw new InvalidOperationException("OptiSTEM needs the simulated instrument to read the aberrations from.");
                CheckBeam("before tuning");
                CheckStop();
                var before = Read(simulator);
                Message($"Read {before}.");
                CheckStop();

                var illumination = Instrument.Column.Optics.Illumination;
                if (UsesIntensityFocus)
                    illumination.IntensityFocus -= before.C1;
                else
                    Instrument.Column.Optics.Projection.Focus -= before.C1;
                var stigmator = illumination.CondenserStigmator;
                illumination.CondenserStigmator = new Rendario.Types.PointD(
                    stigmator.X - before.A1X / StigmatorScale, stigmator.Y - before.A1Y / StigmatorScale);
                CheckStop();

                CheckBeam("after tuning");
                var after = Read(simulator);
                var quality = after.Magnitude < GoodResidual ? ResultQuality.Good
                    : after.Magnitude < before.Magnitude ? ResultQuality.Improved
                    : ResultQuality.Bad;
                result = new Result(quality, $"{before} -> {after}", before, after);
                Message($"Tuned: {after} ({quality}).");
                SetState(TaskState.Completed);
            }
            catch (Common.Exceptions.TaskAbortedException)
            {
                SetState(TaskState.Aborted);
                throw;
            }
            catch (Exception e)
            {
                Message("OptiSTEM failed: " + e.Message);
                SetState(TaskState.Error);
                throw;
            }
        }

        private IInstrument Instrument => client?.Instrument ?? OmpFactory.Instrument;

        private bool UsesIntensityFocus =>
            Instrument.Column.Mode.ObjectiveLensMode == ObjectiveLensMode.tsm_ObjectiveLensMode_lowmag;

        /// <summary>The simulator's focus error (rounded to C1Precision) and condenser stigmator as aberrations.</summary>
        private static FirstOrderAberrations Read(SimulatedInstrument simulator)
        {
            double c1 = Math.Round(simulator.FocusError / C1Precision) * C1Precision;
            var stigmator = simulator.Column.Optics.Illumination.CondenserStigmator;
            return new FirstOrderAberrations(c1, stigmator.X * StigmatorScale, stigmator.Y * StigmatorScale);
        }

        /// <summary>
        /// Scans once with the first inserted detector, the beam unblanked for the scan and the blanker put back
        /// afterwards; a scan without contrast fails the tuning.
        /// </summary>
        private void CheckBeam(string when)
        {
            var instrument = Instrument;
            var detector = instrument.Detectors.StemDetectors.FirstOrDefault(d => d.InsertionState == DetectorInsertionState.Enabled)
                           ?? throw new InvalidOperationException("OptiSTEM needs an inserted STEM detector.");
            var optics = instrument.Column.Optics;
            bool blanked = optics.IsBeamBlanked();
            if (blanked)
                optics.UnblankBeam();
            System.Collections.Generic.Dictionary<string, RawImageResult> scan;
            try
            {
                scan = instrument.Acquisition.AcquireImagesWithMetadata(new[] { detector },
                    new RasterScanParams(1e-6, 16, RasterScanImageSize.Full));
            }
            finally
            {
                if (blanked)
                    optics.BlankBeam();
            }

            var image = new MicroscopeImage(scan.Values.First().RawImage);
            double contrast = Rendario.Applications.Common.Tasks.TaskSimulation.Contrast(image);
            if (contrast < 1e-3)
                throw new InvalidOperationException($"OptiSTEM: the scan {when} has no contrast; is the beam on the specimen?");
        }

        private void CheckStop()
        {
            if (stopRequested)
                throw new Common.Exceptions.TaskAbortedException("OptiSTEM was stopped.");
        }

        private void Message(string text) => SubscribeMessage?.Invoke(this, text);

        private void SetState(TaskState value)
        {
            lock (sync)
            {
                if (state == value)
                    return;
                state = value;
            }

            SubscribeStateChange?.Invoke(this, value);
        }
    }
}

namespace Asc.AutoStar
{
    using Asc.AutoStar.TuneFirstOrderAberrations;

    /// <summary>The OptiSTEM tunings of one instrument.</summary>
    public interface IOptiStem
    {
        ITuneFirstOrderAberrations CreateTuneFirstOrderAberrations();
    }

    /// <summary>Hands out the OptiSTEM of the instrument the client connects to (the current one without a client).</summary>
    public class OptiStemFactory
    {
        private readonly IOpticsAutomationClient client;

        public OptiStemFactory(IOpticsAutomationClient client)
        {
            this.client = client;
        }

        public IOptiStem GetOptiStem() => new OptiStem(client);

        private sealed class OptiStem : IOptiStem
        {
            private readonly IOpticsAutomationClient client;

            public OptiStem(IOpticsAutomationClient client)
            {
                this.client = client;
            }

            public ITuneFirstOrderAberrations CreateTuneFirstOrderAberrations() => new TuneFirstOrderAberrationsTask(client);
        }
    }
}
