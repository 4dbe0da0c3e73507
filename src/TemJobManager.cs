/*
 * Serves TemTileSetAcquisitionJob instances for the job framework. The base class is bound to the
 * plugin GUID and a configuration provider. CanServe accepts only that job type. The constructor
 * only stores the services. The real work happens in InitializeJob, which looks up the job's tile
 * layer by GUID and then gives the job that layer together with every stored service.
 */
using Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction;
using Maps.Common.PerseusBase;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Interfaces.Services.AnalyticsService;
using Maps.Plugins.Interfaces.Services.JobControl;
using Maps.Plugins.Services.AnalyticsService;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    public class TemJobManager : JobManagerBase<TemTileSetAcquisitionJob>
    {
        private readonly ILayersManagerService layersManagerService;
        private readonly IMicroscope microscope;
        private readonly ITemTileLayerManager tileLayerManager;
        private readonly IAnalyticsService analyticsService;
        private readonly IJobControlTimeEstimationService jobControlTimeEstimationService;
        private readonly IDefaultDurationEstimates defaultDurationEstimates;
        private readonly IBackgroundRunnable backgroundTask;

        /// <summary>
        /// These dependencies are stored unchanged so that each job initialized later gets the same
        /// service instances.
        /// </summary>
        public TemJobManager(IConfigurationProvider configurationProvider,
            ILayersManagerService layersManagerService,
            IAnalyticsService analyticsService,
            IMicroscope microscope,
            ITemTileLayerManager tileLayerManager,
            IJobControlTimeEstimationService jobControlTimeEstimationService,
            IDefaultDurationEstimates defaultDurationEstimates,
            IBackgroundRunnable backgroundTask)
            : base(PluginGuidHolder.Guid, configurationProvider)
        {
            this.layersManagerService = layersManagerService;
            this.microscope = microscope;
            this.tileLayerManager = tileLayerManager;
            this.analyticsService = analyticsService;
            this.jobControlTimeEstimationService = jobControlTimeEstimationService;
            this.defaultDurationEstimates = defaultDurationEstimates;
            this.backgroundTask = backgroundTask;
        }

        public override bool CanServe(IJob job)
        {
            return job is TemTileSetAcquisitionJob;
        }

        /// <summary>
        /// This returns the same job instance after Initialize has changed it. It returns null,
        /// with the job left uninitialized, when no layer is found for the job's TileLayerGuid or
        /// when the layer found is not an ITileLayer.
        /// </summary>
        public override TemTileSetAcquisitionJob InitializeJob(TemTileSetAcquisitionJob job)
        {
            ILayer tileLayer = layersManagerService.FindLayer(job.TileLayerGuid);
            // The type pattern also fails on null, so a layer that was not found takes the null
            // return below.
            if (tileLayer is ITileLayer tLayer)
            {
                job.Initialize(tLayer, microscope, tileLayerManager, analyticsService, jobControlTimeEstimationService, defaultDurationEstimates, backgroundTask);
                return job;
            }
            return null;
        }
    }
}
