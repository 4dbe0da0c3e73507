using System;
using Maps.Common.PerseusBase;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Interfaces.Services.NotificationsService;
using Rendario.Applications.AutoFunctions.Datamodel;
using Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager;

/// <summary>
/// Class implementing service methods for EFTEM acquisitions performed automatically by Microscope.
/// </summary>
public class TileAcquisitionJobEngineStepsEftem : TileAcquisitionJobEngineStepsTemEftemBase, ITemAcquisitionJobEngineSteps
{
    /// <summary>
    /// Fixed id, so this engine has the same identity every time it is created.
    /// </summary>
    private static readonly Guid engineGuid = new Guid("{BF496B0E-0452-4CC2-A323-03E451B24E36}");

    /// <summary>
    /// Create a new instance of the Tile Acquisition Job Engine for EFTEM.
    /// </summary>
    public TileAcquisitionJobEngineStepsEftem(ILayersManagerService layersManagerService, IMicroscope microscope,
        IPluginDescriptor pluginDescriptor, ITemTileLayerManager temTileLayerManager,
        IFocusCalculator interpolatedFocusCalculator, INotificationsService notificationsService) :
        base(layersManagerService, microscope, pluginDescriptor, temTileLayerManager, interpolatedFocusCalculator, notificationsService)
    {
        // Sets the mode reported by GetCompatibleInstrumentMode and binds the microscope's EFTEM
        // acquisition for the shared TEM/EFTEM steps.
        this.instrumentMode = InstrumentMode.Eftem;
        this.acquisition = microscope.AcquisitionEftem;
    }

    /// <summary>
    /// Gets EFTEM Acquisition parameters for current tile layer.
    /// </summary>
    /// <param name="tileLayer">The <see cref="ITileLayer"/> for which the current parameters are returned.</param>
    public ITemAcquisitionParameters GetAcquisitionParameters(ITileLayer tileLayer) =>
        temTileLayerManager.EftemTileLayerDataCache.GetParameters(tileLayer);

    #region Implementation of IPluginDescriptor

    /// <inheritdoc />
    public Guid EngineGuid => engineGuid;

    #endregion

    #region Implementation of IJobEngine
    /// <inheritdoc />
    public bool CanServeJob(IJob job)
    {
        // Only TEM tile-set jobs are considered. Any other job type is refused.
        if (job is TemTileSetAcquisitionJob tileSetJob)
        {
            // The layer must exist, be an ITileLayer and belong to this plugin. A null result from
            // FindLayer fails the pattern and falls through to false.
            if (layersManagerService.FindLayer(tileSetJob.TileLayerGuid) is ITileLayer targetLayer &&
                targetLayer.PluginGuid == pluginDescriptor.PluginGuid
               )
            {
                // TEM and EFTEM layers share the job type, so the cached parameter type decides
                // whether the job is EFTEM.
                return GetAcquisitionParameters(targetLayer) is AcquisitionParametersEftem;
            }
        }

        return false;
    }

    #endregion

}
