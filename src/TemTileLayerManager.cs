/*
 * Connects tile layers to three microscope acquisition modes: TEM, EFTEM and STEM. A layer's mode
 * is whichever of the three layer data caches holds parameters for it, and CanServe and
 * CheckAcquisitionParameters throw if more than one does. New, imported, copied and split layers
 * take their parameters from a template first, then from settings defaults, then from the live
 * microscope for values still unset, before their model, sizes and channels are set up. Layer
 * events keep tiles outside the stage limits dequeued, using shared per-layer records of
 * user-dequeued tiles and cached limits. TemplateManager must be assigned before layers are
 * created or imported.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media;

using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Plugin.TEM.Manager.AutoFunctions;
using Rendario.Applications.Perseus.Plugin.TEM.Manager.Helper;
using Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction;

using Maps.Plugins.Data.Helpers.Result;
using Maps.Plugins.Data.Helpers.Tile;
using Maps.Plugins.DataTypes;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Services.Layers.DataCache;
using Maps.Plugins.Services.AnalyticsService;
using Maps.Common.PerseusBase;

using LoggingService = Maps.LoggingService;
using Color = System.Drawing.Color;
using System.Runtime.InteropServices;
using Rendario.Applications.Perseus.Plugin.TEM.Manager.Properties;
using Maps.Plugins.Interfaces.Services.AnalyticsService.AnalyticsProvider.Dataset;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    /// <summary>
    /// Service that can (de)serialize acquisition tile sets in TEM mode.
    /// </summary>
    public class TemTileLayerManager : ITemTileLayerManager, ITileLayerManager, IPluginInteroperability, IPluginDescriptor
    {
        #region Private fields

        /// <summary>
        /// Supplies PluginGuid, which CanServe and OnCreateNewTileLayer compare with a layer's
        /// PluginGuid before any cache is read.
        /// </summary>
        private readonly IPluginDescriptor pluginDescriptor;
        private readonly ITemMicroscopeManager temMicroscopeManager;

        private readonly IMicroscope microscope;
        /// <summary>
        /// acquisitionEftem and acquisitionTem share one interface type. The EFTEM and TEM code
        /// paths each read their own, but GetMaximumResolution and
        /// GetCurrentMagnificationWithFallback choose between them by the microscope's current
        /// InstrumentMode rather than by the layer's mode.
        /// </summary>
        private readonly IAcquisitionTemEftem acquisitionEftem;
        private readonly IAcquisitionStem acquisitionStem;
        private readonly IAcquisitionTemEftem acquisitionTem;
        private readonly IStage stage;
        private readonly IFovModel fovModel;
        private readonly ILayersManagerService layersManagerService;
        private readonly IJobDirector jobDirector;
        private readonly ITemAppSettings settings;
        private readonly IAutoFunctionsDefaultTemplatesModel autoFunctionsDefaultTemplatesModel;
        private readonly IHistogramService histogramService;

        /// <summary>
        /// Limits per layer Guid, filled lazily by GetLimits. Entries are removed only by the
        /// CurrentProjectChanging handler registered in the constructor, which clears the whole
        /// dictionary.
        /// </summary>
        private readonly Dictionary<Guid, ITileLayerLimits> layerLimitsCache = new Dictionary<Guid, ITileLayerLimits>();
        private readonly IAnalyticsService analyticsService;
        /// <summary>
        /// Built once in the constructor. It is used through InsideBoundary to filter row/column
        /// lists and through DeQueueTilesOutsideStageLimits to dequeue tiles.
        /// </summary>
        private readonly TileAcquireStateHelper tileAcquireStateHelper;
        /// <summary>
        /// Per layer Guid, holds the (row, col) tiles found unqueued, or reported by
        /// HandleTilesDeQueuedByUser, that passed InsideBoundary. DeQueueOutsideStageLimits hands a
        /// layer's list to the helper. The dictionary is cleared and rebuilt from every tile layer
        /// when the current layer changes, and each list holds no duplicate pairs.
        /// </summary>
        private readonly Dictionary<Guid, IList<(int row, int col)>> tilesDeQueuedByUser = new Dictionary<Guid, IList<(int row, int col)>>();

        #endregion Private fields

        /// <summary>
        /// Class constructor.
        /// </summary>
        public TemTileLayerManager(
            IPluginDescriptor pluginDescriptor,
            ITemMicroscopeManager temMicroscopeManager,
            IMicroscope microscope,
            IAcquisitionTemEftem acquisitionEftem,
            IAcquisitionStem acquisitionStem,
            IAcquisitionTemEftem acquisitionTem,
            IStage stage,
            IFovModel fovModel,
            ILayersManagerService layersManagerService,
            IHistogramService histogramService,
            ILayerDataCache<AcquisitionParametersEftem> eftemTileLayerDataCache,
            ILayerDataCache<AcquisitionParametersStem> stemTileLayerDataCache,
            ILayerDataCache<AcquisitionParametersTem> temTileLayerDataCache,
            IJobDirector jobDirector,
            IApplicationService applicationService,
            IAnalyticsService analyticsService,
            ITemAppSettings settings,
            IAutoFunctionsDefaultTemplatesModel autoFunctionsDefaultTemplatesModel)

        {
            this.pluginDescriptor = pluginDescriptor;
            this.layersManagerService = layersManagerService;
            this.histogramService = histogramService;
            this.temMicroscopeManager = temMicroscopeManager;
            this.microscope = microscope;
            this.histogramService = histogramService;
            this.acquisitionEftem = acquisitionEftem;
            this.acquisitionStem = acquisitionStem;
            this.acquisitionTem = acquisitionTem;
            this.stage = stage;
            this.fovModel = fovModel;
            this.jobDirector = jobDirector;
            this.settings = settings;
            this.autoFunctionsDefaultTemplatesModel = autoFunctionsDefaultTemplatesModel;
            this.analyticsService = analyticsService;

            // The three caches are exposed read-only. Which cache holds parameters for a layer is
            // exactly what IsEftemTileLayer, IsStemTileLayer and IsTemTileLayer test.
            EftemTileLayerDataCache = eftemTileLayerDataCache;
            StemTileLayerDataCache = stemTileLayerDataCache;
            TemTileLayerDataCache = temTileLayerDataCache;
            // Stage limits, X and Y backlash and keep-away distance are read once here. A null
            // stage or microscope manager falls back to an empty Limits<Position> and zero
            // lengths, so the helper can still be built without that hardware.
            this.tileAcquireStateHelper = new TileAcquireStateHelper(
                this.stage?.StageLimits ?? new Limits<Position>(),
                this.temMicroscopeManager?.BacklashX() ?? Length.FromMeters(0),
                this.temMicroscopeManager?.BacklashY() ?? Length.FromMeters(0),
                this.stage?.KeepAwayDistance ?? Length.FromMeters(0));

            // The handlers filter through CanServe, FindIfStageHasLimits or both, so layers of
            // other plugins and stages without complete limits are left alone.
            this.layersManagerService.TileLayerReset += LayersManagerService_TileLayersReset;
            this.layersManagerService.TileLayerResized += LayersManagerService_TileLayerResized;
            this.layersManagerService.LayerAdded += LayersManagerService_LayerAdded;
            this.layersManagerService.TilesQueuedStateInvalidated += LayersManagerService_TilesQueuedStateInvalidated;
            this.layersManagerService.CurrentLayerChanged += LayersManagerService_CurrentLayerChanged;

            // The templates model may be null here. Its change event is relayed through
            // AutoFunctionsDefaultTemplatesChanged only when the model is present.
            if (autoFunctionsDefaultTemplatesModel != null)
                autoFunctionsDefaultTemplatesModel.SelectedDefaultAutoFunctionTemplatesChanged += AutoFunctionsDefaultTemplatesModel_SelectedTemplatesChanged;

            // Limits are cached by layer Guid, so the cache is emptied whenever the current
            // project is about to change, and the new project's layers get fresh
            // TemTileLayerLimits.
            applicationService.CurrentProjectChanging += (sender, args) => { this.layerLimitsCache.Clear(); };
        }

        private bool FindIfStageHasLimits()
        {
            // True only when min and max X and Y all have values. For a null stage the ?. chain
            // yields null, and null == true is false, so the later unguarded stage reads run only
            // for a non-null stage.
            return this.stage?.StageLimits.Min.X.HasValue == true &&
                this.stage.StageLimits.Max.X.HasValue &&
                this.stage.StageLimits.Min.Y.HasValue &&
                this.stage.StageLimits.Max.Y.HasValue;
        }

        /// <summary>
        /// Rebuilds tilesDeQueuedByUser from scratch over every tile layer. Without stage limits
        /// the method returns before clearing, so the old record is kept.
        /// </summary>
        private void LayersManagerService_CurrentLayerChanged(object sender, EventArgs e)
        {
            if (!FindIfStageHasLimits())
                return;

            tilesDeQueuedByUser.Clear();
            // GetAllLayers may return null. In that case the dictionary has already been cleared
            // and stays empty.
            List<ILayer> layers = this.layersManagerService.GetAllLayers()?.ToList();
            if (layers == null)
                return;

            foreach (ILayer layer in layers)
            {
                // Non-tile layers are skipped, and UpdateTilesDeQueuedByUserDictionary itself
                // ignores layers this plugin cannot serve.
                if (layer is ITileLayer tileLayer)
                    UpdateTilesDeQueuedByUserDictionary(tileLayer);
            }
        }

        /// <summary>
        /// Records a layer's currently unqueued tiles as user-dequeued. Example: (0,0) is queued,
        /// while (0,1) and (2,3) are unqueued, and only (0,1) passes InsideBoundary; then only
        /// (0,1) is merged into the layer's entry. CanServe runs first and throws if the layer
        /// holds parameters of more than one mode.
        /// </summary>
        private void UpdateTilesDeQueuedByUserDictionary(ITileLayer tileLayer)
        {
            if (!CanServe(tileLayer))
                return;

            ITilePositionCalculator tilePositionCalculator = new RotatedTilePositionCalculator(tileLayer);

            List<(int row, int col)> rowColumns = new List<(int row, int col)>();
            foreach (var tile in tileLayer.Tiles)
            {
                if (!tile.Queued)
                    rowColumns.Add((tile.Row, tile.Column));
            }

            // The backlash-correction flag is read from the global TemConfiguration at call time,
            // whereas the helper's backlash lengths were captured at construction.
            var filteredRowColumns = this.tileAcquireStateHelper.InsideBoundary(
                                tilePositionCalculator, rowColumns, TemConfiguration.Current.MicroscopeSettings.UseStageBacklashCorrection);
            // Merging, rather than replacing, keeps pairs recorded earlier for the same layer, for
            // example by HandleTilesDeQueuedByUser.
            AddRowColumnsToTilesDequeuedByUserDictionary(tileLayer.Guid, filteredRowColumns);
        }

        private void AddRowColumnsToTilesDequeuedByUserDictionary(Guid tileLayerId, IList<(int row, int col)> rowColumnsToAddList)
        {
            // An empty input returns before any entry is created, so layers without user-dequeued
            // tiles get no key at all.
            if (!rowColumnsToAddList.Any())
                return;

            if (!this.tilesDeQueuedByUser.ContainsKey(tileLayerId))
                this.tilesDeQueuedByUser.Add(tileLayerId, new List<(int row, int col)>());

            IList<(int row, int col)> existingRowColumnsList = this.tilesDeQueuedByUser[tileLayerId];
            foreach (var rowColumn in rowColumnsToAddList)
            {
                // This is a linear duplicate check over the existing list, so merging m pairs into
                // n costs about n·m comparisons. Example: existing [(1,2)] merged with
                // [(1,2),(3,4)] becomes [(1,2),(3,4)].
                if (!existingRowColumnsList.Any(p => p.row == rowColumn.row && p.col == rowColumn.col))
                    existingRowColumnsList.Add((rowColumn.row, rowColumn.col));
            }
        }

        private void LayersManagerService_TilesQueuedStateInvalidated(object sender, TileLayerEventArgs e)
        {
            // Re-applies stage-limit dequeuing whenever the layers manager reports that queued
            // states may be stale.
            DeQueueOutsideStageLimits(e.TileLayer);
        }

        private void LayersManagerService_LayerAdded(object sender, LayerEventArgs e)
        {
            if (e.Layer is ITileLayer tileLayer)
            {
                // Unqueued tiles are recorded before DeQueueOutsideStageLimits runs, so the helper
                // receives the tiles the layer arrived with unqueued as user choices. Recording
                // needs stage limits; the dequeue call checks the limits itself.
                if (FindIfStageHasLimits())
                    UpdateTilesDeQueuedByUserDictionary(tileLayer);
                DeQueueOutsideStageLimits(tileLayer);
            }
        }

        private void LayersManagerService_TileLayerResized(object sender, TileLayerResizedEventArgs e)
        {
            // After a resize, tiles can newly lie beyond the stage limits, so dequeuing is
            // repeated.
            DeQueueOutsideStageLimits(e.TileLayer);
        }

        /// <summary>
        /// Asks the helper to dequeue tiles outside the stage limits, passing the layer's
        /// user-dequeued list. It returns early for layers this plugin cannot serve and when the
        /// stage reports incomplete limits.
        /// </summary>
        private void DeQueueOutsideStageLimits(ITileLayer tileLayer)
        {
            if (!CanServe(tileLayer))
                return;

            if (!FindIfStageHasLimits())
                return;

            ITilePositionCalculator tilePositionCalculator = new RotatedTilePositionCalculator(tileLayer);
            // A layer without an entry gets a new empty list, which is not stored in the
            // dictionary.
            IList<(int row, int col)> rowColumnsDeQueuedByUser = this.tilesDeQueuedByUser.ContainsKey(tileLayer.Guid) ?
                this.tilesDeQueuedByUser[tileLayer.Guid] : new List<(int row, int col)>();

            this.tileAcquireStateHelper.DeQueueTilesOutsideStageLimits(
                tilePositionCalculator, rowColumnsDeQueuedByUser, TemConfiguration.Current.MicroscopeSettings.UseStageBacklashCorrection);
        }

        private void LayersManagerService_TileLayersReset(object sender, TileLayerEventArgs e)
        {
            // Only layers this plugin serves have their alignment correction, sizes and
            // permissions reset.
            if (!CanServe(e.TileLayer))
                return;

            ResetLayerPropertiesWhenAcquisitionReset(e.TileLayer);
        }

        /// <summary>
        /// A null microscope counts as not available.
        /// </summary>
        private bool MicroscopeAvailable => this.microscope?.IsConnected == true;


        /// <summary>
        /// Determines whether accessing metadata of this type is available according to its state.
        /// </summary>
        /// <param name="alignmentType">Align tool type</param>
        /// <param name="layer">layer</param>
        /// <returns></returns>
        public bool CanAlign(AlignmentType alignmentType, ITileLayer layer)
        {
            // This is the same test as MicroscopeAvailable.
            bool isConnected = this.microscope?.IsConnected == true;
            switch (alignmentType)
            {
                //Stage Calibration is always available
                case AlignmentType.StageCalibration:
                    return true;
                //Layer Registration is available when there is at least 1 Tile layer of available type and no other layer is re-aligned 
                case AlignmentType.LayerRegistration:
                    // Registration needs a connected microscope, a layer of one of the three
                    // modes, and a layer whose aggregated transform is still the identity.
                    if (isConnected &&
                        (this.IsEftemTileLayer(layer) || this.IsStemTileLayer(layer) || this.IsTemTileLayer(layer)))
                        return !this.HasBeenReAligned(layer);
                    return false;
                default:
                    return false;
            }
        }

        /// <summary>
        /// The plugin's GUID.
        /// </summary>
        public Guid PluginGuid => this.pluginDescriptor.PluginGuid;

        /// <summary>
        /// The plugin's display name.
        /// </summary>
        public string DisplayName => throw new NotImplementedException(Properties.Resources.TemTileLayerManager_DisplayName_DisplayNameNotImplementedForTEM);

        /// <summary>
        /// The text which is shown in the gallery menu.
        /// </summary>
        public string TileLayerDefaultName => throw new NotImplementedException(Properties.Resources.TemTileLayerManager_TileLayerDefaultName_TileLayerDefaultNameNotImplementedForTEM);

        /// <summary>
        /// Determines whether this instance can serve the specified tile layer.
        /// </summary>
        /// <param name="layer">The tile layer to check.</param>
        /// <returns>true if the tile layer holds TEM, EFTEM or STEM data of this plugin.</returns>
        public bool CanServe(ITileLayer layer)
        {
            // A layer from another plugin returns false before any cache is read.
            if (layer.PluginGuid != this.PluginGuid)
            {
                return false;
            }

            bool eftem = (this.EftemTileLayerDataCache.GetParameters(layer) != null);
            bool stem = (this.StemTileLayerDataCache.GetParameters(layer) != null);
            bool tem = (this.TemTileLayerDataCache.GetParameters(layer) != null);

            // A layer held in two caches breaks the one-mode rule, so this throws instead of
            // returning false. Every caller of CanServe, including the event handlers, can see
            // that exception.
            if ((eftem && stem) || (eftem && tem) || (stem && tem))
            {
                throw new InvalidOperationException(Properties.Resources.TemTileLayerManager_TileLayerMayOnlyContainTemEftemOrStemDataNotMultiple);
            }

            return eftem || stem || tem;
        }

        /// <summary>
        /// Builds a TileOverlap result for the horizontal and for the vertical overlap against the
        /// limits, and combines them with Result.Combine. The combined result's Error becomes the
        /// out string, and its IsSuccess becomes the return value.
        /// </summary>
        public bool ValidateTileLayerLimits(ITileLayer tileLayer, ITileLayerLimits tileLayerLimits, out string error)
        {
            var horizontalOverlap = TileOverlap.Create(
                tileLayer.HorizontalOverlap, tileLayerLimits);

            var verticalOverlap = TileOverlap.Create(
                tileLayer.VerticalOverlap, tileLayerLimits);

            var combinedResult = Result.Combine(new Result[] { horizontalOverlap, verticalOverlap });
            error = combinedResult.Error;
            return combinedResult.IsSuccess;
        }

        /// <summary>
        /// Runs the checks in a fixed order and returns at the first failure, whose message is left
        /// in reasonWhyNot. Microscope availability comes first, so later checks that call the
        /// microscope run only while it is connected. On success reasonWhyNot ends as an empty
        /// string.
        /// </summary>
        public bool CanBeAcquired(ITileLayer layer, out string reasonWhyNot)
        {
            if (!CheckMicroscopeAvailability(out reasonWhyNot))
                return false;

            // CheckInstrumentMode and CheckAcquisitionParameters take reasonWhyNot by ref and
            // leave it untouched on success, so it still holds the empty string set by the
            // availability check.
            if (!CheckInstrumentMode(layer, ref reasonWhyNot))
                return false;

            // This throws, rather than failing, when the layer sits in more than one cache. That
            // happens before CheckLayerCompatibility would reach CanServe.
            if (!CheckAcquisitionParameters(layer, ref reasonWhyNot))
                return false;

            if (!CheckLayerCompatibility(layer, out reasonWhyNot))
                return false;

            if (!CheckLayerPermissions(layer, out reasonWhyNot))
                return false;

            if (!CheckLayerAlignmentState(layer, out reasonWhyNot))
                return false;

            if (!CheckAnalyticsParameters(layer, ref reasonWhyNot))
                return false;

            // Limits come from the per-layer cache, so repeated checks on the same layer reuse one
            // TemTileLayerLimits.
            var layerLimits = this.GetLimits(layer);
            if (!ValidateTileLayerLimits(layer, layerLimits, out reasonWhyNot))
                return false;

            // Calibration is checked after the parameter checks because CheckCalibrationState
            // throws for a layer whose mode comes back as Unknown.
            if (!CheckCalibrationState(layer, out reasonWhyNot))
                return false;

            if (!CheckAutoFunctionTemplates(layer, out reasonWhyNot))
                return false;

            return true;
        }

        /// <summary>
        /// Determines if microscope is available and checks single column valves(SCV) state for acquisiton warning
        /// </summary>
        /// <param name="layer"></param>
        /// <param name="warnings"></param>
        /// <returns></returns>
        public bool HasAcquisitionWarnings(ITileLayer layer, out string warnings)
        {
            // Returns true with a warning text only when the microscope is connected and its
            // column valves are closed. In every other case it returns false with an empty string.
            warnings = string.Empty;

            if (this.MicroscopeAvailable)
            {
                if (!this.CheckColumnValvesState(out warnings))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Determines if a given layer can be sparse.
        /// </summary>
        /// <param name="layer">The layer.</param>
        /// <returns>true if can be sparse or false otherwise</returns>
        public bool CanBeSparse(ITileLayer layer)
        {
            // Needs both a served layer and a microscope manager that reports sparse tile set
            // support; a null manager gives false.
            return CanServe(layer) && this.temMicroscopeManager?.SparseTileSetsSupported == true;
        }

        /// <summary>
        /// Determines if tiles giving layer can be re-acquired.
        /// </summary>
        /// <param name="layer">The layer that has tiles to reset acquisition state.</param>
        /// <returns></returns>
        public bool CanReacquireTiles(ITileLayer layer)
        {
            if(!CanServe(layer))
                return false;

            // Re-acquiring is refused once the layer's aggregated transform is no longer the
            // identity.
            return !this.HasBeenReAligned(layer);
        }

        /// <summary>
        /// Determines if a given layer can be exported to xml without coping acquisition images.
        /// </summary>
        /// <param name="layer">The layer.</param>
        /// <returns>true if can be exported to xml without coping acquisition images, false if can not</returns>
        public bool CanBeExported(ITileLayer layer)
        {
            return true;
        }

        /// <summary>
        /// Determines if a given TileLayer can be split.
        /// </summary>
        /// <param name="layer">The TileLayer.</param>
        /// <returns>true if TileLayer can be split, false if can not</returns>
        public bool CanBeSplit(ITileLayer layer)
        {
            // Only STEM layers can be refused here: with EDS acquisition enabled the layer cannot
            // be split, and a null EdsAcquisitionEnabled counts as disabled. Every other layer
            // returns true, whether or not this plugin serves it.
            if (this.IsStemTileLayer(layer))
            {
                var parameters = this.StemTileLayerDataCache.GetParameters(layer);
                if (parameters.EdsAcquisitionEnabled != null && (bool)parameters.EdsAcquisitionEnabled)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Gets if stitching is supported for giving layer
        /// </summary>
        /// <param name="layer">The TileLayer.</param>
        /// <returns>true if is supported, false otherwise</returns>
        public bool IsStitchingSupported(ITileLayer layer)
        {
            return true;
        }

        /// <summary>
        /// Estimate data size for all tiles and pyramids of a given layer
        /// </summary>
        /// <param name="layer"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        public async Task<DataSize> EstimateDataSizeAsync(ITileLayer layer, CancellationToken cancellationToken)
        {
            // Both estimates are started before the single await, so they run concurrently.
            // Task.WhenAll rethrows if either fails, and once it has completed, reading Result
            // does not block. The two sizes are added onto a zero DataSize with its + operator.
            var size = new DataSize(0, 0, 0);
            var tasks = new List<Task<DataSize>>();

            tasks.Add(this.layersManagerService.EstimateLayerCoreDataSize(layer, cancellationToken));
            tasks.Add(this.layersManagerService.EstimatePyramidDataSize(layer, cancellationToken));


            // ConfigureAwait(false) lets the summing continue off the caller's synchronization
            // context.
            await Task.WhenAll(tasks).ConfigureAwait(false);

            foreach (var task in tasks)
                size += task.Result;

            return size;
        }

        /// <summary>
        /// Estimate the time needed to acquire all tiles of a given layer and options
        /// </summary>
        public Task EstimateTimeNeededAsync(ITileLayer layer)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Apply microscope settings corresponding to a certain tile layer.
        /// </summary>
        /// <param name="tileLayer">The tile layer with associated microscope settings.</param>
        public void ApplyMicroscopeSettings(ITileLayer tileLayer)
        {
            this.temMicroscopeManager.ApplyMicroscopeSettings(tileLayer);
        }

        /// <summary>
        /// Initializes a tile layer with a specific tile set definition.
        /// </summary>
        /// <param name="layer">The tile layer to init.</param>
        /// <param name="template">The template which defines the microscope parameters.</param>
        /// <returns>true on success.</returns>
        public bool OnCreateNewTileLayer(ITileLayer layer, ITileSetTemplate template)
        {
            // A null template throws ArgumentNullException before anything else. A layer from
            // another plugin, or a template the manager cannot serve, returns false with the layer
            // untouched.
            if (template == null)
            {
                throw new ArgumentNullException("template");
            }

            if (layer.PluginGuid != this.PluginGuid)
            {
                return false;
            }

            if (!this.TemplateManager.CanServe(template))
            {
                return false;
            }

            // The template decides the mode. EFTEM and TEM check mode support before their cache
            // entry is created. For STEM, support is checked later in
            // InitLayerAcquisitionParameters, after the entry already exists.
            if (this.TemplateManager.IsEftemTemplate(template))
            {
                if (!this.microscope.IsModeSupported(InstrumentMode.Eftem))
                {
                    throw new InvalidOperationException(Properties.Resources.TemTileLayerManager_OnCreateNewTileLayer_NoFilterCameraAvailableOnMicroscope);
                }

                // Creating the cache entry is what makes the layer count as this mode.
                // InitLayerProperties relies on that, because its steps read parameters back with
                // GetParameters and pick the tile set model from the caches.
                this.EftemTileLayerDataCache.GetOrCreateParameters(layer);
            }
            else if (this.TemplateManager.IsStemTemplate(template))
            {
                this.StemTileLayerDataCache.GetOrCreateParameters(layer);
            }
            else if (this.TemplateManager.IsTemTemplate(template))
            {
                if (!this.microscope.IsModeSupported(InstrumentMode.Tem))
                {
                    throw new InvalidOperationException(Properties.Resources.TemTileLayerManager_OnCreateNewTileLayer_NoCameraAvailableOnMicroscope);
                }
                this.TemTileLayerDataCache.GetOrCreateParameters(layer);
            }
            else
            {
                // A template of none of the three kinds leaves the layer unchanged and reports
                // failure.
                return false;
            }

            this.InitLayerProperties(layer, template);
            // Once the sizes are known, tiles beyond the stage limits are dequeued straight away.
            DeQueueOutsideStageLimits(layer);

            return true;
        }

        /// <summary>
        /// Order matters here. Acquisition parameters are filled first, since the EDS flag and the
        /// tile set model built in InitLayerSizes both read them; pixel format and channel ranges
        /// come last. Any step may throw, for example when the microscope lacks the template's
        /// mode.
        /// </summary>
        private void InitLayerProperties(ITileLayer layer, ITileSetTemplate template)
        {
            this.InitLayerAcquisitionParameters(layer, template);
            this.InitEdsAcquisition(layer);
            this.InitLayerSizes(layer);
            // Gray16 has 16 bits per pixel, so the channels get the 0 to 65535 range.
            this.InitLayerColorChannels(layer, PixelFormats.Gray16);
        }

        /// <summary>
        /// Runs when the layers manager resets a layer. It clears the alignment correction from the
        /// layer's parameters, recomputes sizes with a fresh tile set model and restores full
        /// permissions.
        /// </summary>
        private void ResetLayerPropertiesWhenAcquisitionReset(ITileLayer layer)
        {
            ResetLayerAcquisitionParameters();
            ResetTilelayerMetadata(layer);
            ResetLayerSizes(layer);
            ResetTileLayerPermissions(layer);
        }

        /// <summary>
        /// Picks the tile set model class by which cache holds the layer's parameters. It passes
        /// those parameters, a digital correction model over the same layer and parameters, the
        /// matching acquisition object, the stage, the FOV model and an instrument configuration
        /// built from the microscope. A layer in no cache throws ArgumentException.
        /// </summary>
        private ITemTileSetModel TileSetModelFactory(ITileLayer tileLayer)
        {
            if (this.IsEftemTileLayer(tileLayer))
            {
                var eftemAcqParams = this.EftemTileLayerDataCache.GetParameters(tileLayer);
                // The EFTEM and TEM models receive two arguments passed as null here.
                return new TileSetModelEftem(eftemAcqParams, new DigitalCorrectionModel(tileLayer, eftemAcqParams), this.acquisitionEftem, null, null, this.stage, this.fovModel, new InstrumentConfigurationModel(microscope), tileLayer);
            }
            else if (this.IsStemTileLayer(tileLayer))
            {
                // STEM checks the condenser mode before building its model, so creating or
                // resetting a STEM layer throws while a three-lens system runs in another
                // condenser mode.
                this.StemThrowIfInWrongCondenserMode();

                var stemAcqParams = this.StemTileLayerDataCache.GetParameters(tileLayer);
                return new TileSetModelStem(stemAcqParams, new DigitalCorrectionModel(tileLayer, stemAcqParams), this.acquisitionStem, this.stage, this.fovModel, new InstrumentConfigurationModel(microscope), tileLayer);
            }
            else if (this.IsTemTileLayer(tileLayer))
            {
                var temAcqParams = this.TemTileLayerDataCache.GetParameters(tileLayer);
                return new TileSetModelTem(temAcqParams, new DigitalCorrectionModel(tileLayer, temAcqParams), this.acquisitionTem, null, null, this.stage, this.fovModel, new InstrumentConfigurationModel(microscope), tileLayer);
            }
            else
                throw new ArgumentException(
                    Properties.Resources.TemTileLayerManager_TileSetModelFactory_UnknownAcquisitionParameters);
        }

        private void StemThrowIfInWrongCondenserMode()
        {
            // Throws only for a three-lens condenser system that is not currently in three-lens
            // mode; other lens systems pass whatever their mode. The message joins the STEM mode
            // description with two resource texts.
            if (this.microscope.CondenserLensSystem == CondenserLensSystem.ThreeLenses &&
                this.microscope.CondenserMode != CondenserMode.ThreeLenses)
            {
                throw new InvalidOperationException(
                    $"{Helper.EnumExtensions.GetEnumDescription(InstrumentMode.Stem)} {Properties.Resources.ThrowIfInWrongCondenserMode_TwoLensAcquisitionOnThreeLensSystemNotSupported}\n" +
                    Properties.Resources.TemTileLayerManager_ThrowIfInWrongCondenserMode_Enable3CondenserLensesBeforeCreatingTileSet);
            }
        }

        private void InitLayerSizes(ITileLayer layer)
        {
            // A new model is built on every call and discarded after InitLayer has set the layer's
            // sizes from it.
            this.TileSetModelFactory(layer).InitLayer();
        }

        private void ResetLayerSizes(ITileLayer layer)
        {
            // Reset uses the same model-based sizing as creation.
            this.InitLayerSizes(layer);
        }

        /// <summary>
        /// Fills the layer's cache entry from the template of its kind, throwing when the
        /// microscope does not support that mode. A template of no known kind leaves the parameters
        /// untouched. The entry must already exist, because each per-mode helper reads it with
        /// GetParameters and uses it at once.
        /// </summary>
        private void InitLayerAcquisitionParameters(ILayer layer, ITileSetTemplate template)
        {
            if (this.TemplateManager.IsEftemTemplate(template))
            {
                if (!this.microscope.IsModeSupported(InstrumentMode.Eftem))
                {
                    throw new InvalidOperationException(
                        Properties.Resources.TemTileLayerManager_InitLayerAcquisitionParameters_EftemModeNotAvailableOnMicroscope);
                }

                this.InitLayerAcquisitionParametersForEftem(layer, template);
            }
            else if (this.TemplateManager.IsStemTemplate(template))
            {
                if (!this.microscope.IsModeSupported(InstrumentMode.Stem))
                {
                    throw new InvalidOperationException(
                        Properties.Resources.TemTileLayerManager_InitLayerAcquisitionParameters_StemModeNotAvailableOnMicroscope);
                }

                this.InitLayerAcquisitionParametersForStem(layer, template);
            }
            else if (this.TemplateManager.IsTemTemplate(template))
            {
                if (!this.microscope.IsModeSupported(InstrumentMode.Tem))
                {
                    throw new InvalidOperationException(
                        Properties.Resources.TemTileLayerManager_InitLayerAcquisitionParameters_TemModeNotAvailableOnMicroscope);
                }

                this.InitLayerAcquisitionParametersForTem(layer, template);
            }
        }

        private void InitLayerAcquisitionParametersForEftem(ILayer layer, ITileSetTemplate template)
        {
            // Values are applied in three layers, each over the last. First come the template's
            // plugin parameters. Next, the auto-eucentric and auto-focus defaults from settings
            // overwrite whatever the template held for those fields. Last, live microscope values
            // fill whatever is still null.
            var layerAcqParams = this.EftemTileLayerDataCache.GetParameters(layer);
            layerAcqParams.CopyFrom(template.PluginParametersObject);
            // The cast selects the TEM/EFTEM overload of
            // FillWithDefaultParametersFromAcquisitionSettings.
            FillWithDefaultParametersFromAcquisitionSettings((IAcquisitionParametersTemEftem)layerAcqParams,
                settings.DefaultAutoEucentricParametersEftem, settings.DefaultAutoFocusParametersEftem);
            this.GetUnsetParametersFromMicroscopeForEftem(layerAcqParams);
        }

        private void InitLayerAcquisitionParametersForStem(ILayer layer, ITileSetTemplate template)
        {
            var layerAcqParams = this.StemTileLayerDataCache.GetParameters(layer);
            layerAcqParams.CopyFrom(template.PluginParametersObject);

            // The STEM overload copies a different field set, matching the STEM default parameter
            // types from settings.
            FillWithDefaultParametersFromAcquisitionSettings((IAcquisitionParametersStem)layerAcqParams,
                settings.DefaultAutoEucentricParametersStem, settings.DefaultAutoFocusParametersStem);

            this.GetUnsetParametersFromMicroscopeForStem(layerAcqParams);
        }

        private void InitLayerAcquisitionParametersForTem(ILayer layer, ITileSetTemplate template)
        {
            var layerAcqParams = this.TemTileLayerDataCache.GetParameters(layer);
            layerAcqParams.CopyFrom(template.PluginParametersObject);

            // TEM uses the same overload as EFTEM, but with its own default parameters from
            // settings.
            FillWithDefaultParametersFromAcquisitionSettings((IAcquisitionParametersTemEftem)layerAcqParams,
                settings.DefaultAutoEucentricParametersTem, settings.DefaultAutoFocusParametersTem);

            this.GetUnsetParametersFromMicroscopeForTem(layerAcqParams);
        }

        /// <summary>
        /// Copies the STEM EDS flag into the layer's analytics dataset. Nothing changes for
        /// non-STEM layers, when analytics is unavailable for the layer, or when the flag is null.
        /// </summary>
        private void InitEdsAcquisition(ITileLayer tileLayer)
        {
            if (this.IsStemTileLayer(tileLayer))
            {
                AcquisitionParametersStem acqParams = this.StemTileLayerDataCache.GetParameters(tileLayer);
                if (tileLayer.IsAnalyticsAvailable() && acqParams.EdsAcquisitionEnabled != null)
                {
                    tileLayer.GetAnalyticsDataset().IsAcquisitionEnabled = (bool)acqParams.EdsAcquisitionEnabled;
                }
            }
        }

        private static void FillWithDefaultParametersFromAcquisitionSettings(
            IAcquisitionParametersTemEftem acquisitionParameters, IAutoEucentricParameters defaultAutoEucentricParameters, IAutoFocusParametersTem defaultAutoFocusParameters)
        {
            // Overwrites three auto-eucentric fields and six auto-focus fields with the given
            // defaults, whatever values they held before.
            acquisitionParameters.FinalStageAngle = defaultAutoEucentricParameters.FinalStageAngle;
            acquisitionParameters.MaximumZMoveDeviationFromExpectation = defaultAutoEucentricParameters.MaximumZMoveDeviationFromExpectation;
            acquisitionParameters.UseImageFilteringForEucentric = defaultAutoEucentricParameters.UseImageFilteringForEucentric;

            acquisitionParameters.DesiredDefocus = defaultAutoFocusParameters.DesiredDefocus;
            acquisitionParameters.IterateToDefocus = defaultAutoFocusParameters.IterateToDefocus;
            acquisitionParameters.AutoFocusFocusMethod = defaultAutoFocusParameters.AutoFocusFocusMethod;
            acquisitionParameters.UseAutoStigmate = defaultAutoFocusParameters.UseAutoStigmate;
            acquisitionParameters.UseThreeImageMethod = defaultAutoFocusParameters.UseThreeImageMethod;
            acquisitionParameters.UseImageFilteringForFocus = defaultAutoFocusParameters.UseImageFilteringForFocus;
        }

        private static void FillWithDefaultParametersFromAcquisitionSettings(
            IAcquisitionParametersStem acquisitionParameters, IAutoEucentricParameters defaultAutoEucentricParameters, IAutoFocusParametersStem defaultAutoFocusParameters)
        {
            // The STEM variant overwrites two auto-eucentric fields and five auto-focus scan
            // fields.
            acquisitionParameters.FinalStageAngle = defaultAutoEucentricParameters.FinalStageAngle;
            acquisitionParameters.MaximumZMoveDeviationFromExpectation = defaultAutoEucentricParameters.MaximumZMoveDeviationFromExpectation;

            acquisitionParameters.AutoFocusFineSearchOnly = defaultAutoFocusParameters.AutoFocusFineSearchOnly;
            acquisitionParameters.AutoFocusCoarseStep = defaultAutoFocusParameters.AutoFocusCoarseStep;
            acquisitionParameters.AutoFocusFineStep = defaultAutoFocusParameters.AutoFocusFineStep;
            acquisitionParameters.AutoFocusNumberOfSteps = defaultAutoFocusParameters.AutoFocusNumberOfSteps;
            acquisitionParameters.AutoFocusDwellTime = defaultAutoFocusParameters.AutoFocusDwellTime;
        }

        public AcquisitionParametersBase GetLayerAcquisitionParametersForMode(ILayer layer, ITileSetTemplate template, InstrumentMode mode, bool updateCache = true)
        {
            // With updateCache set, the parameters live in the layer's cache entry, which is
            // created if needed; without it, a detached object is filled and returned and the
            // cache is left alone. The ?? covers a null result. Unlike the Init helpers, no
            // settings defaults are applied: the template is copied, then unset values come from
            // the microscope. Any other mode throws ArgumentOutOfRangeException.
            switch (mode)
            {
                case InstrumentMode.Tem:
                    var layerAcqParamsTem = (updateCache ? this.TemTileLayerDataCache.GetOrCreateParameters(layer) : new AcquisitionParametersTem())
                         ?? new AcquisitionParametersTem();
                    layerAcqParamsTem.CopyFrom(template.PluginParametersObject);
                    GetUnsetParametersFromMicroscopeForTem(layerAcqParamsTem);
                    return layerAcqParamsTem;
                case InstrumentMode.Stem:
                    var layerAcqParamsStem = (updateCache ? this.StemTileLayerDataCache.GetOrCreateParameters(layer) : new AcquisitionParametersStem())
                        ?? new AcquisitionParametersStem();
                    layerAcqParamsStem.CopyFrom(template.PluginParametersObject);
                    this.GetUnsetParametersFromMicroscopeForStem(layerAcqParamsStem);
                    return layerAcqParamsStem;
                case InstrumentMode.Eftem:
                    var layerAcqParamsEftem = (updateCache ? this.EftemTileLayerDataCache.GetOrCreateParameters(layer) : new AcquisitionParametersEftem())
                        ?? new AcquisitionParametersEftem();
                    layerAcqParamsEftem.CopyFrom(template.PluginParametersObject);
                    this.GetUnsetParametersFromMicroscopeForEftem(layerAcqParamsEftem);
                    return layerAcqParamsEftem;
                default:
                    throw new ArgumentOutOfRangeException("mode");
            }
        }

        private void GetUnsetParametersFromMicroscopeForEftem(AcquisitionParametersEftem layerAcqParams)
        {
            // After splitting a multi-channel tile layer, a newly created layer may not contain
            // valid camera/lens names. Currently splitting is only supported on tile layers
            // containing data from connected EM microscopes, so replace any zero length
            // or unset parameters with the most likely values from the available EM microscope data.
            if (!this.MicroscopeAvailable)
            {
                return;
            }

            // The camera is settled first because the resolution and magnification lookups below
            // take its name.
            if (string.IsNullOrEmpty(layerAcqParams.CameraName))
            {
                layerAcqParams.CameraName = this.acquisitionEftem.CurrentCameraWithFallback;
            }

            // GetMaximumResolution chooses its acquisition object by the microscope's current
            // mode, not by this layer's mode.
            if (layerAcqParams.Resolution == null)
            {
                // Default to the largest resolution supported by camera from cameras capabilities.
                layerAcqParams.Resolution = (ScanResolution)this.GetMaximumResolution(layerAcqParams.CameraName);
            }

            // If either half is missing, magnification value and mode are both replaced together,
            // so they come from one reading. This throws NotSupportedException when the microscope
            // is in neither TEM nor EFTEM mode.
            if (layerAcqParams.Magnification == null || layerAcqParams.MagnificationMode == null)
            {
                MagnificationTem magnification = this.GetCurrentMagnificationWithFallback(layerAcqParams.CameraName);
                layerAcqParams.Magnification = magnification.MagnificationValue;
                layerAcqParams.MagnificationMode = magnification.MagnificationMode;
            }

            // Intensity and illuminated area are alternatives, and one is taken only when both are
            // unset. Illuminated area is used with a three-lens condenser and intensity otherwise;
            // the other one stays null.
            if (layerAcqParams.Intensity == null && layerAcqParams.IlluminatedArea == null)
            {
                if (this.microscope.CondenserMode == CondenserMode.ThreeLenses)
                {
                    layerAcqParams.IlluminatedArea = this.acquisitionEftem.CurrentIlluminatedArea;
                }
                else
                {
                    layerAcqParams.Intensity = this.acquisitionEftem.CurrentIntensity;
                }
            }

            if (layerAcqParams.SpotSize == null)
            {
                layerAcqParams.SpotSize = this.acquisitionEftem.CurrentSpotSize;
            }

            // A null focus method becomes Fixed, so the block below runs for fresh parameters.
            if (layerAcqParams.FocusMethod == null)
            {
                layerAcqParams.FocusMethod = FocusMethod.Fixed;
            }

            if (layerAcqParams.FocusMethod == FocusMethod.Fixed || layerAcqParams.FocusMethod == FocusMethod.Interpolated)
            {
                // Focus and objective excitation are copied only when no preset type is known or
                // when the layer's magnification mode equals the microscope's current one. In any
                // other case they stay null instead of taking lens values from a different
                // magnification mode.
                if (layerAcqParams.Focus == null && (layerAcqParams.PresetType == PresetType.Unknown ||
                     layerAcqParams.MagnificationMode == this.acquisitionEftem.CurrentMagnification.MagnificationMode))
                {
                    layerAcqParams.Focus = this.acquisitionEftem.CurrentFocus;
                }
                if (layerAcqParams.ObjectiveExcitation == null && (layerAcqParams.PresetType == PresetType.Unknown ||
                     layerAcqParams.MagnificationMode == this.acquisitionEftem.CurrentMagnification.MagnificationMode))
                {
                    layerAcqParams.ObjectiveExcitation = this.acquisitionEftem.CurrentObjectiveExcitation;
                }
                // Defocus and stage Z get defaults whatever the preset type is; stage Z is the
                // stage's current Z.
                if (layerAcqParams.Defocus == null)
                {
                    layerAcqParams.Defocus = 0.00;
                }
                if (layerAcqParams.StageZ == null)
                {
                    layerAcqParams.StageZ = this.stage.StageZ;
                }
            }
            // With auto focus only stage Z is filled, and focus, excitation and defocus stay as
            // they are.
            if (layerAcqParams.FocusMethod == FocusMethod.AutoFocus)
            {
                if (layerAcqParams.StageZ == null)
                {
                    layerAcqParams.StageZ = this.stage.StageZ;
                }
            }
            if (layerAcqParams.FocusPoints == null)
            {
                layerAcqParams.FocusPoints = new List<FocusPoint>();
            }

            if (layerAcqParams.ProbeMode == null)
            {
                layerAcqParams.ProbeMode = this.acquisitionEftem.CurrentProbeMode;
            }

            // Fixed fallbacks follow: 16-bit depth, an exposure time of 1.0, digital correction on
            // and zero stage settling time. None of these reads the microscope.
            if (layerAcqParams.BitDepth == null)
            {
                layerAcqParams.BitDepth = 16;
            }

            if (layerAcqParams.ExposureTime == null)
            {
                layerAcqParams.ExposureTime = 1.0;
            }
            if (layerAcqParams.DigitalCorrectionEnabled == null)
            {
                layerAcqParams.DigitalCorrectionEnabled = true;
            }
            if (layerAcqParams.StageSettlingTime == null)
            {
                layerAcqParams.StageSettlingTime = 0;
            }

            if (layerAcqParams.SelectedC2ApertureDiameter == null)
            {
                layerAcqParams.SelectedC2ApertureDiameter = this.acquisitionEftem.CurrentC2ApertureDiameter;
            }

            // Without an energy filter, ?. yields null, so slit width and slit insertion can both
            // remain null after this method.
            if (layerAcqParams.EnergyFilterSlitWidth == null)
            {
                layerAcqParams.EnergyFilterSlitWidth = this.acquisitionEftem.EnergyFilter?.SlitWidth;
            }

            if (layerAcqParams.UseEnergyFilterSlit == null)
            {
                layerAcqParams.UseEnergyFilterSlit = this.acquisitionEftem.EnergyFilter?.IsSlitInserted;
            }

            // Set unconditionally, overriding any template value; the STEM variant sets it to
            // false instead.
            layerAcqParams.TilingCorrectionEnabled = true;
        }

        private void GetUnsetParametersFromMicroscopeForStem(AcquisitionParametersStem layerAcqParams)
        {
            // After splitting a multi-channel tile layer, a newly created layer may not contain
            // valid camera/lens names. Currently splitting is only supported on tile layers
            // containing data from connected EM microscopes, so replace any zero length
            // or unset parameters with the most likely values from the available EM microscope data.
            if (!this.MicroscopeAvailable)
            {
                return;
            }

            if (layerAcqParams.ScanFieldOfView == null)
            {
                // The field of view is stored as the full scan field's width in meters.
                layerAcqParams.ScanFieldOfView = this.acquisitionStem.CurrentFullScanFieldOfView.Width.Meters;
            }

            if (layerAcqParams.StemMagnificationMode == null)
            {
                layerAcqParams.StemMagnificationMode = this.acquisitionStem.CurrentMagnificationModeStem;
            }

            if (layerAcqParams.SpotSize == null)
            {
                layerAcqParams.SpotSize = this.acquisitionStem.CurrentSpotSize;
            }

            if (layerAcqParams.CameraLength == null)
            {
                layerAcqParams.CameraLength = acquisitionStem.CurrentCameraLength;
            }

            // Convergence angle and its range are filled only in three-lens condenser mode;
            // otherwise they may stay null.
            if (this.microscope.CondenserMode == CondenserMode.ThreeLenses)
            {
                if (layerAcqParams.BeamConvergenceAngle == null)
                {
                    layerAcqParams.BeamConvergenceAngle = this.acquisitionStem.CurrentBeamConvergenceAngle;
                }
                if (layerAcqParams.BeamConvergenceAngleRange == null)
                {
                    layerAcqParams.BeamConvergenceAngleRange = this.acquisitionStem.CurrentBeamConvergenceAngleRange;
                }
            }

            // Adds the microscope's parameters for each available detector the layer lacks.
            // Detectors already in the layer keep their stored parameters, and detectors that are
            // no longer available are not removed.
            foreach (var detectorName in this.acquisitionStem.CurrentAvailableStemDetectorNames)
            {
                if (!layerAcqParams.StemDetectorParameters.ContainsKey(detectorName))
                {
                    layerAcqParams.StemDetectorParameters.Add(detectorName, this.acquisitionStem.GetStemDetectorParameters(detectorName));
                }
            }

            // Picks the default detector. An empty name becomes the literal below, and a name that
            // is not among the available detectors is replaced by the first available one.
            // Example: with detectors [A, B] available and an empty name, the literal is set, and
            // if it is not in the list, A is used. No available detector at all throws.
            if (string.IsNullOrEmpty(layerAcqParams.DefaultStemDetectorName))
            {
                layerAcqParams.DefaultStemDetectorName = "HAADF";
            }

            if (!this.acquisitionStem.CurrentAvailableStemDetectorNames.Contains(layerAcqParams.DefaultStemDetectorName))
            {
                layerAcqParams.DefaultStemDetectorName = this.acquisitionStem.CurrentAvailableStemDetectorNames.FirstOrDefault();
                if (layerAcqParams.DefaultStemDetectorName == null)
                    throw new InvalidOperationException(
                        Properties.Resources
                            .TemTileLayerManager_GetUnsetParametersFromMicroscopeForStem_NoStemDetectorAvailable);
            }
            // The indexer finds the key because the default name is now an available detector, and
            // the loop above put every available detector into the dictionary. Only the default's
            // flag is set here; other detectors keep their selection.
            layerAcqParams.StemDetectorParameters[layerAcqParams.DefaultStemDetectorName].IsSelected = true;

            // Contrast and brightness are read for the chosen default detector, so they have to
            // follow its selection.
            if (layerAcqParams.DefaultDetectorContrast == null)
            {
                layerAcqParams.DefaultDetectorContrast = this.acquisitionStem.GetContrast(layerAcqParams.DefaultStemDetectorName);
            }
            if (layerAcqParams.DefaultDetectorBrightness == null)
            {
                layerAcqParams.DefaultDetectorBrightness = this.acquisitionStem.GetBrightness(layerAcqParams.DefaultStemDetectorName);
            }

            if (layerAcqParams.FocusMethod == null)
            {
                layerAcqParams.FocusMethod = FocusMethod.Fixed;
            }
            if (layerAcqParams.FocusMethod == FocusMethod.Fixed || layerAcqParams.FocusMethod == FocusMethod.Interpolated)
            {
                // Uses the same gating as TEM and EFTEM, but on the STEM magnification mode. The
                // four lens values are taken only when no preset type is known or when the modes
                // match.
                if (layerAcqParams.IntensityFocus == null && (layerAcqParams.PresetType == PresetType.Unknown ||
                     layerAcqParams.StemMagnificationMode == this.acquisitionStem.CurrentMagnificationModeStem))
                {
                    layerAcqParams.IntensityFocus = this.acquisitionStem.CurrentIntensityFocus;
                }
                if (layerAcqParams.IntensityLens == null && (layerAcqParams.PresetType == PresetType.Unknown ||
                     layerAcqParams.StemMagnificationMode == this.acquisitionStem.CurrentMagnificationModeStem))
                {
                    layerAcqParams.IntensityLens = this.acquisitionStem.CurrentIntensityLens;
                }
                if (layerAcqParams.ObjectiveFocus == null && (layerAcqParams.PresetType == PresetType.Unknown ||
                     layerAcqParams.StemMagnificationMode == this.acquisitionStem.CurrentMagnificationModeStem))
                {
                    layerAcqParams.ObjectiveFocus = this.acquisitionStem.CurrentObjectiveFocus;
                }
                if (layerAcqParams.ObjectiveExcitation == null && (layerAcqParams.PresetType == PresetType.Unknown ||
                     layerAcqParams.StemMagnificationMode == this.acquisitionStem.CurrentMagnificationModeStem))
                {
                    layerAcqParams.ObjectiveExcitation = this.acquisitionStem.CurrentObjectiveExcitation;
                }
                if (layerAcqParams.StageZ == null)
                {
                    layerAcqParams.StageZ = this.stage.StageZ;
                }
            }
            if (layerAcqParams.FocusMethod == FocusMethod.AutoFocus)
            {
                if (layerAcqParams.StageZ == null)
                {
                    layerAcqParams.StageZ = this.stage.StageZ;
                }
            }
            if (layerAcqParams.FocusPoints == null)
            {
                layerAcqParams.FocusPoints = new List<FocusPoint>();
            }

            if (layerAcqParams.ScanRotation == null)
            {
                layerAcqParams.ScanRotation = this.acquisitionStem.CurrentScanRotation;
            }

            // Unlike TEM and EFTEM, the resolution fallback here is a fixed 512 by 512 rather than
            // the camera's largest resolution.
            if (layerAcqParams.Resolution == null)
            {
                layerAcqParams.Resolution = new Base.Types.ScanResolution(512, 512);
            }

            if (layerAcqParams.BitDepth == null)
            {
                layerAcqParams.BitDepth = 16;
            }

            // Fixed fallbacks follow: dwell time, digital correction on and auto eucentric off.
            if (layerAcqParams.DwellTime == null)
            {
                layerAcqParams.DwellTime = 0.00001;
            }
            if (layerAcqParams.DigitalCorrectionEnabled == null)
            {
                layerAcqParams.DigitalCorrectionEnabled = true;
            }
            if (layerAcqParams.AutoEucentricEnabled == null)
            {
                layerAcqParams.AutoEucentricEnabled = false;
            }

            // A fresh default STEM template object is built only to read its final stage angle.
            if (layerAcqParams.FinalStageAngle == null)
            {
                // Use whatever was default in earlier updates
                layerAcqParams.FinalStageAngle = new DefaultTemplateAcquisitionParametersStem().FinalStageAngle;
            }

            // Settling time becomes zero, and EDS and DPC are switched off when unset.
            if (layerAcqParams.StageSettlingTime == null)
            {
                layerAcqParams.StageSettlingTime = 0;
            }

            if (layerAcqParams.EdsAcquisitionEnabled == null)
            {
                layerAcqParams.EdsAcquisitionEnabled = false;
            }

            if (layerAcqParams.IsDpcModeEnabled == null)
            {
                layerAcqParams.IsDpcModeEnabled = false;
            }

            // Set to false whenever the microscope is connected, overriding the template.
            layerAcqParams.TilingCorrectionEnabled = false;
        }

        private void GetUnsetParametersFromMicroscopeForTem(AcquisitionParametersTem layerAcqParams)
        {
            // After splitting a multi-channel tile layer, a newly created layer may not contain
            // valid camera/lens names. Currently splitting is only supported on tile layers
            // containing data from connected EM microscopes, so replace any zero length
            // or unset parameters with the most likely values from the available EM microscope data.
            if (!this.MicroscopeAvailable)
            {
                return;
            }

            if (string.IsNullOrEmpty(layerAcqParams.CameraName))
            {
                layerAcqParams.CameraName = this.acquisitionTem.CurrentCameraWithFallback;
            }

            if (layerAcqParams.Resolution == null)
            {
                // Default to the largest resolution supported by camera from cameras capabilities.
                layerAcqParams.Resolution = (ScanResolution)this.GetMaximumResolution(layerAcqParams.CameraName);
            }

            if (layerAcqParams.Magnification == null || layerAcqParams.MagnificationMode == null)
            {
                MagnificationTem magnification = this.GetCurrentMagnificationWithFallback(layerAcqParams.CameraName);
                layerAcqParams.Magnification = magnification.MagnificationValue;
                layerAcqParams.MagnificationMode = magnification.MagnificationMode;
            }

            if (layerAcqParams.Intensity == null && layerAcqParams.IlluminatedArea == null)
            {
                if (this.microscope.CondenserMode == CondenserMode.ThreeLenses)
                {
                    layerAcqParams.IlluminatedArea = this.acquisitionTem.CurrentIlluminatedArea;
                }
                else
                {
                    layerAcqParams.Intensity = this.acquisitionTem.CurrentIntensity;
                }
            }

            if (layerAcqParams.SpotSize == null)
            {
                layerAcqParams.SpotSize = this.acquisitionTem.CurrentSpotSize;
            }

            if (layerAcqParams.FocusMethod == null)
            {
                layerAcqParams.FocusMethod = FocusMethod.Fixed;
            }
            if (layerAcqParams.FocusMethod == FocusMethod.Fixed || layerAcqParams.FocusMethod == FocusMethod.Interpolated)
            {
                if (layerAcqParams.Focus == null && (layerAcqParams.PresetType == PresetType.Unknown ||
                     layerAcqParams.MagnificationMode == this.acquisitionTem.CurrentMagnification.MagnificationMode))
                {
                    layerAcqParams.Focus = this.acquisitionTem.CurrentFocus;
                }
                if (layerAcqParams.ObjectiveExcitation == null && (layerAcqParams.PresetType == PresetType.Unknown ||
                     layerAcqParams.MagnificationMode == this.acquisitionTem.CurrentMagnification.MagnificationMode))
                {
                    layerAcqParams.ObjectiveExcitation = this.acquisitionTem.CurrentObjectiveExcitation;
                }
                if (layerAcqParams.Defocus == null)
                {
                    layerAcqParams.Defocus = 0.00;
                }
                if (layerAcqParams.StageZ == null)
                {
                    layerAcqParams.StageZ = this.stage.StageZ;
                }
            }
            if (layerAcqParams.FocusMethod == FocusMethod.AutoFocus)
            {
                if (layerAcqParams.StageZ == null)
                {
                    layerAcqParams.StageZ = this.stage.StageZ;
                }
            }
            if (layerAcqParams.FocusPoints == null)
            {
                layerAcqParams.FocusPoints = new List<FocusPoint>();
            }

            if (layerAcqParams.ProbeMode == null)
            {
                layerAcqParams.ProbeMode = this.acquisitionTem.CurrentProbeMode;
            }

            if (layerAcqParams.BitDepth == null)
            {
                layerAcqParams.BitDepth = 16;
            }

            if (layerAcqParams.ExposureTime == null)
            {
                layerAcqParams.ExposureTime = 1.0;
            }
            if (layerAcqParams.DigitalCorrectionEnabled == null)
            {
                layerAcqParams.DigitalCorrectionEnabled = true;
            }
            if (layerAcqParams.StageSettlingTime == null)
            {
                layerAcqParams.StageSettlingTime = 0;
            }

            if (layerAcqParams.SelectedC2ApertureDiameter == null)
            {
                layerAcqParams.SelectedC2ApertureDiameter = this.acquisitionTem.CurrentC2ApertureDiameter;
            }

            // As for EFTEM, tiling correction is switched on regardless of the template.
            layerAcqParams.TilingCorrectionEnabled = true;
        }

        private MagnificationTem GetCurrentMagnificationWithFallback(string cameraName)
        {
            // Returns the current magnification from the acquisition object for the microscope's
            // present mode. STEM or any other mode throws NotSupportedException, which aborts TEM
            // and EFTEM parameter filling.
            switch (this.microscope.InstrumentMode)
            {
                case InstrumentMode.Eftem:
                    return this.acquisitionEftem.CurrentMagnification;
                case InstrumentMode.Tem:
                    return this.acquisitionTem.CurrentMagnification;
                default:
                    throw new NotSupportedException(
                        Properties.Resources.TemTileLayerManager_GetCurrentMagnificationWithFallback_CannotDetermineMagnificationWhenNotInTEMorEFTEM);
            }
        }

        private ScanResolution GetMaximumResolution(string cameraName)
        {
            // Picks the resolution with the most pixels through a pairwise Aggregate. Example:
            // 2048×2048 (4,194,304 pixels) against 4096×4096 (16,777,216) keeps the latter, and on
            // equal counts the later entry wins. An empty list makes Aggregate throw
            // InvalidOperationException. Every mode other than EFTEM, including STEM, asks the TEM
            // acquisition object.
            if (this.microscope.InstrumentMode == InstrumentMode.Eftem)
            {
                return this.acquisitionEftem.GetSupportedResolutions(cameraName).Aggregate((r1, r2) => r1.Width * r1.Height > r2.Width * r2.Height ? r1 : r2);
            }
            else
            {
                return this.acquisitionTem.GetSupportedResolutions(cameraName).Aggregate((r1, r2) => r1.Width * r1.Height > r2.Width * r2.Height ? r1 : r2);
            }
        }

        private static void ResetLayerAcquisitionParameters()
        {
        }

        private void ResetTilelayerMetadata(ILayer layer)
        {
            // Finds the layer's parameters in whichever cache holds them. With no cache entry, acq
            // stays null, and the type test in ResetAcquisitionMetadata then does nothing.
            ITemAcquisitionParameters acq = null;

            if (this.IsEftemTileLayer(layer))
            {
                acq = this.EftemTileLayerDataCache.GetParameters(layer);
            }
            else if (this.IsStemTileLayer(layer))
            {
                acq = this.StemTileLayerDataCache.GetParameters(layer);
            }
            else if (this.IsTemTileLayer(layer))
            {
                acq = this.TemTileLayerDataCache.GetParameters(layer);
            }

            ResetAcquisitionMetadata(acq);
        }

        private void ResetTileLayerPermissions(ILayer layer)
        {
            // A reset gives back every permission.
            layer.Permissions = LayerPermission.All;
        }

        private static void ResetAcquisitionMetadata(IAcquisitionParameters acqParams)
        {
            // Only parameters of the TEM parameter interface have an alignment correction to
            // clear; null and other types pass through unchanged. OnCopyGrid calls this so the
            // destination does not keep the source's alignment correction.
            if (acqParams is ITemAcquisitionParameters acq)
            {
                acq.AlignmentCorrection = null;
            }
        }

        private void InitLayerColorChannels(ITileLayer layer, PixelFormat pixelFormat)
        {
            // Sets the pixel format, then gives every channel the full range for its depth: 16
            // bits gives 0 to 65535 (2^16 − 1), and any other depth gives 0 to 255. The histogram
            // service's maximum is set to the same value per channel Guid. Auto histogram
            // equalization is copied from settings.
            layer.PixelFormat = pixelFormat;

            foreach (IChannelDefinition channel in layer.ChannelDefinitions)
            {
                if (layer.PixelFormat.BitsPerPixel == 16)
                {
                    channel.UserMinPixelIntensity = 0;
                    channel.UserMaxPixelIntensity = 65535;
                    histogramService.SetMaxPixelIntensity(channel.Guid, 65535);
                }
                else
                {
                    channel.UserMinPixelIntensity = 0;
                    channel.UserMaxPixelIntensity = 255;
                    histogramService.SetMaxPixelIntensity(channel.Guid, 255);
                }
            }
            layer.AutoHistogramEqualization = settings.AutoHistogramEqualization;
        }

        /// <summary>
        /// Called right before the serialization of a tile layer.
        /// </summary>
        /// <param name="sourceLayer">The tile layer to init.</param>
        public void OnExportLayer(ITileLayer sourceLayer, ITileLayer targetLayer, IConfigurationProvider targetProjectConfigurationProvider)
        {
        }

        /// <summary>
        /// Called from BusinessLogic when a specified tile layer was split.
        /// </summary>
        /// <param name="source">The tile layer that was split.</param>
        /// <param name="targets">The tile layers that were created.</param>
        public void OnSplitChannels(ITileLayer source, ITileLayer[] targets)
        {
            // All three caches are read, but the branches below try EFTEM, then STEM, then TEM.
            // That order differs from GetTileLayerParametersWithMode, so a source held in several
            // caches is handled by the first match here.
            AcquisitionParametersTem srcAcqParamsTem = this.TemTileLayerDataCache.GetParameters(source);
            AcquisitionParametersEftem srcAcqParamsEftem = this.EftemTileLayerDataCache.GetParameters(source);
            AcquisitionParametersStem srcAcqParamsStem = this.StemTileLayerDataCache.GetParameters(source);

            if (srcAcqParamsEftem != null)
            {
                foreach (ITileLayer targetTileLayer in targets)
                {
                    // Each target gets its own entry in the same mode's cache, overwritten with
                    // the source's values.
                    AcquisitionParametersEftem targetAcqParams = this.EftemTileLayerDataCache.GetOrCreateParameters(targetTileLayer);

                    targetAcqParams.CopyFrom(srcAcqParamsEftem);
                }
            }
            else if (srcAcqParamsStem != null)
            {
                foreach (ITileLayer targetTileLayer in targets)
                {
                    AcquisitionParametersStem targetAcqParams = this.StemTileLayerDataCache.GetOrCreateParameters(targetTileLayer);

                    targetAcqParams.CopyFrom(srcAcqParamsStem);
                    // A target that still has several detectors selected after the copy is
                    // narrowed to one: the source channel whose display name appears in the
                    // target's display name. Example: with source channels X1 and X2 and a target
                    // named "Tiles X2", X2 is chosen. If several names are contained, the first
                    // channel in order wins.
                    if (targetAcqParams.SelectedStemDetectors.Count > 1)
                    {
                        this.SplitChannelsUpdateSelectedDetectors(targetTileLayer, targetAcqParams,
                             source.ChannelDefinitions.FirstOrDefault(
                                 (definition) => targetTileLayer.DisplayName.Contains(definition.DisplayName)));
                    }
                }
            }
            else if (srcAcqParamsTem != null)
            {
                foreach (ITileLayer targetTileLayer in targets)
                {
                    AcquisitionParametersTem targetAcqParams = this.TemTileLayerDataCache.GetOrCreateParameters(targetTileLayer);

                    targetAcqParams.CopyFrom(srcAcqParamsTem);
                }
            }
            else
            {
                // A source held in no cache only produces an info log entry, and the targets get
                // no parameters.
                LoggingService.Log.Info(this, Properties.Resources.TemTileLayerManager_OnSplitChannels_NoParametersCopiedDuringChannelSplit,
                    MethodBase.GetCurrentMethod().Name);
            }
        }

        private void SplitChannelsUpdateSelectedDetectors(ITileLayer targetTileLayer, AcquisitionParametersStem acqParams, IChannelDefinition channel)
        {
            // Makes the channel's detector the layer's default and leaves only that detector
            // selected. A null channel, or one without a DetectorName metadata entry, changes
            // nothing.
            string detectorNameMetadataKey = "DetectorName";
            if (channel == null || !channel.Metadata.ContainsKey(detectorNameMetadataKey))
                return;

            // The detector name stored in the channel metadata must be a key of
            // StemDetectorParameters for the indexer below to succeed.
            string newDefaultName = channel.Metadata[detectorNameMetadataKey];

            // if targetTileLayer.DisplayName contains the channel name, select the detector, otherwise deselect it
            acqParams.StemDetectorParameters[newDefaultName].IsSelected = targetTileLayer.DisplayName.Contains(channel.DisplayName);
            acqParams.DefaultStemDetectorName = newDefaultName;

            // deselect the other detectors
            foreach (var detector in acqParams.StemDetectorParameters)
            {
                // The loop skips the new default so that the flag set above survives.
                if (detector.Key == newDefaultName)
                    continue;

                detector.Value.IsSelected = false;
            }
        }

        /// <summary>
        /// Determines the physical extent of a specific tile layer.
        /// </summary>
        /// <param name="layer">The tile layer to determine the limits for.</param>
        /// <returns>The tile layer's physical extent.</returns>
        public ITileLayerLimits GetLimits(ITileLayer layer)
        {
            // Returns the cached limits for the layer's Guid, creating and caching a
            // TemTileLayerLimits on the first request.
            ITileLayerLimits result = null;

            if (this.layerLimitsCache.ContainsKey(layer.Guid))
            {
                result = this.layerLimitsCache[layer.Guid];
            }
            else
            {
                result = new TemTileLayerLimits(layer);
                this.layerLimitsCache.Add(layer.Guid, result);
            }

            return result;
        }

        /// <summary>
        /// To express if plugin supports Rotation
        /// </summary>
        public bool IsStageRotationSupported => false;

        /// <summary>
        /// To express if the implemented plugin for the creation of the tile layer supports Create option
        /// </summary>
        public bool IsUserCreatable => true;

        /// <summary>
        /// To express if the implemented plugin can create a maps tile layer
        /// </summary>
        public bool CanCreateTileset => true;
        public Color GetOutlineColor(ITileLayer layer)
        {
            // Selected layers are outlined in lime, all others in yellow.
            if (!layer.IsSelected)
                return Color.Yellow;

            return Color.Lime;
        }

        /// <summary>
        /// To express if plugin supports rotation of scan (multiple channel in DME)
        /// </summary>
        public bool IsScanRotationSupported => false;

        /// <summary>
        /// Gets a valid layer region with comparison to the currently active profile.
        /// </summary>
        /// <param name="parameters">container of the parameters that are both set and changed.</param>
        /// <returns>container of corrected parameters.</returns>
        /// <remarks>not relevant for TEM.</remarks>
        public PreviewTileLayerCreationParameters GetValidTileLayerCreationParameters(PreviewTileLayerCreationParameters parameters)
        {
            // Parameters do not need manipulation for TEM
            return new PreviewTileLayerCreationParameters(parameters.X, parameters.Y, parameters.LayerRotation, parameters.Width, parameters.Height, parameters.StageRotation);
        }

        /// <summary>
        /// To express if plugin supports Registration.
        /// </summary>
        public bool IsRegistrationSupported(ITileLayer tileLayer)
        {
            return true;
        }

        /// <summary>
        /// To get the tiles that shouldn't be Queued and are going to be dequeued
        /// </summary>
        /// <param name="tileRowCols"></param>
        /// <param name="tileLayer"></param>
        public void HandleTilesDeQueuedByUser(List<(int row, int col)> tileRowCols, ITileLayer tileLayer)
        {
            // Records tiles the user dequeued, keeping only those that InsideBoundary returns.
            // Does nothing without complete stage limits and, unlike the event paths, does not
            // call CanServe.
            if (!FindIfStageHasLimits())
                return;

            ITilePositionCalculator tilePositionCalculator = new RotatedTilePositionCalculator(tileLayer);
            var filteredTileRowCols = tileAcquireStateHelper.InsideBoundary(
                                tilePositionCalculator, tileRowCols, TemConfiguration.Current.MicroscopeSettings.UseStageBacklashCorrection);

            AddRowColumnsToTilesDequeuedByUserDictionary(tileLayer.Guid, filteredTileRowCols);
        }
        #region Explicit TEM stuff
        /// <summary>
        /// The implemented plugin for handling the tile set templates
        /// </summary>
        public ITemTileSetTemplateManager TemplateManager { private get; set; }
        /// <summary>
        /// These caches define a layer's mode: the Is…TileLayer checks test whether an entry is
        /// present, not a flag on the layer.
        /// </summary>
        public ILayerDataCache<AcquisitionParametersEftem> EftemTileLayerDataCache { get; }

        public ILayerDataCache<AcquisitionParametersStem> StemTileLayerDataCache { get; }

        public ILayerDataCache<AcquisitionParametersTem> TemTileLayerDataCache { get; }

        public bool IsEftemTileLayer(ILayer tileLayer)
        {
            return IsTileLayerOfMode(InstrumentMode.Eftem, tileLayer);
        }

        public bool IsStemTileLayer(ILayer tileLayer)
        {
            return IsTileLayerOfMode(InstrumentMode.Stem, tileLayer);
        }

        public bool IsTemTileLayer(ILayer tileLayer)
        {
            return IsTileLayerOfMode(InstrumentMode.Tem, tileLayer);
        }

        public bool IsTileLayerOfMode(InstrumentMode mode, ILayer tileLayer)
        {
            // Any mode other than the three returns false.
            switch (mode)
            {
                case InstrumentMode.Eftem:
                    return this.EftemTileLayerDataCache.GetParameters(tileLayer) != null;
                case InstrumentMode.Stem:
                    return this.StemTileLayerDataCache.GetParameters(tileLayer) != null;
                case InstrumentMode.Tem:
                    return this.TemTileLayerDataCache.GetParameters(tileLayer) != null;
                default:
                    return false;
            }
        }

        public ITemAcquisitionParameters GetTileLayerParameters(ILayer tileLayer)
        {
            // Drops the mode from GetTileLayerParametersWithMode, giving null when the layer is in
            // no cache.
            var result = GetTileLayerParametersWithMode(tileLayer);
            return result.parameters;
        }

        public (ITemAcquisitionParameters parameters, InstrumentMode instrumentMode) GetTileLayerParametersWithMode(ILayer tileLayer)
        {
            // Looks in the TEM cache, then EFTEM, then STEM, and returns the first hit with its
            // mode. When no cache holds the layer, the result is (null, Unknown).
            ITemAcquisitionParameters parameters = this.TemTileLayerDataCache.GetParameters(tileLayer);
            if (parameters != null)
                return (parameters, InstrumentMode.Tem);

            parameters = this.EftemTileLayerDataCache.GetParameters(tileLayer);
            if (parameters != null)
                return (parameters, InstrumentMode.Eftem);

            parameters = this.StemTileLayerDataCache.GetParameters(tileLayer);
            if (parameters != null)
                return (parameters, InstrumentMode.Stem);

            return (null, InstrumentMode.Unknown);
        }

        private bool CheckMicroscopeAvailability(out string reasonWhyNot)
        {
            // With no microscope we can not acquire
            reasonWhyNot = this.MicroscopeAvailable ? string.Empty : Properties.Resources.TemTileLayerManager_CheckMicroscopeAvailability_MicroscopeNotAvailable;

            return string.IsNullOrEmpty(reasonWhyNot);
        }

        private bool CheckLayerCompatibility(ITileLayer tileLayer, out string reasonWhyNot)
        {
            // layer may not contain EM data, so report to plugin manager this should not be run
            // plugin manager should be able to handle layers differently if the required dependencies are unavailable
            reasonWhyNot = this.CanServe(tileLayer) ? string.Empty : Properties.Resources.TemTileLayerManager_CheckLayerCompatibility_TileLayerCreatedForDifferentPlatform;

            return string.IsNullOrEmpty(reasonWhyNot);
        }

        private bool CheckLayerPermissions(ITileLayer tileLayer, out string reasonWhyNot)
        {
            reasonWhyNot = tileLayer.IsGeneratedLayer ? Properties.Resources.TemTileLayerManager_CheckLayerPermissions_GeneratedLayerIsReadOnly : string.Empty;

            return string.IsNullOrEmpty(reasonWhyNot);
        }

        private bool CheckLayerAcquisitionState(ITileLayer tileLayer, out string reasonWhyNot)
        {
            reasonWhyNot = tileLayer.AllTilesAreAcquired ? Properties.Resources.TemTileLayerManager_CheckLayerAcquisitionState_AllTilesHaveAlreadyBeenAcquired : string.Empty;

            return string.IsNullOrEmpty(reasonWhyNot);
        }

        private bool CheckLayerAlignmentState(ITileLayer tileLayer, out string reasonWhyNot)
        {
            reasonWhyNot = HasBeenReAligned(tileLayer) ? Properties.Resources.TemTileLayerManager_CheckLayerAlignmentState_TileLayerNotCorrelatedToTheStage : string.Empty;

            return string.IsNullOrEmpty(reasonWhyNot);
        }

        private bool HasBeenReAligned(ITileLayer tileLayer)
        {
            // A layer counts as re-aligned as soon as its aggregated transform is not the
            // identity.
            return !tileLayer.AggregatedTransform.IsIdentity;
        }

        private bool CheckInstrumentMode(ITileLayer layer, ref string reasonWhyNot)
        {
            // Uses IsModeActive, so the microscope must be in the layer's mode right now, whereas
            // creation and copying only require IsModeSupported. A layer held in no cache passes
            // here and is caught by the next check.
            if (this.IsEftemTileLayer(layer) && !this.microscope.IsModeActive(InstrumentMode.Eftem))
            {
                reasonWhyNot = Properties.Resources.TemTileLayerManager_CheckInstrumentMode_EFTEM_mode_not_available;
                return false;
            }
            if (this.IsStemTileLayer(layer) && !this.microscope.IsModeActive(InstrumentMode.Stem))
            {
                reasonWhyNot = Properties.Resources.TemTileLayerManager_CheckInstrumentMode_STEM_mode_not_available;
                return false;
            }
            if (this.IsTemTileLayer(layer) && !this.microscope.IsModeActive(InstrumentMode.Tem))
            {
                reasonWhyNot = Properties.Resources.TemTileLayerManager_CheckInstrumentMode_TEM_mode_not_available;
                return false;
            }

            return true;
        }

        private bool CheckAcquisitionParameters(ITileLayer layer, ref string reasonWhyNot)
        {
            // Applies the same one-mode rule as CanServe: two or more caches throw, and none sets
            // a reason and fails.
            var eftemParams = this.EftemTileLayerDataCache.GetParameters(layer);
            var stemParams = this.StemTileLayerDataCache.GetParameters(layer);
            var temParams = this.TemTileLayerDataCache.GetParameters(layer);

            if ((temParams != null && stemParams != null) || (temParams != null && eftemParams != null) || (stemParams != null && eftemParams != null))
            {
                throw new InvalidOperationException(Resources.TemTileLayerManager_TileLayerMayOnlyContainTemEftemOrStemDataNotMultiple);
            }

            if (temParams == null && eftemParams == null && stemParams == null)
            {
                reasonWhyNot = Resources.TemTileLayerManager_CheckAcquisitionParameters_NoAcquisitionParametersAvailableForLayer;
                return false;
            }

            return true;
        }

        private bool CheckAnalyticsParameters(ITileLayer layer, ref string reasonWhyNot)
        {
            // Applies only when the analytics service is available and the layer's dataset has
            // acquisition enabled. Failure causes are checked in order: no current analytics
            // provider, then an unlicensed provider, then a dataset that cannot acquire, whose
            // hint goes into the message.
            if (analyticsService.IsAvailable)
            {
                IAnalyticsDataset analyticsDataset = layer.GetAnalyticsDataset();
                if (analyticsDataset.IsAcquisitionEnabled)
                {
                    // The messages name the layer's type (its mode), the layer and the dataset's hint.
                    string layerType = Helper.EnumExtensions.GetEnumDescription(this.GetTileLayerParametersWithMode(layer).instrumentMode);
                    if (analyticsService.Current == null)
                    {
                        reasonWhyNot = string.Format(Resources.TemTileLayerManager_CheckAnalyticsParameters_MissingAnayticsPlugin, layerType);
                        return false;
                    }
                    else if (analyticsService.Current.IsAcquisitionLicensed == false)
                    {
                        reasonWhyNot = string.Format(Resources.TemTileLayerManager_CheckAnalyticsParameters_MissingAnayticsLicense, layerType);
                        return false;
                    }
                    else if (!analyticsDataset.CanAcquire)
                    {
                        reasonWhyNot = string.Format(Resources.TemTileLayerManager_CheckAnalyticsParameters_UnableToStartAnalyticsAcquisition, layerType, layer.DisplayName, analyticsDataset.CanAcquireHint);
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Helper to determine if calibration check on the selected acquisition object passes.
        /// </summary>
        /// <param name="instrumentMode">The instrument mode of the acquisition object for which the calibration check has to be performed.</param>
        /// <param name="acquisitionParameters">The actual acquisition parameters object for which the calibration check has to be performed.</param>
        /// <returns>True if calibration check passes otherwise false.</returns>
        private bool CalibrationCheckPassed(InstrumentMode instrumentMode, ITemAcquisitionParameters acquisitionParameters)
        {
            // STEM passes when its magnification mode is calibrated, and .Value throws if that
            // mode is null. TEM and EFTEM build a field-of-view context from mode and parameters
            // and ask the matching acquisition object. Any other mode throws ArgumentException.
            switch (instrumentMode)
            {
                case InstrumentMode.Stem:
                    var stemParams = acquisitionParameters as IAcquisitionParametersStem;
                    return this.acquisitionStem.IsMagnificationCalibrated(stemParams.StemMagnificationMode.Value);
                case InstrumentMode.Eftem:
                case InstrumentMode.Tem:
                    var temParams = acquisitionParameters as IAcquisitionParametersTemEftem;
                    var context = new FovContextTemEftem(instrumentMode, temParams);
                    return instrumentMode == InstrumentMode.Tem ?
                        this.acquisitionTem.IsScanFieldOfViewCalibrated(context) :
                        this.acquisitionEftem.IsScanFieldOfViewCalibrated(context);
                default:
                    throw new ArgumentException();
            }
        }

        private bool CheckCalibrationState(ITileLayer layer, out string reasonWhyNot)
        {
            // Reports the first failing calibration for the layer's mode. The layer's own
            // parameters are checked first, then the selected default auto-eucentric and
            // auto-focus templates, and for STEM also OptiStem. A layer whose mode is Unknown
            // throws ArgumentOutOfRangeException.
            reasonWhyNot = string.Empty;
            (ITemAcquisitionParameters parameters, InstrumentMode instrumentMode) = this.GetTileLayerParametersWithMode(layer);
            switch (instrumentMode)
            {
                case InstrumentMode.Eftem:
                case InstrumentMode.Tem:
                    var temEftemParams = parameters as IAcquisitionParametersTemEftem;
                    if (!CalibrationCheckPassed(instrumentMode, temEftemParams))
                    {
                        reasonWhyNot = string.Format(
                            Resources.TemTileLayerManager_CheckCalibrationState_UncalibratedCameraOrMagnificationSelected,
                            Helper.EnumExtensions.GetEnumDescription(instrumentMode));
                    }
                    else if (!CalibrationCheckAutoEucentricTemplatePassed(instrumentMode, temEftemParams))
                    {
                        reasonWhyNot = string.Format(
                            Resources.TemTileLayerManager_CheckCalibrationState_UncalibratedCameraOrMagnificationSelectedEucentric,
                            Helper.EnumExtensions.GetEnumDescription(instrumentMode));
                    }
                    else if (!CalibrationCheckAutoFocusTemplatePassed(instrumentMode, temEftemParams))
                    {
                        reasonWhyNot = string.Format(
                            Resources.TemTileLayerManager_CheckCalibrationState_UncalibratedCameraOrMagnificationSelectedFocus,
                            Helper.EnumExtensions.GetEnumDescription(instrumentMode));
                    }
                    break;
                case InstrumentMode.Stem:
                    var stemParams = parameters as IAcquisitionParametersStem;
                    if (!CalibrationCheckPassed(instrumentMode, stemParams))
                    {
                        reasonWhyNot = string.Format(
                            Resources.TemTileLayerManager_CheckCalibrationState_UncalibratedModeOrFieldOfViewSelected,
                            Helper.EnumExtensions.GetEnumDescription(instrumentMode), stemParams.StemMagnificationMode);
                    }
                    else if (!CalibrationCheckAutoEucentricTemplatePassed(instrumentMode, stemParams))
                    {
                        // The template messages name the Microprobe STEM magnification mode, not
                        // the layer's own mode.
                        reasonWhyNot = string.Format(
                            Resources.TemTileLayerManager_CheckCalibrationState_UncalibratedModeOrFieldOfViewSelectedEucentric,
                            Helper.EnumExtensions.GetEnumDescription(instrumentMode), MagnificationModeStem.Microprobe);
                    }
                    else if (!CalibrationCheckAutoFocusTemplatePassed(instrumentMode, stemParams))
                    {
                        reasonWhyNot = string.Format(
                            Resources.TemTileLayerManager_CheckCalibrationState_UncalibratedModeOrFieldOfViewSelectedFocus,
                            Helper.EnumExtensions.GetEnumDescription(instrumentMode), MagnificationModeStem.Microprobe);
                    }
                    else if (!CalibrationCheckOptiStemTemplatePassed(instrumentMode, stemParams))
                    {
                        reasonWhyNot = string.Format(
                            Resources.TemTileLayerManager_CheckCalibrationState_UncalibratedModeOrFieldOfViewSelectedOptiStem,
                            Helper.EnumExtensions.GetEnumDescription(instrumentMode), MagnificationModeStem.Microprobe);
                    }
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }

            return string.IsNullOrEmpty(reasonWhyNot);
        }

        /// <summary>
        /// Helper to determine if a given auto function is set to be used by the given acquisition parameters object.
        /// </summary>
        /// <param name="acquisitionParameters">The acquisition parameters object to be checked.</param>
        /// <param name="autoFunction">The requested auto function.</param>
        /// <returns>True if the auto function is used otherwise false.</returns>
        private bool IsAutoFunctionUsed(ITemAcquisitionParameters acquisitionParameters, AutoFunctionType autoFunction)
        {
            // An auto function counts as used only when it is present and its mode is not None;
            // null parameters count as not used.
            return acquisitionParameters != null && acquisitionParameters.AutoFunctions.Any(
                function =>
                    function.Definition.Type == autoFunction &&
                    function.Settings.Mode != AutoFunctionMode.None);
        }

        /// <summary>
        /// Helper to determine if the given acquisition parameters of given instrument mode pass the calibration check for AutoEucentric template.
        /// This check is required as we can not set default AutoEucentric template with an uncalibrated acquisition parameters.
        /// </summary>
        /// <param name="instrumentMode">The instrument mode of the acquisition parameters.</param>
        /// <param name="acquisitionParameters">The acquisition parameters to be checked.</param>
        /// <returns>True if the mode (if used in the acquisition parameters) matches with configured template and it is calibrated otherwise false.</returns>
        private bool CalibrationCheckAutoEucentricTemplatePassed(InstrumentMode instrumentMode, ITemAcquisitionParameters acquisitionParameters)
        {
            AutoFunctionTemplatesSettings currentSettings =
                this.autoFunctionsDefaultTemplatesModel.GetSelectedTemplatesForMode(instrumentMode);
            // Passes when the layer does not use auto eucentric, when no auto-eucentric template
            // is selected for the mode, or when that template's own mode and parameters are
            // calibrated. Example: a TEM layer using auto eucentric with a selected STEM template
            // passes only if the template's STEM magnification mode is calibrated.
            return !IsAutoFunctionUsed(acquisitionParameters, AutoFunctionType.AutoEucentric) ||
                   currentSettings.AutoEucentricTemplateSettings == null ||
                   CalibrationCheckPassed(currentSettings.AutoEucentricTemplateSettings.InstrumentMode,
                       currentSettings.AutoEucentricTemplateSettings.AcquisitionParameters);
        }


        /// <summary>
        /// Helper to determine if the given acquisition parameters of given instrument mode pass the calibration check for AutoFocus template.
        /// This check is required as we can not set default AutoFocus template with an uncalibrated acquisition parameters.
        /// </summary>
        /// <param name="instrumentMode">The instrument mode of the acquisition parameters.</param>
        /// <param name="acquisitionParameters">The acquisition parameters to be checked.</param>
        /// <returns>True if the mode (if used in the acquisition parameters) matches with configured template and it is calibrated otherwise false.</returns>
        private bool CalibrationCheckAutoFocusTemplatePassed(InstrumentMode instrumentMode, ITemAcquisitionParameters acquisitionParameters)
        {
            AutoFunctionTemplatesSettings currentSettings =
                this.autoFunctionsDefaultTemplatesModel.GetSelectedTemplatesForMode(instrumentMode);
            // Applies the same three-way rule for auto focus, using the selected auto-focus
            // template.
            return !IsAutoFunctionUsed(acquisitionParameters, AutoFunctionType.AutoFocus) ||
                   currentSettings.AutoFocusTemplateSettings == null ||
                   CalibrationCheckPassed(currentSettings.AutoFocusTemplateSettings.InstrumentMode,
                       currentSettings.AutoFocusTemplateSettings.AcquisitionParameters);
        }

        /// <summary>
        /// Helper to determine if the given acquisition parameters of given instrument mode pass the calibration check for OptiStem template.
        /// This check is required as we can not set default OptiStem template with an uncalibrated acquisition parameters.
        /// </summary>
        /// <param name="instrumentMode">The instrument mode of the acquisition parameters.</param>
        /// <param name="acquisitionParameters">The acquisition parameters to be checked.</param>
        /// <returns>True if the mode (if used in the acquisition parameters) matches with configured template and it is calibrated otherwise false.</returns>
        private bool CalibrationCheckOptiStemTemplatePassed(InstrumentMode instrumentMode, ITemAcquisitionParameters acquisitionParameters)
        {
            AutoFunctionTemplatesSettings currentSettings =
                this.autoFunctionsDefaultTemplatesModel.GetSelectedTemplatesForMode(instrumentMode);
            // Passes when OptiStem is unused or when the selected templates have no
            // AutoFocusTemplateSettings. Otherwise the result comes from CalibrationCheckPassed on
            // those settings' mode and parameters.
            return !IsAutoFunctionUsed(acquisitionParameters, AutoFunctionType.OptiStem) ||
                   currentSettings.AutoFocusTemplateSettings == null ||
                   CalibrationCheckPassed(currentSettings.AutoFocusTemplateSettings.InstrumentMode,
                       currentSettings.AutoFocusTemplateSettings.AcquisitionParameters);
        }

        private bool CheckAutoFunctionTemplates(ITileLayer layer, out string reasonWhyNot)
        {
            reasonWhyNot = string.Empty;

            // For each auto function the layer uses while no default template is selected for its
            // mode, the layer's own template settings must exist and their Guid must be among the
            // available templates. Example: auto focus is used, no default is selected, and the
            // layer's template Guid is no longer available, so the check fails with the auto-focus
            // reason.
            var layerParams = this.GetTileLayerParametersWithMode(layer);
            InstrumentMode instrumentMode = layerParams.instrumentMode;

            // For AutoEucentric:
            // acquisition parameters use Auto Euc. && no default is selected -> the layer's own template must still be available
            if (IsAutoFunctionUsed(layerParams.parameters, AutoFunctionType.AutoEucentric) && !this.autoFunctionsDefaultTemplatesModel.IsDefaultAutoEucentricTemplateSelected(instrumentMode))
            {
                if (layerParams.parameters.AutoFunctionTemplatesSettings.AutoEucentricTemplateSettings == null ||
                    !this.autoFunctionsDefaultTemplatesModel.AvailableTemplates.Exists(
                                        x => x.Guid == layerParams.parameters.AutoFunctionTemplatesSettings.AutoEucentricTemplateSettings.Guid))
                {
                    reasonWhyNot = Resources.AutoFunctionParametersValidator_ValidateAutoEucentricTemplateExists_NoTemplateSelected;
                    return false;
                }
            }

            // For AutoFocus:
            // acquisition parameters use Auto Focus && no default is selected -> the layer's own template must still be available
            if (IsAutoFunctionUsed(layerParams.parameters, AutoFunctionType.AutoFocus) && !this.autoFunctionsDefaultTemplatesModel.IsDefaultAutoFocusTemplateSelected(instrumentMode))
            {
                if (layerParams.parameters.AutoFunctionTemplatesSettings.AutoFocusTemplateSettings == null ||
                    !this.autoFunctionsDefaultTemplatesModel.AvailableTemplates.Exists(
                                        x => x.Guid == layerParams.parameters.AutoFunctionTemplatesSettings.AutoFocusTemplateSettings.Guid))
                {
                    reasonWhyNot = Resources.AutoFunctionParametersValidator_ValidateAutoFocusTemplateExists_NoTemplateSelected;
                    return false;
                }
            }

            // For OptiStem:
            // acquisition parameters use Opti Stem && no default is selected -> the layer's own template must still be available
            if (IsAutoFunctionUsed(layerParams.parameters, AutoFunctionType.OptiStem) && !this.autoFunctionsDefaultTemplatesModel.IsDefaultAutoFocusTemplateSelected(instrumentMode))
            {
                if (layerParams.parameters.AutoFunctionTemplatesSettings.OptiStemTemplateSettings == null ||
                    !this.autoFunctionsDefaultTemplatesModel.AvailableTemplates.Exists(
                                        x => x.Guid == layerParams.parameters.AutoFunctionTemplatesSettings.OptiStemTemplateSettings.Guid))
                {
                    // The OptiStem branch only sets the reason; the final return turns it into
                    // false.
                    reasonWhyNot = Resources.AutoFunctionParametersValidator_ValidateOptiStemTemplateExists_NoTemplateSelected;
                }
            }

            return string.IsNullOrEmpty(reasonWhyNot);
        }

        private bool CheckColumnValvesState(out string warnings)
        {
            warnings = string.Empty;

            // Fails with the closed-valves text when the column valves are closed.
            // HasAcquisitionWarnings inverts this into its warning flag.
            if (this.microscope.Column.ColumnValvesAreClosed)
                warnings = Resources.TemTileLayerManager_CheckColumnValvesState_ColumnValvesAreClosed;

            return string.IsNullOrEmpty(warnings);
        }

        public bool ClearOnDisplayPlaneChange(ITileLayer layer)
        {
            return true;
        }

        public bool OnCopyGrid(ITileLayer srcLayer, ITileLayer destLayer)
        {
            // Copies acquisition parameters from a served source layer into the destination's
            // cache entry of the same mode, then clears the copied alignment correction. Returns
            // false without creating a destination entry when the source is from another plugin or
            // the microscope does not support the source's mode.
            if (this.CanServe(srcLayer) == false)
            {
                return false;
            }

            IAcquisitionParameters srcAcqParams, destAcqParams;
            if (this.IsEftemTileLayer(srcLayer))
            {
                if (!this.microscope.IsModeSupported(InstrumentMode.Eftem))
                {
                    return false;
                }

                srcAcqParams = this.EftemTileLayerDataCache.GetParameters(srcLayer);
                destAcqParams = this.EftemTileLayerDataCache.GetOrCreateParameters(destLayer);
            }
            else if (this.IsStemTileLayer(srcLayer))
            {
                if (!this.microscope.IsModeSupported(InstrumentMode.Stem))
                {
                    return false;
                }

                srcAcqParams = this.StemTileLayerDataCache.GetParameters(srcLayer);
                destAcqParams = this.StemTileLayerDataCache.GetOrCreateParameters(destLayer);
            }
            else if (this.IsTemTileLayer(srcLayer))
            {
                if (!this.microscope.IsModeSupported(InstrumentMode.Tem))
                {
                    return false;
                }

                srcAcqParams = this.TemTileLayerDataCache.GetParameters(srcLayer);
                destAcqParams = this.TemTileLayerDataCache.GetOrCreateParameters(destLayer);
            }
            else
            {
                throw new ArgumentException(
                    string.Format(Properties.Resources.TemTileLayerManager_OnCopyGrid_ProvidedSourceLayerIsNotValidType,
                    srcLayer.GetType().FullName));
            }

            // CopyFrom overwrites the destination's values with the source's, and the reset right
            // after drops the alignment correction that came along with them.
            destAcqParams.CopyFrom(srcAcqParams);

            ResetAcquisitionMetadata(destAcqParams);

            return true;
        }

        /// <summary>
        /// Imports a tile layer from a collection of acquisition images.
        /// </summary>
        /// <param name="layer">The tile layer to import into.</param>
        public bool OnImportGrid(ITileLayer layer, ITileSetTemplate template)
        {
            // Unlike OnCreateNewTileLayer, this checks neither the template for null nor the
            // layer's plugin. It creates the cache entry before any mode-support test and does not
            // dequeue tiles outside the stage limits afterwards. Mode support is tested inside
            // InitLayerProperties, which throws when it is lacking.
            if (!this.TemplateManager.CanServe(template))
            {
                return false;
            }

            if (this.TemplateManager.IsEftemTemplate(template))
            {
                // Make sure the parameter is actually set, all other methods like OnCreateNewTileLayer in combination with GetOrCreateParameters are too eager
                // of making the parameter non null
                this.EftemTileLayerDataCache.GetOrCreateParameters(layer);
            }
            else if (this.TemplateManager.IsStemTemplate(template))
            {
                this.StemTileLayerDataCache.GetOrCreateParameters(layer);
            }
            else if (this.TemplateManager.IsTemTemplate(template))
            {
                this.TemTileLayerDataCache.GetOrCreateParameters(layer);
            }
            else
            {
                return false;
            }

            // Parameters, EDS flag, sizes and channel ranges are set up the same way as for a new
            // layer.
            this.InitLayerProperties(layer, template);

            return true;
        }

        public event EventHandler<OutlineEventArgs> OutlineColorChanged;

        private void OnOutlineColorChanged(ITileLayer layer, Color color)
        {
            // The ?. skips raising the event when nobody is subscribed.
            this.OutlineColorChanged?.Invoke(this, new OutlineEventArgs(layer, color));
        }
        public event EventHandler AutoFunctionsDefaultTemplatesChanged;

        private void AutoFunctionsDefaultTemplatesModel_SelectedTemplatesChanged(object sender, EventArgs e)
        {
            // Relays the templates model's change with this manager as sender and empty arguments.
            this.AutoFunctionsDefaultTemplatesChanged?.Invoke(this, EventArgs.Empty);
        }

        public event EventHandler<bool> CanCreateTilesetChanged;
        #endregion
    }
}
