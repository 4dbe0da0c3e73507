/*
 * Carries out STEM tile acquisition for a tile layer. It either reads images from the STEM
 * detectors or, when analytics (EDS) acquisition is enabled for the layer, gets per-channel images
 * from the layer's analytics dataset. On the analytics path, the source files for each tile are
 * copied under the layer's data folder. Channels are created on the layer to match the acquired
 * channel ids, and each image is keyed by the index of its channel. A handler for the layer-reset
 * event deletes that analytics folder again and clears the layer's channels.
 */
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction;
using Maps.Common.PerseusBase;
using Maps.Common.Services;
using Maps.Common.Utils;
using Maps.LoggingService;
using Maps.Plugins.Data;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Interfaces.Services.AnalyticsService.AnalyticsProvider.Dataset;
using Maps.Plugins.Interfaces.Services.NotificationsService;
using Maps.Plugins.Services.AnalyticsService;
using Maps.UsageTracking;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Maps.Plugins.Interfaces.Services.AnalyticsService;
using Rendario.Applications.Common.Omp.Interface;
using Rendario.Imaging;
using Maps.Common.Extensions;
using Rendario.Applications.Perseus.Plugin.TEM.HealthMonitoring;
using InstrumentMode = Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction.InstrumentMode;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    public class TileAcquisitionJobEngineStepsStem : TileAcquisitionJobEngineStepsBase, ITemAcquisitionJobEngineSteps
    {
        private readonly IConfigurationProvider configurationProvider;
        private readonly IAnalyticsService analyticsService;
        private readonly IHealthMonitoringEdsAcquisitionReporter edsAcquisitionReporter;
        /// <summary>
        /// A fixed id that the EngineGuid property exposes for this STEM engine.
        /// </summary>
        private static readonly Guid engineGuid = new Guid("{383F05A5-0AC4-4B7E-97CD-F01E062C9CE2}");
        /// <summary>
        /// The name of the subfolder, inside the tile layer's data folder, that holds copied
        /// analytics files.
        /// </summary>
        private static readonly string analyticsFolder = "Analytics";

        public TileAcquisitionJobEngineStepsStem(ILayersManagerService layersManagerService, IMicroscope microscope,
          IPluginDescriptor pluginDescriptor, ITemTileLayerManager temTileLayerManager, IFocusCalculator interpolatedFocusCalculator,
          IConfigurationProvider configurationProvider, IAnalyticsService analyticsService, INotificationsService notificationsService, IHealthMonitoringEdsAcquisitionReporter edsAcquisitionReporter)
          : base(layersManagerService, microscope, pluginDescriptor, temTileLayerManager, interpolatedFocusCalculator, notificationsService)
        {
            this.configurationProvider = configurationProvider;
            this.analyticsService = analyticsService;
            this.edsAcquisitionReporter = edsAcquisitionReporter;
            instrumentMode = InstrumentMode.Stem;
            // Each instance subscribes here, so resetting one of this plugin's layers removes its
            // Analytics folder (see LayersManagerService_TileLayerReset).
            layersManagerService.TileLayerReset += LayersManagerService_TileLayerReset;
        }

        public ITemAcquisitionParameters GetAcquisitionParameters(ITileLayer tileLayer)
        {
            return temTileLayerManager.StemTileLayerDataCache.GetParameters(tileLayer);
        }

        public void SetInterpolatedFocusAtPosition(ITemAcquisitionParameters acqParams, Position position)
        {
            // The cast throws if the parameters are not STEM parameters. This method is only meant
            // for layers whose parameters come from the STEM cache.
            var acqParamsStem = (AcquisitionParametersStem)acqParams;
            // Item1 of the focus calculator's result is used as the intensity focus, and Item2 as
            // the objective focus.
            double intensityFocusAtPosition = interpolatedFocusCalculator.CalculateFocusForPosition(acqParamsStem.FocusPoints, position).Item1;
            double objectiveFocusAtPosition = interpolatedFocusCalculator.CalculateFocusForPosition(acqParamsStem.FocusPoints, position).Item2;
            microscope.AcquisitionStem.CurrentIntensityFocus = intensityFocusAtPosition;
            microscope.AcquisitionStem.CurrentObjectiveFocus = objectiveFocusAtPosition;
        }

        public Dictionary<int, AcquiredImage> Acquire(ITileLayer tileLayer, ITemAcquisitionParameters acqParams, TileCoordinates tileCoord, CancellationToken cancelToken)
        {
            var acqParamsStem = (AcquisitionParametersStem)acqParams;

            // The analytics path takes priority. When the service is available and the layer's
            // dataset has acquisition enabled, the detector acquisition below is skipped entirely.
            if(analyticsService.IsAvailable)
            {
                var tileLayerDataset = tileLayer.GetAnalyticsDataset();
                if (tileLayerDataset.IsAcquisitionEnabled)
                {
                    var revulyticsService = MapsServices.GetService<IRevulyticsService>();
                    revulyticsService?.revulyticsSDK.TrackEvent("Acquisition", "TEM_EDS_Acquisition", "");

                    return AcquireAnalyticsTileImage(tileLayer, cancelToken, tileCoord);
                }
            }

            // While the acquisition runs, cancellation aborts the microscope acquisition.
            // Disposing the registration at the end of the using block stops a later cancellation
            // from aborting anything.
            using (cancelToken.Register(() => microscope.AcquisitionStem.AbortAcquisition()))
            {
                // Post-acquisition DPC applies only to a multi-segment detector with DPC mode
                // explicitly on. A null DPC flag counts as off.
                bool isPostDpcEnabled = acqParamsStem.IsMultiSegmentDetectorSelected() && (acqParamsStem.IsDpcModeEnabled ?? false);
                if (acqParamsStem.SelectedStemDetectors.Count > 1 || isPostDpcEnabled)
                {
                    var results = ((IImageAcquisitionStem)microscope.AcquisitionStem).AcquireMultipleImages(acqParamsStem, isPostDpcEnabled);
                    // In DPC debug mode, two extra difference images (A-C and B-D) are added to
                    // the results, so they also come out as channels.
                    if (isPostDpcEnabled && TemConfiguration.Current.EnableDpcDebug)
                    {
                        results.Add("A-C", DpcFilter.GetACImage(results));
                        results.Add("B-D", DpcFilter.GetBDImage(results));
                    }

                    Dictionary<int, AcquiredImage> acquiredImages = new Dictionary<int, AcquiredImage>();
                    int i = 0;
                    // Images are numbered 0, 1, 2… in the reverse of the order in which results
                    // lists its keys. For example, keys A, B, A-C, B-D map to 0 = B-D, 1 = A-C, 2
                    // = B and 3 = A.
                    foreach (string key in results.Keys.Reverse())
                    {
                        var acquiredImage = new AcquiredImage(results[key].RawImage, results[key].Metadata as Rendario.Common.Metadata.MetadataQuantified);
                        acquiredImages[i++] = acquiredImage;
                    }
                    return acquiredImages;
                }
                else
                {
                    var result = microscope.AcquisitionStem.Acquire(acqParamsStem);
                    // A single detector gives one image at index 0. If the result is null, the
                    // AcquiredImage is built with a null raw image and null metadata.
                    return new Dictionary<int, AcquiredImage>(){{0, new AcquiredImage(result?.RawImage, result?.Metadata as Rendario.Common.Metadata.MetadataQuantified) }};
                }
            }           
        }

        public Guid EngineGuid => engineGuid;

        /// <summary>
        /// A job is served only when it is a TEM tile-set job, its layer exists and belongs to this
        /// plugin, and the layer's cached parameters are STEM parameters.
        /// </summary>
        public bool CanServeJob(IJob job)
        {
            if (job is TemTileSetAcquisitionJob tileSetJob)
            {
                if (layersManagerService.FindLayer(tileSetJob.TileLayerGuid) is ITileLayer tileLayer 
                    && tileLayer.PluginGuid == pluginDescriptor.PluginGuid)
                    return GetAcquisitionParameters(tileLayer) is AcquisitionParametersStem;
            }
            return false;
        }

        #region PerseusPluginHandlesRotation
        // In general, acquired rotation will determine rotation of an acquired image; it won't necessary be equal to a rotation calibration value
        // The whole point of the acquired image rotation and rotation calibration value is to make them equal; whoever gets there first wins
        // PerseusPluginHandlesRotation is true for EFTEM and STEM microscopes that lack EOS; in this case, the calibrated rotation will be the "winner;" 
        //   here, an acquired rotation will simply not match the calibrated rotation (due to missing time), and we'll loop a few times while acquisition is completed
        // EOS states that it will synchronize image rotation and calibrated rotation and thus rotate the tile layer automatically, therefore we can expect
        //   that after a short wait the rotation of the microscope and the rotation of the acquired image will be the same, which turns into True (no need for further correction)
        public void EnsureCorrectTileLayerRotation(ITileLayer tileLayer, ITemAcquisitionParameters acquisitionParameters)
        {
            var actParamsStem = (AcquisitionParametersStem)acquisitionParameters;

            Angle acquiredRotation = microscope.AcquisitionStem.GetViewOrientation(new FovContextStem(actParamsStem));
            // The acquired rotation replaces the layer's scan rotation only when the two differ by
            // more than 0.0001 degrees. This keeps the property from being rewritten with a
            // near-equal value.
            if (Math.Abs(acquiredRotation.ToPluginType().Degrees - tileLayer.ScanRotation.Degrees) > 0.0001)
                tileLayer.ScanRotation = acquiredRotation.ToPluginType();
        }
        #endregion

        private Dictionary<int, AcquiredImage> AcquireAnalyticsTileImage(ITileLayer tileLayer, CancellationToken cancelToken, TileCoordinates tileCoord)
        {
            // An unlicensed analytics acquisition throws InvalidOperationException before anything
            // is started or reported.
            if (!analyticsService.Current.IsAcquisitionLicensed)
            {
                throw new System.InvalidOperationException(Properties.Resources.TileAcquisitionJobEngineStepsStem_AcquireAnalyticsTileImage_AnalyticsAcquisitionIsNotLicensed);
            }

            var analyticsDataset = tileLayer.GetAnalyticsDataset();
            List<IImageResult> results;
            // Cancellation stops the dataset and reports the EDS acquisition as stopped. The
            // started report is sent only after this registration is in place.
            using (cancelToken.Register(() =>
                   {
                       analyticsDataset.Stop();
                       edsAcquisitionReporter.ReportEdsAcquisitionStopped();
                    }
                ))
            {
                edsAcquisitionReporter.ReportEdsAcquisitionStarted();
                // The tile's column and row become the X and Y position of the analytics
                // acquisition.
                results = analyticsDataset.Acquire(new Maps.Plugins.Interfaces.Services.AnalyticsService.AnalyticsProvider.Dataset.AcquisitionParameters() { X = (int)tileCoord.Column, Y = (int)tileCoord.Row });
            }

            var acquiredImages = new Dictionary<int, AcquiredImage>();

            // A null result list counts as a failure. It is reported and logged, and an empty
            // dictionary is returned, so the tile has no images.
            if (results is null)
            {
                edsAcquisitionReporter.ReportEdsAcquisitionFailed();
                Log.Error(this, Properties.Resources.TileAcquisitionJobEngineStepsStem_AcquireAnalyticsTileImage_ErrorOccurredWhileAcquiringAnalyticTileImage);
                return acquiredImages;
            }

            // Collects the distinct channel ids in the order they first appear, and copies each
            // result's files as it goes.
            var channelGuids = new List<Guid>();
            foreach (var result in results)
            {
                if (!channelGuids.Contains(result.ChannelId))
                {
                    channelGuids.Add(result.ChannelId);
                }
                CopyExtraFilesToProjectFolder(result, tileLayer, tileCoord);
            }
            edsAcquisitionReporter.ReportEdsAcquisitionCompleted();

            // If the layer's channels cannot be prepared, an empty dictionary is returned even
            // though the files have already been copied.
            if (!PrepareTileLayerForAnalyticsChannels(tileLayer, channelGuids, results))
                return acquiredImages;

            // The index comes from the layer's channel order after preparation, so it matches the
            // layer's channel definitions.
            acquiredImages = MapImageResultToChannelIndex(results, tileLayer.ChannelDefinitions.Select(definition => definition.Guid).ToList());
            return acquiredImages;
        }

        private Dictionary<int, AcquiredImage> MapImageResultToChannelIndex(List<IImageResult> imageResults, List<Guid> channelGuids)
        {
            var acquiredImages = new Dictionary<int, AcquiredImage>();
            foreach (IImageResult imageResult in imageResults)
            {
                var rawImage = ImageFileHelper.LoadRawImage(imageResult.Path);

                // FindIndex gives -1 for a channel that is not in the list, so such a result is
                // stored under key -1. When several results share a channel, only the first is
                // kept.
                int index = channelGuids.FindIndex(channelGuid => channelGuid == imageResult.ChannelId);
                if (!acquiredImages.ContainsKey(index))
                {
                    acquiredImages.Add(index, new AcquiredImage(rawImage, null, imageResult.Path));
                }
            }
            return acquiredImages;
        }

        private bool PrepareTileLayerForAnalyticsChannels(ITileLayer tileLayer, List<Guid> channelGuids, List<IImageResult> imageResults)
        {
            // Nothing changes when every acquired channel id is already defined on the layer.
            if (channelGuids.Any(guid => tileLayer.ChannelDefinitions.All(definition => definition.Guid != guid)))
            {
                var analyticsDataset = tileLayer.GetAnalyticsDataset();

                // Clear existing channels only on first tile.
                if (tileLayer.CountAcquiredTiles() == 0)
                {
                    tileLayer.ClearChannels();
                }
                else
                {
                    Log.Warning(this, "Acquired EDS channels are different from channels used for previous tile.");
                }

                foreach (var channelId in channelGuids)
                {
                    if (!tileLayer.ChannelDefinitions.Any(definition => definition.Guid == channelId))
                    {
                        try
                        {
                            var newChannel = tileLayer.CreateChannel();
                            newChannel.Guid = channelId;
                            // Single requires the dataset to have exactly one channel with this
                            // id. Name, color and additivity are all read from that channel.
                            newChannel.DisplayName = analyticsDataset.Channels.Single(i => i.Id == channelId).ChannelMetadata.Name;
                            newChannel.DisplayOrder = 0;
                            newChannel.IntensityColor = analyticsDataset.Channels.Single(i => i.Id == channelId).ChannelMetadata.Color;
                            bool isAdditive = analyticsDataset.Channels.Single(i => i.Id == channelId).ChannelMetadata.IsAdditive;
                            newChannel.IsAdditive = isAdditive;
                            // Metadata comes from the first result for this channel, if there is
                            // one.
                            var imageResult = imageResults.FirstOrDefault(imgResult => imgResult.ChannelId == channelId);
                            if (imageResult != null)
                            {
                                foreach (var metadata in imageResult.Metadata)
                                {
                                    newChannel.SetMetadata(metadata.Key, metadata.Value);
                                }
                            }

                            tileLayer.AddChannel(newChannel);

                            // A non-additive channel becomes the layer's reference channel, so
                            // when several are added, the last one wins. An additive channel
                            // instead treats zero as transparent.
                            if (!isAdditive)
                            {
                                tileLayer.ReferenceChannelIndex = tileLayer.ChannelDefinitions.IndexOf(newChannel);
                            }
                            else
                            {
                                newChannel.ZeroIsTransparent = true;
                            }
                        }
                        catch (ArgumentNullException ex)
                        {
                            var message = string.Format(Properties.Resources.TileAcquisitionJobEngineStepsStem_PrepareTileLayerForAnalyticsChannels_ErrorOccurredWhileCreatingChannelForFdiImage, ex.Message);
                            Log.Error(this, message);
                            return false;
                        }
                    }
                }
            }
            return true;
        }

        private void CopyExtraFilesToProjectFolder(IImageResult imageResults, ITileLayer tileLayer, TileCoordinates tileCoord)
        {
            Log.Info(this, Properties.Resources.TileAcquisitionJobEngineStepsStem_CopyExtraFilesToProjectFolder_CopyingSourceFilesFromAnalyticsAcquisition);

            // For example, column 3 and row 5 give the folder name Tile_X3-Y5, inside <layer data
            // folder>/Analytics.
            var tileIdx = $"Tile_X{tileCoord.Column}-Y{tileCoord.Row}";

            var pathWithTileIndex = Path.Combine(GetTileLayerDataFolder(tileLayer), tileIdx);
            CheckAndCreateDir(pathWithTileIndex);

            foreach (var file in imageResults.ResultFiles)
            {
                var newPath = Path.Combine(pathWithTileIndex, Path.GetFileName(file.File));
                // Existing files are left in place. This matters because File.Copy without
                // overwrite throws IOException when the target already exists.
                if (!File.Exists(Path.Combine(pathWithTileIndex, newPath)))
                {
                    Log.Info(this, $"Copying {file.File} to {Path.Combine(pathWithTileIndex, newPath)}");
                    AttemptToCopyFile(file.File, Path.Combine(pathWithTileIndex, newPath));
                }
                else
                {
                    Log.Info(this, $"Not copying -  {file.File} to {Path.Combine(pathWithTileIndex, newPath)}");
                }
            }
        }

        /// <summary>
        /// Tries the copy up to three times, waiting 250 ms after each IOException, and returns
        /// after the first success. The logged attempt number starts at 0. When all three tries
        /// fail, a final error is logged and the exception is not rethrown.
        /// </summary>
        private void AttemptToCopyFile(string filePath, string newPath)
        {
            const int maxRetries = 3;
            for(int attemptNumber = 0; attemptNumber < maxRetries; attemptNumber++)
            {
                try
                {
                    File.Copy(filePath, newPath);
                }
                catch(IOException ex)
                {
                    Log.Error(this, string.Format(Properties.Resources.TileAcquisitionJobEngineStepsStem_CopyExtraFilesToProjectFolder_ErrorWhileCopyingExtraFilesFromEDS, attemptNumber, maxRetries), ex);
                    Thread.Sleep(250);
                    continue;
                }

                return;
            }
            Log.Error(this, Properties.Resources.TileAcquisitionJobEngineStepsStem_CopyExtraFilesToProjectFolder_FailedToCopyAnExtraFileFromEDS);
        }

        /// <summary>
        /// Returns &lt;layer data folder&gt;/Analytics, creating it if needed.
        /// </summary>
        private string GetTileLayerDataFolder(ITileLayer tileLayer)
        {
            var eds = Path.Combine(configurationProvider.GetTileLayerDataFolder(tileLayer), analyticsFolder);
            CheckAndCreateDir(eds);

            return eds;
        }

        private void CheckAndCreateDir(string path)
        {
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
        }

        /// <summary>
        /// Acts only on layers whose plugin id matches PluginGuidHolder.Guid, and only when an
        /// Analytics folder exists. It deletes that folder recursively, clears the channels and
        /// resets the reference channel index to 0.
        /// </summary>
        private void LayersManagerService_TileLayerReset(object sender, TileLayerEventArgs e)
        {
            if (e.TileLayer.PluginGuid == PluginGuidHolder.Guid)
            {
                var path = Path.Combine(configurationProvider.GetTileLayerDataFolder(e.TileLayer), analyticsFolder);
                if (Directory.Exists(path))
                {
                    Directory.Delete(path, true);
                    e.TileLayer.ClearChannels();
                    e.TileLayer.ReferenceChannelIndex = 0;
                }
            }
        }       
    }
}
