// Stand-in for the microscope: the simulated column (optics, illumination, projection, stage, source, apertures, energy filter), vacuum, screen and scan unit.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rendario.Applications.Common.Omp.Interface;
using Rendario.Applications.Common.Types;
using Rendario.SharedObjects;
using Rendario.Types;

namespace Rendario.Applications.Common.Omp.Simulation
{
    internal sealed class SimColumn : IColumn
    {
        private readonly SimulatedInstrument instrument;
        private readonly SimOptics optics;
        private readonly SimSource source;
        private readonly SimStage stage;

        public SimColumn(SimulatedInstrument instrument)
        {
            this.instrument = instrument;
            optics = new SimOptics(instrument, this);
            source = new SimSource(instrument);
            stage = new SimStage(instrument);
            ApertureMechanisms = new List<IApertureMechanism>
            {
                new SimApertureMechanism(ApertureMechanismId.C2, new[] { 30e-6, 50e-6, 70e-6, 150e-6 }, ApertureMechanismState.Inserted, 1),
                new SimApertureMechanism(ApertureMechanismId.Obj, new[] { 10e-6, 40e-6, 70e-6, 100e-6 }, ApertureMechanismState.Retracted, 2),
            };
        }

        public event EventHandler<Rendario.Applications.Perseus.Base.Types.EventArgs<IColumnMode>> ColumnModeChanged;

        public ColumnMode Mode
        {
            get
            {
                lock (instrument.Sync)
                {
                    var s = instrument.State;
                    return new ColumnMode
                    {
                        ColumnOperatingMode = s.IsStem ? ColumnOperatingMode.tsm_ColumnOperatingMode_stem : ColumnOperatingMode.tsm_ColumnOperatingMode_tem,
                        ObjectiveLensMode = s.IsStem
                            ? s.StemObjectiveLensMode
                            : SimulatedInstrument.GetMagnification(s.MagnificationIndex).OpticalMode == OpticalMode.OpticalModeLm
                                ? ObjectiveLensMode.tsm_ObjectiveLensMode_lowmag
                                : ObjectiveLensMode.tsm_ObjectiveLensMode_hm,
                        ProjectorMode = s.ProjectorMode,
                        ProbeMode = s.IsStemLm ? (ProbeMode?)null : s.ProbeMode,
                        IlluminationMode = s.IlluminationMode,
                        IlluminationProbeSubMode = s.IlluminationProbeSubMode,
                        Eftem = s.MagnificationSeries == MagnificationSeries.Diffraction,
                    };
                }
            }
            set
            {
                if (value == null)
                    throw new ArgumentNullException(nameof(value));
                bool stem = value.ColumnOperatingMode == ColumnOperatingMode.tsm_ColumnOperatingMode_stem;
                if (stem && !instrument.Settings.StemAvailable)
                    throw new ColumnException("This instrument has no STEM unit.");
                lock (instrument.Sync)
                {
                    var s = instrument.State;
                    s.Mode = stem ? InstrumentMode.InstrumentModeStem : InstrumentMode.InstrumentModeTem;
                    if (stem)
                        s.StemObjectiveLensMode = value.ObjectiveLensMode == ObjectiveLensMode.tsm_ObjectiveLensMode_stem
                            ? ObjectiveLensMode.tsm_ObjectiveLensMode_stem
                            : ObjectiveLensMode.tsm_ObjectiveLensMode_lowmag;
                    s.ProjectorMode = value.ProjectorMode;
                    if (value.ProbeMode.HasValue)
                        SimIllumination.SetProbeMode(s, value.ProbeMode.Value);
                    s.IlluminationMode = value.IlluminationMode;
                    s.IlluminationProbeSubMode = value.IlluminationProbeSubMode;
                    if (value.IlluminationProbeSubMode.HasValue)
                        s.C2Crossover = value.IlluminationProbeSubMode == IlluminationProbeSubMode.tsm_IlluminationProbeSubMode_expand
                            ? C2CrossoverMode.C2CrossoverExpanded
                            : C2CrossoverMode.C2CrossoverNormal;
                    s.MagnificationSeries = value.Eftem ? MagnificationSeries.Diffraction : MagnificationSeries.Imaging;
                }

                RaiseColumnModeChanged();
            }
        }

