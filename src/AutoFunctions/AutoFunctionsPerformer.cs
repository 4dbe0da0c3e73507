/*
 * Runs the auto functions configured in a container for one acquisition tile through an injected
 * strategy, and reports progress and failures. PerformTileAutoFunctions decides whether any
 * function applies to the tile and posts an info notification. PerformAutoFunctions then walks the
 * container in order, raising ActivityChanged for each selected function and dispatching it by
 * type through PerformAutoFunction. It folds each result into one tile state. Failures become
 * warnings or errors and, unless results are ignored, a ConfirmationDialogRequested event.
 * PerformAutoEucentricAtCurrentPosition is a separate path that calls the strategy directly,
 * outside the tile loop.
 */
using Rendario.Applications.Perseus.Plugin.TEM.HealthMonitoring;
using Rendario.Applications.Perseus.Plugin.TEM.Manager.Properties;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Interfaces.Services.NotificationsService;
using System;
using System.Linq;
using System.Threading;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager.AutoFunctions
{
    /// <summary>
    /// Carries the text raised when the performer starts a selected auto function; it is built from
    /// a resource format string and the function's display name.
    /// </summary>
    public class AutoFunctionsPerformerActivityChangedEventArgs : EventArgs
    {
        public string Description { get; }
        public AutoFunctionsPerformerActivityChangedEventArgs(string description) => Description = description;
    }

    public class AutoFunctionsPerformer : IAutoFunctionsPerformer
    {
        private readonly INotificationsService notificationsService;
        private readonly INotificationPipeline notificationPipeline;
        private readonly IAutoFunctionsContainer autoFunctionsContainer;
        /// <summary>
        /// The strategy does the microscope work; this class only selects, orders and reports, so
        /// instrument-specific behaviour comes from whichever strategy is injected.
        /// </summary>
        private readonly IAutoFunctionStrategy autoFunctionStrategy;

        /// <summary>
        /// Raised for a failed function unless ignoreAutoFunctionResults is set; the event carries
        /// the display name and, for a Bad-quality OptiStem, a fixed reason text, otherwise null.
        /// </summary>
        public event EventHandler<AutoFunctionConfirmationDialogEventArgs> ConfirmationDialogRequested;
        public event EventHandler<AutoFunctionsPerformerActivityChangedEventArgs> ActivityChanged;

        public AutoFunctionsPerformer(IAutoFunctionStrategy autoFunctionStrategy,
                                      INotificationsService notificationsService,
                                      INotificationPipeline notificationPipeline,
                                      IAutoFunctionsContainer autoFunctionsContainer)
        {
            this.autoFunctionStrategy = autoFunctionStrategy;
            this.notificationsService = notificationsService;
            this.notificationPipeline = notificationPipeline;
            this.autoFunctionsContainer = autoFunctionsContainer;
        }

        /// <summary>
        /// Returns Skipped without any notification when no function applies to the tile. A
        /// function applies if its mode is Local, if the tile is in its linked selected-tile list,
        /// or if its mode is Once and runOnceAutoFunctionAlreadyRun is false. The ref flag is
        /// passed on to PerformAutoFunctions, which only reads it.
        /// </summary>
        public TaskState PerformTileAutoFunctions(
            TileCoordinates tileCoord,
            ITilePositionCalculator calculator,
            bool runOnceAutoFunctionAlreadyRun,
            ITemJobTimeTracker currentJobTimeTracker,
            IHealthMonitoringAutoFunctionsReporter autoFunctionsReporter,
            CancellationToken cancelToken,
            ref bool ignoreAutoFunctionResults)
        {
            // The same predicate is evaluated again per function inside the loop;
            // DetermineIfAutoFunctionSelectedForTile can throw for an unknown tile list, so the
            // error may already surface here, before the info notification.
            if (autoFunctionsContainer.AutoFunctions.Any(af =>
                af.Settings.Mode == AutoFunctionMode.Local ||
                DetermineIfAutoFunctionSelectedForTile(af, tileCoord) ||
                af.Settings.Mode == AutoFunctionMode.Once &&
                !runOnceAutoFunctionAlreadyRun))
            {
                // Column and Row are shown one-based; tile (0, 2) is reported as column 1, row 3.
                var msg = string.Format(Resources.TemAcquisitionJobEngine_PerformLocalAutoFunctions_PerformingAutoFunctionsForTile,
                          tileCoord.Column + 1, tileCoord.Row + 1);
                notificationsService.NotifyInfo(notificationPipeline, msg);

                return PerformAutoFunctions(af =>
                           af.Settings.Mode == AutoFunctionMode.Local ||
                           DetermineIfAutoFunctionSelectedForTile(af, tileCoord) ||
                           af.Settings.Mode == AutoFunctionMode.Once &&
                           !runOnceAutoFunctionAlreadyRun,
                           tileCoord,
                           calculator,
                           currentJobTimeTracker,
                           cancelToken,
                           ref ignoreAutoFunctionResults);
            }

            return TaskState.Skipped;
        }

        /// <summary>
        /// Unlike the tile path, a failure here is always reported as an error, no dialog or
        /// activity event is raised, and the result is returned unchanged.
        /// </summary>
        public IAutoFunctionTaskResult PerformAutoEucentricAtCurrentPosition(CancellationToken cancellationToken)
        {
            var result = autoFunctionStrategy.PerformAutoEucentricAtCurrentPosition(cancellationToken);
            if (result.State == TaskState.Failed)
            {
                notificationsService.NotifyError(notificationPipeline, "Eucentric Height failed. " + result.NotificationMessage);
            }
            return result;
        }

        private TaskState PerformAutoFunctions(Func<IAutoFunction, bool> isSelected,
                                               TileCoordinates tileCoord,
                                               ITilePositionCalculator calculator,
                                               ITemJobTimeTracker currentJobTimeTracker,
                                               CancellationToken cancelToken,
                                               ref bool ignoreAutoFunctionResults)
        {
            // Stays Skipped when no function in the container passes isSelected.
            var autoFunctionResultingState = TaskState.Skipped;

            foreach (var autoFunction in autoFunctionsContainer.AutoFunctions)
            {
                // Check for stop.
                if (cancelToken.IsCancellationRequested)
                {
                    // Cancellation is only checked between functions, so a running function is not
                    // interrupted here, and the states of functions already run are dropped in
                    // favour of Aborting.
                    return TaskState.Aborting;
                }

                // If auto function is selected for perform.
                if (isSelected.Invoke(autoFunction))
                {
                    var desc = string.Format(Resources.TemAcquisitionJobEngine_PerformAutoFunctions_PerformingAutoFunction,
                                                autoFunction.Definition.DisplayName);
                    // Raised before the strategy call so listeners see which function is running;
                    // with no subscribers nothing happens.
                    ActivityChanged?.Invoke(this, new AutoFunctionsPerformerActivityChangedEventArgs(desc));

                    var autoFuncTaskResult = PerformAutoFunction(autoFunction, tileCoord, calculator, currentJobTimeTracker, cancelToken);

                    // An aborted function ends the loop at once with Aborting, after a warning;
                    // later functions do not run.
                    if (autoFuncTaskResult.State == TaskState.Aborting)
                    {
                        notificationsService.NotifyWarning(notificationPipeline, autoFunction.Definition.DisplayName + " has been aborted.");
                        return autoFuncTaskResult.State;
                    }
                    else if (autoFuncTaskResult.State == TaskState.Failed)
                    {
                        // With ignoreAutoFunctionResults set, a failure is only a warning, no
                        // dialog is requested, and the loop goes on to the next function.
                        if (ignoreAutoFunctionResults)
                        {
                            notificationsService.NotifyWarning(notificationPipeline, autoFunction.Definition.DisplayName + " failed. " + autoFuncTaskResult.NotificationMessage);
                        }
                        else if (autoFunction.Definition.Guid == AutoFunctionHelper.OptiStemId &&
                                 autoFuncTaskResult.ResultQuality == AutoFunctionResultQuality.Bad)
                        {
                            // A failed OptiStem whose quality is Bad gets a warning plus a dialog
                            // with a fixed reason; any other failure, including an OptiStem
                            // failure of another quality, gets an error and a dialog with a null
                            // reason.
                            notificationsService.NotifyWarning(notificationPipeline, autoFunction.Definition.DisplayName + " failed. Failed to achieve satisfactory focus quality.  " + autoFuncTaskResult.NotificationMessage);
                            ConfirmationDialogRequested?.Invoke(this, new AutoFunctionConfirmationDialogEventArgs(autoFunction.Definition.DisplayName, "Failed to achieve satisfactory focus quality."));
                        }
                        else
                        {
                            notificationsService.NotifyError(notificationPipeline, autoFunction.Definition.DisplayName + " failed. " + autoFuncTaskResult.NotificationMessage);
                            ConfirmationDialogRequested?.Invoke(this, new AutoFunctionConfirmationDialogEventArgs(autoFunction.Definition.DisplayName, null));
                        }
                    }

                    // Runs after the failure branch, so only a completed OptiStem gets a success
                    // message with its quality.
                    if (autoFunction.Definition.Guid == AutoFunctionHelper.OptiStemId &&
                        autoFuncTaskResult.State == TaskState.Completed)
                    {
                        notificationsService.NotifyInfo(notificationPipeline, $"{autoFunction.Definition.DisplayName} successful. Quality: {autoFuncTaskResult.ResultQuality}");
                    }

                    // Folds each selected function into one tile result: once any function returns
                    // anything but Completed (a strategy's success), the result stays Failed for the
                    // rest of the loop. Example: Completed, Failed, Completed gives Failed.
                    autoFunctionResultingState = autoFuncTaskResult.State == TaskState.Completed && autoFunctionResultingState != TaskState.Failed ?
                                                 TaskState.Finished : TaskState.Failed;
                }
            }

            // Finished means at least one function ran and each returned Completed; Skipped means
            // none was selected; Failed means some selected function returned a state other than
            // Completed or Aborting.
            return autoFunctionResultingState;
        }

        /// <summary>
        /// Dispatches on the definition's type to the strategy, passing the whole container; only
        /// OptiStem also receives the notification service and pipeline.
        /// </summary>
        private IAutoFunctionTaskResult PerformAutoFunction(IAutoFunction autoFunction,
                                                            TileCoordinates tileCoord,
                                                            ITilePositionCalculator calculator,
                                                            ITemJobTimeTracker currentJobTimeTracker,
                                                            CancellationToken cancellationToken)
        {
            IAutoFunctionTaskResult autoFunctionTaskResult;
            switch (autoFunction.Definition.Type)
            {
                case AutoFunctionType.AutoFocus:
                    autoFunctionTaskResult = autoFunctionStrategy.PerformAutoFocus(autoFunctionsContainer,
                                             tileCoord,
                                             calculator,
                                             currentJobTimeTracker,
                                             cancellationToken);
                    break;

                case AutoFunctionType.AutoEucentric:
                    autoFunctionTaskResult = autoFunctionStrategy.PerformAutoEucentric(autoFunctionsContainer,
                                             tileCoord,
                                             calculator,
                                             currentJobTimeTracker,
                                             cancellationToken);
                    break;

                case AutoFunctionType.OptiStem:
                    autoFunctionTaskResult = autoFunctionStrategy.PerformOptiStem(autoFunctionsContainer,
                                             tileCoord,
                                             calculator,
                                             currentJobTimeTracker,
                                             notificationsService,
                                             notificationPipeline,
                                             cancellationToken);
                    break;

                default:
                    // Any other type throws an InvalidOperationException, which
                    // PerformAutoFunctions does not catch, so it stops the tile loop and
                    // propagates to the caller.
                    throw new InvalidOperationException(string.Format(Resources.RequestedAutoFunctionIsNotSupported,
                                                        autoFunction.Definition.DisplayName));
            }

            return autoFunctionTaskResult;
        }

        /// <summary>
        /// Returns true only for a function in SelectedTiles mode whose linked list holds a tile
        /// with the same column and row; other modes, or a null list id, return false.
        /// </summary>
        private bool DetermineIfAutoFunctionSelectedForTile(IAutoFunction autoFunction, TileCoordinates tileCoord)
        {
            // If auto function setting mode is selected tiles, find from selected tile list if the auto function selected for
            // the tiles is linked.
            var autoFuncSettings = autoFunction.Settings;
            if (autoFuncSettings.Mode == AutoFunctionMode.SelectedTiles)
            {
                if (autoFuncSettings.SelectedTileListGuid != null)
                {
                    var selectedTileList = autoFunctionsContainer.GetAutoFunctionSelectedTileList(autoFuncSettings.SelectedTileListGuid.Value);
                    if (selectedTileList != null)
                    {
                        foreach (var tile in selectedTileList.SelectedTiles)
                        {
                            if (tile.Column == tileCoord.Column && tile.Row == tileCoord.Row) return true;
                        }
                    }
                    else
                    {
                        // An id that names no list in the container throws instead of returning
                        // false, so a dangling link stops the tile rather than skipping the
                        // function.
                        throw new InvalidOperationException(string.Format(Resources.AutoFunctionsManager_DetermineIfAutoFunctionSelectedForTile_AutofunctionRequestedUnknownListOfTiles,
                                                            autoFunction.Definition.DisplayName));
                    }
                }
            }

            return false;
        }
    }
}
