/*
 * Builds acquisition jobs for tile layers in the TEM plugin. The constructor passes the job
 * director and layer service to the base class and keeps the microscope-side services, which go
 * unchanged into each new TemTileSetAcquisitionJob. CreateJobForTileLayer first asks the job
 * director for an existing job bound to the layer's Guid and creates a new one only when none is
 * found. Either way, the job is reset to a ready, unstarted, scheduled state before it is
 * returned.
 */
using Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction;
using Rendario.Applications.Perseus.Base;
using Maps.Common.PerseusBase;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Interfaces.Services.AnalyticsService;
using Maps.Plugins.Interfaces.Services.JobControl;
using Maps.Plugins.Services.Job;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    public class TemTileLayerJobCreator : BaseTileLayerJobCreator
    {
        private readonly IMicroscope microscope;
        private readonly ITemTileLayerManager tileLayerManager;
        private readonly IAnalyticsService analyticsService;
        private readonly IJobControlTimeEstimationService jobControlTimeEstimationService;
        private readonly IBackgroundRunnable backgroundTask;
        private readonly IDefaultDurationEstimates defaultDurationEstimates;

        public TemTileLayerJobCreator(IAcquisitionJobDirector jobDirector, ILayersManagerService layersManagerService, IMicroscope microscope, ITemTileLayerManager tileLayerManager, IAnalyticsService analyticsService, IJobControlTimeEstimationService jobControlTimeEstimationService, IDefaultDurationEstimates defaultDurationEstimates, IBackgroundRunnable backgroundTask)
            : base(jobDirector, layersManagerService)
        {
            PluginGuid = PluginGuidHolder.Guid;
            this.microscope = microscope;
            this.tileLayerManager = tileLayerManager;
            this.analyticsService = analyticsService;
            this.jobControlTimeEstimationService = jobControlTimeEstimationService;
            this.backgroundTask = backgroundTask;
            this.defaultDurationEstimates = defaultDurationEstimates;
        }

        public override IAcquisitionJob CreateJobForTileLayer(ITileLayer tileLayer)
        {
            var job = FindJob(tileLayer) ??
                      new TemTileSetAcquisitionJob(tileLayer, microscope, tileLayerManager, analyticsService, jobControlTimeEstimationService, defaultDurationEstimates: defaultDurationEstimates, backgroundTask: backgroundTask);

            // This also applies to a reused job, so a job found from an earlier run starts again
            // from zero progress instead of keeping its previous state.
            job.JobState = JobState.Ready;
            job.Progress = 0;
            job.IsScheduled = true;
            return job;
        }

        private TemTileSetAcquisitionJob FindJob(ITileLayer tileLayer)
        {
            // Matches on the layer's Guid; a null result tells CreateJobForTileLayer to build a
            // fresh job.
            return jobDirector.FindJob<TemTileSetAcquisitionJob>(job => job.TileLayerGuid == tileLayer.Guid);
        }
    }
}