        public Vector FullScanFieldOfViewAsVector
        {
            get
            {
                lock (instrument.Sync)
                {
                    double fov = instrument.State.FullScanFieldOfView;
                    return new Vector(fov, fov);
                }
            }
            set
            {
                if (value == null)
                    throw new ArgumentNullException(nameof(value));
                if (!(value.X > 0) || !(value.Y > 0))
                    throw new ColumnException($"The scan field of view must be positive, not {value.X} x {value.Y} m.");
                lock (instrument.Sync)
                {
                    var range = FovRange(instrument.State.IsStemLm);
                    double fov = Math.Max(value.X, value.Y);
                    if (fov < range.Item1 * 0.999999 || fov > range.Item2 * 1.000001)
                        throw new ColumnException($"The scan field of view {fov} m is outside {range.Item1}..{range.Item2} m.");
                    instrument.State.FullScanFieldOfView = fov;
                }
            }
        }

        public double ScanRotation
        {
            get { lock (instrument.Sync) return instrument.State.ScanRotation; }
            set
            {
                if (double.IsNaN(value) || double.IsInfinity(value))
                    throw new ColumnException("The scan rotation must be a finite angle.");
                // Kept in -pi..pi.
                double r = Math.IEEERemainder(value, 2 * Math.PI);
                lock (instrument.Sync) instrument.State.ScanRotation = r;
            }
        }

        public IList<IApertureMechanism> ApertureMechanisms { get; }

        public FullScanFieldOfViewRange GetFullScanFieldOfViewRange(Rendario.SharedObjects.Optics optics)
        {
            bool lm = optics != null && optics.ObjectiveLensMode != ObjectiveLensMode.tsm_ObjectiveLensMode_stem;
            var range = FovRange(lm);
            return new FullScanFieldOfViewRange(new Vector(range.Item1, range.Item1), new Vector(range.Item2, range.Item2));
        }

        /// <summary>STEM scan field of view range (m): LM 2 µm .. 1.5 mm, Mag (micro/nano probe) 5 nm .. 40 µm.</summary>
        internal static Tuple<double, double> FovRange(bool lowMag) =>
            lowMag ? Tuple.Create(2e-6, 1.5e-3) : Tuple.Create(5e-9, 40e-6);

        public IOptics Optics => optics;

        public ISource Source => source;

        public IStage Stage => stage;

        internal void RaiseColumnModeChanged()
        {
            var mode = Mode;
            ColumnModeChanged?.Invoke(this, new Rendario.Applications.Perseus.Base.Types.EventArgs<IColumnMode>(mode));
        }
    }

    internal sealed class SimOptics : IOptics
    {
        private readonly SimulatedInstrument instrument;

        public SimOptics(SimulatedInstrument instrument, SimColumn column)
        {
            this.instrument = instrument;
            Illumination = new SimIllumination(instrument, column);
            Projection = new SimProjection(instrument, column);
            Energyfilter = instrument.Settings.EnergyFilterAvailable ? new SimEnergyFilter(instrument) : null;
        }

        public IIllumination Illumination { get; }

        public IProjection Projection { get; }

        public IEnergyFilter Energyfilter { get; }

        public bool IsBeamBlanked()
        {
            lock (instrument.Sync) return instrument.State.BeamBlanked;
        }

        public void BlankBeam()
        {
            lock (instrument.Sync) instrument.State.BeamBlanked = true;
        }

        public void UnblankBeam()
        {
            double settle;
            lock (instrument.Sync)
            {
                instrument.State.BeamBlanked = false;
                settle = instrument.State.BeamBlankerUnblankSettingTime;
            }

            // The beam settles after unblanking; at most a few milliseconds are waited here.
            int ms = (int)Math.Min(5, Math.Max(0, settle * 1000));
            if (ms > 0)
                System.Threading.Thread.Sleep(ms);
        }
    }

    internal sealed class SimIllumination : IIllumination
    {
        private readonly SimulatedInstrument instrument;
        private readonly SimColumn column;

        public SimIllumination(SimulatedInstrument instrument, SimColumn column)
        {
            this.instrument = instrument;
            this.column = column;
        }

