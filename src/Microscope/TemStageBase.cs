/*
 * Wraps the instrument stage reached through OmpFactory.Instrument.Column.Stage and keeps two
 * copies of its position: the raw instrument value and the application Position. Derived classes
 * supply the conversion in both directions through CalculateMapsPosition and
 * CalculateRawStagePosition. Construction checks that the stage is available, reads the position,
 * sets the X/Y limits and subscribes to the instrument's PositionChanged event. From then on,
 * instrument events, Refresh and MoveTo all update both copies together and raise
 * CurrentStagePositionChanged. Dispose removes the event subscription.
 */
using System;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Plugin.Interfaces;
using Rendario.Applications.Common.Omp.Interface;
using Rendario.Applications.Common.Tasks;
using Rendario.SharedObjects;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager.Microscope
{
  /// <summary>
  /// Provide read access to and control of the TEM's stage.
  /// </summary>
  internal abstract class TemStageBase : TemAbstractionBase, ITemStage, IDisposable
  {
    /// <summary>
    /// Marked volatile so that IsMoving readers on other threads see the latest value; it is true
    /// only while MoveTo runs.
    /// </summary>
    private volatile bool isMoving;

    #region Construction and Destruction
    
    public TemStageBase (string logOriginator)
      : base(logOriginator)
    {
      // The availability check comes first, so an unavailable stage throws MicroscopeException
      // before any read or subscription.
      CheckStageState();      
      Initialize();
    }

    /// <summary>
    /// This runs from the base constructor, so overrides and CalculateMapsPosition run before the
    /// derived constructor body and must not rely on anything it sets.
    /// </summary>
    protected virtual void Initialize()
    {
      InitStagePosition();
      InitStageLimits();

      RegisterForMicroscopeEvents();
    }
    #endregion Construction and Destruction

    #region Events

    /// <summary>
    /// Each event starts with an empty handler, so the On… methods can call Invoke with no null
    /// check even when nobody has subscribed.
    /// </summary>
    public event EventHandler<StagePositionChangedEventArgs> CurrentStagePositionChanged = (sender, e) => { };
    public event EventHandler IsMovingChanged = (sender, e) => { };
    public event EventHandler StageGeometryChanged = (sender, e) => { };

    #endregion Events


    #region Properties

    public Limits<Position> StageLimits { get; private set; }

    public Position CurrentStagePosition { get; private set; }

    public abstract Angle GetFovCorrection();
    public abstract Angle GetFovCorrectionAt(Position pos);

    /// <summary>
    /// Holds the last accepted raw reading, which the jitter filter uses as its baseline.
    /// </summary>
    protected StagePosition RawInstrumentPosition { get; private set; }

    #endregion Properties


    #region Methods

    /// <summary>
    /// Refresh skips the jitter filter: it always stores the reading and raises
    /// CurrentStagePositionChanged.
    /// </summary>
    public void Refresh()
    {
      StagePosition position = ReadStagePositionFromInstrument();
      UpdateCurrentPosition(position);
    }

    public bool IsMoving
    {
      get
      {
        return isMoving;
      }
    }

    /// <summary>
    /// <para>Move or shift the stage by a given position. If only one or two of the position components are defined,
    /// then the un-defined components are left alone. If all components Z, V, R, W are unset, the stage is moved by x,y axis only.</para>
    /// </summary>
    /// <param name="position">The desired position.</param>
    public void MoveTo(Position position)
    {
      LogInfo("MoveTo, pos = " + position.ToLogString());

      // The flag and its event are set before any hardware call, and the finally block clears them
      // even if the conversion or the move throws.
      isMoving = true;
      OnIsMovingChanged();
      try
      {

      StagePosition ompPosition = CalculateRawStagePosition(position);

      // Z is added only when defined, and the other Position components never enter the mask here.
      var stageAxisMask = StageAxisMask.x | StageAxisMask.y; // as default, x and y are affected by the move
      if (position.Z.HasValue)
        stageAxisMask |= StageAxisMask.z; // only move z if a value is defined in the movement vector

      if (TemConfiguration.Current.UseStageBacklashCorrection)
        MoveToWithBacklashCorrections(ompPosition, stageAxisMask);
      else
      {
        MoveToNoBacklashCorrections(ompPosition, stageAxisMask);
      }

      // The position is read back from the instrument rather than assumed to equal the target, and
      // the change event is raised whether or not the stage moved.
      StagePosition probedPosition = ReadStagePositionFromInstrument();
      UpdateCurrentPosition(probedPosition);
      }
      finally
      {
        isMoving = false;
        OnIsMovingChanged();
      }
    }

    private void CheckStageState()
    {
      if (OmpFactory.Instrument.Column.Stage.State == StageState.Unavailable)
        throw new MicroscopeException("The stage is not enabled or unavailable.");
    }

    private void InitStagePosition()
    {
      RawInstrumentPosition = ReadStagePositionFromInstrument();
      CurrentStagePosition = CalculateMapsPosition(RawInstrumentPosition);
    }

    private void InitStageLimits()
    {
      // This gives a square centred on the origin, in meters; e.g. a StageFOV of 0.002 and a
      // KeepAwayDistance of 0.0001 give ±0.0009 on X and Y, with the other components left
      // unbounded.
      double limit = OmpFactory.Instrument.Column.Stage.StageFOV / 2.0 - OmpFactory.Instrument.Column.Stage.KeepAwayDistance;
      StageLimits = new Limits<Position>
      {
        Min = new Position(Length.FromMeters(-limit), Length.FromMeters(-limit), null, null, null, null),
        Max = new Position(Length.FromMeters(limit), Length.FromMeters(limit), null, null, null, null)
      };
    }

    private void RegisterForMicroscopeEvents()
    {
      OmpFactory.Instrument.Column.Stage.PositionChanged += new EventHandler<EventArgs<StagePosition>>(OmpStage_PositionChanged);
    }

    private void UnregisterFromMicroscopeEvents()
    {
      // Removal with a new delegate instance still works because delegates compare equal when they
      // have the same target and method.
      OmpFactory.Instrument.Column.Stage.PositionChanged -= new EventHandler<EventArgs<StagePosition>>(OmpStage_PositionChanged);
    }

    private StagePosition ReadStagePositionFromInstrument()
    {
      var stagePosition = OmpFactory.Instrument.Column.Stage.Position;
      LogInfo(string.Format("OMP Stage Read-out: x = {0} ; y = {1} ; z = {2} ", stagePosition.X, stagePosition.Y, stagePosition.Z));
      
      return stagePosition;
    }

    private void OmpStage_PositionChanged(object sender, EventArgs<StagePosition> e)
    {
      // Instrument events update state only when some axis moved beyond the jitter tolerance.
      if (PositionChangedAfterFiltering (e.Data))
        UpdateCurrentPosition(e.Data);
    }

    private void UpdateCurrentPosition(StagePosition newRawInstrumentPosition)
    {
      RawInstrumentPosition = newRawInstrumentPosition;
      CurrentStagePosition = CalculateMapsPosition(newRawInstrumentPosition);
      
      OnStagePositionChanged ();
    }

    // Account for 'micro jitters' from the instrument while the stage is supposedly not moving
    public static double StagePositionJitter = 5.0e-8; // 0.05 microns

    private bool PositionChangedAfterFiltering (StagePosition newInstrumentPosition)
    {
      // Each of X, Y and Z must stay within StagePositionJitter (5e-8 m) to count as unchanged;
      // e.g. a 3e-8 shift in X alone is ignored, while 6e-8 triggers an update.
      bool notChangedWithinTolerance = Math.Abs (newInstrumentPosition.X - RawInstrumentPosition.X) <= StagePositionJitter &&
        Math.Abs (newInstrumentPosition.Y - RawInstrumentPosition.Y) <= StagePositionJitter &&
        Math.Abs (newInstrumentPosition.Z - RawInstrumentPosition.Z) <= StagePositionJitter;

      return !notChangedWithinTolerance;
    }

    protected void OnIsMovingChanged()
    {
      IsMovingChanged.Invoke (this, EventArgs.Empty);
    }

    protected void OnStagePositionChanged ()
    {
      Position position = this.CurrentStagePosition;
      CurrentStagePositionChanged.Invoke (this, new StagePositionChangedEventArgs (position));
    }

    protected void OnStageGeometryChanged ()
    {
      StageGeometryChanged.Invoke (this, EventArgs.Empty);
    }

    protected void MoveToNoBacklashCorrections(StagePosition ompPosition, StageAxisMask stageAxisMask)
    {
      OmpFactory.Instrument.Column.Stage.Move(ompPosition, false, stageAxisMask);
    }

    /// <summary>
    /// With no mask given, only X and Y move.
    /// </summary>
    protected void MoveToWithBacklashCorrections(StagePosition ompPosition, StageAxisMask stageAxisMask = StageAxisMask.x | StageAxisMask.y)
    {
      MoveStageTask task = new MoveStageTask
      {
        DoMoveRelative = false,
        DoApplyBacklash = true,
        DoApplyWindUp = true,
        TargetStagePosition = ompPosition,
        MovementMask = stageAxisMask
      };

      task.Execute();
    }
    #endregion Methods


    #region Position translations
    // Converting between hardware related position type and application position type ------------------

    internal static Position ToMapsPositionXYZ(StagePosition ompPos)
    {
      // Raw values are treated as meters, and V, R and W stay null.
      return new Position(Length.FromMeters(ompPos.X), Length.FromMeters(ompPos.Y), Length.FromMeters(ompPos.Z), null, null, null);
    }

    internal static StagePosition ToOmpPositionXYZ(Position mapsPosition)
    {
      // X and Y are required, and a missing Z becomes 0.0; e.g. X=1e-3, Y=2e-3 with no Z gives
      // StagePosition(1e-3, 2e-3, 0).
      if (!mapsPosition.X.HasValue || !mapsPosition.Y.HasValue)
        throw new ArgumentException("The X or Y is undefined", "mapsPosition");

      double z = 0.0;
      if (mapsPosition.Z.HasValue)
        z = mapsPosition.Z.Value.Meters;

      return new StagePosition(mapsPosition.X.Value.Meters, mapsPosition.Y.Value.Meters, z);
    }
    #endregion Position translations


    #region Generic abstract pattern conformance

    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    // Implementation as recommended for Virtual Destructor Pattern

    private bool disposed = false;

    /// <summary>
    /// The disposed flag makes repeat calls do nothing, and the instrument subscription is removed
    /// only when disposing is true.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
      if (!disposed)
      {
        if (disposing)
        {
          UnregisterFromMicroscopeEvents();
        }
        disposed = true;
      }
    }

    #endregion
    /// <summary>
    /// CalculateMapsPosition feeds every update of CurrentStagePosition, while
    /// CalculateRawStagePosition is used only by MoveTo.
    /// </summary>
    protected abstract Position CalculateMapsPosition(StagePosition rawStagePosition);
    protected abstract StagePosition CalculateRawStagePosition(Position mapsPosition);

  }
}
