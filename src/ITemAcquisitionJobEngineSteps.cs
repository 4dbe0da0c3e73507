using Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction;
using Maps.Common.PerseusBase;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services.NotificationsService;
using System;
using System.Collections.Generic;
using System.Threading;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    /// <summary>
    /// Represents the implementation of a plugin which can execute an acquisition job.
    /// </summary>
    public interface ITemAcquisitionJobEngineSteps
    {
        /// <summary>
        /// Reads the acquisition parameters stored with the given tile layer.
        /// </summary>
        ITemAcquisitionParameters GetAcquisitionParameters(ITileLayer tileLayer);
        /// <summary>
        /// Sets focus on the parameters by interpolating for the given stage position, so that each
        /// tile gets a focus value that matches its own location.
        /// </summary>
        void SetInterpolatedFocusAtPosition(ITemAcquisitionParameters acqParams, Base.Types.Position position);

        /// <summary>
        /// Acquires the set of defined tiles
        /// </summary>
        /// <param name="tileLayer"></param>
        /// <param name="acqParams"></param>
        /// <param name="tileCoord"></param>
        /// <param name="cancelToken"></param>
        Dictionary<int, AcquiredImage> Acquire(ITileLayer tileLayer, ITemAcquisitionParameters acqParams, TileCoordinates tileCoord, CancellationToken cancelToken);
        /// <summary>
        /// The instrument mode that this engine's acquisitions run in.
        /// </summary>
        InstrumentMode GetCompatibleInstrumentMode();

        /// <summary>
        /// Gets the ID of the plugin {5A913EB8-C67B-41d2-B11B-C281E19C2E90}.
        /// </summary>
        Guid EngineGuid { get; }

        /// <summary>
        /// Checks if the executing engine can serve a given job
        /// </summary>
        /// <param name="job"></param>
        /// <returns></returns>
        bool CanServeJob(IJob job);
        
        /// <summary>
        /// Must be set before acquisition so the engine can publish notifications.
        /// </summary>
        void SetNotificationPipeline(INotificationPipeline notificationPipeline);

        /// <summary>
        /// Sets the <see cref="AcquisitionParametersBase.TileLayerRotationCorrectionRequired"/> property of a tilelayer and <see cref="ITemAcquisitionParameters"/> pair to the correct value.
        /// This influences whether the camera image must be rotated before further processing.
        /// This should be called before the image is processed.
        /// </summary>
        /// <param name="tileLayer"></param>
        /// <param name="acquisitionParameters"></param>
        void EnsureCorrectTileLayerRotation(ITileLayer tileLayer, ITemAcquisitionParameters acquisitionParameters);
    }
}
