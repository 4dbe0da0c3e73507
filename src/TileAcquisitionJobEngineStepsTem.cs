/*
 * The TEM variant of the tile acquisition steps. Acquisition logic comes from the shared TEM/EFTEM
 * base class, which this class points at the microscope's TEM acquisition interface. Parameters
 * are looked up in the TEM tile-layer cache, and CanServeJob accepts only jobs whose layer has TEM
 * parameters.
 */
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction;
using Maps.Common.PerseusBase;
using Maps.Plugins.Data;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Interfaces.Services.NotificationsService;
using System;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    public class TileAcquisitionJobEngineStepsTem : TileAcquisitionJobEngineStepsTemEftemBase, ITemAcquisitionJobEngineSteps
    {
        private static readonly Guid engineGuid = new Guid("{E5904BAF-0DCA-43B2-A2E8-3FB90166B74C}");

        public TileAcquisitionJobEngineStepsTem(ILayersManagerService layersManagerService, 
                                                IMicroscope microscope, 
                                                IPluginDescriptor pluginDescriptor, 
          ITemTileLayerManager temTileLayerManager, IFocusCalculator interpolatedFocusCalculator,
          INotificationsService notificationsService)
          : base(layersManagerService, microscope, pluginDescriptor, temTileLayerManager, interpolatedFocusCalculator, notificationsService)
        {
            // The base class works through the acquisition field, so it must be set here to the
            // TEM interface before any steps run.
            instrumentMode = InstrumentMode.Tem;
            acquisition = microscope.AcquisitionTem;
        }

        public ITemAcquisitionParameters GetAcquisitionParameters(ITileLayer tileLayer)
        {
            return temTileLayerManager.TemTileLayerDataCache.GetParameters(tileLayer);
        }

        public Guid EngineGuid => engineGuid;

        /// <summary>
        /// Uses the same checks as the STEM engine (tile-set job, layer found, plugin match),
        /// except that the layer's cached parameters must be TEM parameters.
        /// </summary>
        public bool CanServeJob(IJob job)
        {
            if (job is TemTileSetAcquisitionJob tileSetJob)
            {
                if (layersManagerService.FindLayer(tileSetJob.TileLayerGuid) is ITileLayer tileLayer 
                    && tileLayer.PluginGuid == pluginDescriptor.PluginGuid)
                    return GetAcquisitionParameters(tileLayer) is AcquisitionParametersTem;
            }
            return false;
        }
    }
}
