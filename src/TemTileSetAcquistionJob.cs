/*
 * Runs the acquisition of one tile layer as a job, keeping its start permission, error and warning
 * messages, display name and time estimate in step with its surroundings. Initialize stores the
 * collaborators and subscribes to events on the layer, its analytics dataset, the microscope, its
 * column and the background task, then computes the state once. Most events funnel into
 * UpdateJobState, and Dispose detaches the same handlers.
 */
using Rendario.Applications.Perseus.Base.Types;
using Maps.Common.PerseusBase;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services.AnalyticsService;
using Maps.Plugins.Interfaces.Services.JobControl;
using Maps.Plugins.Manager;
using Maps.Plugins.Services.AnalyticsService;
using Maps.Plugins.Services.Logging;
using System;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    [DataContract(IsReference = true)]
    [KnownType(typeof(TemAcquistionJobBase))]
    public sealed class TemTileSetAcquistionJob : TemAcquistionJobBase, ISingleAcquisitionJob
    {
        public ITileLayer TileLayer { get; set; }
        private IMicroscope microscope;
        // The column subscribed to; a reconnect gives the microscope a new one.
        private IColumn column;
        private ITemTileLayerManager tileLayerManager;
        private IAnalyticsService analyticsService;
        private IJobControlTimeEstimationService jobControlTimeEstimationService;
        private IBackgroundRunnable backgroundTask;

        public TemTileSetAcquistionJob( ITileLayer tileLayer, IMicroscope microscope, ITemTileLayerManager tileLayerManager,
                                        IAnalyticsService analyticsService, IJobControlTimeEstimationService jobControlTimeEstimationService, IBackgroundRunnable backgroundTask)
        {
            Initialize(tileLayer, microscope, tileLayerManager, analyticsService, jobControlTimeEstimationService, backgroundTask);
        }

        /// <summary>
        /// Public, so it can run again, but it never detaches earlier handlers; without a Dispose
        /// first, every event would be handled twice.
        /// </summary>
        public void Initialize( ITileLayer tileLayer, IMicroscope microscope, ITemTileLayerManager tileLayerManager,
                                IAnalyticsService analyticsService, IJobControlTimeEstimationService jobControlTimeEstimationService, IBackgroundRunnable backgroundTask)
        {
            // Every field is assigned before SubscribeEvents and UpdateJobState, which read them;
            // calling those earlier would dereference null fields.
            this.microscope = microscope;
            this.tileLayerManager = tileLayerManager;
            this.jobControlTimeEstimationService = jobControlTimeEstimationService;
            this.backgroundTask = backgroundTask;
            this.TileLayerGuid = tileLayer.Guid;
            this.TileLayer = tileLayer;
            this.analyticsService = analyticsService;

            SubscribeEvents();
            SetName();
            UpdateJobState();
        }

        public override async Task<DataSize> EstimateDataSpaceNeededAsync()
        {
            // The estimate counts both mask and tile data.
            return await tileLayerManager.EstimateDataSizeAsync(TileLayer, includeMaskData: true, includeTileData: true);
        }

        #region UpdateJobState

        private void UpdateJobState()
        {
            string statusMessage;
            // ErrorMessage carries the manager's status only when the job cannot start. Warnings
            // are looked up independently, so a startable job can still show one.
            this.CanBeStarted = tileLayerManager.CanBeAcquired(TileLayer, out statusMessage);
            this.ErrorMessage = this.CanBeStarted ? null : statusMessage;

            string warningMessage;
            var hasWarnings = tileLayerManager.HasAcquisitionWarnings(TileLayer, out warningMessage);
            this.WarningMessage = hasWarnings ? warningMessage : null;

            // The time estimate is refreshed on every state update, keyed by this job's Guid.
            UpdateJobExecutionTime();
        }

        #endregion

        #region Name aktualisieren
        private void SetName()
        {
            // For example, a layer named Grid 3 yields Acquire Grid 3.
            this.DisplayName = string.Format("Acquire {0}", TileLayer.DisplayName);
        }
        #endregion

        #region Udpate Logic

        private void SubscribeEvents()
        {
            // Dataset events attach only when the analytics service is available and the layer has
            // a dataset. Two handlers go on CanAcquireChanged, so that event runs UpdateJobState
            // twice.
            if (analyticsService.IsAvailable)
            {
                var dataset = TileLayer.GetAnalyticsDataset();
                if (dataset != null)
                {
                    dataset.CanAcquireChanged += Dataset_CanAcquireChanged;
                    dataset.IsAcquisitionEnabledChanged += AnalyticsDataset_IsAcquisitionEnabledChanged;
                    dataset.CanAcquireChanged += AnalyticsDataset_CanAcquireChanged;
                }
            }

            TileLayer.PropertyChanged += TileLayer_PropertyChanged;
            TileLayer.DataSizeParameterChanged += TileLayer_DataSizeParameterChanged;
            // Without a microscope the job still tracks the layer and background task, but
            // connection, mode and valve changes go unobserved.
            if (microscope != null)
            {
                microscope.IsConnectedChanged += new EventHandler(MicroscopeManager_IsConnectedChanged);
                microscope.InstrumentModeChanged += new EventHandler(MicroscopeManager_CurrentModeChanged);
                column = microscope.Column;
                column.ColumnValvesStateChanged += new EventHandler(Column_ColumnValvesStateChanged);
            }
            backgroundTask.BackgroundTaskStarted += BackgroundTask_Started;
            backgroundTask.BackgroundTaskCompleted += BackgroundTask_Completed;
        }

        private void UpdateJobExecutionTime() 
        {
            jobControlTimeEstimationService.SetTimeEstimation(
                Guid,
                TemJobTimeEstimator.CalculateJobTime(TileLayer));
        }

        private void AnalyticsDataset_CanAcquireChanged(object sender, EventArgs e)
        {
            UpdateJobState();
        }

        private void AnalyticsDataset_IsAcquisitionEnabledChanged(object sender, EventArgs e)
        {
            UpdateJobState();
        }

        private void Dataset_CanAcquireChanged(object sender, EventArgs e)
        {
            UpdateJobState();
        }

        private void UnsubscribeEvents()
        {
            if (analyticsService.IsAvailable)
            {
                // The dataset is fetched again, so detaching works only if the service is still
                // available and the layer returns the same dataset.
                var dataset = TileLayer.GetAnalyticsDataset();
                if (dataset != null)
                {
                    dataset.CanAcquireChanged -= Dataset_CanAcquireChanged;
                    dataset.IsAcquisitionEnabledChanged -= AnalyticsDataset_IsAcquisitionEnabledChanged;
                    dataset.CanAcquireChanged -= AnalyticsDataset_CanAcquireChanged;
                }
            }

            TileLayer.PropertyChanged -= TileLayer_PropertyChanged;
            TileLayer.DataSizeParameterChanged -= TileLayer_DataSizeParameterChanged;
            if (microscope != null)
            {
                // Fresh EventHandler instances still remove the originals because delegate
                // equality compares target and method.
                microscope.IsConnectedChanged -= new EventHandler(MicroscopeManager_IsConnectedChanged);
                microscope.InstrumentModeChanged -= new EventHandler(MicroscopeManager_CurrentModeChanged);
                // Uses the stored column rather than microscope.Column, so the handler added in
                // SubscribeEvents is the one removed.
                column.ColumnValvesStateChanged -= new EventHandler(Column_ColumnValvesStateChanged);
            }
            backgroundTask.BackgroundTaskStarted -= BackgroundTask_Started;
            backgroundTask.BackgroundTaskCompleted -= BackgroundTask_Completed;
        }

        #region IDisposable-Implementierung
        public void Dispose()
        {
            // Only detaches handlers; the time estimate and other job state are left as they are.
            UnsubscribeEvents();
        }
        #endregion

        private void TileLayer_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // A rename updates the display name first; any property change, the rename included,
            // then refreshes state.
            if (e.PropertyName == "DisplayName")
            {
                SetName();
            }
            UpdateJobState();
        }

        private void TileLayer_DataSizeParameterChanged(object sender, string e)
        {
            // Only signals that the needed data space changed; the job state is not recomputed
            // here.
            OnDataSpaceNeededChanged();
        }

        private void MicroscopeManager_IsConnectedChanged(object sender, EventArgs e)
        {
            UpdateJobState();
        }

        private void MicroscopeManager_CurrentModeChanged(object sender, EventArgs e)
        {
            UpdateJobState();
        }

        private void Column_ColumnValvesStateChanged(object sender, EventArgs e)
        {
            UpdateJobState();
        }

        private void BackgroundTask_Started(object sender, EventArgs args)
        {
            // Blocks starting while the background task runs, without setting ErrorMessage; the
            // Completed handler recomputes the real value.
            this.CanBeStarted = false;
        }

        private void BackgroundTask_Completed(object sender, EventArgs args)
        {
            UpdateJobState();
        }
        #endregion
    }
}
