/*
 * Builds acquisition job engines from a set of services that are captured once when the factory is
 * constructed. The constructor stores each injected dependency in a readonly field without
 * checking it. Create then passes all of them, along with the caller's instrument mode, into a new
 * TemAcquisitionJobEngine. As a result, every engine built by one factory receives the same
 * service instances, and only the mode differs between them. Each engine is marked startable
 * before it is returned. Adding a dependency means keeping three lists in step: the fields, the
 * constructor parameters and the positional arguments in Create.
 */
namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    using AutoFunctions;
    using Maps.Plugins.Interfaces;
    using Maps.Plugins.Interfaces.Services;
    using Maps.Plugins.Interfaces.Services.AnalyticsService;
    using Maps.Plugins.Interfaces.Services.DialogFactoryService;
    using Maps.Plugins.Interfaces.Services.JobEstimationStatisticsService;
    using Maps.Plugins.Interfaces.Services.NotificationsService;
    using HealthMonitoring;
    using MicroscopeAbstraction;

    /// <summary>
    /// Holds every service an engine needs, so a caller only has to supply an InstrumentMode for
    /// each engine it wants.
    /// </summary>
    public class TemAcquisitionJobEngineFactory
    {
        #region Private Members

        /// <summary>
        /// These fields are set once in the constructor and handed unchanged to every engine that
        /// Create builds. Because they are readonly, no later call can swap a service for engines
        /// built afterwards.
        /// </summary>
        private readonly IPluginDescriptor pluginDescriptor;
        private readonly ILayersManagerService layersManagerService;
        private readonly IMicroscope microscope;
        private readonly ITemTileLayerManager temTileLayerManager;
        private readonly IFocusCalculator interpolatedFocusCalculator;
        private readonly IConfigurationProvider configurationProvider;
        private readonly ILayerLockService layerLockService;
        private readonly ISystemLockService systemLockService;
        private readonly IAnalyticsService analyticsService;
        private readonly IImageDataService imageDataService;
        private readonly IDialogFactoryService dialogFactoryService;
        private readonly IImageProcessingService imageProcessingService;
        private readonly IBackgroundRunnable backgroundTask;
        private readonly IJobEstimationStatisticsService jobEstimationStatisticsService;
        private readonly INotificationsService notificationsService;
        private readonly ITacFactory tacFactory;
        private readonly IAcquisitionValidator acquisitionValidator;
        private readonly ITemAppSettings temAppSettings;
        private readonly IAutoFunctionsDefaultTemplatesModel autoFunctionsDefaultTemplatesModel;
        private readonly IHealthMonitoringJobStatusReporter jobStatusReporter;
        private readonly IHealthMonitoringAutoFunctionsReporter autoFunctionsReporter;
        private readonly IHealthMonitoringEdsAcquisitionReporter edsAcquisitionReporter;

        #endregion
        #region Public Methods

        /// <summary>
        /// Stores each argument exactly as given, with no null checks. The parameter order differs
        /// from both the field order and the engine constructor's order; for example, tacFactory is
        /// last here but comes right after jobEstimationStatisticsService in Create.
        /// </summary>
        public TemAcquisitionJobEngineFactory(
            IPluginDescriptor pluginDescriptor,     
            ILayersManagerService layersManagerService,
            IMicroscope microscope,
            ITemTileLayerManager temTileLayerManager,
            IFocusCalculator interpolatedFocusCalculator,
            IConfigurationProvider configurationProvider,
            ILayerLockService layerLockService,
            ISystemLockService systemLockService,
            IAnalyticsService analyticsService,
            IImageDataService imageDataService,
            IDialogFactoryService dialogFactoryService,
            IImageProcessingService imageProcessingService,
            IBackgroundRunnable backgroundTask,
            IJobEstimationStatisticsService jobEstimationStatisticsService,
            INotificationsService notificationsService,
            IAutoFunctionsDefaultTemplatesModel autoFunctionsDefaultTemplatesModel,
            IAcquisitionValidator acquisitionValidator,
            ITemAppSettings temAppSettings,
            IHealthMonitoringJobStatusReporter jobStatusReporter,
            IHealthMonitoringAutoFunctionsReporter autoFunctionsReporter,
            IHealthMonitoringEdsAcquisitionReporter edsAcquisitionReporter,
            ITacFactory tacFactory)
        {
            this.pluginDescriptor = pluginDescriptor;
            this.layersManagerService = layersManagerService;
            this.microscope = microscope;
            this.layerLockService = layerLockService;
            this.systemLockService = systemLockService;
            this.analyticsService = analyticsService;
            this.imageDataService = imageDataService;
            this.dialogFactoryService = dialogFactoryService;
            this.imageProcessingService = imageProcessingService;
            this.backgroundTask = backgroundTask;
            this.jobEstimationStatisticsService = jobEstimationStatisticsService;
            this.notificationsService = notificationsService;
            this.autoFunctionsDefaultTemplatesModel = autoFunctionsDefaultTemplatesModel;

            this.temTileLayerManager = temTileLayerManager;
            this.interpolatedFocusCalculator = interpolatedFocusCalculator;
            this.configurationProvider = configurationProvider;
            this.acquisitionValidator = acquisitionValidator;
            this.temAppSettings = temAppSettings;
            this.jobStatusReporter = jobStatusReporter;
            this.autoFunctionsReporter = autoFunctionsReporter;
            this.edsAcquisitionReporter = edsAcquisitionReporter;
            this.tacFactory = tacFactory;
        }

        /// <summary>
        /// Each call constructs a fresh engine and caches nothing. Two calls with the same mode
        /// therefore give two separate engines that share this factory's services.
        /// </summary>
        public TemAcquisitionJobEngine Create(InstrumentMode instrumentMode)
        {
            // Arguments are passed by position in the engine constructor's order, not in this
            // factory's parameter order. The object initializer runs after that constructor
            // finishes, so CanStart ends up true whatever the constructor set.
            var context = new TemAcquisitionJobEngine(this.pluginDescriptor,
                instrumentMode,
                this.microscope,
                this.autoFunctionsDefaultTemplatesModel,
                this.temTileLayerManager,
                this.interpolatedFocusCalculator,
                this.configurationProvider,
                this.layerLockService,
                this.systemLockService,
                this.analyticsService,
                this.layersManagerService,
                this.imageDataService,
                this.dialogFactoryService,
                this.imageProcessingService,
                this.backgroundTask,
                this.jobEstimationStatisticsService,
                tacFactory,
                this.notificationsService,
                this.acquisitionValidator,
                this.temAppSettings,
                this.jobStatusReporter,
                this.autoFunctionsReporter,
                this.edsAcquisitionReporter)
            {
                CanStart = true
            };
            // The engine comes back with CanStart already true, so it needs no further setup from
            // this factory before starting.
            return context;
        }
        #endregion
    }
}
