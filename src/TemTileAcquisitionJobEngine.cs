using System;
using System.Drawing;
using System.Linq;
using Rendario.Applications.Perseus.Base.Interfaces;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Common.Manager;
using Rendario.Applications.Perseus.Plugin.Interfaces;
using Rendario.Applications.Perseus.Plugin.TEM.Manager.Microscope;
using Rendario.SharedObjects;
using Rendario.Imaging;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    /// <summary>
    /// Handles tile acquistion jobs for the TEM plugin.
    /// </summary>
    public class TemTileAcquisitionJobEngine : TemAcquisitionJobEngineBase, IDisposable
    {
        /// <summary>
        /// Returned by EngineGuid, so every instance of this engine reports the same identity.
        /// </summary>
        static readonly Guid engineGuid = new Guid("{E5904BAF-0DCA-43B2-A2E8-3FB90166B74C}");
        /// <summary>
        /// Set by InternalStop and polled by the tiling loop between tiles; volatile so the loop
        /// sees the write without a cached read.
        /// </summary>
        volatile private bool shouldStop;
        private IJobDirector jobDirector;
        private object instrumentLockKey = new object(); // For exclusive instrument lock.
        protected IDisposable currentJobLock; //Lock for the layer being processed.
        protected JobState jobState;

        /// <summary>
        /// Provides access to the JobTileLayer.
        /// </summary>
        protected ITileLayer JobTileLayer { get; set; }

        /// <summary>
        /// Ctor
        /// </summary>
        /// <param name="serviceFactory"></param>
        /// <param name="microscopeManager"></param>
        /// <param name="temAppSettings"></param>
        /// <param name="tileLayerDataCache"></param>
        /// <param name="pluginDescriptor"></param>
        /// <param name="tileLayerManager"></param>
        public TemTileAcquisitionJobEngine(IServiceFactory serviceFactory, ITemMicroscopeManager microscopeManager,
            TemAppSettings temAppSettings,
            ILayerDataCache<TemAcquisitionParameters> tileLayerDataCache,
            IPluginDescriptor pluginDescriptor, ITemTileLayerManager tileLayerManager)
            : base(serviceFactory, microscopeManager,
                temAppSettings, tileLayerDataCache, pluginDescriptor, tileLayerManager)
        {
            jobDirector = serviceFactory.GetService<IJobDirector>();
        }

        /// <summary>
        /// OnStart handler.
        /// </summary>
        /// <param name="o"></param>
        protected override void InternalStart(object o)
        {
            // Looked up before the lock so the timeout message in TryGetLayerLock can name the
            // layer.
            JobTileLayer = layerManagerService.FindLayer(currentJob.TileLayerGuid) as ITileLayer;
            // If this throws, State never becomes Running and the finally below is skipped, so the
            // job stays in its previous state.
            TryGetLayerLock();
            // Reset on every start so a stop from an earlier run does not cancel this one.
            shouldStop = false;
            try
            {
                State = JobState.Running;
                AcquireTilesCore();
            }
            finally
            {
                // Going to Idle also disposes the layer lock through the State setter.
                State = JobState.Idle;
                // Read after the loop, so a stop requested during the last tile still marks the
                // job as stopped.
                JobStopped = shouldStop; // shouldStop basically tracks when the job has been canceled.
            }
        }

        private void TryGetLayerLock()
        {
            try
            {
                // Waits up to 5 seconds; any failure, not only a timeout, is rethrown as a
                // TimeoutException naming the layer.
                currentJobLock =
                    // ReSharper disable once PossibleNullReferenceException
                    layerLockService[currentJob.TileLayerGuid].WaitForLock(TimeSpan.FromSeconds(5));
            }
            catch
            {
                throw new TimeoutException("Cannot obtain exclusive lock for layer " + JobTileLayer.DisplayName);
            }
        }

        /// <summary>
        /// OnStop handler.
        /// </summary>
        /// <param name="o"></param>
        protected override void InternalStop(object o)
        {
            shouldStop = true;
        }

        // Starts the big tiling process.
        private void AcquireTilesCore()
        {
            var tileLayer = JobTileLayer;
            var acqParams = tileLayerManager.TileLayerDataCache.GetParameters(tileLayer);

            // The instrument lock spans preparation, the loop and completion, so no other holder
            // of this key can drive the microscope between tiles or before the valves are closed.
            using (systemLockService.Lock(instrumentLockKey))
            {
                PrepareTiling(tileLayer, acqParams);
                // ACQUIRE!
                DoTilingLoop(tileLayer, acqParams);
                // Also runs after a stop, since the loop returns normally when shouldStop is set.
                CompleteTiling();
            }
        }

        // Get everything set for tiling. Moves the stage and sets instrument mode and magnification.
        private void PrepareTiling(ITileLayer tileLayer, TemAcquisitionParameters acqParams)
        {
            microscopeManager.Microscope.Acquisition.SetOpticsAndNormalize(acqParams);
            // Only Z changes here; X and Y are copied from the current position, and a null StageZ
            // leaves the stage where it is.
            if (acqParams.StageZ.HasValue)
            {
                var newPos = new Position(
                    microscopeManager.Microscope.Stage.CurrentStagePosition.X, // leave positions where they are
                    microscopeManager.Microscope.Stage.CurrentStagePosition.Y,
                    Length.FromMeters(acqParams.StageZ.Value),
                    null, null, null);
                microscopeManager.Microscope.Stage.MoveTo(newPos);
            }
            // Must run before DoTilingLoop, which builds its position calculator from the tile
            // sizes this rewrites.
            if (TemConfiguration.Current.UseStageOrientationCorrectionForTiles)
            {
                AdjustTileLayerPropertiesForDigitalCorrection(tileLayer);
            }
        }

        // If the camera is rotated, step sizes have to be adjusted
        private void AdjustTileLayerPropertiesForDigitalCorrection(ITileLayer tileLayer)
        {
            var size = new Size(tileLayer.TilePixelWidth, tileLayer.TilePixelHeight);
            // Called with an angle of 0, and the corrected sizes are written back onto the layer
            // itself.
            Size correctedSize = AcquisitionHelper.GetSizeAfterDigitalRotationCorrect(size, 0);
            tileLayer.TilePixelWidth = correctedSize.Width;
            tileLayer.TilePixelHeight = correctedSize.Height;
            Length tileHfw = tileLayer.TileHfw;
            var tileFieldSize = new FieldSize(tileHfw, tileHfw);
            FieldSize correctedFieldSize =
                AcquisitionHelper.GetFieldSizeAfterDigitalRotationCorrect(tileFieldSize, 0);
            // Only the corrected width is kept; the height result is discarded because the field
            // is built square from TileHfw.
            tileLayer.TileHfw = correctedFieldSize.Width;
        }

        // Tiling: acquire a tile to disk, go to the next tile, and repeat.
        private void DoTilingLoop(ITileLayer tileLayer, TemAcquisitionParameters acqParams)
        {
            // Created after PrepareTiling, so it sees any corrected tile sizes.
            ITilePositionCalculator tileCalculator = new RotatedTilePositionCalculator(tileLayer);
            for (int row = 0; row < tileLayer.Rows; row++)
            {
                // Stop is checked before each row and each tile; the inner break only leaves the
                // row, and this check then ends the loop.
                if (shouldStop)
                    return;
                for (int col = 0; col < tileLayer.Columns; col++)
                {
                    if (shouldStop)
                        break;
                    if (MustTileBeSkipped(tileLayer, row, col))
                        continue;
                    // Each tile reports started, acquired and finished in this order; a throw from
                    // the move or acquisition skips the last two.
                    imageDataService.TileStarted(tileLayer.Guid, row, col);
                    MoveToTile(tileCalculator, col, row);
                    string imagePath;
                    AcquireTileToDisk(acqParams, out imagePath);
                    imageDataService.TileAcquired(imagePath, tileLayer.Guid, row, col, 0, 0, 0, false);
                    imageDataService.TileFinished(tileLayer.Guid, row, col);
                }
            }
        }

        //Checks if the tile has already been acquired or is not queued for acquisition
        private static bool MustTileBeSkipped(ITileLayer tileLayer, int row, int col)
        {
            // The tile grid is indexed column first, then row.
            ITile tile = tileLayer.Tiles[col, row];
            bool acquired = tile.Acquired;
            bool notQueued = !tile.Queued;
            return acquired || notQueued;
        }

        //We need to create a new "position" because the layer passes a position that has Z values set to 0.
        private void MoveToTile(ITilePositionCalculator calculator, int col, int row)
        {
            Position pos = calculator.CalcTilePosition(col, row);
            // X and Y come from the calculator, while Z is taken from the stage so the height set
            // in PrepareTiling is kept.
            var newPos = new Position(pos.X, pos.Y,
                microscopeManager.Microscope.Stage.CurrentStagePosition.Z,
                null, null, null);
            microscopeManager.Microscope.Stage.MoveTo(newPos);
        }

        private void AcquireTileToDisk(TemAcquisitionParameters acqParams, out string imagePath)
        {
            // Same flag as in PrepareTiling, so images are only rotated when the layer sizes were
            // corrected too.
            if (TemConfiguration.Current.UseStageOrientationCorrectionForTiles)
            {
                imagePath = AcquireToDiskWithRotationCorrection(acqParams);
            }
            else
            {
                imagePath = AcquireToDiskWithoutCorrection(acqParams);
            }
        }


        /// <summary>
        /// Acquires the tile and save to disk
        /// </summary>
        /// <param name="temAcqParams"></param>
        /// <returns></returns>
        private string AcquireToDiskWithoutCorrection(TemAcquisitionParameters temAcqParams)
        {
            using (RawImage image = microscopeManager.Microscope.Acquisition.Acquire(temAcqParams))
            {
                string savedImagePath = AcquisitionHelper.SaveImageToTemporaryLocation(image);
                return savedImagePath;
            }
        }

        // Acquires a tile and saves to disk, correcting for a rotated camera.
        private string AcquireToDiskWithRotationCorrection(TemAcquisitionParameters temAcqParams)
        {
            // The correction angle is read once per tile, at the stage position just moved to.
            double angleRad = microscopeManager.Microscope.Stage.GetFovCorrection().Radians;
            using (var image = microscopeManager.Microscope.Acquisition.Acquire(temAcqParams))
            using (
                RawImage correctedImage = AcquisitionHelper.DigitalRotationCorrect(image, angleRad))
            {
                return AcquisitionHelper.SaveImageToTemporaryLocation(correctedImage);
            }
        }

        //After the tiling is completed, closes column valves (if TEM App setting is "true")
        private void CompleteTiling()
        {
            // Valves close only when no other queued job that this engine could serve is left and
            // the setting allows it.
            if (NoMoreTemTilingJobs() && temAppSettings.CloseColumnValvesWhenDone)
            {
                microscopeManager.Microscope.Vacuum.CloseColumnValves();
            }
        }

        /// <summary>
        /// Checks if there are other TEMTilingJobs still in the queue.
        /// More precisely speaking, checks if all queued jobs, except the current job,
        /// can not be served by this engine (e.g. jobs there are not tiling jobs).
        /// </summary>
        /// <returns></returns>
        private bool NoMoreTemTilingJobs()
        {
            // The current job is excluded by reference, since it may still appear in the queue.
            return !jobDirector.QueuedJobs.Any(job =>
                                               job != currentJob && CanServeJob(job)
                );
        }

        /// <summary>
        /// Returns the guid of this engine.
        /// </summary>
        public override Guid EngineGuid
        {
            get { return engineGuid; }
        }

        /// <summary>
        /// Checks if the specified job can be handled by this engine.
        /// </summary>
        /// <param name="job"></param>
        /// <returns></returns>
        public override bool CanServeJob(IJob job)
        {
            var isSupportedType = job is TemPreviewTileJob ||
                                  job is TemTileSetAcquistionJob;
            ITileLayer tileLayer = null;
            if (isSupportedType)
            {
                var tileJob = job as TemAcquistionJobBase;
                // ReSharper disable once PossibleNullReferenceException
                tileLayer = layerManagerService.FindLayer(tileJob.TileLayerGuid) as ITileLayer;
            }
            // The layer must exist and belong to this plugin; a supported job type alone is not
            // enough.
            return isSupportedType && tileLayer != null && tileLayer.PluginGuid == pluginDescriptor.PluginGuid;
        }

        /// <summary>
        /// Indicates that jobs of this engine can be stopped.
        /// </summary>
        public override bool SupportsStop
        {
            get { return true; }
            // Writes are ignored, so SupportsStop always reads true.
            protected set
            {
            }
        }

        #region Job State
        /// <summary>
        /// Returns the state of the job.
        /// </summary>
        public override JobState State
        {
            get { return jobState; }
            set
            {
                // Setting the same state again neither releases the lock nor raises
                // OnStateChanged.
                if (value != jobState)
                {
                    jobState = value;
                    //When moving to the Idle state, released the lock if owned.
                    if (jobState == JobState.Idle && currentJobLock != null)
                    {
                        currentJobLock.Dispose();
                        currentJobLock = null;
                    }
                    OnStateChanged();
                }
            }
        }

        // Due to the IDisposable usage, using finalizers and garbage collection will not ensure all resources are released.
        // As such, the Dispose method must be explicitly called to ensure same.
        public void Dispose()
        {
            // Releases a layer lock still held, for example if the engine is disposed before the
            // job returns to Idle.
            if (currentJobLock != null)
            {
                currentJobLock.Dispose();
                currentJobLock = null;
            }
        }
        #endregion Job State
    }

    /// <summary>
    /// A class holding Tool-specific data.
    /// </summary>
    public class TemTileLayerData
    {
        #region Acquisition parameters
        /// <summary>
        /// Gets/Sets the acqisition parameters.
        /// </summary>
        public TemAcquisitionParameters AcquisitionParameters { get; set; }
        #endregion

        #region Limits
        /// <summary>
        /// Gets/Sets the limits that define the layer boundaries from which the layer's maximum 
        /// size (rows/columns) can be derived.
        /// </summary>
        public TemTileLayerLimits Limits { get; set; }
        #endregion

        private ITileLayer tileLayer;

        /// <summary>
        /// Ctor
        /// </summary>
        /// <param name="associatedLayer"></param>
        public TemTileLayerData(ITileLayer associatedLayer)
        {
            tileLayer = associatedLayer;
        }
    }
}
