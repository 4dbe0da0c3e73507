/*
 * Entry point for running auto functions during tile acquisition, with events for confirmation
 * requests and activity changes.
 */
using Rendario.Applications.Perseus.Plugin.TEM.HealthMonitoring;
using Rendario.Applications.Perseus.Plugin.TEM.Manager.AutoFunctions;
using Maps.Plugins.Interfaces.Services;
using System;
using System.Threading;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager.AutoFunctions
{
    public interface IAutoFunctionsPerformer
    {
        event EventHandler<AutoFunctionConfirmationDialogEventArgs> ConfirmationDialogRequested;

        /// <summary>
        /// Indicates that some "work" has been performed or ended by the Autofunctions Performer
        /// </summary>
        event EventHandler<AutoFunctionsPerformerActivityChangedEventArgs> ActivityChanged;

        /// <summary>
        /// Returns a TaskState. runOnceAutoFunctionAlreadyRun tells it whether a run-once function
        /// has already executed. ignoreAutoFunctionResults is passed by ref, so the method can
        /// change the caller's flag.
        /// </summary>
        TaskState PerformTileAutoFunctions(TileCoordinates tileCoord, ITilePositionCalculator calculator, bool runOnceAutoFunctionAlreadyRun, ITemJobTimeTracker currentJobTimeTracker, IHealthMonitoringAutoFunctionsReporter autoFunctionsReporter, CancellationToken cancelToken, ref bool ignoreAutoFunctionResults);
        IAutoFunctionTaskResult PerformAutoEucentricAtCurrentPosition(CancellationToken cancelToken);
    }
}