        private SimulatorState S => instrument.State;

        public SizeF BeamShift
        {
            get { lock (instrument.Sync) return S.BeamShift; }
            set { lock (instrument.Sync) S.BeamShift = value; }
        }

        public CondenserMode CondenserMode
        {
            get { lock (instrument.Sync) return S.CondenserMode; }
            set
            {
                if (value == CondenserMode.ThreeLenses && instrument.Configuration.CondenserLensSystem != CondenserLensSystem.ThreeLenses)
                    throw new ColumnException("A two-lens condenser system has no three-lens mode.");
                bool changed;
                lock (instrument.Sync)
                {
                    changed = S.CondenserMode != value;
                    S.CondenserMode = value;
                }

                if (changed)
                    column.RaiseColumnModeChanged();
            }
        }

        public CondenserSubMode CondenserSubMode
        {
            get { lock (instrument.Sync) return S.CondenserSubMode; }
            set
            {
                lock (instrument.Sync)
                {
                    S.CondenserSubMode = value;
                    if (value == CondenserSubMode.MicroProbe)
                        S.ProbeMode = ProbeMode.tsm_ProbeMode_micro;
                    else if (value == CondenserSubMode.NanoProbe)
                        S.ProbeMode = ProbeMode.tsm_ProbeMode_nano;
                }
            }
        }

        public double IlluminatedAreaDiameter
        {
            get { lock (instrument.Sync) return S.IlluminatedAreaDiameter; }
            set
            {
                if (!(value > 0) || value > 1e-3)
                    throw new ArgumentOutOfRangeException(nameof(value), value, "The illuminated area must be 0..1 mm.");
                lock (instrument.Sync) S.IlluminatedAreaDiameter = value;
            }
        }

        public double Intensity
        {
            get { lock (instrument.Sync) return S.Intensity; }
            set
            {
                if (value < 0 || value > 1 || double.IsNaN(value))
                    throw new ArgumentOutOfRangeException(nameof(value), value, "The intensity must be 0..1.");
                lock (instrument.Sync) S.Intensity = value;
            }
        }

        public ProbeMode ProbeMode
        {
            get { lock (instrument.Sync) return S.ProbeMode; }
            set
            {
                bool changed;
                lock (instrument.Sync)
                {
                    changed = S.ProbeMode != value;
                    SetProbeMode(S, value);
                }

                if (changed)
                    column.RaiseColumnModeChanged();
            }
        }

        internal static void SetProbeMode(SimulatorState s, ProbeMode value)
        {
            s.ProbeMode = value;
            s.CondenserSubMode = value == ProbeMode.tsm_ProbeMode_nano ? CondenserSubMode.NanoProbe : CondenserSubMode.MicroProbe;
        }

        public uint SpotSizeIndex
        {
            get { lock (instrument.Sync) return S.SpotSizeIndex; }
            set
            {
                var range = GetSpotSizeRange();
                if (value < range.Minimum || value > range.Maximum)
                    throw new ArgumentOutOfRangeException(nameof(value), value, $"The spot size must be {range.Minimum}..{range.Maximum}.");
                lock (instrument.Sync) S.SpotSizeIndex = value;
            }
        }

        public double BeamConvergence
        {
            get { lock (instrument.Sync) return S.BeamConvergence; }
            set
            {
                if (!(value > 0) || value > 0.1)
                    throw new ArgumentOutOfRangeException(nameof(value), value, "The convergence angle must be 0..100 mrad.");
                lock (instrument.Sync) S.BeamConvergence = value;
            }
        }

        public C2CrossoverMode C2Crossover
        {
            get { lock (instrument.Sync) return S.C2Crossover; }
            set
            {
                if (value == C2CrossoverMode.C2CrossoverUnknown)
                    throw new ArgumentException("The C2 crossover cannot be set to Unknown.", nameof(value));
                lock (instrument.Sync) S.C2Crossover = value;
            }
        }

        public bool IsIntensityFocusAvailable => true;

        public double IntensityFocus
        {
            get { lock (instrument.Sync) return S.IntensityFocus; }
            set { lock (instrument.Sync) S.IntensityFocus = value; }
        }

