/*
 * Exposes default duration estimates for the steps of a job, from tile acquisition and stage moves
 * to each auto-function. UpdateDefaultDurationEstimates recomputes them from a job time tracker,
 * and an event reports when the estimates change.
 */
using System;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    public interface IDefaultDurationEstimates
    {
        event EventHandler DefaultEstimatesUpdated;

        double TileAcquisition { get; }
        double MoveStage { get; }
        double SaveTileImage { get; }
        double MicroscopeSetup { get; }
        double AutoFocusExecution { get; }
        double AutoEucentricExecution { get; }
        double AutoOptistemExecution { get; }

        void UpdateDefaultDurationEstimates(ITemJobTimeTracker jobTimeTracker);
    }
}
