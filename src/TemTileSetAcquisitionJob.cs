/*
 * Keeps a tile-layer acquisition job's readiness, error and warning text, display name and time
 * estimate in step with its tile layer, microscope, analytics dataset and services. Initialize
 * stores the collaborators, builds a time estimator over the shared JobTimeTracker, attaches
 * change handlers and then computes name and state once. Nearly every handler funnels into
 * UpdateJobState. UpdateJobState asks the tile layer manager whether the layer can be acquired and
 * whether it has warnings. It then passes a recalculated duration to the time estimation service
 * under this job's Guid. Dispose detaches the handlers that SubscribeEvents attached.
 */
namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    using System;
    using System.ComponentModel;
    using System.Runtime.Serialization;
    using System.Threading;
    using System.Threading.Tasks;
    using Rendario.Applications.Perseus.Base.Types;
    using Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction;
    using Maps.Common.PerseusBase;
    using Maps.Plugins.Interfaces;
    using Maps.Plugins.Interfaces.Services.AnalyticsService.AnalyticsProvider.Dataset;
    using Maps.Plugins.Interfaces.Services.AnalyticsService;
    using Maps.Plugins.Interfaces.Services.JobControl;
    using Maps.Plugins.Services.AnalyticsService;

    /// <summary>
    /// Defines a TEM TileSet acquisition job.
    /// </summary>
    [DataContract(IsReference = true)]
    [KnownType(typeof(TemAcquisitionJobBase))]
    public sealed class TemTileSetAcquisitionJob : TemAcquisitionJobBase, ISingleAcquisitionJob, ITileLayerJob
    {
        /// <summary>
        /// Provides the control interface for the microscope state machine.
        /// </summary>
        private IMicroscope microscope;

        /// <summary>
        /// The column whose valve changes this job follows; a reconnect gives the microscope a new one.
        /// </summary>
        private IColumn column;

        /// <summary>
        /// Provides interface for methods required by the Tile layer.
        /// </summary>
        private ITemTileLayerManager tileLayerManager;

        /// <summary>
        /// Provides interface for methods required by the Analytics service.
        /// </summary>
        private IAnalyticsService analyticsService;

        /// <summary>
        /// Receives this job's duration, keyed by the job's Guid, each time UpdateJobExecutionTime
        /// runs.
        /// </summary>
        private IJobControlTimeEstimationService jobControlTimeEstimationService;

        /// <summary>
        /// Its start and completion events each trigger a full state refresh of this job.
        /// </summary>
        private IBackgroundRunnable backgroundTask;

        /// <summary>
        /// Created in Initialize from the microscope, tile layer manager, JobTimeTracker and
        /// default estimates; computes the job duration from the tile layer and the current job
        /// state.
        /// </summary>
        private TemJobTimeEstimator jobTimeEstimator;

        /// <summary>
        /// Gets or sets the TileLayer that this job will be acquiring.
        /// </summary>
        public ITileLayer TileLayer { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="TemTileSetAcquisitionJob"/> class.
        /// </summary>
        /// <param name="tileLayer">Tile layer that will be used to acquire data.</param>
        /// <param name="microscope">MicroscopeManager.</param>
        /// <param name="tileLayerManager">TEM TileLayer manager.</param>
        /// <param name="analyticsService">Analytics service.</param>
        /// <param name="jobControlTimeEstimationService">Provides functionalities for time estimation calculation.</param>
        /// <param name="defaultDurationEstimates">The default duration estimates.</param>
        /// <param name="backgroundTask">Background task coordinator.</param>
        public TemTileSetAcquisitionJob(ITileLayer tileLayer, IMicroscope microscope, ITemTileLayerManager tileLayerManager, IAnalyticsService analyticsService, IJobControlTimeEstimationService jobControlTimeEstimationService, IDefaultDurationEstimates defaultDurationEstimates, IBackgroundRunnable backgroundTask)
        {
            // All wiring lives in Initialize, so by the time the constructor returns, handlers are
            // attached and CanBeStarted, the messages and the time estimate have their first
            // values.
            this.Initialize(
                tileLayer,
                microscope,
                tileLayerManager,
                analyticsService,
                jobControlTimeEstimationService,
                defaultDurationEstimates,
                backgroundTask);
        }

        /// <summary>
        /// Initializes this instance with the microscope, tileLayerManager, and tileLayer.
        /// </summary>
        /// <param name="tileLayer">Tile layer that will be used to acquire data.</param>
        /// <param name="microscope">MicroscopeManager.</param>
        /// <param name="tileLayerManager">TEM TileLayer manager.</param>
        /// <param name="analyticsService">Analytics service.</param>
        /// <param name="jobControlTimeEstimationService">Provides functionalities for time estimation calculation.</param>
        /// <param name="defaultDurationEstimates">The default duration estimates.</param>
        /// <param name="backgroundTask">Background task coordinator.</param>
        public void Initialize(ITileLayer tileLayer, IMicroscope microscope, ITemTileLayerManager tileLayerManager, IAnalyticsService analyticsService, IJobControlTimeEstimationService jobControlTimeEstimationService, IDefaultDurationEstimates defaultDurationEstimates, IBackgroundRunnable backgroundTask)
        {
            this.microscope = microscope;
            this.tileLayerManager = tileLayerManager;
            this.jobControlTimeEstimationService = jobControlTimeEstimationService;
            this.backgroundTask = backgroundTask;
            // Reading tileLayer.Guid here makes a null tile layer fail before any handler is
            // attached.
            this.TileLayerGuid = tileLayer.Guid;
            this.TileLayer = tileLayer;
            this.analyticsService = analyticsService;
            this.DefaultDurationEstimates = defaultDurationEstimates;
            // The estimator on the next line is given this same tracker instance, so the tracker
            // has to be created first.
            this.JobTimeTracker = new TemJobTimeTracker();
            this.jobTimeEstimator = new TemJobTimeEstimator(this.microscope, this.tileLayerManager, this.JobTimeTracker, this.DefaultDurationEstimates);
            // SubscribeEvents reads TileLayer, analyticsService, DefaultDurationEstimates and
            // backgroundTask, so every assignment above must come before it.
            this.SubscribeEvents();

            this.SetName();
            // Computes state once up front, because the handlers only run when a source actually
            // raises a change.
            this.UpdateJobState();
        }

        /// <inheritdoc/>
        public override async Task<DataSize> EstimateDataSpaceNeededAsync(CancellationToken cancellationToken)
        {
            // The size estimate is delegated entirely to the tile layer manager;
            // ConfigureAwait(false) lets the continuation run without returning to the caller's
            // synchronization context.
            return await this.tileLayerManager.EstimateDataSizeAsync(this.TileLayer, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Recomputes CanBeStarted, ErrorMessage, WarningMessage and the time estimate from the
        /// current tile layer; called once during Initialize and again from most event handlers.
        /// </summary>
        private void UpdateJobState()
        {
            this.CanBeStarted = this.tileLayerManager.CanBeAcquired(this.TileLayer, out var errMsg);
            // The message is kept only while the job cannot start, so an earlier error disappears
            // as soon as CanBeAcquired returns true again.
            this.ErrorMessage = this.CanBeStarted ? null : errMsg;

            var hasWarnings = this.tileLayerManager.HasAcquisitionWarnings(this.TileLayer, out var warningMessage);
            // For example, HasAcquisitionWarnings returning false with a leftover message still
            // sets WarningMessage to null; returning true keeps its message.
            this.WarningMessage = hasWarnings ? warningMessage : null;

            // Any change that affects readiness may also affect duration, so the estimate is
            // refreshed on every state update.
            this.UpdateJobExecutionTime();
        }

        private void SetName()
        {
            this.DisplayName = this.TileLayer.DisplayName;
        }

        private void SubscribeEvents()
        {
            // Dataset handlers are attached only while the analytics service reports itself
            // available and the layer has a dataset; UnsubscribeEvents applies the same checks
            // before detaching them.
            if (this.analyticsService.IsAvailable)
            {
                IAnalyticsDataset analyticsDataset = this.TileLayer.GetAnalyticsDataset();

                if (analyticsDataset != null)
                {
                    analyticsDataset.CanAcquireChanged += this.Dataset_CanAcquireChanged;
                    analyticsDataset.IsAcquisitionEnabledChanged += this.AnalyticsDataset_IsAcquisitionEnabledChanged;
                    analyticsDataset.CanAcquireChanged += this.AnalyticsDataset_CanAcquireChanged;
                }
            }

            // Renames and other property changes of the layer are only observed when it implements
            // INotifyPropertyChanged.
            if (this.TileLayer is INotifyPropertyChanged notifyPropertyChanged)
            {
                notifyPropertyChanged.PropertyChanged += this.TileLayer_PropertyChanged;
            }

            this.TileLayer.DataSizeParameterChanged += this.TileLayer_DataSizeParameterChanged;

            if (this.tileLayerManager != null)
            {
                // The manager's parameter object for this layer is watched separately from the
                // layer's own properties.
                var tileLayerParams = this.tileLayerManager.GetTileLayerParameters(this.TileLayer);
                if (tileLayerParams != null)
                {
                    tileLayerParams.PropertyChanged += this.LayerParams_OnPropertyChanged;
                }

                this.tileLayerManager.AutoFunctionsDefaultTemplatesChanged += this.TileLayerManager_AutoFunctionsDefaultTemplatesChanged;
            }

            if (this.microscope != null)
            {
                this.microscope.IsConnectedChanged += this.MicroscopeManager_IsConnectedChanged;
                this.microscope.InstrumentModeChanged += this.MicroscopeManager_CurrentModeChanged;
                // The column is stored so that UnsubscribeEvents detaches from the same column
                // object it attached to, even if microscope.Column later returns another instance.
                this.column = this.microscope.Column;
                this.column.ColumnValvesStateChanged += this.Column_ColumnValvesStateChanged;
            }

            this.DefaultDurationEstimates.DefaultEstimatesUpdated += this.DefaultDurationEstimates_DefaultEstimatesUpdated;
            this.backgroundTask.BackgroundTaskStarted += this.BackgroundTask_Started;
            this.backgroundTask.BackgroundTaskCompleted += this.BackgroundTask_Completed;
        }

        private void UpdateJobExecutionTime()
        {
            // The estimate is computed from the layer and the current jobState and handed to the
            // service under this job's Guid.
            this.jobControlTimeEstimationService.SetTimeEstimation(this.Guid, this.jobTimeEstimator.CalculateJobTime(this.TileLayer, this.jobState));
        }

        /// <summary>
        /// Mirrors SubscribeEvents; each removal must pair with an addition there, or the event
        /// source keeps a reference to this job and its handler keeps firing.
        /// </summary>
        private void UnsubscribeEvents()
        {
            if (this.analyticsService.IsAvailable)
            {
                IAnalyticsDataset analyticsDataset = this.TileLayer.GetAnalyticsDataset();

                if (analyticsDataset != null)
                {
                    analyticsDataset.CanAcquireChanged -= this.Dataset_CanAcquireChanged;
                    analyticsDataset.IsAcquisitionEnabledChanged -= this.AnalyticsDataset_IsAcquisitionEnabledChanged;
                    analyticsDataset.CanAcquireChanged -= this.AnalyticsDataset_CanAcquireChanged;
                }
            }

            if (this.TileLayer is INotifyPropertyChanged notifyPropertyChanged)
            {
                notifyPropertyChanged.PropertyChanged -= this.TileLayer_PropertyChanged;
            }

            if (this.tileLayerManager != null)
            {
                var tileLayerParams = this.tileLayerManager.GetTileLayerParameters(this.TileLayer);
                if (tileLayerParams != null)
                {
                    tileLayerParams.PropertyChanged -= this.LayerParams_OnPropertyChanged;
                }

                this.tileLayerManager.AutoFunctionsDefaultTemplatesChanged -= this.TileLayerManager_AutoFunctionsDefaultTemplatesChanged;
            }

            this.TileLayer.DataSizeParameterChanged -= this.TileLayer_DataSizeParameterChanged;
            if (this.microscope != null)
            {
                this.microscope.IsConnectedChanged -= this.MicroscopeManager_IsConnectedChanged;
                this.microscope.InstrumentModeChanged -= this.MicroscopeManager_CurrentModeChanged;
                this.column.ColumnValvesStateChanged -= this.Column_ColumnValvesStateChanged;
            }

            this.DefaultDurationEstimates.DefaultEstimatesUpdated -= this.DefaultDurationEstimates_DefaultEstimatesUpdated;
            this.backgroundTask.BackgroundTaskStarted -= this.BackgroundTask_Started;
            this.backgroundTask.BackgroundTaskCompleted -= this.BackgroundTask_Completed;
        }

        /// <summary>
        /// Releases all resources used by this job.  That is, it unsubscribes it from events.
        /// </summary>
        public void Dispose()
        {
            // Releasing here means only detaching handlers; nothing else is freed.
            this.UnsubscribeEvents();
        }

        /// <summary>
        /// Default estimates only influence duration, so this refreshes the estimate without
        /// recomputing CanBeStarted or the messages.
        /// </summary>
        private void DefaultDurationEstimates_DefaultEstimatesUpdated(object sender, EventArgs e)
        {
            this.UpdateJobExecutionTime();
        }

        private void AnalyticsDataset_CanAcquireChanged(object sender, EventArgs e)
        {
            this.UpdateJobState();
        }

        private void AnalyticsDataset_IsAcquisitionEnabledChanged(object sender, EventArgs e)
        {
            this.UpdateJobState();
        }

        private void Dataset_CanAcquireChanged(object sender, EventArgs e)
        {
            this.UpdateJobState();
        }

        private void TileLayerManager_AutoFunctionsDefaultTemplatesChanged(object sender, EventArgs e)
        {
            // Template and parameter changes re-evaluate the job only while it is Pending; in any
            // other state they are ignored.
            if (this.JobState == JobState.Pending)
            {
                this.UpdateJobState();
            }
        }

        private void LayerParams_OnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (this.JobState == JobState.Pending)
            {
                this.UpdateJobState();
            }
        }

        private void TileLayer_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // The name is refreshed only for DisplayName changes, but every layer property change
            // re-evaluates state.
            if (e.PropertyName == nameof(ILayer.DisplayName))
            {
                this.SetName();
            }

            this.UpdateJobState();
        }

        private void TileLayer_DataSizeParameterChanged(object sender, string e)
        {
            // A data-size change raises the base class notification instead of updating state, so
            // listeners can call EstimateDataSpaceNeededAsync again.
            this.OnDataSpaceNeededChanged();
        }

        private void MicroscopeManager_IsConnectedChanged(object sender, EventArgs e)
        {
            this.UpdateJobState();
        }

        private void MicroscopeManager_CurrentModeChanged(object sender, EventArgs e)
        {
            this.UpdateJobState();
        }

        /// <summary>
        /// Opening or closing column valves can change whether the layer can be acquired, so state
        /// is recomputed.
        /// </summary>
        private void Column_ColumnValvesStateChanged(object sender, EventArgs e)
        {
            this.UpdateJobState();
        }

        /// <summary>
        /// Handles the background task being started.
        /// </summary>
        private void BackgroundTask_Started(object sender, EventArgs args)
        {
            this.UpdateJobState();
        }

        /// <summary>
        /// Handles the background task being completed.
        /// </summary>
        private void BackgroundTask_Completed(object sender, EventArgs args)
        {
            this.UpdateJobState();
        }
    }
}
