/*
 * Declares one entry point for each kind of auto function, and each returns a task result. The
 * tile-based methods take the container of functions and parameters, the tile coordinates with a
 * position calculator, the job time tracker and a cancellation token. OptiStem also takes a
 * notification service and pipeline. PerformAutoEucentricAtCurrentPosition needs none of the tile
 * context.
 */
using Rendario.Applications.Perseus.Plugin.TEM.Manager.AutoFunctions;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Interfaces.Services.NotificationsService;
using System.Threading;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager.AutoFunctions
{
    public interface IAutoFunctionStrategy
    {
        IAutoFunctionTaskResult PerformAutoFocus(IAutoFunctionsContainer autoFunctionsContainer, TileCoordinates tileCoord, ITilePositionCalculator calculator, ITemJobTimeTracker currentJobTimeTracker, CancellationToken cancellationToken);

        IAutoFunctionTaskResult PerformAutoEucentric(IAutoFunctionsContainer autoFunctionsContainer, TileCoordinates tileCoord, ITilePositionCalculator calculator, ITemJobTimeTracker currentJobTimeTracker, CancellationToken cancellationToken);

        IAutoFunctionTaskResult PerformAutoEucentricAtCurrentPosition(CancellationToken cancellationToken);

        IAutoFunctionTaskResult PerformOptiStem(IAutoFunctionsContainer autoFunctionsContainer, TileCoordinates tileCoord, ITilePositionCalculator calculator, ITemJobTimeTracker currentJobTimeTracker, INotificationsService notificationsService, INotificationPipeline notificationPipeline, CancellationToken cancellationToken);
    }
}
