/*
 * Decides whether a tile layer qualifies for iDPC processing and queues an IdpcProcessingJob for
 * it on the processing job director. Besides direct calls to QueueIdpcProcessing, the constructor
 * subscribes to the acquisition director's JobCompleted event. Through that, every finished
 * TemTileSetAcquisitionJob whose layer qualifies gets processing queued automatically. A layer
 * qualifies when it is not null, has acquired tiles, is a STEM layer, and its cached parameters
 * have DPC mode enabled.
 */
using System;
using Maps.Common.PerseusBase;
using Maps.Plugins.Interfaces;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    public class IdpcProcessingService : IIdpcProcessingService
    {
        private readonly IAcquisitionJobDirector acquisitionJobDirector;
        private readonly IProcessingJobDirector processingJobDirector;
        private readonly Maps.Plugins.Interfaces.Services.JobControl.IJobControlTimeEstimationService jobControlTimeEstimationService;
        private readonly ITemTileLayerManager temTileLayerManager;

        public IdpcProcessingService(IAcquisitionJobDirector acquisitionJobDirector, IProcessingJobDirector processingJobDirector, ITemTileLayerManager temTileLayerManager, Maps.Plugins.Interfaces.Services.JobControl.IJobControlTimeEstimationService jobControlTimeEstimationService)
        {
            this.acquisitionJobDirector = acquisitionJobDirector;
            this.processingJobDirector = processingJobDirector;
            this.temTileLayerManager = temTileLayerManager;
            this.jobControlTimeEstimationService = jobControlTimeEstimationService;
            acquisitionJobDirector.JobCompleted += AcquisitionJobDirectorOnJobCompleted;
        }

        /// <summary>
        /// Other job types and layers that don't qualify are ignored here without error, whereas
        /// QueueIdpcProcessing throws for an unqualified layer.
        /// </summary>
        private void AcquisitionJobDirectorOnJobCompleted(object sender, JobEventArgs e)
        {
            if (e.Job is TemTileSetAcquisitionJob job && CanProcessIdpc(job.TileLayer))
            {
                QueueIdpcProcessing(job.TileLayer);
            }
        }

        public void QueueIdpcProcessing(ITileLayer tileLayer)
        {
            if (!CanProcessIdpc(tileLayer))
            {
                throw new InvalidOperationException("Cannot process iDPC on the given tile layer.");
            }

            processingJobDirector.QueueJob(new IdpcProcessingJob(tileLayer, temTileLayerManager, jobControlTimeEstimationService));
        }

        public bool CanProcessIdpc(ITileLayer currentTileLayer)
        {
            if (currentTileLayer == null || !currentTileLayer.HasAcquiredTiles)
            {
                return false;
            }

            if(!temTileLayerManager.IsStemTileLayer(currentTileLayer))
            {
                return false;
            }

            // A layer with no cached parameters counts as not enabled, because the
            // null-conditional result is compared with true.
            return temTileLayerManager.StemTileLayerDataCache.GetParameters(currentTileLayer)?.IsDpcModeEnabled == true;
        }
    }
}
