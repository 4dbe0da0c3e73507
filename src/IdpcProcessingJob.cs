using System.ComponentModel;
using Rendario.Applications.Perseus.Project;
using Maps.Common.PerseusBase;
using Maps.Plugins.Data;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services.JobControl;
using System;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    /// <summary>
    /// Represents a job that processes an iDpc Project.
    /// </summary>
    public class IdpcProcessingJob : ProjectBaseJob, ITileLayerJob, IQueryTileLayerJob
    {
        /// <summary>
        /// Holds a reference to the tem tile layer manager.
        /// </summary>
        private readonly ITemTileLayerManager temTileLayerManager;

        /// <summary>
        /// Holds a reference to the JobControlTimeEstimationService.
        /// </summary>
        private readonly IJobControlTimeEstimationService jobControlTimeEstimationService;
        
        /// <summary>
        /// Returns the tile layer that the acquisition job began with.
        /// </summary>
        public ITileLayer TileLayerAdapter { get; private set; }
        
        /// <summary>
        /// Returns the GUID of the displayable tile layer that the acquisition job began with.
        /// </summary>
        public Guid TileLayerGuid => TileLayerAdapter.Guid;

        /// <summary>
        /// Returns the display name for the job.
        /// </summary>
        public string DisplayName => "Processing iDPC on " + TileLayerAdapter.DisplayName;

        /// <summary>
        /// Gets the unique identifier of this plugin job.
        /// </summary>
        public Guid Guid { get; }

        /// <summary>
        /// Returns false because this job does not use the microscope.
        /// </summary>
        public bool UsesMicroscope => false;
        
        /// <summary>
        /// Returns true if the job can be started now (e.g. valid state, condition is met, etc.).
        /// </summary>
        public override bool CanBeStarted => true;

        public IdpcProcessingJob(ITileLayer tileLayer, ITemTileLayerManager temTileLayerManager, IJobControlTimeEstimationService jobControlTimeEstimationService)
        {
            // A null tile layer is rejected here, since the display name, GUID and estimate all
            // read it.
            TileLayerAdapter = tileLayer ?? throw new InvalidOperationException("An iDPC processing job must have a tileLayer to work on.");
            this.temTileLayerManager = temTileLayerManager;
            this.jobControlTimeEstimationService = jobControlTimeEstimationService;

            Guid = Guid.NewGuid();

            // The estimate is registered once before any event is wired, so a new job already has
            // a time.
            UpdateJobState();
            // The job listens to its own changes so that a transition to Finished unregisters its
            // estimate.
            PropertyChanged += IdpcProcessingJob_PropertyChanged;

            // Any tile layer property change re-estimates, since rows, columns or parameters may
            // have changed.
            TileLayerAdapter.PropertyChanged += TileLayer_PropertyChanged;
        }

        private void IdpcProcessingJob_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(JobState))
            {
                UpdateJobState();
            }
        }

        private void TileLayer_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            UpdateJobState();
        }

        private void UpdateJobState()
        {
            // The estimate is set before the Finished check, so a finished job briefly gets an
            // estimate and then removes it.
            UpdateTimeEstimation();
            
            // always clear any out-of-date warning message when state changes
            WarningMessage = null;

            // The time estimation service is optional; with null, no estimate is registered or
            // removed.
            if (JobState == JobState.Finished && jobControlTimeEstimationService != null)
            {
                jobControlTimeEstimationService.UnregisterJobTimeEstimation(Guid);
            }
        }

        private void UpdateTimeEstimation()
        {
            if (jobControlTimeEstimationService != null && TileLayerAdapter != null)
            {
                jobControlTimeEstimationService.SetTimeEstimation(Guid, GetTimeEstimation(TileLayerAdapter));
            }
        }

        private TimeSpan GetTimeEstimation(ITileLayer tileLayer)
        {
            var stemAcquisitionParameters = temTileLayerManager.StemTileLayerDataCache.GetParameters(tileLayer);

            // if stem acquisition parameters can not be found, use the default settings (DF-S)
            var dimension = 512.0;

            // if the resolution can be parsed, then it will be used
            if (stemAcquisitionParameters != null)
            {
                if (stemAcquisitionParameters.Resolution.HasValue)
                {
                    // Only the width is used, which assumes square tiles.
                    dimension = stemAcquisitionParameters.Resolution.Value.Width;
                }
            }

            // Time grows with pixel count per tile: 0.2 seconds per 512-wide tile, so a 1024-wide
            // tile is 4 * 0.2 = 0.8 seconds.
            var factor = Math.Pow(dimension / 512.0, 2) * 0.2;

            // Example: 10 columns by 5 rows of 512 tiles is 50 * 0.2 = 10 seconds.
            return TimeSpan.FromSeconds(tileLayer.Columns * tileLayer.Rows * factor);
        }

        public bool Contains(Guid layerGuid)
        {
            return this.TileLayerGuid == layerGuid;
        }

        public bool ContainsAnotherLayerExcept(Guid layerGuid)
        {
            // This job works on a single layer, so it never involves any other.
            return false;
        }
    }
}
