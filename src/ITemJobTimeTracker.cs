/*
 * Declares a timer for the steps of a TEM job. Callers start and stop a measurement per
 * measurement type, read each step's duration as a nullable value, and set a notifications service
 * and pipeline.
 */
using Maps.Plugins.Interfaces.Services.NotificationsService;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    public interface ITemJobTimeTracker
    {
        //Public properties
        double? TileAcquisition { get; }
        double? MoveStage { get; }
        double? SaveTileImage { get; }
        double? MicroscopeSetup { get; }
        double? AutoFocusExecution { get; }
        double? AutoEucentricExecution { get; }
        double? AutoOptistemExecution { get; }

        void StartMeasurement(MeasurementType type);
        /// <summary>
        /// Meant to follow StartMeasurement for the same type. discardMeasuredTime defaults to
        /// false and offset defaults to 0.
        /// </summary>
        void StopMeasurement(MeasurementType type, bool discardMeasuredTime = false, double offset = 0);

        /// <summary>
        /// Sets the notification pipeline
        /// </summary>
        /// <param name="notificationsService"></param>
        /// <param name="notificationPipeline"></param>
        void SetNotificationPipeline(INotificationsService notificationsService, INotificationPipeline notificationPipeline);
    }
}
