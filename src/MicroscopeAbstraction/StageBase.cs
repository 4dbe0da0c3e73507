using System;
using Rendario.Applications.Common.Omp.Interface;
using Rendario.Applications.Common.Types;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Plugin.TEM.HealthMonitoring;
using Rendario.Applications.Perseus.Plugin.TEM.Manager.Properties;
using Rendario.Applications.Perseus.Project;
using Rendario.SharedObjects;
using Maps.LoggingService;
using Maps.Plugins.Interfaces;
using Maps.Common.Types;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction
{
    /// <summary>
    /// Keeps a cached Maps position in step with the instrument stage and turns Maps positions into
    /// move tasks. Derived classes must call Initialize from their constructor; the base
    /// constructor only checks the stage state.
    /// </summary>
    internal abstract class StageBase : AbstractionBase, IStage, IDisposable
    {
        #region Events

        /// <summary>
        ///     Event to notify UI that stage property is changed.
        /// </summary>
        public event EventHandler<StagePositionChangedEventArgs> CurrentStagePositionChanged = (a, b) => { };

        /// <summary>
        /// Event to notify UI the IsMoving has changed.
        /// </summary>
        public event EventHandler IsMovingChanged = (a, b) => { };

        /// <summary>
        /// Raised again on behalf of the factory's settling-time notifications. Unlike the other
        /// events it starts with no handler, so it may be null.
        /// </summary>
        public event EventHandler<int> SettlingTimeUpdateNotification;

        #endregion

        #region Private Fields

        /// <summary>
        /// Volatile because MoveTo sets it on the calling thread while UI code may read IsMoving
        /// from another thread.
        /// </summary>
        private volatile bool isMoving; // flag to prevent anybody to request new move while the stage is moving. -> allows to disable UI
        private readonly LoggingStage stage;
        private readonly ITacFactory tacFactory;
        private readonly IHealthMonitoringStageReporter stageReporter;
        private bool disposed;

        #endregion

        #region Construction and Initialization

        protected StageBase(LoggingStage stage, ITacFactory tacFactory, IHealthMonitoringStageReporter stageReporter)
        {
            this.stage = stage;
            this.tacFactory = tacFactory;
            // The handler stays attached to the shared factory, and Dispose does not detach it.
            this.tacFactory.SettlingTimeUpdateNotification += TacFactory_SettlingTimeUpdateNotification;
            this.stageReporter = stageReporter;

            // Throws MicroscopeException when the stage is disabled, before any position or limits
            // are read.
            CheckStageState();
        }

        private void TacFactory_SettlingTimeUpdateNotification(object sender, int e)
        {
            SettlingTimeUpdateNotification?.Invoke(sender, e);
        }

        /// <summary>
        /// Order matters: the position must be cached before events are registered, because the
        /// change filter compares against RawInstrumentPosition.
        /// </summary>
        protected void Initialize()
        {
            InitStagePosition();
            InitStageLimits();
            RegisterForMicroscopeEvents();
        }

        #endregion

        #region abstract methods

        /// <summary>
        ///     Get the Stage limit of the current defined KeepAwayDistance
        /// </summary>
        public Limits<Position> StageLimits { get; private set; }

        /// <summary>
        ///     Get the current Stage position.
        /// </summary>
        public Position CurrentStagePosition { get; private set; }

        /// <summary>
        ///     Gets the Z coordinate of the current Stage position or 0, if no Z is defined.
        /// </summary>
        public double StageZ
        {
            // A position without Z reads as 0 m, which cannot be told apart from a real Z of zero.
            get
            {
                double z = 0;
                if(CurrentStagePosition.Z.HasValue)
                {
                    z = CurrentStagePosition.Z.Value.Meters;
                }
                return z;
            }
        }

        /// <summary>
        /// Gets the current raw omp position of the stage.
        /// May be slightly different from the stage position property value, as the property value may not be updated, when it is read by an event handler.
        /// </summary>
        protected StagePosition RawInstrumentPosition { get; private set; }

        /// <summary>
        /// Provide bindable dimension of FOV rotation
        /// (not used in this implementation).
        /// </summary>
        /// <returns>Angle.FromDegrees(0.0)</returns>
        public abstract Angle GetFovCorrection();

        /// <summary>
        /// Provide bindable dimension of FOV rotation
        /// (not used in this implementation).
        /// </summary>
        /// <returns>Angle.FromDegrees(0.0)</returns>
        public abstract Angle GetFovCorrectionAt(Position pos);

        protected abstract Position CalculateMapsPosition(StagePosition rawStagePosition);

        protected abstract StagePosition CalculateRawStagePosition(Position mapsPosition);

        /// <summary>
        /// Refresh current stage position.
        /// </summary>
        public void Refresh()
        {
            var pos = ReadStagePositionFromInstrument();
            UpdateCurrentPosition(pos);
        }

        /// <summary>
        /// Indicates wether the stage is moving.
        /// </summary>
        public bool IsMoving
        {
            get { return isMoving; }
        }

        /// <summary>
        ///     Gets the edge distance (margin) for keeping away from the limit switches.
        /// </summary>
        public Length KeepAwayDistance
        {
            get { return Length.FromMeters(stage.KeepAwayDistance); }
        }

        /// <summary>
        ///     Move the Perseus stage to a new position (async).
        /// </summary>
        /// <param name="position">destination position</param>
        /// <param name="settlingTime">stage relaxation time in seconds </param>
        public void MoveTo(Position position, int settlingTime = 0)
        {
            // Marks the stage as moving before the move and always clears the flag in finally,
            // even when the move throws. The call blocks until the move task has executed.
            Log.Info(this,
                string.Format("MoveTo, pos = {0}, stage settling time = {1}", position.ToLogString(), settlingTime),
                "MoveTo");

            isMoving = true;
            OnIsMovingChanged();
            try
            {
                StagePosition ompPosition;
                bool useBacklashCorrection;

                // Throws ArgumentException when no axis is given, before the moving state is
                // reported to the health monitor.
                var stageAxisMask = GetOmpStageAxisMask(position);
                // Only an exact Z-only mask takes this path. If Z comes together with X or Y, it
                // goes through CalculateRawStagePosition instead.
                if (stageAxisMask == StageAxisMask.Z)
                {
                    // Simple Z-AXIS move
                    var refStagePosition = stage.Position;
                    // Keeps the instrument's current X, Y, A and B so that only Z changes. This
                    // path never uses backlash correction.
                    ompPosition = new StagePosition(refStagePosition.X, refStagePosition.Y,
                        position.Z.Value.Meters, refStagePosition.A, refStagePosition.B);
                    useBacklashCorrection = false;
                }
                else
                {
                    ompPosition = CalculateRawStagePosition(position);
                    useBacklashCorrection = TemConfiguration.Current.MicroscopeSettings.UseStageBacklashCorrection;

                    // Replaces only the A component with the requested alpha tilt in radians. The
                    // rest comes from the conversion, which for the plain XYZ mapping leaves A at
                    // its default.
                    if (stageAxisMask.HasFlag(StageAxisMask.A) &&
                        position.AT.HasValue)
                    {
                        // alpha tilt is different in different places of the stage; we need to correct the stage position to ensure
                        // that the sample surface position is move exactly to where is supposed to be
                        ompPosition = new StagePosition(ompPosition.X, ompPosition.Y,
                        ompPosition.Z, position.AT.Value.Radians, ompPosition.B);
                    }
                }

                stageReporter.ReportStageIsMoving();

                MoveTo(ompPosition, stageAxisMask, useBacklashCorrection, settlingTime);

                // Idle is reported with the target position, not a read-back position. When the
                // move throws, idle is not reported, and the exception is logged and rethrown.
                stageReporter.ReportStageIsIdle(ompPosition.X,
                    ompPosition.Y,
                    ompPosition.Z);

            }
            catch (Exception ex)
            {
                Log.Error(this, ex.Message, methodName: "MoveTo");
                throw;
            }
            finally
            {
                isMoving = false;
                OnIsMovingChanged();
            }
        }

        private StageAxisMask GetOmpStageAxisMask(Position mapsPosition)
        {
            // The axis mask is built from whichever Maps components are set. R and BT are never
            // added, so the B check below cannot trigger from this method.
            StageAxisMask stageAxisMask = 0;

            if (mapsPosition.X.HasValue)
                stageAxisMask |= StageAxisMask.X;

            if (mapsPosition.Y.HasValue)
                stageAxisMask |= StageAxisMask.Y;

            if (mapsPosition.Z.HasValue)
                stageAxisMask |= StageAxisMask.Z;

            if (mapsPosition.AT.HasValue)
                stageAxisMask |= StageAxisMask.A;

            // Ensure that we have at least a valid position.
            // For now just check that no B axis is given
            if (stageAxisMask == 0 || stageAxisMask.HasFlag(StageAxisMask.B))
            {
                throw new ArgumentException(string.Format(
                Resources.StageBase_GetOmpStageAxisMask_InvalidCombinationOfPositionComponents,
                    mapsPosition.ToLogString()), nameof(mapsPosition));
            }
            return stageAxisMask;
        }
        /// <summary>
        /// Convert a MAPS stage position to a corrected MAPS position
        /// </summary>
        /// <param name="stagePosition"></param>
        /// <returns></returns>
        public Position GetCorrectedStagePosition(Position stagePosition)
        {
            var rawPosition = new StagePosition(
                stagePosition.X?.Meters ?? 0,
                stagePosition.Y?.Meters ?? 0,
                stagePosition.Z?.Meters ?? 0,
                stagePosition.AT?.Radians ?? 0,
                stagePosition.BT?.Radians ?? 0);
            var corrected = CalculateMapsPosition(rawPosition);
            return new Position(corrected.X, corrected.Y,
                stagePosition.Z.HasValue ? corrected.Z : null,
                stagePosition.R, stagePosition.AT, stagePosition.BT);
        }


        /// <summary>
        /// Determine the raw position of the stage from the MAPS corrected position
        /// </summary>
        /// <param name="stagePosition"></param>
        /// <returns></returns>
        public Position GetRawStagePosition(Position stagePosition)
        {
            var omp = CalculateRawStagePosition(new Position(
                (double?)(stagePosition.X?.Meters ?? 0),
                (double?)(stagePosition.Y?.Meters ?? 0),
                (double?)(stagePosition.Z?.Meters ?? 0),
                (double?)null,
                (double?)(stagePosition.AT?.Radians ?? 0),
                (double?)(stagePosition.BT?.Radians ?? 0)));
            return new Position(omp.X, omp.Y, omp.Z, stagePosition.R?.Radians ?? 0, omp.A, omp.B);
        }

        #endregion

        /// <summary>
        /// Check the stage state before doing enabling it.
        /// </summary>
        private void CheckStageState()
        {
            if (stage.State == StageState.Disabled)
            {
                throw new MicroscopeException(Resources.StageBase_CheckStageState_StageNotEnabledOrUnavailable);
            }
        }

        private void InitStagePosition()
        {
            RawInstrumentPosition = ReadStagePositionFromInstrument();
            // Both cached positions are set here without raising CurrentStagePositionChanged.
            CurrentStagePosition = CalculateMapsPosition(RawInstrumentPosition);
        }

        private void InitStageLimits()
        {
            var rangeX = stage.GetAxesLimits(StageAxisMask.X);
            var rangeY = stage.GetAxesLimits(StageAxisMask.Y);

            // Limits are the axis range shrunk by KeepAwayDistance at each end. For example, a
            // range of -1 mm to 1 mm with a 0.1 mm margin gives -0.9 mm to 0.9 mm. Only X and Y
            // are limited.
            StageLimits = new Limits<Position>
            {
                Min = new Position { X = Length.FromMeters(rangeX.Minimum + stage.KeepAwayDistance), Y = Length.FromMeters(rangeY.Minimum + stage.KeepAwayDistance) },
                Max = new Position { X = Length.FromMeters(rangeX.Maximum - stage.KeepAwayDistance), Y = Length.FromMeters(rangeY.Maximum - stage.KeepAwayDistance) }
            };

        }

        private void RegisterForMicroscopeEvents()
        {
            stage.PositionChanged += OmpStage_PositionChanged;
        }

        private void UnregisterFromMicroscopeEvents()
        {
            stage.PositionChanged -= OmpStage_PositionChanged;
        }

        private StagePosition ReadStagePositionFromInstrument()
        {
            var pos = stage.Position;

            Log.Trace(
                this,
                $"OMP stage read-out: X={pos.X}, Y={pos.Y}, Z={pos.Z}",
                methodName: "ReadStagePositionFromInstrument");
            return pos;
        }

        private void OmpStage_PositionChanged(object sender, EventArgs<StagePosition> e)
        {
            // Falls back to the event's payload when reading the stage fails, so a failed read
            // still updates the cached position.
            var newPosition = e.Data;
            try
            {
                newPosition = stage.Position;
            }
            catch (Exception)
            {
                // in volume imaging, we get stage position changed events, but the microscope is not ready to process a Get on the stage task
                // we suppress the exception for this case
                Log.Warning(this, "Unable to get current stage position", null, "OmpStage_PositionChanged");
            }

            // Moves of 50 nm or less on each of X, Y and Z raise no event and leave the cached raw
            // position unchanged. Small drifts therefore add up against the last reported
            // position.
            if (PositionChangedAfterFiltering(newPosition))
            {
                UpdateCurrentPosition(newPosition);
            }
        }

        private void UpdateCurrentPosition(StagePosition newRawInstrumentPosition)
        {
            // The raw position is set before the Maps position is derived from it, and handlers
            // run synchronously after both are set.
            RawInstrumentPosition = newRawInstrumentPosition;
            CurrentStagePosition = CalculateMapsPosition(newRawInstrumentPosition);
            OnStagePositionChanged();
        }

        /// <summary>
        /// Compares given new Omp stage position to current position.
        /// </summary>
        /// <param name="newInstrumentPosition">The new instrument position.</param>
        /// <returns>
        /// true, if a significant value deviation (> 50 nm) was found for axis X, Y or Z; otherwise false.
        /// </returns>
        private bool PositionChangedAfterFiltering(StagePosition newInstrumentPosition)
        {
            // The 5e-08 tolerance is 50 nm in meters. Changes in A or B alone are ignored.
            bool stagePositionHasNotChanged =
                Maps.Common.Types.Decimal.DoubleEqualsWithDelta(newInstrumentPosition.X, RawInstrumentPosition.X, Precisions.StagePositionJitter) &&
                Maps.Common.Types.Decimal.DoubleEqualsWithDelta(newInstrumentPosition.Y, RawInstrumentPosition.Y, Precisions.StagePositionJitter) &&
                Maps.Common.Types.Decimal.DoubleEqualsWithDelta(newInstrumentPosition.Z, RawInstrumentPosition.Z, Precisions.StagePositionJitter);

            return (!stagePositionHasNotChanged);
        }

        protected void OnIsMovingChanged()
        {
            IsMovingChanged(this, EventArgs.Empty);
        }

        protected void OnStagePositionChanged()
        {
            Position new_position = CurrentStagePosition;
            CurrentStagePositionChanged(this, new StagePositionChangedEventArgs(new_position));
        }

        private void MoveTo(StagePosition ompPosition, StageAxisMask stageAxisMask, bool useBacklashCorrection, int settlingTime)
        {
            var task = tacFactory.CreateMoveStageTask(ompPosition, useBacklashCorrection, stageAxisMask, settlingTime);
            task.Execute();
        }

        #region Tranformations between Perseus and OMP coordinates and datatypes 

        internal static Position ToMapsPositionXYZ(StagePosition ompPos)
        {
            return new Position
            {
                X = Length.FromMeters(ompPos.X),
                Y = Length.FromMeters(ompPos.Y),
                Z = Length.FromMeters(ompPos.Z)
            };
        }

        internal static StagePosition ToOmpPositionXYZ(Position mapsPosition)
        {
            // X and Y are required; Z defaults to 0. Any tilt in the input is dropped, so A and B
            // keep the defaults of the three-argument StagePosition constructor.
            if (!mapsPosition.X.HasValue || !mapsPosition.Y.HasValue)
                throw new ArgumentException(Perseus.Plugin.TEM.Manager.Properties.Resources.StageBase_ToOmpPositionXYZ_UndefinedXOrY, nameof(mapsPosition));

            double z = 0;
            if (mapsPosition.Z.HasValue)
            {
                z = mapsPosition.Z.Value.Meters;
            }

            return new StagePosition(mapsPosition.X.Value.Meters, mapsPosition.Y.Value.Meters, z);
        }

        #endregion Tranformations between Perseus and OMP coordinates and datatypes

        #region IDisposable

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only detaches from the stage's PositionChanged event. Repeated calls do nothing after
        /// the first.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                if (disposing)
                {
                    UnregisterFromMicroscopeEvents();
                }

                this.disposed = true;
            }
        }

        #endregion
    }
}
