/*
 * For each acquired tile of a tile layer, this job loads the images of the segment channels named
 * DF-A to DF-D and combines them with DpcFilter.ComputeDpc into one image. It then stores that
 * image in an "iDPC" channel of the same layer, creating the channel if the layer lacks it. Start
 * checks the job type, opens a notification pipeline and queues StartInternal on the thread pool,
 * whose loop reads a token that Stop cancels. State, Progress and CurrentActivityDescription raise
 * their events on whichever thread sets them. Completion, stop and error handling are posted to
 * the dispatcher of the thread that built the engine.
 */
using Maps.Common.PerseusBase;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Interfaces.Services.NotificationsService;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Threading;
using System.Threading;
using Rendario.Applications.AutoFunctions.Datamodel;
using Rendario.Common.Metadata;
using Rendario.Imaging;
using Rendario.Applications.Common.Omp.Interface;
using Rendario.Common.Metadata.Interfaces;
using Rendario.Applications.Common.Omp;
using Rendario.Applications.Perseus.Plugin.TEM.Manager.Helper;
using Rendario.Applications.Perseus.Project;
using Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction;
using Maps.Plugins.Data;
using Maps.Common;
using Maps.Common.Utils;
using Maps.LoggingService;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    public class IdpcProcessingJobEngine : IJobEngine
    {

        /// <summary>
        /// Fixed identity returned by EngineGuid; shared by every instance of the engine.
        /// </summary>
        private static readonly Guid engineGuid = new Guid("{7DFB85CD-047E-4663-A5A7-BA30110B07F8}");
        /// <summary>
        /// Captured at construction, so the handlers posted by OnStopped, OnCompleted and OnError
        /// run on the constructing thread, not on the pool thread that processes tiles.
        /// </summary>
        private readonly Dispatcher mainThreadDispatcher = Dispatcher.CurrentDispatcher;
        private readonly IImageDataService imageDataService;
        private readonly INotificationsService notificationsService;
        private readonly IProjectService projectService;
        /// <summary>
        /// Reset to zero by StartInternal and incremented by UpdateProgress after each saved tile.
        /// </summary>
        private int completedTiles;
        private string currentActivityDescription = string.Empty;
        /// <summary>
        /// Counts only acquired tiles, which are the only tiles DoProcessingLoop processes, so
        /// progress ends at 1.0 after a full pass.
        /// </summary>
        private int totalTiles;
        private double progress;
        private JobState jobState = JobState.NotStarted;
        private const string LogOriginator = nameof(IdpcProcessingJobEngine);
        private INotificationPipeline notificationPipeline;
        /// <summary>
        /// Display names that GetSegmentImages collects; channels with other names are ignored, and
        /// a listed name with no matching channel is simply absent from the dictionary given to
        /// ComputeDpc.
        /// </summary>
        private readonly List<String> SegmentNamesList = new List<String> { "DF-A", "DF-B", "DF-C", "DF-D" };

        public IdpcProcessingJobEngine(IImageDataService imageDataService,
                                       INotificationsService notificationsService, IProjectService projectService)
        {
            this.imageDataService = imageDataService;
            this.notificationsService = notificationsService;

            this.projectService = projectService;
        }

        public Guid EngineGuid => engineGuid;

        public event EventHandler CanStartChanged;

        public event EventHandler<WarningEventArgs> Warning;

        public event EventHandler StateChanged;

        public event EventHandler ProgressChanged;

        public event EventHandler Stopped;

        public event EventHandler Completed;

        public event EventHandler CurrentActivityDescriptionChanged;
        public event EventHandler<JobErrorEventArgs> Error;

        public bool UsesMicroscope => false;

        private CancellationTokenSource cancellationTokenSource;

        internal IdpcProcessingJob CurrentIdpcProcessingJob => CurrentJob as IdpcProcessingJob;
        public IJob CurrentJob { get; private set; }

        public bool CanStart => true;

        public bool SupportsStop => true;

        /// <summary>
        /// A value is stored, written to the current job and announced only when it differs from
        /// the current one. Because it writes through CurrentIdpcProcessingJob, a job must already
        /// be assigned by Start before State changes.
        /// </summary>
        public JobState State
        {
            get => jobState;
            private set
            {
                if (value != jobState)
                {
                    jobState = value;
                    CurrentIdpcProcessingJob.JobState = value;
                    StateChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Changes within the delta of DoubleEqualsWithDelta are dropped without an event; like
        /// State, the setter writes to the current job, so a job must be assigned.
        /// </summary>
        public double Progress
        {
            get => progress;
            set
            {
                if (!Maps.Common.Types.Decimal.DoubleEqualsWithDelta(progress, value))
                {
                    progress = value;
                    CurrentIdpcProcessingJob.Progress = progress;
                    ProgressChanged?.Invoke(this, new EventArgs());
                }
            }
        }

        /// <summary>
        /// Raises its event only when the text changes; posting to the notification pipeline is
        /// done separately by UpdateActivityDescription.
        /// </summary>
        public string CurrentActivityDescription
        {
            get => currentActivityDescription;
            private set
            {
                if (currentActivityDescription != value)
                {
                    currentActivityDescription = value;
                    CurrentActivityDescriptionChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        public bool CanServeJob(IJob job)
        {
            return job is IdpcProcessingJob;
        }

        /// <summary>
        /// No prerequisite callback is offered; the result is the same type check as CanServeJob.
        /// </summary>
        public bool CheckPrerequisites(IJob job, out Tuple<string, Func<bool>> tupleCallback)
        {
            tupleCallback = null;
            return CanServeJob(job);
        }

        /// <summary>
        /// Order matters here: the pipeline must be open before UpdateActivityDescription posts to
        /// it, and the token source must exist before the queued work item reads its token.
        /// </summary>
        public void Start(IJob job)
        {
            if (!CanServeJob(job))
            {
                throw new NotSupportedException("Wrong job type given");
            }

            CurrentJob = job;

            notificationPipeline = notificationsService.OpenPipeline(CurrentIdpcProcessingJob.TileLayerAdapter.DisplayName);

            UpdateActivityDescription("Initializing iDPC processing...");
            State = JobState.Initializing;

            cancellationTokenSource = new CancellationTokenSource();

            // Start returns at once with State at Initializing; StartInternal switches it to
            // Running on the pool thread.
            ThreadPool.QueueUserWorkItem(_ => StartInternal(notificationPipeline, cancellationTokenSource.Token));
        }

        public void Stop()
        {
            // Only Running is accepted; Initializing or any other state throws.
            if (State != JobState.Running)
            {
                throw new InvalidOperationException("Job can only be stop when running or paused.");
            }

            State = JobState.Terminating;
            // The loop checks the token before each acquired tile, so a tile already being
            // processed still finishes and is saved.
            cancellationTokenSource?.Cancel();

            // Progress and the Stopped notification are handled here without waiting for the loop.
            // The loop returns false at its next acquired tile, and StartInternal then skips
            // OnCompleted.
            Progress = 0.0;
            OnStopped();

            cancellationTokenSource?.Dispose();
        }

        /// <summary>
        /// Runs on the pool thread. It resolves the iDPC channel index once for all tiles, counts
        /// acquired tiles, then runs the loop inside a timing logger. The finally block updates the
        /// description even if the loop throws. The pipeline is closed only when the try block
        /// exits without an exception.
        /// </summary>
        private void StartInternal(INotificationPipeline notificationPipeline, CancellationToken cancelToken)
        {
            var tileLayerAdapter = CurrentIdpcProcessingJob.TileLayerAdapter;
            var tileLayer = tileLayerAdapter.GetTileLayerForAdapter();
            var iDpcChannelIndex = GetOrCreateIdpcChannel(tileLayerAdapter);

            completedTiles = 0;
            // With no acquired tiles this is 0, but then UpdateProgress is never called, so no
            // division by zero occurs.
            totalTiles = tileLayerAdapter.Tiles.Count(x => x.Acquired);

            try
            {
                State = JobState.Running;
                bool wasCompleted;

                using (new ExecutionTimeLogger("Idpc processing loop", LogOriginator))
                {
                    wasCompleted = DoProcessingLoop(tileLayer, tileLayerAdapter, iDpcChannelIndex, cancelToken);
                }

                // A false result means cancellation or an error already reported by OnError, so
                // Completed is raised only after a full pass.
                if (wasCompleted)
                {
                    OnCompleted();
                }
            }
            finally
            {
                UpdateActivityDescription("Finishing processing job");
            }

            notificationsService.ClosePipeline(notificationPipeline);
        }

        /// <summary>
        /// Visits tiles row by row with columns inner. It returns true after a full pass. It
        /// returns false on cancellation or at the first tile whose processing throws, leaving
        /// later tiles unprocessed.
        /// </summary>
        private bool DoProcessingLoop(TileLayer tileLayer, ITileLayer tileLayerAdapter, int iDpcChannelIndex,
            CancellationToken cancelToken)
        {

            for (var row = 0; row < tileLayerAdapter.Rows; row++)
            {
                for (var column = 0; column < tileLayerAdapter.Columns; column++)
                {
                    // The TileLayer grid is indexed [column, row], while TileCoordinates below
                    // takes row before column.
                    if (!tileLayer.Tiles[column, row].Acquired)
                    {
                        continue;
                    }

                    if (cancelToken.IsCancellationRequested)
                    {
                        return false;
                    }

                    var tile = tileLayer.Tiles[column, row];
                    var tileCoordinates = new TileCoordinates(tileLayerAdapter, (uint)row, (uint)column);


                    UpdateActivityDescription($"Processing tile {tileCoordinates.ToDisplayString()}");

                    try
                    {
                        // A failure in loading a segment image, computing, or saving ends the
                        // whole job through OnError instead of skipping the tile.
                        var idpcImage = DpcFilter.ComputeDpc(GetSegmentImages(tile, tileLayer));
                        SaveTileImageToProject(idpcImage, tileLayerAdapter, tileCoordinates, iDpcChannelIndex);
                    }
                    catch (Exception ex)
                    {
                        OnError(ex);
                        return false;
                    }

                    // Counted only after a successful save; with 8 acquired tiles Progress steps
                    // 0.125, 0.25, and so on up to 1.0.
                    UpdateProgress();
                }
            }

            return true;
        }

        /// <summary>
        /// Looks the channel up by its display name, so a later run reuses an existing "iDPC"
        /// channel instead of adding another. A new channel gets the range 0 to 65535 for 16-bit
        /// pixel formats and 0 to 255 otherwise; the minimum is 0 in both branches.
        /// </summary>
        private int GetOrCreateIdpcChannel(ITileLayer tileLayer)
        {
            var channelDefinition =
                tileLayer.ChannelDefinitions.FirstOrDefault(x => x.DisplayName == "iDPC");

            if (channelDefinition == null)
            {
                var min = tileLayer.PixelFormat.BitsPerPixel == 16 ? (ushort)0 : (ushort)0;
                var max = tileLayer.PixelFormat.BitsPerPixel == 16 ? (ushort)65535 : (ushort)255;

                channelDefinition = tileLayer.CreateChannel(min, max);
                channelDefinition.DisplayName = "iDPC";
                channelDefinition.SetMetadata("DetectorName", "iDPC");

                tileLayer.AddChannel(channelDefinition);
            }

            // The channel's position in ChannelDefinitions is the index later passed to
            // TileAcquired.
            return tileLayer.ChannelDefinitions.IndexOf(channelDefinition);
        }

        /// <summary>
        /// Writes the image to a temporary file, then passes that path to the image data service
        /// with the tile's row and column, the layer's display plane and the iDPC channel index.
        /// </summary>
        private void SaveTileImageToProject(AcquiredImage idpcImage, ITileLayer tileLayer,
            TileCoordinates tileCoord, int iDpcChannelIndex)
        {
            UpdateActivityDescription($"Saving iDPC image of tile {tileCoord.ToDisplayString()}...");

            var path = ImageHelper.SaveImageToTemporaryLocation(idpcImage.RawImage, idpcImage.Metadata);

            imageDataService.TileAcquired(
                path,
                tileLayer.Guid,
                (int)tileCoord.Row,
                (int)tileCoord.Column,
                tileLayer.DisplayPlaneIndex,
                iDpcChannelIndex,
                0,
                null,
                false,
                null);
        }

        /// <summary>
        /// Keys are channel display names, so if two channels share one of the listed names,
        /// Dictionary.Add throws and the job ends through OnError. Each entry gets a new, empty
        /// MetadataQuantified, not metadata read from the tile.
        /// </summary>
        private Dictionary<string, RawImageResult> GetSegmentImages(TileData tile, TileLayer tileLayer)
        {
            Dictionary<string, RawImageResult> SegmentImagesResultsDictionary = new Dictionary<string, RawImageResult>();

            foreach (var channelDefinition in tileLayer.ChannelDefinitions)
            {
                if (SegmentNamesList.Contains(channelDefinition.DisplayName))
                {
                    int channelIndex = tileLayer.ChannelDefinitions.IndexOf(channelDefinition);

                    // GetTileImage returns null when the tile has no file name for the channel;
                    // this turns that case into a job error naming the channel.
                    var imageOriginal = GetTileImage(tile, tileLayer, channelIndex) ?? throw new InvalidOperationException($"Unable to load image for {channelDefinition.DisplayName} channel.");

                    var rawImageResult = new RawImageResult()
                    {
                        RawImage = imageOriginal,
                        Metadata = new MetadataQuantified(),
                    };

                    SegmentImagesResultsDictionary.Add(channelDefinition.DisplayName, rawImageResult);
                }
            }

            return SegmentImagesResultsDictionary;
        }

        /// <summary>
        /// Asks the tile for the file name of the given channel with 0 for its other two arguments.
        /// It then resolves the name against the current project's file-system location and loads
        /// the image. It returns null when there is no name.
        /// </summary>
        private RawImage GetTileImage(TileData tile, TileLayer tileLayer, int channelIndex)
        {
            var filename = tile.GetImageFilename(channelIndex, 0, 0);

            if (string.IsNullOrEmpty(filename))
            {
                return null;
            }

            var fullFilename = tileLayer.GetFullTileName(projectService.CurrentProject.FileSystemLocation, filename);

            return ImageFileHelper.LoadRawImage(fullFilename);
        }

        private void OnStopped()
        {
            // Posted, not run inline, so State becomes NotStarted and Stopped is raised after Stop
            // has already returned.
            mainThreadDispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                State = JobState.NotStarted;

                Log.Info(this,
                    $"Processing iDPC has been stopped for tile layer {CurrentIdpcProcessingJob.TileLayerAdapter.DisplayName}.");

                Stopped?.Invoke(this, EventArgs.Empty);
            }));
        }

        private void OnCompleted()
        {
            mainThreadDispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                // The State setter also writes NotStarted to the job, so the next line must follow
                // it for the job to end up marked Completed while the engine is idle.
                State = JobState.NotStarted;
                CurrentIdpcProcessingJob.JobState = JobState.Completed;

                Log.Info(this,
                    $"Processing iDPC for TileLayer {CurrentIdpcProcessingJob.TileLayerAdapter.DisplayName} was completed.");

                Completed?.Invoke(this, EventArgs.Empty);
            }));
        }

        private void OnError(Exception ex)
        {
            mainThreadDispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                State = JobState.NotStarted;

                var message =
                    $"It was not possible to process iDPC on tile layer '{CurrentIdpcProcessingJob.TileLayerAdapter.DisplayName}'.";

                // The original exception becomes the inner exception of one that names the tile
                // layer.
                Error?.Invoke(this, new JobErrorEventArgs(new Exception(message, ex)));
            }));
        }

        /// <summary>
        /// Runs on the pool thread, so ProgressChanged is raised there, not on the dispatcher.
        /// </summary>
        private void UpdateProgress()
        {
            completedTiles++;
            Progress = (double)completedTiles / totalTiles;
        }

        /// <summary>
        /// An empty message still updates the property but sends nothing to the pipeline.
        /// </summary>
        private void UpdateActivityDescription(string message)
        {
            CurrentActivityDescription = message;

            if (!string.IsNullOrEmpty(message))
            {
                notificationsService.NotifyInfo(notificationPipeline, CurrentActivityDescription);
            }
        }
    }
}