        /// <summary>C2 excitation follows the intensity (two-lens) and the crossover (three-lens).</summary>
        public double C2LensPercentage
        {
            get
            {
                lock (instrument.Sync)
                    return 35.0 + 30.0 * S.Intensity + (S.C2Crossover == C2CrossoverMode.C2CrossoverExpanded ? 5.0 : 0.0);
            }
        }

        /// <summary>C3 excitation follows the illuminated area and the probe focus.</summary>
        public double C3LensPercentage
        {
            get
            {
                lock (instrument.Sync)
                    return 40.0 + 2.0 * Math.Log10(S.IlluminatedAreaDiameter / 1e-6 + 1) + S.IntensityFocus * 1e5;
            }
        }

        public PointD CondenserStigmator
        {
            get { lock (instrument.Sync) return new PointD(S.CondenserStigmator.X, S.CondenserStigmator.Y); }
            set
            {
                if (value == null)
                    throw new ArgumentNullException(nameof(value));
                lock (instrument.Sync) S.CondenserStigmator = new PointD(value.X, value.Y);
            }
        }

        public RangeData<int> GetSpotSizeRange() => new RangeData<int>(1, 11);

        public void SetStemFocus(double focus)
        {
            lock (instrument.Sync)
            {
                if (S.IsStemLm)
                    S.IntensityFocus = focus;
                else
                    S.Focus = focus;
            }
        }
    }

    internal sealed class SimProjection : IProjection
    {
        private readonly SimulatedInstrument instrument;
        private readonly SimColumn column;

        public SimProjection(SimulatedInstrument instrument, SimColumn column)
        {
            this.instrument = instrument;
            this.column = column;
        }

        private SimulatorState S => instrument.State;

        public double CameraLength
        {
            get { lock (instrument.Sync) return SimulatedInstrument.CameraLengthTable[S.CameraLengthIndex - 1]; }
        }

        public int CameraLengthIndex
        {
            get { lock (instrument.Sync) return S.CameraLengthIndex; }
            set
            {
                if (value < 1 || value > SimulatedInstrument.CameraLengthTable.Count)
                    throw new ArgumentOutOfRangeException(nameof(value), value, $"The camera length index must be 1..{SimulatedInstrument.CameraLengthTable.Count}.");
                lock (instrument.Sync) S.CameraLengthIndex = value;
            }
        }

        public IList<double> CameraLengths => SimulatedInstrument.CameraLengthTable.ToList();

        public double Focus
        {
            get { lock (instrument.Sync) return S.Focus; }
            set
            {
                if (double.IsNaN(value) || Math.Abs(value) > 1e-3)
                    throw new ArgumentOutOfRangeException(nameof(value), value, "The focus must be within ±1 mm.");
                lock (instrument.Sync) S.Focus = value;
            }
        }

        /// <summary>The same lens as Focus (the user's zero is the instrument's zero here).</summary>
        public double Defocus
        {
            get => Focus;
            set => Focus = value;
        }

        public bool IsObjectiveFocusAvailable => true;

        public double ObjectiveFocus
        {
            get => Focus;
            set => Focus = value;
        }

        /// <summary>Objective excitation (%) grows with the focus (1 % per 10 µm).</summary>
        public double ObjectiveExcitation
        {
            get
            {
                lock (instrument.Sync)
                {
                    if (S.IsStemLm || (!S.IsStem && SimulatedInstrument.GetMagnification(S.MagnificationIndex).OpticalMode == OpticalMode.OpticalModeLm))
                        return 0.0;
                    return 87.5 + S.Focus * 1e5;
                }
            }
        }

        public SizeF ImageBeamShift
        {
            get { lock (instrument.Sync) return S.ImageBeamShift; }
            set { lock (instrument.Sync) S.ImageBeamShift = value; }
        }

        public SizeF ImageShift
        {
            get { lock (instrument.Sync) return S.ImageShift; }
            set { lock (instrument.Sync) S.ImageShift = value; }
        }

