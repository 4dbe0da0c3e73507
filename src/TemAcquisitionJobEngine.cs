/*
 * Runs a tiled TEM, EFTEM or STEM acquisition job for one tile layer as an IJobEngine, with
 * control routed through a set of state objects. Start and Stop are passed to the current state
 * object, which calls back into DoStarting, DoStart, DoStopping and DoStop. DoStart runs
 * InternalStart on a background task and hands the outcome flags to the running state when that
 * task is done. InternalStart validates the instrument, raises a warning if the stored alignment
 * correction differs, then AcquireTilesCore holds a system lock while it sets up channels and
 * DoTilingLoop works through the queued tiles: readiness wait, microscope setup, stage move, auto
 * functions, acquisition, optional digital correction and save. Fields such as the cancellation
 * source, the notification pipeline, the tile counters and the outcome flags link the background
 * run to the state machine and the event handlers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Rendario.Applications.Common.CalibrationsAccess;
using Rendario.Applications.Common.Services;
using Rendario.Applications.Common.Tasks;
using Rendario.Applications.Perseus.Base;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Plugin.TEM.HealthMonitoring;
using Rendario.Applications.Perseus.Plugin.TEM.Manager.AutoFunctions;
using Rendario.Applications.Perseus.Plugin.TEM.Manager.Helper;
using Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction;
using Rendario.Applications.Perseus.Plugin.TEM.Manager.Properties;
using Rendario.Applications.Perseus.Project;
using Rendario.Imaging;
using Maps.Common.PerseusBase;
using Maps.LoggingService;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Interfaces.Services.AnalyticsService;
using Maps.Plugins.Interfaces.Services.DialogFactoryService;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.ProgressDialog;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.ProgressDialog.Contents;
using Maps.Plugins.Interfaces.Services.JobEstimationStatisticsService;
using Maps.Plugins.Interfaces.Services.NotificationsService;
using Maps.Plugins.Services.AnalyticsService;
using Maps.Plugins.ViewModels;
using Maps.Plugins.Views.Services.DialogFactoryService.Dialogs.MessageDialog;
using Newtonsoft.Json.Linq;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    /// <summary>
    /// The TEM job engine overrides the default Perseus job engine in order to customize the microscope control.
    /// </summary>
    public sealed class TemAcquisitionJobEngine : IJobEngine, IDisposable
    {
        //Services
        private readonly ILayerLockService layerLockService;
        private readonly ILayersManagerService layersManagerService;
        private readonly IImageDataService imageDataService;
        private readonly ISystemLockService systemLockService;
        private readonly IDialogFactoryService dialogFactoryService;
        private readonly IImageProcessingService imageProcessingService;
        private readonly IAnalyticsService analyticsService;

        //Other
        private readonly IMicroscope microscope;
        private readonly IFovModel fovModel;

        /// <summary>
        /// Private key object passed to systemLockService.Lock in AcquireTilesCore. The system lock
        /// is held under it for slit handling, channel setup and the whole tiling loop.
        /// </summary>
        private readonly object instrumentLockKey = new object();

        //Composed classes
        private readonly ITemAcquisitionJobEngineSteps temAcquisitionJobEngineSteps;
        private readonly IBackgroundRunnable backgroundTask;
        private readonly IJobEstimationStatisticsService jobEstimationStatisticsService;
        private readonly ITacFactory tacFactory;
        private readonly INotificationsService notificationsService;
        private readonly IAutoFunctionStrategy autoFunctionStrategy;
        private readonly IAcquisitionValidator acquisitionValidator;
        private readonly InstrumentMode instrumentMode;
        /// <summary>
        /// Count of tiles saved in the current run. It is reset in InternalStart and incremented
        /// once per saved tile in UpdateProgress.
        /// </summary>
        private int completedTiles;
        /// <summary>
        /// Denominator for Progress. InternalStart sets it to int.MaxValue, so any ratio taken
        /// before PrepareTiling counts the queued tiles stays near zero and never divides by zero.
        /// </summary>
        private int totalTiles;
        private ITemJobTimeTracker currentJobTimeTracker;
        private IDefaultDurationEstimates defaultDurationEstimates;

        //Job state
        private readonly IdleState idleState;
        private readonly StartingState startingState;
        private readonly RunningState runningState;
        private readonly StoppingState stoppingState;
        private readonly CompletedState completedState;
        /// <summary>
        /// The state object that receives Start and Stop calls. The State setter replaces it
        /// through ToTemAcquisitionJobEngineState, so it always matches jobState.
        /// </summary>
        private TemAcquisitionJobEngineState currentJobState;

        //Logging
        private const string LogOriginator = "TemAcquisitionJobEngine";
        /// <summary>
        /// Backing field for CurrentActivityDescription. Starts empty, so the first non-empty
        /// message raises the change event.
        /// </summary>
        private string currentActivityDescription = string.Empty;

        /// <summary>
        /// Stores the services, then builds the engine steps and the auto function strategy for the
        /// given instrument mode from their factories. The five state objects are created once and
        /// reused, and the engine starts in the idle state.
        /// </summary>
        public TemAcquisitionJobEngine(
            IPluginDescriptor pluginDescriptor,
            InstrumentMode instrumentMode,
            IMicroscope microscope,
            IAutoFunctionsDefaultTemplatesModel autoFunctionsDefaultTemplatesModel,
            ITemTileLayerManager temTileLayerManager,
            IFocusCalculator interpolatedFocusCalculator,
            IConfigurationProvider configurationProvider,
            ILayerLockService layerLockService,
            ISystemLockService systemLockService,
            IAnalyticsService analyticsService,
            ILayersManagerService layersManagerService,
            IImageDataService imageDataService,
            IDialogFactoryService dialogFactoryService,
            IImageProcessingService imageProcessingService,
            IBackgroundRunnable backgroundTask,
            IJobEstimationStatisticsService jobEstimationStatisticsService,
            ITacFactory tacFactory,
            INotificationsService notificationsService,
            IAcquisitionValidator acquisitionValidator,
            ITemAppSettings temAppSettings,
            IHealthMonitoringJobStatusReporter jobStatusReporter,
            IHealthMonitoringAutoFunctionsReporter autoFunctionsReporter,
            IHealthMonitoringEdsAcquisitionReporter edsAcquisitionReporter)
        {
            this.layerLockService = layerLockService;
            this.systemLockService = systemLockService;
            this.layersManagerService = layersManagerService;
            this.imageDataService = imageDataService;
            this.dialogFactoryService = dialogFactoryService;
            this.analyticsService = analyticsService;
            this.microscope = microscope;
            this.imageProcessingService = imageProcessingService;
            this.backgroundTask = backgroundTask;
            this.jobEstimationStatisticsService = jobEstimationStatisticsService;
            this.tacFactory = tacFactory;
            this.notificationsService = notificationsService;
            this.acquisitionValidator = acquisitionValidator;
            this.instrumentMode = instrumentMode;
            this.autoFunctionsReporter = autoFunctionsReporter;
            this.jobStatusReporter = jobStatusReporter;

            // The steps object returned by this factory for the instrument mode provides
            // acquisition parameters, tile acquisition, rotation handling and the job-type check
            // used throughout the engine.
            TileAcquisitionJobEngineStepsFactory temAcquisitionJobEngineStepsFactory = new TileAcquisitionJobEngineStepsFactory(
                layersManagerService,
                microscope,
                pluginDescriptor,
                temTileLayerManager,
                interpolatedFocusCalculator,
                configurationProvider,
                analyticsService,
                notificationsService,
                edsAcquisitionReporter);

            AutoFunctionStrategyFactory autoFunctionStrategyFactory = new AutoFunctionStrategyFactory(
                microscope,
                autoFunctionsDefaultTemplatesModel,
                tacFactory,
                temAppSettings,
                autoFunctionsReporter);

            // The FOV model is taken from the microscope once here; alignment checks and
            // interpolated focus read from it.
            fovModel = microscope.FovModel;
            temAcquisitionJobEngineSteps = temAcquisitionJobEngineStepsFactory.Create(instrumentMode);
            autoFunctionStrategy = autoFunctionStrategyFactory.Create(instrumentMode);

            idleState = new IdleState(this);
            startingState = new StartingState(this);
            runningState = new RunningState(this);
            stoppingState = new StoppingState(this);
            completedState = new CompletedState(this);
            // Idle is the starting state, which matches the initial value of the jobState field.
            currentJobState = idleState;
        }

        /// <summary>
        /// Created anew for each run in DoStart and disposed in ActionWhenDone. Stop, a
        /// disconnected microscope or a "No" answer in the auto function dialog cancel it.
        /// </summary>
        private CancellationTokenSource cancellationTokenSource;
        private IDisposable currentJobLock;
        /// <summary>
        /// Outcome flags written by the background run in InternalStart and read by ActionWhenDone
        /// to decide how the running state ends.
        /// </summary>
        private bool jobStopped;
        private bool jobFailed;
        private bool allTilesAcquired;
        /// <summary>
        /// Seeded from configuration in AcquireTilesCore and passed by ref to the auto functions
        /// performer. The "ignore all" dialog choice can therefore switch it on while a tile is in
        /// progress.
        /// </summary>
        private bool ignoreAutoFunctionResults;
        private INotificationPipeline notificationPipeline;
        private IAutoFunctionsPerformer autoFunctionsPerformer;
        private readonly IHealthMonitoringAutoFunctionsReporter autoFunctionsReporter;
        private readonly IHealthMonitoringJobStatusReporter jobStatusReporter;

        /// <summary>
        /// Job that is associated with an engine to perform an action.
        /// </summary>
        private TemAcquisitionJobBase currentJob;

        /// <summary>
        /// Represents tile layer that is used in current acquisition job.
        /// </summary>
        private ITileLayer JobTileLayer { get; set; }

        /// <summary>
        /// Body of the background task. It needs JobTileLayer and currentJobTimeTracker to have
        /// been set by DoStarting. Every exception is caught here, so the pipeline is closed after
        /// the try/catch even when acquisition fails.
        /// </summary>
        private void InternalStart(CancellationToken cancelToken)
        {
            // Open pipeline for notifications
            jobStatusReporter.ReportJobIsRunning();
            // The pipeline is named after the tile layer and handed to the microscope, the steps
            // and the time tracker. Their notifications for this run then go to the same place.
            notificationPipeline = notificationsService.OpenPipeline(JobTileLayer.DisplayName);
            microscope.SetNotificationPipeline(notificationPipeline);
            temAcquisitionJobEngineSteps.SetNotificationPipeline(notificationPipeline);
            currentJobTimeTracker.SetNotificationPipeline(notificationsService, notificationPipeline);

            // Counters and flags are reset on every run, because the engine instance and its
            // fields are reused across jobs.
            completedTiles = 0;
            totalTiles = int.MaxValue;

            allTilesAcquired = false;

            jobFailed = false;
            jobStopped = false;
            try
            {
                // Clears earlier validation results before chaining the instrument mode checks.
                // ThrowIfFailed raises the exception that the catch block turns into a failed job.
                acquisitionValidator.Reset();

                acquisitionValidator
                    .CheckInstrumentModeAvailable(instrumentMode)
                    .CheckCorrectInstrumentMode(instrumentMode)
                    .ThrowIfFailed();

                // A false result means the user declined to continue after the alignment warning.
                // The run then counts as stopped, not failed.
                if (CheckPreconditionsWithUserWarnings())
                {
                    // AcquireTilesCore returns false when cancellation interrupts tiling, and this
                    // is reported as stopped. jobStopped stays false here; ActionWhenDone still
                    // treats the run as stopped through the token's cancellation state.
                    allTilesAcquired = AcquireTilesCore(cancelToken);
                    if (allTilesAcquired)
                    {
                        jobStatusReporter.ReportJobCompleted();
                    }
                    else
                    {
                        jobStatusReporter.ReportJobStopped();
                    }
                }
                else
                {
                    jobStopped = true;
                    jobStatusReporter.ReportJobStopped();
                }
            }
            catch (Exception ex)
            {
                // Any exception from validation, preconditions or tiling ends here. It sets
                // jobFailed for ActionWhenDone and forwards the exception through OnError, which
                // records the message on the job and raises Error.
                jobFailed = true;
                jobStatusReporter.ReportJobFailed();
                OnError(ex);
            }

            notificationsService.ClosePipeline(notificationPipeline);
        }

        /// <summary>
        /// Serializes the layer's acquisition parameters into a JObject and logs them with the
        /// measured runtime for job estimation. Any failure is only logged, so a statistics problem
        /// never fails a job that has otherwise succeeded.
        /// </summary>
        private void SaveTimeStatistics(TimeSpan runtime)
        {
            try
            {
                var jParams = JObject.FromObject(temAcquisitionJobEngineSteps.GetAcquisitionParameters(JobTileLayer));
                jobEstimationStatisticsService.LogJobRuntime(LogOriginator, jParams, runtime);
            }
            catch (Exception ex)
            {
                Log.Error(this, "Failed to log ReferenceEnergyjob statistics", ex);
            }
        }

        private bool CheckPreconditionsWithUserWarnings()
        {
            return !ShouldStopBecauseOfChangedAlignments();
        }

        /// <summary>
        /// Returns true only when the alignment correction has changed and the Warning handler set
        /// CanContinue to false. With no subscriber, or with no change, the job continues.
        /// </summary>
        private bool ShouldStopBecauseOfChangedAlignments()
        {
            bool canContinue = true;
            if (HasAlignmentCorrectionChanged(JobTileLayer))
            {
                string warningMessage = CreateAlignmentWarningMessage();
                OnWarning(warningMessage, out canContinue);
            }

            return !canContinue;
        }

        /// <summary>
        /// Compares the alignment correction stored in the layer's acquisition parameters with the
        /// one the FOV model reports for those parameters now. A layer with no stored correction is
        /// never treated as changed.
        /// </summary>
        private bool HasAlignmentCorrectionChanged(ITileLayer tileLayer)
        {
            var hasAlignmentCorrectionChanged = false;
            var acqParams = temAcquisitionJobEngineSteps.GetAcquisitionParameters(tileLayer);
            if (acqParams.AlignmentCorrection != null)
            {
                var currentAlignmentCorrection = fovModel.GetAlignmentCorrectionFor(acqParams);
                // The comparison uses the type's != operator on the two correction values.
                hasAlignmentCorrectionChanged = currentAlignmentCorrection != acqParams.AlignmentCorrection;
            }

            return hasAlignmentCorrectionChanged;
        }

        /// <summary>
        /// Writes the current alignment correction into the parameters just before tiling. This is
        /// the value that HasAlignmentCorrectionChanged later compares against.
        /// </summary>
        private void StoreFovMetadata(ITemAcquisitionParameters acqParams)
        {
            acqParams.AlignmentCorrection = fovModel.GetAlignmentCorrectionFor(acqParams);
        }

        private static string CreateAlignmentWarningMessage()
        {
            return Resources.TemAcquisitionJobEngine_CreateAlignmentWarningMessage_AlignmentWarningMessage;
        }

        /// <summary>
        /// Brings the energy filter slit in line with EFTEM parameters. It sets the width if one is
        /// given, then inserts or retracts the slit. Nothing happens for non-EFTEM parameters or
        /// when no energy filter is available.
        /// </summary>
        private void HandleEnergyFilterSlit(ITemAcquisitionParameters acqParams)
        {
            AcquisitionParametersEftem eftemAcqParams = acqParams as AcquisitionParametersEftem;

            if (eftemAcqParams == null || !microscope.IsEnergyFilterAvailable)
            {
                return; //we don't have eftem parameters to apply
            }

            // UseEnergyFilterSlit is a nullable bool. Only true counts as use, so null behaves
            // like false: a slit that is inserted while the value is null gets retracted below.
            if (eftemAcqParams.UseEnergyFilterSlit == true)
            {
                if (eftemAcqParams.EnergyFilterSlitWidth.HasValue)
                {
                    UpdateActivityDescription(Resources.TemAcquisitionJobEngine_HandleEnergyFilterSlit_SettingEnergyFilterSlitWidth);
                    microscope.EnergyFilter.SlitWidth = eftemAcqParams.EnergyFilterSlitWidth.Value;
                }
            }

            //insert the slit if needed and not already inserted
            if (!microscope.EnergyFilter.IsSlitInserted && eftemAcqParams.UseEnergyFilterSlit == true)
            {
                UpdateActivityDescription(Resources.TemAcquisitionJobEngine_HandleEnergyFilterSlit_InsertingEnergyFilterSlit);
                microscope.EnergyFilter.InsertSlit();
            }
            
            //retract the slit if needed and not already retracted
            if (microscope.EnergyFilter.IsSlitInserted && eftemAcqParams.UseEnergyFilterSlit != true)
            {
                UpdateActivityDescription(Resources.TemAcquisitionJobEngine_HandleEnergyFilterSlit_RetractingEnergyFilterSlit);
                microscope.EnergyFilter.RetractSlit();
            }
        }

        /// <summary>
        /// Runs one acquisition under the system lock and returns whether the tiling loop got
        /// through every row. It returns false early when cancelled after preparation, and in that
        /// case no time statistics are saved.
        /// </summary>
        private bool AcquireTilesCore(CancellationToken cancelToken)
        {
            // Sets the starting value of the ignore flag from configuration. The "ignore all"
            // dialog button can later force it to true for the rest of the run.
            ignoreAutoFunctionResults = TemConfiguration.Current.MicroscopeSettings.IgnoreAutoFunctionErrors;

            var beginTime = DateTime.Now;

            var tileLayer = JobTileLayer;

            ITemAcquisitionParameters acqParams = temAcquisitionJobEngineSteps.GetAcquisitionParameters(tileLayer);

            // A new performer is created for each run over this run's parameters and pipeline. Its
            // dialog requests and activity changes are routed to the handlers of this engine.
            var autoFunctionsContainer = new AutoFunctionsContainer(acqParams);
            autoFunctionsPerformer = new AutoFunctionsPerformer(autoFunctionStrategy, notificationsService, notificationPipeline, autoFunctionsContainer);
            autoFunctionsPerformer.ConfirmationDialogRequested += OnAutoFunctionsPerformerConfirmationDialogRequested;
            autoFunctionsPerformer.ActivityChanged += OnAutoFunctionsPerformerActivityChanged;

            // These per-layer checks run before the system lock is taken, so a failing check
            // throws without ever locking the instrument.
            acquisitionValidator
                .CheckDigitalCorrectionPrepared(tileLayer, acqParams)
                .CheckCorrectCondenserMode(acqParams)
                .CheckCorrectFocusPoints(acqParams)
                .ThrowIfFailed();

            bool tilesAcquired;
            using (systemLockService.Lock(instrumentLockKey))
            {
                //temporary solution to prevent slit issues on locked 3xx systems
                HandleEnergyFilterSlit(acqParams);

                // Prepare the infrastructure for the acquisition
                UpdateActivityDescription(Resources.TemAcquisitionJobEngine_AcquireTilesCore_PreparingMicroscope);
                // Counts the queued tiles for progress. The cancellation check that follows lets a
                // Stop issued during slit handling or preparation end the run before any channel
                // or tile work.
                PrepareTiling(tileLayer);
                if (cancelToken.IsCancellationRequested)
                {
                    return false;
                }

                // Channels are rebuilt only for a layer with no acquired tiles; see
                // RefreshChannels.
                RefreshChannels(tileLayer);

                //Acquire the tiles
                try
                {
                    // The current alignment correction is recorded inside the try, so the finally
                    // still resets the activity text if recording or tiling throws.
                    StoreFovMetadata(acqParams);

                    using (new ExecutionTimeLogger(Resources.TemAcquisitionJobEngine_AcquireTilesCore_TilingLoop, LogOriginator))
                    {
                        tilesAcquired = DoTilingLoop(tileLayer, acqParams, cancelToken);
                    }
                }
                finally
                {
                    UpdateActivityDescription(Resources.TemAcquisitionJobEngine_AcquireTilesCore_FinishingJob);
                }
            }

            // Runtime is measured with DateTime.Now from the start of this method, so it also
            // includes the validation and preparation time.
            SaveTimeStatistics(DateTime.Now - beginTime);
            return tilesAcquired;
        }

        /// <summary>
        /// Calculates total tiles count.
        /// </summary>
        private void PrepareTiling(ITileLayer tileLayer)
        {
            // Only queued tiles are counted. For example, 12 tiles with 9 queued give totalTiles
            // 9, so each saved tile adds about 0.111 to Progress.
            totalTiles = tileLayer.Tiles.Count(x => x.Queued);
        }

        /// <summary>
        /// Rebuilds the layer's channel definitions from the acquisition parameters. It returns
        /// early for a null layer or one that already holds acquired tiles, so the channels of
        /// existing images are kept.
        /// </summary>
        private void RefreshChannels(ITileLayer tileLayer)
        {
            if (tileLayer == null || tileLayer.HasAcquiredTiles)
            {
                return;
            }

            // Clear channel definitions
            tileLayer.ClearChannels();

            // The channel range follows the pixel depth: 16 bits give 0 to 65535, and any other
            // depth gives 0 to 255.
            ushort minValue = tileLayer.PixelFormat.BitsPerPixel == 16 ? ushort.MinValue : byte.MinValue;
            ushort maxValue = tileLayer.PixelFormat.BitsPerPixel == 16 ? ushort.MaxValue : byte.MaxValue;

            var temAcquisitionParameters = temAcquisitionJobEngineSteps.GetAcquisitionParameters(JobTileLayer);
            // Several channels are made only for STEM parameters with more than one selected
            // detector, or with a multi-segment detector selected and DPC enabled. Every other
            // case gets one unnamed channel with reference index 0.
            if (temAcquisitionParameters is IAcquisitionParametersStem acqParametersStem
                && (acqParametersStem.SelectedStemDetectors.Count > 1 ||
                    (acqParametersStem.IsMultiSegmentDetectorSelected() && acqParametersStem.IsDpcModeEnabled == true)))
            {
                // Detectors are walked in reverse order. For selected detectors [A, B], channels
                // are added as B then A, so the last channel, which becomes the reference, belongs
                // to the first selected detector.
                foreach (var detectorName in acqParametersStem.SelectedStemDetectors.Reverse())
                {
                    var detectorParams = acqParametersStem.StemDetectorParameters[detectorName];
                    if (detectorParams.IsMultiSegmentDetector)
                    {
                        if (acqParametersStem.IsDpcModeEnabled == true)
                        {
                            // In DPC debug mode two extra channels tagged "B-D" and "A-C" are
                            // added ahead of the segment channels. They get display names but no
                            // DetectorName metadata.
                            if (TemConfiguration.Current.EnableDpcDebug)
                            {
                                var tags = new List<string>();
                                tags.Add("B-D");
                                tags.Add("A-C");
                                foreach (string tag in tags)
                                {
                                    var channelDefinition = tileLayer.CreateChannel(minValue, maxValue);
                                    channelDefinition.DisplayName = tag;
                                    tileLayer.AddChannel(channelDefinition);
                                }
                            }

                            // Each composed segment name becomes one channel. Its DetectorName
                            // metadata is the composed name, not the detector name.
                            var detectorSegmentNames = GetComposedSegmentNames(detectorName, detectorParams.SegmentNames);
                            foreach (var segmentName in detectorSegmentNames.Reverse())
                            {
                                var channelDefinition = tileLayer.CreateChannel(minValue, maxValue);
                                channelDefinition.DisplayName = segmentName;
                                channelDefinition.SetMetadata("DetectorName", segmentName);
                                tileLayer.AddChannel(channelDefinition);
                            }
                        }
                        else
                        {
                            var channelDefinition = tileLayer.CreateChannel(minValue, maxValue);
                            channelDefinition.DisplayName = detectorName;
                            channelDefinition.SetMetadata("DetectorName", detectorName);
                            tileLayer.AddChannel(channelDefinition);
                        }
                    }
                    else
                    {
                        var channelDefinition = tileLayer.CreateChannel(minValue, maxValue);
                        channelDefinition.DisplayName = detectorName;
                        channelDefinition.SetMetadata("DetectorName", detectorName);
                        tileLayer.AddChannel(channelDefinition);
                    }
                }

                // The reference channel is the last one added. With channels [B, A] the index is
                // 1, which is detector A.
                tileLayer.ReferenceChannelIndex = tileLayer.ChannelDefinitions.Count - 1;
            }
            else
            {
                var channelDefinition = tileLayer.CreateChannel(minValue, maxValue);
                tileLayer.AddChannel(channelDefinition);
                tileLayer.ReferenceChannelIndex = 0;
            }
        }

        /// <summary>
        /// A HashSet is used, so segments that compose to the same name give a single channel, and
        /// the channels are added in the reverse of the set's enumeration, as the tile images are numbered.
        /// </summary>
        private HashSet<string> GetComposedSegmentNames(string detectorName, IList<string> segmentNames)
        {
            // Each segment is qualified as "detector.segment" before the microscope composes its
            // name. For example, detector D with segments x and y asks for the names of "D.x" and
            // "D.y".
            HashSet<string> composedNames = new HashSet<string>();
            foreach (string segmentName in segmentNames)
            {
                var stemFullName = detectorName + "." + segmentName;
                var composedName = microscope.AcquisitionStem.ComposeNameFromSegments(stemFullName);
                composedNames.Add(composedName);
            }

            return composedNames;
        }

        /// <summary>
        /// Walks every row and column, skipping tiles that are not queued. It returns false as soon
        /// as cancellation is seen and true after the last tile. Each queued tile gets BeginTile
        /// and at least one EndTile, the latter in the finally block, and an exception inside the
        /// acquisition try is rethrown wrapped in a generic error.
        /// </summary>
        private bool DoTilingLoop(
            ITileLayer tileLayer,
            ITemAcquisitionParameters acqParams,
            CancellationToken cancelToken)
        {
            RotatedTilePositionCalculator rotatedTilePositionCalculator = new RotatedTilePositionCalculator(tileLayer);
            // STEM uses the rotated tile positions directly. The other modes wrap the same rotated
            // calculator in a tiling-corrected calculator that also uses the microscope, the
            // TEM/EFTEM parameters and the pipeline.
            ITilePositionCalculator tilePositionCalculator = instrumentMode == InstrumentMode.Stem
                ? rotatedTilePositionCalculator
                : new TilingCorrectedTilePositionCalculator(tileLayer, microscope, acqParams as IAcquisitionParametersTemEftem, instrumentMode, rotatedTilePositionCalculator, notificationsService, notificationPipeline);

            // Passed to the auto functions performer. It is false for the first queued tile and
            // true for every later one.
            bool preparationPerformed = false;

            string veloxTempPath = string.Empty;

            // Temporary source-image cleanup is tied to the analytics dataset: the folder path is
            // only captured, and only deleted at the end, when analytics is available and a
            // dataset exists.
            bool isAnalyticsEnabled = tileLayer.IsAnalyticsAvailable() && tileLayer.GetAnalyticsDataset() != null;

            // TileCoordinates are built as (row, column), but the tile array is indexed as
            // Tiles[column, row].
            for (int rowCounter = 0; rowCounter < tileLayer.Rows; ++rowCounter)
            {
                for (int colCounter = 0; colCounter < tileLayer.Columns; ++colCounter)
                {
                    var extendedPrep = false;
                    TileCoordinates tileCoord = new TileCoordinates(tileLayer, (uint)rowCounter, (uint)colCounter);

                    //if tile not queued - next tile
                    if (!tileLayer.Tiles[colCounter, rowCounter].Queued)
                    {
                        continue;
                    }

                    // Column valves are checked before every tile, so valves closing during a long
                    // job fail the job at the next tile.
                    acquisitionValidator.CheckColumnValvesOpen().ThrowIfFailed();

                    // This may block while the source recovers from a flashover. The cancellation
                    // check that follows also covers a Stop requested earlier.
                    if (!WaitForSystemReadiness(cancelToken))
                    {
                        return false;
                    }

                    if (cancelToken.IsCancellationRequested)
                    {
                        return false;
                    }

                    // BeginTile tells the image data service the tile started. The matching
                    // EndTile runs in the finally block below, and also after auto functions that
                    // completed or failed critically.
                    BeginTile(tileLayer, tileCoord);

                    // Must be set before MoveToTile - needed to set camera FOV
                    currentJobTimeTracker.StartMeasurement(MeasurementType.MicroscopeSetup);
                    microscope.SetupMicroscope(acqParams);

                    currentJobTimeTracker.StopMeasurement(MeasurementType.MicroscopeSetup, false, 0);

                    currentJobTimeTracker.StartMeasurement(MeasurementType.StageMove);
                    microscope.MoveToTile(tilePositionCalculator, tileCoord, acqParams, cancelToken);
                    currentJobTimeTracker.StopMeasurement(MeasurementType.StageMove, false, 0);

                    // Cold FEG flashing runs only on microscopes that report support for it. It
                    // runs after the stage move and before the tile's auto functions.
                    if (microscope.IsColdFegFlashingSupported)
                    {
                        ExecuteColdFegFlashingTask();
                    }

                    // Register OptiStem status update event
                    microscope.OptiStemExecutionStatusChanged += Microscope_OptiStemExecutionStatusChanged;
                    // The status handler is attached only for the auto functions call, so status
                    // text reaches the activity description just while they run. It is removed
                    // again right after the call and once more in the finally block.
                    var taskState = autoFunctionsPerformer.PerformTileAutoFunctions(tileCoord, tilePositionCalculator, preparationPerformed, currentJobTimeTracker, autoFunctionsReporter, cancelToken, ref ignoreAutoFunctionResults);
                    // Unregister OptiStem status update event
                    microscope.OptiStemExecutionStatusChanged -= Microscope_OptiStemExecutionStatusChanged;

                    // For a Completed or NotCompletedCritically result the tile is ended at once
                    // so a pending cancellation can exit before acquisition. Otherwise the loop
                    // goes on to acquire the tile.
                    switch (taskState)
                    {
                        case TaskState.Completed:
                        case TaskState.NotCompletedCritically:
                            EndTile(tileLayer, tileCoord);
                            if (cancelToken.IsCancellationRequested)
                            {
                                return false;
                            }

                            break;
                    }

                    // Any auto function result other than NotStarted sets extendedPrep, so the
                    // microscope setup is applied a second time before acquisition.
                    if (taskState != TaskState.NotStarted)
                    {
                        extendedPrep = true;
                    }

                    preparationPerformed = true;

                    Dictionary<int, AcquiredImage> tileImages = null;
                    try
                    {
                        UpdateActivityDescription(Resources.TemAcquisitionJobEngine_AcquireTilesCore_MicroscopeSetUp);
                        currentJobTimeTracker.StartMeasurement(MeasurementType.MicroscopeSetup);
                        if (extendedPrep)
                        {
                            microscope.SetupMicroscope(acqParams);
                        }

                        // Interpolated focus is computed from the stage position after the move,
                        // so each tile gets the focus value for where it really is.
                        if (acqParams.FocusMethod == FocusMethod.Interpolated)
                        {
                            SetInterpolatedFocusAtCurrentPosition(acqParams);
                        }

                        currentJobTimeTracker.StopMeasurement(MeasurementType.MicroscopeSetup, !extendedPrep, 0);

                        // Fills the focus values on the first tile only when they are missing. The
                        // same parameters object is used for every tile, so later tiles keep the
                        // first tile's values.
                        FillMissingFocusParameters(acqParams);

                        // Rotation is only adjusted while the layer holds no acquired tiles, so
                        // images already saved keep a consistent orientation.
                        if (!tileLayer.HasAcquiredTiles)
                        {
                            temAcquisitionJobEngineSteps.EnsureCorrectTileLayerRotation(tileLayer, acqParams);
                        }

                        if (cancelToken.IsCancellationRequested)
                        {
                            return false;
                        }

                        currentJobTimeTracker.StartMeasurement(MeasurementType.TileAcquisition);
                        tileImages = AcquireTileImage(tileLayer, tileCoord, acqParams, cancelToken);

                        // Zero images with no cancellation is treated as an error. It is notified,
                        // logged and thrown, and the catch below wraps it in the generic
                        // acquisition error.
                        if (tileImages.Count == 0)
                        {
                            string message = Resources.TemAcquisitionJobEngine_DoTilingLoop_SomethingWentWrongNoImagesAcquired;
                            notificationsService.NotifyError(notificationPipeline, message, false);
                            Log.Error(this, message);
                            throw new InvalidOperationException(message);
                        }

                        if (cancelToken.IsCancellationRequested)
                        {
                            return false;
                        }

                        currentJobTimeTracker.StopMeasurement(MeasurementType.TileAcquisition, false, 0);

                        currentJobTimeTracker.StartMeasurement(MeasurementType.SaveTile);
                        SaveTileImageToProject(tileImages, tileLayer, tileCoord);
                        currentJobTimeTracker.StopMeasurement(MeasurementType.SaveTile, false, 0);

                        UpdateProgress();
                    }
                    catch (Exception e)
                    {
                        // An exception whose message exactly equals this text gets an inner
                        // exception that adds a hint about exposure time. Every other exception is
                        // wrapped as it is under the same outer message.
                        if (e.Message == "Image alignment is not available")
                        {
                            Exception innerException = new Exception(e.Message + " Please make sure that the exposure time is sufficient for image alignment.");
                            throw new Exception(Resources.TemAcquisitionJobEngine_DoTilingLoop_ErrorTryingToAcquireAnImage, innerException);
                        }
                        else
                        {
                            throw new Exception(Resources.TemAcquisitionJobEngine_DoTilingLoop_ErrorTryingToAcquireAnImage, e);
                        }
                    }
                    finally
                    {
                        microscope.OptiStemExecutionStatusChanged -= Microscope_OptiStemExecutionStatusChanged;
                        //if we have acquired images, get info from it before freeing memory
                        if (tileImages != null)
                        {
                            // The temporary source folder is taken from the first tile that yields
                            // a path, and only while analytics is enabled. It must be read before
                            // the images are disposed.
                            if (string.IsNullOrEmpty(veloxTempPath) && isAnalyticsEnabled)
                            {
                                //obtain velox temp path from available path
                                veloxTempPath = GetTemporaryVeloxPath(tileImages);
                            }

                            //free up memory
                            foreach (var tileImg in tileImages)
                            {
                                tileImg.Value?.Dispose();
                            }
                        }

                        // Runs on every exit from the tile, including cancellation returns and
                        // exceptions, so the image data service always sees the tile finished.
                        EndTile(tileLayer, tileCoord);
                    }
                }
            }

            // The temporary folder is deleted only when the loop runs to the end; a return taken
            // on cancellation skips this step.
            if (isAnalyticsEnabled)
            {
                DeleteVeloxTempData(veloxTempPath);
            }

            return true;
        }

        /// <summary>
        /// Returns the folder that holds the first image's source file, or an empty string if there
        /// are no images, no source path or no parent. For example, a source path a/b/img.tif gives
        /// the full path of a/b.
        /// </summary>
        private string GetTemporaryVeloxPath(Dictionary<int, AcquiredImage> tileImages)
        {
            if (tileImages == null || tileImages.Count == 0)
            {
                return string.Empty;
            }

            var acquiredTileWithPath = tileImages.Values.FirstOrDefault();
            if (acquiredTileWithPath?.SourceImagePath == null)
            {
                return string.Empty;
            }

            DirectoryInfo acquiredTileContainingDir = new DirectoryInfo(tileImages.Values.First().SourceImagePath);
            if (acquiredTileContainingDir.Parent == null)
            {
                return string.Empty;
            }

            return acquiredTileContainingDir.Parent.FullName;
        }

        /// <summary>
        /// This function deletes the data acquired from Velox. This function is not saving any image outside of the Velox's
        /// temporary folder. Don't call this function if tile images need to be saved. It is strongly recommended to call this
        /// function once a job has finished, as it cleans up the data in a single transaction.
        /// </summary>
        /// <param name="veloxTempPath"></param>
        private void DeleteVeloxTempData(string veloxTempPath)
        {
            // Directory.Exists is false for an empty path, so nothing happens when no folder was
            // captured. Otherwise the whole folder and its contents are removed.
            if (Directory.Exists(veloxTempPath))
            {
                Directory.Delete(veloxTempPath, true);
            }
        }

        /// <summary>
        /// For parameters that are not all manual and have no focus stored yet, copies the
        /// microscope's current focus and lens values into them. Only the first matching case runs,
        /// and STEM stores four values while TEM and EFTEM store two.
        /// </summary>
        private void FillMissingFocusParameters(ITemAcquisitionParameters acqParams)
        {
            // If tile layer is created with focus setting />
            switch (acqParams)
            {
                case AcquisitionParametersStem stemAcqParams when stemAcqParams.PresetType != PresetType.AllManual &&
                    !stemAcqParams.ObjectiveFocus.HasValue:
                    stemAcqParams.ObjectiveFocus = microscope.AcquisitionStem.CurrentObjectiveFocus;
                    stemAcqParams.ObjectiveExcitation = microscope.AcquisitionStem.CurrentObjectiveExcitation;
                    stemAcqParams.IntensityFocus = microscope.AcquisitionStem.CurrentIntensityFocus;
                    stemAcqParams.IntensityLens = microscope.AcquisitionStem.CurrentIntensityLens;
                    return;

                case AcquisitionParametersTem temAcqParams when temAcqParams.PresetType != PresetType.AllManual &&
                    !temAcqParams.Focus.HasValue:
                    temAcqParams.Focus = microscope.AcquisitionTem.CurrentFocus;
                    temAcqParams.ObjectiveExcitation = microscope.AcquisitionTem.CurrentObjectiveExcitation;
                    return;

                case AcquisitionParametersEftem eftemAcqParams when eftemAcqParams.PresetType != PresetType.AllManual &&
                    !eftemAcqParams.Focus.HasValue:
                    eftemAcqParams.Focus = microscope.AcquisitionEftem.CurrentFocus;
                    eftemAcqParams.ObjectiveExcitation = microscope.AcquisitionEftem.CurrentObjectiveExcitation;
                    return;
            }
        }

        /// <summary>
        /// Sets CurrentActivityDescription, which raises its change event only when the text
        /// differs. The text is also posted to the notification pipeline unless it is empty, so
        /// clearing the description sends no notification.
        /// </summary>
        private void UpdateActivityDescription(string message)
        {
            CurrentActivityDescription = message;
            if (!string.IsNullOrEmpty(message))
            {
                notificationsService.NotifyInfo(notificationPipeline, CurrentActivityDescription);
            }
        }

        /// <summary>
        /// Relays the microscope's status value as activity text while tile auto functions run.
        /// </summary>
        private void Microscope_OptiStemExecutionStatusChanged(object sender, EventArgs<TaskExecutionStatus> e)
        {
            UpdateActivityDescription($"Current OptiSTEM status: {e.Data}");
        }

        /// <summary>
        /// The task reports progress by setting CurrentActivityDescription directly, without
        /// posting to the notification pipeline. The task runs synchronously through Execute.
        /// </summary>
        private void ExecuteColdFegFlashingTask()
        {
            var reportingService = new Rendario.Applications.Common.Services.ReportingService(r =>
            {
                CurrentActivityDescription = r;
            });

            tacFactory.CreateFegFlashingTask(reportingService).Execute();
        }

        /// <summary>
        /// Reads the stage position from the FOV model and lets the engine steps write the
        /// interpolated focus for that position into the parameters.
        /// </summary>
        private void SetInterpolatedFocusAtCurrentPosition(ITemAcquisitionParameters acquisitionParameters)
        {
            Position currentStagePosition = fovModel.CurrentPosition;
            temAcquisitionJobEngineSteps.SetInterpolatedFocusAtPosition(acquisitionParameters, currentStagePosition);
        }

        private void BeginTile(ITileLayer tileLayer, TileCoordinates tileCoord)
        {
            // The message gets 1-based column then row, while the image data service gets 0-based
            // row then column. Row 0, column 2 shows as 3, 1.
            UpdateActivityDescription(string.Format(Resources.TemAcquisitionJobEngine_BeginTile_PreparingForTile, tileCoord.Column + 1, tileCoord.Row + 1));
            imageDataService.TileStarted(tileLayer.Guid, (int)tileCoord.Row, (int)tileCoord.Column);
        }

        private void EndTile(ITileLayer tileLayer, TileCoordinates tileCoord)
        {
            imageDataService.TileFinished(tileLayer.Guid, (int)tileCoord.Row, (int)tileCoord.Column);
        }

        /// <summary>
        /// Called once per saved tile. With 9 queued tiles, the third call sets Progress to 3/9,
        /// about 0.333. It then feeds the tracker's measurements into the default duration
        /// estimates.
        /// </summary>
        private void UpdateProgress()
        {
            ++completedTiles;
            Progress = (double)completedTiles / totalTiles;

            defaultDurationEstimates.UpdateDefaultDurationEstimates(currentJobTimeTracker);
        }

        /// <summary>
        /// Runs the waits in order and checks cancellation after each one, returning false as soon
        /// as a Stop has been requested.
        /// </summary>
        private bool WaitForSystemReadiness(CancellationToken cancelationToken)
        {
            WaitForSourceFlashOver(cancelationToken);
            if (cancelationToken.IsCancellationRequested)
            {
                return false;
            }

            WaitForBufferCycle(cancelationToken);
            if (cancelationToken.IsCancellationRequested)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Only a microscope with a thermionic source that reports it is recovering from a
        /// flashover causes a wait. The user sees a waiting dialog until recovery or cancellation,
        /// and the finally always clears it.
        /// </summary>
        private void WaitForSourceFlashOver(CancellationToken cancelationToken)
        {
            if (!microscope.Column.HasThermionicSource)
            {
                return;
            }

            if (microscope.Column.IsRecoveringFromSourceFlashover)
            {
                var message = Resources.TemAcquisitionJobEngine_WaitForSourceFlashOver_AcquisitionJobWaitingForSourceFlashOverRecovery;
                Log.Warning(this, message);

                try
                {
                    ShowUserWaitingMessage(message);
                    microscope.Column.WaitForSourceFlashOverRecovery(cancelationToken);
                }
                finally
                {
                    ClearUserWaitingMessage();
                }
            }
        }

        private void WaitForBufferCycle(CancellationToken cancelationToken)
        {
        }

        /// <summary>
        /// Shows one non-cancellable progress dialog at a time. A second call while one is open
        /// only updates its caption.
        /// </summary>
        private void ShowUserWaitingMessage(string message)
        {
            UpdateActivityDescription(message);

            if (dialogFactoryService != null)
            {
                if (asyncWaitingMessageDialog == null)
                {
                    asyncWaitingMessageDialog = dialogFactoryService.CreateProgressDialog(
                        Resources.TemAcquisitionJobEngine_ShowUserWaitingMessage_AwaitingMicroscopeProcess,
                        message);
                    asyncWaitingMessageDialog.IsCancelVisible = false;
                    asyncWaitingMessageDialog.ShowDialog();
                }
                else
                {
                    // Sometimes asyncWaitingMessageDialog is not null, but its window is not shown.
                    // This is the problem with the underlying ModelessWindow component.
                    // When it is closed and then opened in a modeless way (ModelessShow method), it doesn't show up.
                    // Maybe it is already being closed and the event hasn't been executed yet but just after this then show will be skipped.
                    // This is the workaround - update status and hope the window is shown.
                    asyncWaitingMessageDialog.Content.Caption = message;
                }
            }
        }

        /// <summary>
        /// Clears the activity text and closes the dialog. Setting the field to null lets the next
        /// ShowUserWaitingMessage create a fresh dialog.
        /// </summary>
        private void ClearUserWaitingMessage()
        {
            UpdateActivityDescription(string.Empty);

            if (asyncWaitingMessageDialog != null)
            {
                asyncWaitingMessageDialog.Close();
                asyncWaitingMessageDialog = null;
            }
        }

        /// <summary>
        /// Requires DigitalCorrectionEnabled to be set and acquires the tile through the engine
        /// steps. Without cancellation it returns a new dictionary with each image passed through
        /// CorrectImageIfNeeded and the same metadata and source path. If cancelled, it returns the
        /// uncorrected images.
        /// </summary>
        private Dictionary<int, AcquiredImage> AcquireTileImage(
           ITileLayer tileLayer,
           TileCoordinates tileCoord,
           ITemAcquisitionParameters acqParams,
           CancellationToken cancelToken)
        {
            if (!acqParams.DigitalCorrectionEnabled.HasValue)
            {
                throw new ArgumentNullException(nameof(acqParams), Resources.TemAcquisitionJobEngine_DigitalCorrectionEnabledRequired);
            }

            UpdateActivityDescription(
                string.Format(
                    Resources.TemAcquisitionJobEngine_AcquireTileImage_AcquiringTile,
                    tileCoord.Column + 1, tileCoord.Row + 1));

            var tileImages = temAcquisitionJobEngineSteps.Acquire(tileLayer, acqParams, tileCoord, cancelToken);

            // This checks the engine's token source, not the cancelToken parameter. In DoStart the
            // parameter is that source's token, so both report the same request.
            if (!cancellationTokenSource.IsCancellationRequested)
            {
                Dictionary<int, AcquiredImage> cloneTileImages = new Dictionary<int, AcquiredImage>();

                foreach (var key in tileImages.Keys)
                {
                    // The image is passed by ref. When correction applies, the local variable ends
                    // up holding a new corrected image and the acquired one has been disposed.
                    RawImage cloneTileImage = tileImages[key].RawImage;
                    CorrectImageIfNeeded(tileLayer, acqParams, ref cloneTileImage);
                    cloneTileImages.Add(key, new AcquiredImage(cloneTileImage, tileImages[key].Metadata, tileImages[key].SourceImagePath));
                }

                return cloneTileImages;
            }

            return tileImages;
        }

        /// <summary>
        /// Null images and parameters with correction disabled or unset are left unchanged.
        /// Otherwise the stretching and rotation correction is built from the layer, the parameters
        /// and the stage's current FOV correction.
        /// </summary>
        private void CorrectImageIfNeeded(ITileLayer tileLayer, ITemAcquisitionParameters acqParams, ref RawImage acquiredImage)
        {
            if (acquiredImage == null)
            {
                return;
            }

            //digital correction - stretching + rotation
            if (acqParams.DigitalCorrectionEnabled != null && acqParams.DigitalCorrectionEnabled.Value)
            {
                IDigitalCorrectionModel digitalCorrection = new DigitalCorrectionModel(tileLayer, acqParams);
                var currentFovCorrection = microscope.Stage.GetFovCorrection();
                var corTileImg =
                    digitalCorrection.ApplyCorrectionToTileImage(acquiredImage, currentFovCorrection, imageProcessingService);
                // The uncorrected image is disposed as soon as the corrected one exists, and the
                // caller receives the corrected image in its place.
                acquiredImage.Dispose();
                acquiredImage = corTileImg;
            }
        }

        /// <summary>
        /// Saves each image of the tile to a temporary file, copies analytics TIFF tags onto it
        /// when possible, then reports the file to the image data service. The dictionary key is
        /// passed as the last argument and the layer's display plane index as the plane.
        /// </summary>
        private void SaveTileImageToProject(
            Dictionary<int, AcquiredImage> tileImages,
            ITileLayer tileLayer,
            TileCoordinates tileCoord)
        {
            UpdateActivityDescription(
                string.Format(
                    Resources.TemAcquisitionJobEngine_SaveTileImageToProject_SavingImageOfTile,
                    tileCoord.Column + 1, tileCoord.Row + 1));

            foreach (var tileImage in tileImages)
            {
                string savedImagePath = ImageHelper.SaveImageToTemporaryLocation(tileImage.Value.RawImage, tileImage.Value.Metadata);

                // AFTER the image is saved (which recreates the file) if analytics is enabled try to copy Velox's TIFF tags to these file.
                CopyAnalyticsTiffTags(tileLayer, tileImage, savedImagePath);

                imageDataService.TileAcquired(savedImagePath, tileLayer.Guid, (int)tileCoord.Row, (int)tileCoord.Column, tileLayer.DisplayPlaneIndex,
                    tileImage.Key);
            }
        }

        /// <summary>
        /// Copies TIFF tags from the image's source file onto the newly saved file, only when the
        /// layer has an analytics dataset and the source file has tags. Success and failure are
        /// logged, and any exception is only logged, so tag problems never stop the job.
        /// </summary>
        private void CopyAnalyticsTiffTags(ITileLayer tileLayer, KeyValuePair<int, AcquiredImage> tileImage, string imagePath)
        {
            try
            {
                //don't parse tags if there is no need.
                if (tileLayer.IsAnalyticsAvailable() && tileLayer.GetAnalyticsDataset() != null)
                {
                    if (!string.IsNullOrEmpty(tileImage.Value.SourceImagePath) &&
                        analyticsService.Current.AreTiffTagsAvailable(tileImage.Value.SourceImagePath))
                    {
                        if (analyticsService.Current.CopyImageTiffTags(tileImage.Value.SourceImagePath, imagePath))
                        {
                            Log.Info(this, Resources.TemAcquisitionJobEngine_CopyAnalyticsTiffTags_CopiedVeloxTiffTagsSuccessfully);
                        }
                        else
                        {
                            Log.Warning(this, Resources.TemAcquisitionJobEngine_CopyAnalyticsTiffTags_CopyVeloxTiffTagsFailedUnableToParseOrSetRequiredTiffTags);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error(this, Resources.TemAcquisitionJobEngine_CopyAnalyticsTiffTags_ParsingTiffTagsFailed, e);
            }
        }

        private static void InternalStop()
        {
        }

        /// <summary>
        ///   Called when the CanStart property changes.
        /// </summary>
        private void OnCanStartChanged()
        {
            CanStartChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Exit is called on the old state object. Setting State swaps currentJobState to the
        /// object for the new value, so Enter is then called on the new one. If nextJobState equals
        /// the current state, the setter changes nothing and the same object gets Exit then Enter.
        /// </summary>
        internal void ChangeState(JobState nextJobState)
        {
            currentJobState.Exit();
            State = nextJobState;
            currentJobState.Enter();
        }

        /// <summary>
        ///   Called when the JobState property changes.
        /// </summary>
        private void OnStateChanged()
        {
            StateChanged?.Invoke(this, EventArgs.Empty);
        }
        /// <summary>
        ///   Called when the Progress property changes.
        /// </summary>
        private void OnProgressChanged()
        {
            ProgressChanged?.Invoke(this, EventArgs.Empty);
        }

        internal void OnStopped()
        {
            Stopped?.Invoke(this, EventArgs.Empty);
        }
        internal void OnCompleted()
        {
            Completed?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        ///   Called when the CurrentActivityDescription property changes.
        /// </summary>
        private void OnCurrentActivityDescriptionChanged()
        {
            CurrentActivityDescriptionChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Handles a failed auto function. A disconnected microscope cancels the run without
        /// asking. Otherwise a timed Yes/No dialog with an extra default "ignore all" button is
        /// shown: No cancels the run, Yes continues, and the extra button continues and sets the
        /// ignore flag.
        /// </summary>
        private void OnAutoFunctionsPerformerConfirmationDialogRequested(object o, AutoFunctionConfirmationDialogEventArgs e)
        {
            if (!microscope.IsConnected)
            {
                cancellationTokenSource?.Cancel();
                return;
            }

            MessageDialogWithDefaultTimerViewModel dialog = new MessageDialogWithDefaultTimerViewModel(
                e.AutoFunctionName + " error",
                e.ErrorMessage + " " + Resources.TemAcquisitionJobEngine_PerformAutoFunctions_AutoFunctionFailedWouldYouLikeToContinue,
                ButtonPreset.YesNo,
                DialogIcon.Question,
                TemConfiguration.Current.MicroscopeSettings.AutoFunctionErrorDialogTimeout);

            // The custom button marks the dialog as "not again", sets the UserDefined1 result and
            // closes it. The checks below use exactly those two values to switch on
            // ignoreAutoFunctionResults.
            dialog.AddCustomButton(
                Resources.TemAcquisitionJobEngine_PerformAutoFunctions_IgnoreAllAutofunctionResults,
                new MapsCommand(_ =>
                {
                    dialog.IsNotAgainChecked = true;
                    dialog.Result = Result.UserDefined1;
                    dialog.Close();
                },
                "Ignore"),
                preventClose: false,
                isCancel: false,
                isDefault: true,
                tooltip: Resources.TemAcquisitionJobEngine_PerformAutoFunctions_IgnoreAllAutofunctionResults_Tooltip,
                automationId: "MapsUIMapsUIIdentifiersDialogIgnoreButton"
            );

            var result = dialog.ShowDialog();

            if (result == Result.No)
            {
                cancellationTokenSource?.Cancel();
                return;
            }

            // Because ignoreAutoFunctionResults is the field passed by ref to
            // PerformTileAutoFunctions, setting it here affects the rest of the current tile's
            // auto functions as well as later tiles.
            if (dialog.Result == Result.UserDefined1)
            {
                if (dialog.IsNotAgainChecked)
                {
                    ignoreAutoFunctionResults = true;
                }
            }

            return;
        }

        private void OnAutoFunctionsPerformerActivityChanged(object o, AutoFunctionsPerformerActivityChangedEventArgs e)
        {
            UpdateActivityDescription(e.Description);
        }

        /// <summary>
        /// Raises Warning with the message and reads back CanContinue. With no subscriber the job
        /// always continues.
        /// </summary>
        private void OnWarning(string warningMessage, out bool canContinue)
        {
            if (Warning != null)
            {
                var args = new WarningEventArgs(warningMessage, true);
                Warning(this, args);
                canContinue = args.CanContinue;
            }
            else
            {
                canContinue = true;
            }
        }

        /// <summary>
        /// Needs currentJob to be set, because the message is stored on it before logging.
        /// proceedWithJobQueue is passed on as SkipJob in the event args.
        /// </summary>
        internal void OnError(Exception ex, bool proceedWithJobQueue = false)
        {
            currentJob.ErrorMessage = ex.Message;

            Log.Error(this, "Job error.", ex);

            Error?.Invoke(this, new JobErrorEventArgs(ex) { SkipJob = proceedWithJobQueue });
        }

        public Guid EngineGuid => temAcquisitionJobEngineSteps.EngineGuid;

        public bool UsesMicroscope => true;

        public bool CanServeJob(IJob job)
        {
            return temAcquisitionJobEngineSteps.CanServeJob(job);
        }

        public IJob CurrentJob => currentJob;

        /// <summary>
        /// A wrong instrument mode fails at once with a message and no remedy action. With the mode
        /// correct, closed column valves give a message plus microscope.OpenColumnValves as a
        /// remedy. errorTuple stays null when only CanServeJob fails.
        /// </summary>
        public bool CheckPrerequisites(IJob job, out Tuple<string, Func<bool>> errorTuple)
        {
            if (microscope.InstrumentMode != temAcquisitionJobEngineSteps.GetCompatibleInstrumentMode())
            {
                string errorMessage = string.Format(Resources.TemAcquisitionJobEngine_CheckPrerequisites_MicroscopeIsInWrongModeJobCannotBeRun, microscope.InstrumentMode.ToString());
                errorTuple = new Tuple<string, Func<bool>>(errorMessage, null);
                return false;
            }

            bool columnValvesAreClosed = microscope.Column.ColumnValvesAreClosed;
            errorTuple = null;
            if (columnValvesAreClosed)
            {
                errorTuple = new Tuple<string, Func<bool>>(Resources.TemAcquisitionJobEngine_CheckPrerequisites_ColumnValvesAreClosed,
                    microscope.OpenColumnValves);
            }

            // The non-short-circuit & evaluates both operands, so CanServeJob is called even when
            // the valves are closed.
            return temAcquisitionJobEngineSteps.CanServeJob(job) &
                   !columnValvesAreClosed;
        }

        /// <summary>
        /// Raises CanStartChanged only when the value actually changes.
        /// </summary>
        public bool CanStart
        {
            get
            {
                return canStart;
            }
            set
            {
                if (canStart != value)
                {
                    canStart = value;
                    OnCanStartChanged();
                }
            }
        }
        private bool canStart = false;
        /// <summary>
        ///   Invoked when the CanStart property changes.
        /// </summary>
        public event EventHandler CanStartChanged;

        /// <summary>
        /// The current state object decides whether a start is allowed and calls DoStarting and
        /// DoStart as needed.
        /// </summary>
        public void Start(IJob job)
        {
            currentJobState.Start(job);
        }

        /// <summary>
        /// Binds the engine to the job: checks the job type, resolves its tile layer, takes the
        /// layer lock, then picks up the job's time tracker and duration estimates for the run.
        /// </summary>
        internal void DoStarting(IJob job)
        {
            if (!temAcquisitionJobEngineSteps.CanServeJob(job))
            {
                throw new ArgumentException(Resources.TemAcquisitionJobEngine_DoStarting_WrongJobType);
            }

            currentJob = job as TemAcquisitionJobBase;
            // The layer is resolved before the lock is taken, so the timeout message can include
            // its display name.
            JobTileLayer = (ITileLayer)layersManagerService.FindLayer(currentJob.TileLayerGuid);
            TryGetLayerLock();
            currentJobTimeTracker = currentJob.JobTimeTracker;
            defaultDurationEstimates = currentJob.DefaultDurationEstimates;
        }

        /// <summary>
        /// Progress is reset before the run, which requires currentJob from DoStarting. A new token
        /// source is made per run; InternalStart runs on the background task and ActionWhenDone
        /// runs as its 'done' action.
        /// </summary>
        internal bool DoStart()
        {
            Progress = 0;

            cancellationTokenSource = new CancellationTokenSource();

            bool ranAsBackgroundTask = backgroundTask.RunBackgroundTask(() =>
            {
                InternalStart(cancellationTokenSource.Token);
            }, () => //'done' action handler
            {
                ActionWhenDone(cancellationTokenSource);
            });

            // A false result from the background runner is reported through OnError as another
            // operation being in progress, and the start fails.
            if (!ranAsBackgroundTask)
            {
                OnError(new InvalidOperationException(Resources.TemAcquisitionJobEngine_DoStart_AnotherOperationIsInProgressAsBackgroundTask));
                return false;
            }

            return true;
        }
        /// <summary>
        /// Waits up to 5 seconds for the layer's exclusive lock. Any failure to get it is turned
        /// into a TimeoutException naming the layer.
        /// </summary>
        private void TryGetLayerLock()
        {
            try
            {
                currentJobLock = layerLockService[currentJob.TileLayerGuid].WaitForLock(TimeSpan.FromSeconds(5));
            }
            catch
            {
                throw new TimeoutException(Resources.TemAcquisitionJobEngine_TryGetLayerLock_CannotObtainExclusiveLockForLayer + JobTileLayer.DisplayName);
            }
        }

        /// <summary>
        /// Releases the layer lock at most once. The field is cleared after Dispose, so repeated
        /// calls from the Idle transition and from Dispose do nothing.
        /// </summary>
        private void UnlockLayerIfNeeded()
        {
            if (currentJobLock != null)
            {
                currentJobLock.Dispose();
                currentJobLock = null;
            }
        }

        /// <summary>
        /// Ends the running state with all-tiles-acquired, stopped (token cancelled or user
        /// declined) and failed flags, then disposes the run's token source.
        /// </summary>
        private void ActionWhenDone(CancellationTokenSource tokenSource)
        {
            runningState.EndRunning(allTilesAcquired, tokenSource.IsCancellationRequested || jobStopped, jobFailed);

            tokenSource.Dispose();
            tokenSource = null;
        }

        /// <summary>
        /// Like Start, Stop is passed to the current state object, which may call DoStopping and
        /// DoStop.
        /// </summary>
        public void Stop()
        {
            currentJobState.Stop();
        }

        /// <summary>
        /// Cancels the running acquisition. The tiling loop and the waits see the token at their
        /// next check.
        /// </summary>
        internal void DoStopping()
        {
            cancellationTokenSource?.Cancel();
        }

        internal void DoStop()
        {
            InternalStop();
        }

        public bool SupportsStop => true;

        public void DoCompleted()
        {
        }

        /// <summary>
        /// Maps each JobState value to its single state object. Any other value throws an
        /// ArgumentException.
        /// </summary>
        private TemAcquisitionJobEngineState ToTemAcquisitionJobEngineState(JobState jobState)
        {
            switch (jobState)
            {
                case JobState.Idle:
                    return idleState;

                case JobState.Starting:
                    return startingState;

                case JobState.Running:
                    return runningState;

                case JobState.Stopping:
                    return stoppingState;

                case JobState.Completed:
                    return completedState;

                default:
                    throw new ArgumentException(Resources.TemAcquisitionJobEngine_ToTemAcquisitionJobEngineState_UnknownJobState, jobState.ToString());
            }
        }

        /// <summary>
        ///   Current state of the engine and the current job.
        /// </summary>
        public JobState State
        {
            get
            {
                return jobState;
            }
            internal set
            {
                if (value != jobState)
                {
                    jobState = value;
                    // Moving to Idle releases the layer lock taken in DoStarting, so the layer is
                    // freed whenever the engine goes back to idle.
                    if (jobState == JobState.Idle)
                    {
                        UnlockLayerIfNeeded();
                    }
                    // Once the job itself is Completed, later engine states such as Idle are no
                    // longer copied to it. Every state change needs currentJob to be non-null.
                    if (currentJob.JobState != JobState.Completed)
                    {
                        currentJob.JobState = value;
                    }
                    currentJobState = ToTemAcquisitionJobEngineState(value);

                    OnStateChanged();
                }
            }
        }

        private JobState jobState = JobState.Idle;

        /// <summary>
        ///   Invoked when the State property changes.
        /// </summary>
        public event EventHandler StateChanged;

        public double Progress
        {
            get
            {
                return progress;
            }
            private set
            {
                // Each assignment is written to the current job as well and raises
                // ProgressChanged, even when the value is unchanged.
                progress = value;
                currentJob.Progress = value;
                OnProgressChanged();
            }
        }

        private double progress;

        /// <summary>
        ///   Invoked when the Progress property changes.
        /// </summary>
        public event EventHandler ProgressChanged;

        /// <summary>
        ///   Invoked after the Stop method and InternalStop method have successfully stopped execution.
        /// </summary>
        public event EventHandler Stopped;

        /// <summary>
        ///   Invoked when the job has completed.
        /// </summary>
        public event EventHandler Completed;

        /// <summary>
        ///   Gets a description of the current job activity.
        /// </summary>
        public string CurrentActivityDescription
        {
            get
            {
                return currentActivityDescription;
            }
            // The change event is raised only when the text differs from the current value.
            private set
            {
                if (currentActivityDescription != value)
                {
                    currentActivityDescription = value;
                    OnCurrentActivityDescriptionChanged();
                }
            }
        }

        /// <summary>
        ///   Invoked when the CurrentActivityDescription property changes.
        /// </summary>
        public event EventHandler CurrentActivityDescriptionChanged;

        /// <summary>
        ///   Raised when something unusual about the job is found, asking the user
        ///   for permission to continue.
        /// </summary>
        public event EventHandler<WarningEventArgs> Warning;

        /// <summary>
        ///   Invoked after the Start method fails to start execution, or as a result of any error that occurs during execution.
        /// </summary>
        public event EventHandler<JobErrorEventArgs> Error;

        //Displayed waiting message dialog
        private IProgressDialogViewModel<IProgressContentViewModel> asyncWaitingMessageDialog = null;

        /// <summary>
        /// Disposing the engine releases any layer lock still held by an unfinished job.
        /// </summary>
        public void Dispose()
        {
            UnlockLayerIfNeeded();
        }
    }
}
