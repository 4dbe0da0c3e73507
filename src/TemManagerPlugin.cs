/*
 * Builds the TEM plug-in's object graph in one pass. Start fetches host services from
 * MapsServices, then creates, in order: configuration and corrections; the microscope connection
 * and the Microscope; the managers that sit on them; one acquisition job engine per supported
 * mode; and the remaining services. Each is published through a property that only Start sets. The
 * order matters because later objects take earlier ones as constructor arguments. TileLayerManager
 * and TemplateManager point at each other, so that link is closed by a property once both exist.
 */
using System;
using System.Collections.Generic;
using Maps.Common.PerseusBase;
using Maps.Common.Services;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Interfaces.Services.AnalyticsService;
using Maps.Plugins.Interfaces.Services.DialogFactoryService;
using Maps.Plugins.Interfaces.Services.DialogService;
using Maps.Plugins.Interfaces.Services.JobControl;
using Maps.Plugins.Interfaces.Services.JobEstimationStatisticsService;
using Maps.Plugins.Interfaces.Services.NotificationsService;
using Maps.Plugins.Services.Layers.DataCache;
using Rendario.Applications.Common.Tasks;
using Rendario.Applications.Perseus.Plugin.TEM.HealthMonitoring;
using Rendario.Applications.Perseus.Plugin.TEM.Manager.AutoFunctions;
using Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    /// <summary>
    /// The plug-in's start: the host calls it once, after it has registered its services in
    /// MapsServices. It builds the plug-in's classes in start-up order and hands them to the host.
    /// </summary>
    public sealed class TemManagerPlugin
    {
        /// <summary>
        /// Every property below stays null, and JobEngines stays empty, until Start runs; if Start
        /// throws partway, the later ones stay that way.
        /// </summary>
        public ITemConfiguration Configuration { get; private set; }
        public TemAppSettings Settings { get; private set; }
        public BackgroundTask BackgroundTask { get; private set; }
        public TacFactory TacFactory { get; private set; }
        public AlignmentCorrections AlignmentCorrections { get; private set; }
        public TilingCorrectionsService TilingCorrectionsService { get; private set; }
        public IMicroscopeConnection Connection { get; private set; }
        public Microscope Microscope { get; private set; }
        public TemMicroscopeManager MicroscopeManager { get; private set; }
        public AutoFunctionsDefaultTemplatesModel AutoFunctionsDefaultTemplatesModel { get; private set; }
        public TemTileLayerManager TileLayerManager { get; private set; }
        public TemTileSetTemplateManager TemplateManager { get; private set; }
        public DefaultDurationEstimates DefaultDurationEstimates { get; private set; }
        /// <summary>
        /// Keyed by the modes the microscope manager reports as supported. Indexing with any other
        /// mode throws KeyNotFoundException.
        /// </summary>
        public IDictionary<InstrumentMode, TemAcquisitionJobEngine> JobEngines { get; } = new Dictionary<InstrumentMode, TemAcquisitionJobEngine>();
        public TemTileLayerJobCreator JobCreator { get; private set; }
        public TemJobManager JobManager { get; private set; }
        public TemLayerManager LayerManager { get; private set; }
        public TemMetadataProvider MetadataProvider { get; private set; }
        public IdpcProcessingService IdpcProcessingService { get; private set; }
        public IdpcProcessingJobEngine IdpcProcessingJobEngine { get; private set; }
        public PostAcquisitionsManager PostAcquisitionsManager { get; private set; }
        public AlignmentCorrector AlignmentCorrector { get; private set; }
        public TomographyPresetImporter TomographyPresetImporter { get; private set; }
        public GrpcServiceManager GrpcServiceManager { get; private set; }
        public ReferenceCorrections ReferenceCorrections { get; private set; }
        public Dongle Dongle { get; private set; }

        public void Start()
        {
            // Every service comes from the host's MapsServices registry, so Start depends on the
            // host having registered them all first.
            T Get<T>() => MapsServices.GetService<T>();
            var configurationProvider = Get<IConfigurationProvider>();
            var layersManagerService = Get<ILayersManagerService>();
            var templatesService = Get<ITileSetTemplatesService>();
            var analyticsService = Get<IAnalyticsService>();
            var acquisitionJobDirector = Get<IAcquisitionJobDirector>();
            var timeEstimationService = Get<IJobControlTimeEstimationService>();
            // The TEM and STEM layer caches are fetched once because both the microscope manager
            // and the tile layer manager receive them; the EFTEM cache is fetched inline further
            // down.
            var cacheTem = Get<ILayerDataCache<AcquisitionParametersTem>>();
            var cacheStem = Get<ILayerDataCache<AcquisitionParametersStem>>();

            Configuration = TemConfiguration.Current;
            Settings = new TemAppSettings();
            // One BackgroundTask instance is shared by the microscope manager, the job engine
            // factory, JobCreator and JobManager.
            BackgroundTask = new BackgroundTask(Get<IDialogService>());
            // Built from the host's TaskFactory and shared by the Microscope and the job engine
            // factory.
            TacFactory = new TacFactory(Get<TaskFactory>());
            AlignmentCorrections = new AlignmentCorrections(configurationProvider, loadTablesOnCreation: true);
            TilingCorrectionsService = new TilingCorrectionsService(configurationProvider);

            // Simulation or an offline configuration selects OfflineMicroscopeConnection. Only
            // Online true with UseMicroscopeSimulation false gives OneOmpMicroscopeConnection.
            Connection = Configuration.UseMicroscopeSimulation || !Configuration.Online
                ? (IMicroscopeConnection)new OfflineMicroscopeConnection()
                : new OneOmpMicroscopeConnection();
            // Connect runs before the Microscope is built, so the Microscope receives an already
            // connected instance; an exception here ends Start with everything after it still
            // null.
            Connection.Connect();
            Microscope = new Microscope(Connection, AlignmentCorrections, TilingCorrectionsService, Get<IViewerService>(),
                Get<INotificationsService>(), Get<IHealthMonitoringAcquisitionReporter>(), Get<IHealthMonitoringStageReporter>(),
                TacFactory, templatesService);
            MicroscopeManager = new TemMicroscopeManager(PluginGuidHolder.Guid, Microscope, cacheTem, cacheStem,
                Get<ISystemLockService>(), Get<IImageProcessingService>(), BackgroundTask);

            AutoFunctionsDefaultTemplatesModel = new AutoFunctionsDefaultTemplatesModel(templatesService, Settings);
            // Loaded before the model is handed to TileLayerManager and the job engine factory.
            AutoFunctionsDefaultTemplatesModel.Load();
            // Gets the microscope's three acquisitions, stage and field-of-view model as separate
            // arguments, together with all three per-mode layer caches.
            TileLayerManager = new TemTileLayerManager(MicroscopeManager, MicroscopeManager, Microscope, Microscope.AcquisitionEftem,
                Microscope.AcquisitionStem, Microscope.AcquisitionTem, Microscope.Stage, Microscope.FovModel, layersManagerService,
                Get<IHistogramService>(), Get<ILayerDataCache<AcquisitionParametersEftem>>(), cacheStem, cacheTem,
                acquisitionJobDirector, Get<IApplicationService>(), analyticsService, Settings, AutoFunctionsDefaultTemplatesModel);
            TemplateManager = new TemTileSetTemplateManager(MicroscopeManager, Microscope, templatesService, TileLayerManager);
            // TemplateManager takes TileLayerManager in its constructor, so the reference back can
            // only be set here; before this line TileLayerManager.TemplateManager is unset.
            TileLayerManager.TemplateManager = TemplateManager;

            // The same focus calculator goes to the acquisition validator and to the job engine
            // factory.
            var focusCalculator = new InterpolatedFocusCalculator();
            var acquisitionValidator = new AcquisitionValidator(Microscope, focusCalculator);
            // Shared by JobCreator and JobManager below.
            DefaultDurationEstimates = new DefaultDurationEstimates();
            var jobEngineFactory = new TemAcquisitionJobEngineFactory(MicroscopeManager, layersManagerService, Microscope, TileLayerManager,
                focusCalculator, configurationProvider, Get<ILayerLockService>(), Get<ISystemLockService>(), analyticsService,
                Get<IImageDataService>(), Get<IDialogFactoryService>(), Get<IImageProcessingService>(), BackgroundTask,
                Get<IJobEstimationStatisticsService>(), Get<INotificationsService>(), AutoFunctionsDefaultTemplatesModel,
                acquisitionValidator, Settings, Get<IHealthMonitoringJobStatusReporter>(), Get<IHealthMonitoringAutoFunctionsReporter>(),
                Get<IHealthMonitoringEdsAcquisitionReporter>(), TacFactory);
            // Uses the indexer rather than Add, so a mode reported twice replaces its engine
            // instead of throwing.
            foreach (var mode in MicroscopeManager.GetSupportedModes())
            {
                JobEngines[mode] = jobEngineFactory.Create(mode);
            }
            JobCreator = new TemTileLayerJobCreator(acquisitionJobDirector, layersManagerService, Microscope, TileLayerManager,
                analyticsService, timeEstimationService, DefaultDurationEstimates, BackgroundTask);
            JobManager = new TemJobManager(configurationProvider, layersManagerService, analyticsService, Microscope,
                TileLayerManager, timeEstimationService, DefaultDurationEstimates, BackgroundTask);

            LayerManager = new TemLayerManager(layersManagerService);
            MetadataProvider = new TemMetadataProvider(configurationProvider, layersManagerService);
            // The processing job director is fetched only here; the service also gets the
            // acquisition director and the tile layer manager.
            IdpcProcessingService = new IdpcProcessingService(acquisitionJobDirector, Get<IProcessingJobDirector>(), TileLayerManager, timeEstimationService);
            IdpcProcessingJobEngine = new IdpcProcessingJobEngine(Get<IImageDataService>(), Get<INotificationsService>(), Get<IProjectService>());
            // Kept alive by the director's events it subscribes to.
            new MicroscopeProtector(acquisitionJobDirector, Microscope, Settings);
            PostAcquisitionsManager = new PostAcquisitionsManager(Get<IJobControlPostAcquisitionService>(), Microscope, Settings);
            AlignmentCorrector = new AlignmentCorrector(TileLayerManager, AlignmentCorrections);
            TomographyPresetImporter = new TomographyPresetImporter(Microscope, Get<IDialogService>(), Get<IDialogFactoryService>(), templatesService, MicroscopeManager);
            // Only NotImplementedException is caught. In that case GrpcServiceManager stays null
            // and Start goes on; any other exception ends Start.
            try
            {
                GrpcServiceManager = new GrpcServiceManager();
            }
            catch (NotImplementedException e)
            {
                // Mono has no Windows service control: the data-exchange service manager stays absent.
                Maps.LoggingService.Log.Warning(this, "The data-exchange service cannot be controlled on this platform.", e);
            }
            // Created after the try block, so these two exist whether or not the data-exchange
            // manager could be created.
            ReferenceCorrections = new ReferenceCorrections();
            Dongle = new Dongle();
        }
    }
}