        /// <summary>TEM: the nominal value of the current index. STEM: 0.1 m divided by the scan field.</summary>
        public double Magnification
        {
            get
            {
                lock (instrument.Sync)
                    return S.IsStem ? 0.1 / S.FullScanFieldOfView : SimulatedInstrument.GetMagnification(S.MagnificationIndex).Nominal;
            }
            set
            {
                if (!(value > 0))
                    throw new ArgumentOutOfRangeException(nameof(value), value, "The magnification must be positive.");
                bool stem;
                lock (instrument.Sync) stem = S.IsStem;
                if (stem)
                {
                    column.FullScanFieldOfViewAsVector = new Vector(0.1 / value, 0.1 / value);
                    return;
                }

                var nearest = SimulatedInstrument.TemMagnifications.OrderBy(m => Math.Abs(Math.Log(m.Nominal / value))).First();
                MagnificationIndex = (uint)nearest.Index;
            }
        }

        public uint MagnificationIndex
        {
            get { lock (instrument.Sync) return (uint)S.MagnificationIndex; }
            set
            {
                if (value < 1 || value > SimulatedInstrument.TemMagnifications.Count)
                    throw new ArgumentOutOfRangeException(nameof(value), value, $"The magnification index must be 1..{SimulatedInstrument.TemMagnifications.Count}.");
                bool rangeChanged;
                lock (instrument.Sync)
                {
                    var before = SimulatedInstrument.GetMagnification(S.MagnificationIndex);
                    var after = SimulatedInstrument.GetMagnification((int)value);
                    // Each step of the magnification leaves a little focus hysteresis in the
                    // lenses; a normalisation removes it.
                    S.LensHysteresis += 2e-9 * ((int)value - S.MagnificationIndex);
                    S.MagnificationIndex = (int)value;
                    rangeChanged = before.OpticalMode != after.OpticalMode;
                }

                if (rangeChanged)
                    column.RaiseColumnModeChanged();
            }
        }

        public MagnificationSeries MagnificationSeries
        {
            get { lock (instrument.Sync) return S.MagnificationSeries; }
            set
            {
                if (value == MagnificationSeries.Diffraction && instrument.Column.Optics.Energyfilter == null)
                    throw new ColumnException("This column has no energy filter.");
                bool changed;
                lock (instrument.Sync)
                {
                    changed = S.MagnificationSeries != value;
                    S.MagnificationSeries = value;
                }

                if (changed)
                    column.RaiseColumnModeChanged();
            }
        }

        public OpticalMode OpticalMode
        {
            get
            {
                lock (instrument.Sync)
                {
                    if (S.IsStem)
                        return S.IsStemLm ? OpticalMode.OpticalModeStemLm : OpticalMode.OpticalModeStemMag;
                    return SimulatedInstrument.GetMagnification(S.MagnificationIndex).OpticalMode;
                }
            }
        }

        public OpticalSubMode OpticalSubMode
        {
            get
            {
                lock (instrument.Sync)
                {
                    if (S.IsStem)
                        return OpticalSubMode.OpticalSubModeStemLm;
                    return SimulatedInstrument.GetMagnification(S.MagnificationIndex).OpticalSubMode;
                }
            }
        }
    }

    internal sealed class SimStage : IStage
    {
        private readonly SimulatedInstrument instrument;

        public SimStage(SimulatedInstrument instrument)
        {
            this.instrument = instrument;
        }

        public event EventHandler<Rendario.Applications.Perseus.Base.Types.EventArgs<StagePosition>> PositionChanged;

        public StagePosition Position
        {
            get { lock (instrument.Sync) return instrument.State.Stage.Clone(); }
        }

        public StageState State => StageState.Ready;

        public double KeepAwayDistance => 50e-6;

        public double StageFOV => 2 * SimulatedInstrument.StageXyLimit;

        public RangeData<double> GetAxesLimits(StageAxisMask axisMask)
        {
            switch (axisMask)
            {
                case StageAxisMask.X:
                case StageAxisMask.Y:
                    return new RangeData<double>(-SimulatedInstrument.StageXyLimit, SimulatedInstrument.StageXyLimit);
                case StageAxisMask.Z:
                    return new RangeData<double>(-SimulatedInstrument.StageZLimit, SimulatedInstrument.StageZLimit);
                case StageAxisMask.A:
                    return new RangeData<double>(-SimulatedInstrument.StageAlphaLimit, SimulatedInstrument.StageAlphaLimit);
                case StageAxisMask.B:
                    return new RangeData<double>(-SimulatedInstrument.StageBetaLimit, SimulatedInstrument.StageBetaLimit);
                default:
                    throw new ArgumentException($"Limits are given for one axis, not for '{axisMask}'.", nameof(axisMask));
            }
        }

