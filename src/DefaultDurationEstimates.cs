/*
 * Keeps duration estimates for the steps of a TEM job. Each starts from a fixed default and is
 * replaced by the measured value from a job time tracker when the two differ. Every update raises
 * DefaultEstimatesUpdated, whether or not any value changed.
 */
using System;

using Maps.Common.Types;
using Decimal = Maps.Common.Types.Decimal;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager;

public class DefaultDurationEstimates : IDefaultDurationEstimates
{
  #region IDefaultDurationEstimates Members

  public event EventHandler DefaultEstimatesUpdated;

  /// <summary>
  /// These are the initial values before any tracker update; only UpdateDefaultDurationEstimates
  /// changes the properties.
  /// </summary>
  public double TileAcquisition { get; private set; } = 10000.0;

  public double MoveStage { get; private set; } = 4000.0;

  public double SaveTileImage { get; private set; } = 3000.0;

  public double MicroscopeSetup { get; private set; } = 2000.0;

  public double AutoFocusExecution { get; private set; } = 30000;

  public double AutoEucentricExecution { get; private set; } = 30000;

  public double AutoOptistemExecution { get; private set; } = 30000;

  public DefaultDurationEstimates()
  {
  }

  /// <summary>
  /// Each of the seven values is handled on its own. A tracker value that is missing, or equal to
  /// the current one within a delta of 1.0, leaves the current value in place. For example, if the
  /// helper compares within that delta, a measured TileAcquisition of 10000.5 keeps 10000.0, while
  /// 12500.0 replaces it.
  /// </summary>
  public void UpdateDefaultDurationEstimates( ITemJobTimeTracker jobTimeTracker )
  {
    if( jobTimeTracker.TileAcquisition.HasValue
        && !Decimal.DoubleEqualsWithDelta( jobTimeTracker.TileAcquisition, TileAcquisition, 1.0 ) )
    {
      TileAcquisition = jobTimeTracker.TileAcquisition.Value;
    }
    if( jobTimeTracker.MoveStage.HasValue
        && !Decimal.DoubleEqualsWithDelta( jobTimeTracker.MoveStage, MoveStage, 1.0 ) )
    {
      MoveStage = jobTimeTracker.MoveStage.Value;
    }
    if( jobTimeTracker.SaveTileImage.HasValue
        && !Decimal.DoubleEqualsWithDelta( jobTimeTracker.SaveTileImage, SaveTileImage, 1.0 ) )
    {
      SaveTileImage = jobTimeTracker.SaveTileImage.Value;
    }
    if( jobTimeTracker.MicroscopeSetup.HasValue
        && !Decimal.DoubleEqualsWithDelta( jobTimeTracker.MicroscopeSetup, MicroscopeSetup, 1.0 ) )
    {
      MicroscopeSetup = jobTimeTracker.MicroscopeSetup.Value;
    }
    if( jobTimeTracker.AutoFocusExecution.HasValue
        && !Decimal.DoubleEqualsWithDelta( jobTimeTracker.AutoFocusExecution, AutoFocusExecution, 1.0 ) )
    {
      AutoFocusExecution = jobTimeTracker.AutoFocusExecution.Value;
    }
    if( jobTimeTracker.AutoEucentricExecution.HasValue
        && !Decimal.DoubleEqualsWithDelta( jobTimeTracker.AutoEucentricExecution, AutoEucentricExecution, 1.0 ) )
    {
      AutoEucentricExecution = jobTimeTracker.AutoEucentricExecution.Value;
    }
    if( jobTimeTracker.AutoOptistemExecution.HasValue
        && !Decimal.DoubleEqualsWithDelta( jobTimeTracker.AutoOptistemExecution, AutoOptistemExecution, 1.0 ) )
    {
      AutoOptistemExecution = jobTimeTracker.AutoOptistemExecution.Value;
    }
    // Raised once, after all seven checks, so listeners read the full updated set.
    this.OnDefaultEstimatesUpdated();
  }

  private void OnDefaultEstimatesUpdated()
  {
    this.DefaultEstimatesUpdated?.Invoke(this, EventArgs.Empty);
  }

  #endregion
}