        public void MoveTo(StagePosition position, StageAxisMask axisMask)
        {
            if (position == null)
                throw new ArgumentNullException(nameof(position));
            Move(current => new StagePosition(
                (axisMask & StageAxisMask.X) != 0 ? position.X : current.X,
                (axisMask & StageAxisMask.Y) != 0 ? position.Y : current.Y,
                (axisMask & StageAxisMask.Z) != 0 ? position.Z : current.Z,
                (axisMask & StageAxisMask.A) != 0 ? position.A : current.A,
                (axisMask & StageAxisMask.B) != 0 ? position.B : current.B), axisMask);
        }

        public void MoveBy(StagePosition delta, StageAxisMask axisMask)
        {
            if (delta == null)
                throw new ArgumentNullException(nameof(delta));
            Move(current => new StagePosition(
                current.X + ((axisMask & StageAxisMask.X) != 0 ? delta.X : 0),
                current.Y + ((axisMask & StageAxisMask.Y) != 0 ? delta.Y : 0),
                current.Z + ((axisMask & StageAxisMask.Z) != 0 ? delta.Z : 0),
                current.A + ((axisMask & StageAxisMask.A) != 0 ? delta.A : 0),
                current.B + ((axisMask & StageAxisMask.B) != 0 ? delta.B : 0)), axisMask);
        }

        private void Move(Func<StagePosition, StagePosition> target, StageAxisMask axisMask)
        {
            if ((axisMask & (StageAxisMask.X | StageAxisMask.Y | StageAxisMask.Z | StageAxisMask.A | StageAxisMask.B)) == 0)
                throw new ArgumentException("No axis to move.", nameof(axisMask));
            StagePosition moved;
            lock (instrument.Sync)
            {
                var next = target(instrument.State.Stage);
                Check(next.X, StageAxisMask.X);
                Check(next.Y, StageAxisMask.Y);
                Check(next.Z, StageAxisMask.Z);
                Check(next.A, StageAxisMask.A);
                Check(next.B, StageAxisMask.B);
                instrument.State.Stage = next;
                moved = next.Clone();
            }

            PositionChanged?.Invoke(this, new Rendario.Applications.Perseus.Base.Types.EventArgs<StagePosition>(moved));
        }

        private void Check(double value, StageAxisMask axis)
        {
            var limits = GetAxesLimits(axis);
            if (double.IsNaN(value) || value < limits.Minimum - 1e-12 || value > limits.Maximum + 1e-12)
                throw new MicroscopeException($"Stage axis {axis.ToString().ToLowerInvariant()}: {value} is outside {limits.Minimum}..{limits.Maximum}.");
        }
    }

    internal sealed class SimSource : ISource
    {
        private readonly SimulatedInstrument instrument;
        private readonly SimFieldEmissionSource feg;

        public SimSource(SimulatedInstrument instrument)
        {
            this.instrument = instrument;
            feg = new SimFieldEmissionSource(instrument);
        }

        public bool Emission
        {
            get { lock (instrument.Sync) return instrument.State.Emission; }
            set { lock (instrument.Sync) instrument.State.Emission = value; }
        }

        public SourceType Type => instrument.Settings.ColdFeg ? SourceType.FieldEmissionSource : SourceType.Thermionic;

        /// <summary>A thermionic source recovers from a flash-over instantly here.</summary>
        public bool IsRecoveringFromFlashover => false;

        public IFieldEmissionSource FieldEmissionSource =>
            instrument.Settings.ColdFeg ? feg : throw new MicroscopeException("Not supported by IOM: the source is not a field emission gun.");

        public double HighTension
        {
            get { lock (instrument.Sync) return instrument.State.HighTension; }
            set
            {
                if (value < 20e3 || value > 300e3)
                    throw new ArgumentOutOfRangeException(nameof(value), value, "The high tension must be 20..300 kV.");
                lock (instrument.Sync) instrument.State.HighTension = value;
            }
        }
    }

    internal sealed class SimFieldEmissionSource : IFieldEmissionSource
    {
        private readonly SimulatedInstrument instrument;

        public SimFieldEmissionSource(SimulatedInstrument instrument)
        {
            this.instrument = instrument;
        }

        public FegType TipType => FegType.Cold;

        public bool IsOperating
        {
            get { lock (instrument.Sync) return instrument.State.FegOperating; }
        }

        public void PowerDown()
        {
            lock (instrument.Sync)
            {
                instrument.State.FegOperating = false;
                instrument.State.Emission = false;
            }
        }

        /// <summary>Advised once the emission has dropped below 90 % of a fresh tip.</summary>
        public bool IsFlashingAdvised
        {
            get { lock (instrument.Sync) return instrument.State.EmissionLevel < 0.9; }
        }

        public void Flash()
        {
            lock (instrument.Sync)
            {
                if (!instrument.State.FegOperating)
                    throw new MicroscopeException("The gun is powered down; it cannot be flashed.");
                instrument.State.EmissionLevel = 1.0;
            }
        }

        /// <summary>Emission current (A): 5 nA for a fresh tip, decaying with use.</summary>
        public double EmissionCurrent
        {
            get { lock (instrument.Sync) return instrument.State.FegOperating ? 5e-9 * instrument.State.EmissionLevel : 0.0; }
        }
    }

    internal sealed class SimVacuum : IVacuum
    {
        private readonly SimulatedInstrument instrument;

        public SimVacuum(SimulatedInstrument instrument)
        {
            this.instrument = instrument;
        }

        public event ValveStateEventHandler ValveStateChanged;

        public ValveState ColumnValvesState
        {
            get { lock (instrument.Sync) return instrument.State.Valves; }
        }

        public void OpenColumnValves() => Set(ValveState.OPEN);

        public void CloseColumnValves() => Set(ValveState.CLOSED);

        private void Set(ValveState state)
        {
            bool changed;
            lock (instrument.Sync)
            {
                changed = instrument.State.Valves != state;
                instrument.State.Valves = state;
            }

            if (changed)
                ValveStateChanged?.Invoke(state);
        }
    }

    internal sealed class SimScreen : IScreen
    {
        public void SetScreenPosition(ScreenPosition position)
        {
            if (position == ScreenPosition.Unknown)
                throw new ArgumentException("The screen can be moved up or down only.", nameof(position));
        }
    }

    internal sealed class SimScan : IScan
    {
        /// <summary>Fly-back time at the end of each line (s).</summary>
        public const double LineFlyback = 20e-6;

        public SimScan(SimulatedInstrument instrument)
        {
        }

        public double GetFrameTime(double dwellTime, Size size)
        {
            if (!(dwellTime > 0))
                throw new ArgumentOutOfRangeException(nameof(dwellTime), dwellTime, "The dwell time must be positive.");
            if (size.Width <= 0 || size.Height <= 0)
                throw new ArgumentOutOfRangeException(nameof(size), size, "The frame size must be positive.");
            return size.Height * (size.Width * dwellTime + LineFlyback);
        }
    }

    internal sealed class SimConfiguration : IConfiguration
    {
        private readonly SimulatedInstrument instrument;

        public SimConfiguration(SimulatedInstrument instrument)
        {
            this.instrument = instrument;
        }

        public bool StemAvailable => instrument.Settings.StemAvailable;

        public MicroscopeType ProductFamily => MicroscopeType.Talos;

        public string ProductVersion => "2.15.0";

        public CondenserLensSystem CondenserLensSystem => CondenserLensSystem.ThreeLenses;
    }

    internal sealed class SimOmpConfiguration : IOmpConfiguration
    {
        private readonly SimulatedInstrument instrument;

        public SimOmpConfiguration(SimulatedInstrument instrument)
        {
            this.instrument = instrument;
        }

        public double BeamBlankerUnblankSettingTime
        {
            get { lock (instrument.Sync) return instrument.State.BeamBlankerUnblankSettingTime; }
            set
            {
                if (value < 0 || double.IsNaN(value))
                    throw new ArgumentOutOfRangeException(nameof(value), value, "The settling time cannot be negative.");
                lock (instrument.Sync) instrument.State.BeamBlankerUnblankSettingTime = value;
            }
        }
    }

    internal sealed class SimEnergyFilter : IEnergyFilter
    {
        private readonly SimulatedInstrument instrument;

        public SimEnergyFilter(SimulatedInstrument instrument)
        {
            this.instrument = instrument;
        }

        public EnergyFilterStatus Status => EnergyFilterStatus.Ready;

        public bool IsSlitAvailable => true;

        public bool IsSlitInserted
        {
            get { lock (instrument.Sync) return instrument.State.SlitInserted; }
        }

        public double SlitWidth
        {
            get { lock (instrument.Sync) return instrument.State.SlitWidth; }
            set
            {
                var range = GetSlitWidthRange();
                if (double.IsNaN(value) || value < range.Minimum || value > range.Maximum)
                    throw new ArgumentOutOfRangeException(nameof(value), value, $"The slit width must be {range.Minimum}..{range.Maximum} eV.");
                lock (instrument.Sync) instrument.State.SlitWidth = value;
            }
        }

        public RangeData<double> GetSlitWidthRange() => new RangeData<double>(1.0, 150.0);

        public void InsertSlit()
        {
            lock (instrument.Sync) instrument.State.SlitInserted = true;
        }

        public void RetractSlit()
        {
            lock (instrument.Sync) instrument.State.SlitInserted = false;
        }
    }

    internal sealed class SimAperture : IAperture
    {
        public SimAperture(string name, double diameter, double position)
        {
            Name = name;
            Diameter = diameter;
            ReferencePosition = new Vector(position, 0);
            Offset = new Vector(0, 0);
        }

        public ApertureType Type => ApertureType.Circular;

        public double Diameter { get; }

        public Vector ReferencePosition { get; }

        public Vector Offset { get; set; }

        public object IOMSource => this;

        public string Name { get; }
    }

    /// <summary>
    /// An aperture strip. Disabled → Enable → Retracted → Insert → Inserted (the selected
    /// aperture); SelectAperture changes the inserted one. Each change raises
    /// ApertureMechanismStateChanged before the call returns.
    /// </summary>
    internal sealed class SimApertureMechanism : IApertureMechanism
    {
        private readonly object sync = new object();
        private ApertureMechanismState state;
        private IAperture selected;

        public SimApertureMechanism(ApertureMechanismId id, double[] diameters, ApertureMechanismState initialState, int selectedIndex)
        {
            Id = id;
            Apertures = diameters
                .Select((d, i) => (IAperture)new SimAperture($"{id} {Math.Round(d * 1e6)} µm", d, i * 1e-3))
                .ToList();
            state = initialState;
            selected = Apertures[selectedIndex];
        }

        public event EventHandler<ApertureMechanismStateChangedEventArgs> ApertureMechanismStateChanged;

        public ApertureMechanismId Id { get; }

        public ApertureMechanismState State
        {
            get { lock (sync) return state; }
        }

        public IList<IAperture> Apertures { get; }

        public IAperture SelectedAperture
        {
            get { lock (sync) return selected; }
        }

        public void Enable()
        {
            lock (sync)
            {
                if (state != ApertureMechanismState.Disabled)
                    return;
            }

            Change(ApertureMechanismState.Retracted);
        }

        public void Disable() => Change(ApertureMechanismState.Disabled);

        public void Insert()
        {
            ThrowIfDisabled();
            Change(ApertureMechanismState.Inserted);
        }

        public void SelectAperture(IAperture aperture)
        {
            if (aperture == null || !Apertures.Contains(aperture))
                throw new ApertureMechanismException($"The aperture is not one of mechanism {Id}.");
            ThrowIfDisabled();
            lock (sync) selected = aperture;
            Change(ApertureMechanismState.Inserted);
        }

        private void ThrowIfDisabled()
        {
            lock (sync)
            {
                if (state == ApertureMechanismState.Disabled)
                    throw new ApertureMechanismException($"Aperture mechanism {Id} is disabled.");
            }
        }

        private void Change(ApertureMechanismState newState)
        {
            lock (sync) state = newState;
            ApertureMechanismStateChanged?.Invoke(this, new ApertureMechanismStateChangedEventArgs(Id, newState));
        }
    }
}
