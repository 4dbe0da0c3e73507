// Stand-in for the host application's start-up of its services: builds every service stand-in and registers it in MapsServices.
using System;
using System.IO;
using Maps.Common.PerseusBase;
using Maps.Common.Services;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Interfaces.Services.DialogFactoryService;
using Maps.Plugins.Interfaces.Services.DialogService;
using Maps.Plugins.Interfaces.Services.JobControl;
using Maps.Plugins.Interfaces.Services.JobEstimationStatisticsService;
using Maps.Plugins.Interfaces.Services.NotificationsService;
using Maps.UsageTracking;
using Rendario.Applications.Common.Services.PerformanceLoggingService;
using Rendario.Applications.Perseus.Plugin.TEM.HealthMonitoring;

namespace Stubs.HostServices
{
    /// <summary>
    /// All host services, built over one root folder (application data, the default project folder,
    /// the analytics temporary folder). Register() puts each in MapsServices under its interface;
    /// the plug-in's own layer data caches and the task factory are the caller's to register.
    /// </summary>
    public sealed class HostServiceSet
    {
        public HostServiceSet(string rootFolder, string projectName = "Project", bool analyticsAvailable = true)
        {
            RootFolder = Path.GetFullPath(rootFolder);
            ProjectService = new ProjectService();
            ApplicationService = new ApplicationService(ProjectService);
            ApplicationService.OpenProject(projectName, Path.Combine(RootFolder, "Projects", projectName));
            ConfigurationProvider = new ConfigurationProvider(RootFolder, ProjectService);
            LayersManagerService = new LayersManagerService();
            TileSetTemplatesService = new TileSetTemplatesService();
            ImageProcessingService = new ImageProcessingService();
            ImageDataService = new ImageDataService(LayersManagerService, ConfigurationProvider);
            SystemLockService = new SystemLockService();
            LayerLockService = new LayerLockService();
            DispatcherService = new DispatcherService();
            ViewerService = new ViewerService();
            HistogramService = new HistogramService();
            AnalyticsService = new AnalyticsService(analyticsAvailable, Path.Combine(RootFolder, "AnalyticsTemp"));
            DialogService = new DialogService();
            DialogFactoryService = new DialogFactoryService();
            NotificationsService = new NotificationsService();
            TimeEstimationService = new JobControlTimeEstimationService();
            PostAcquisitionService = new JobControlPostAcquisitionService();
            StatisticsService = new JobEstimationStatisticsService();
            HealthMonitoring = new HealthMonitoringReporter();
            RevulyticsService = new RevulyticsService();
            PerformanceLoggingService = new PerformanceLoggingService();
            AcquisitionJobDirector = new AcquisitionJobDirector();
            ProcessingJobDirector = new ProcessingJobDirector();
        }

        public string RootFolder { get; }
        public ProjectService ProjectService { get; }
        public ApplicationService ApplicationService { get; }
        public ConfigurationProvider ConfigurationProvider { get; }
        public LayersManagerService LayersManagerService { get; }
        public TileSetTemplatesService TileSetTemplatesService { get; }
        public ImageProcessingService ImageProcessingService { get; }
        public ImageDataService ImageDataService { get; }
        public SystemLockService SystemLockService { get; }
        public LayerLockService LayerLockService { get; }
        public DispatcherService DispatcherService { get; }
        public ViewerService ViewerService { get; }
        public HistogramService HistogramService { get; }
        public AnalyticsService AnalyticsService { get; }
        public DialogService DialogService { get; }
        public DialogFactoryService DialogFactoryService { get; }
        public NotificationsService NotificationsService { get; }
        public JobControlTimeEstimationService TimeEstimationService { get; }
        public JobControlPostAcquisitionService PostAcquisitionService { get; }
        public JobEstimationStatisticsService StatisticsService { get; }
        public HealthMonitoringReporter HealthMonitoring { get; }
        public RevulyticsService RevulyticsService { get; }
        public PerformanceLoggingService PerformanceLoggingService { get; }
        public AcquisitionJobDirector AcquisitionJobDirector { get; }
        public ProcessingJobDirector ProcessingJobDirector { get; }

        /// <summary>Registers every service in MapsServices under the interfaces the plug-in asks for.</summary>
        public HostServiceSet Register()
        {
            MapsServices.Register<IProjectService>(ProjectService);
            MapsServices.Register<IApplicationService>(ApplicationService);
            MapsServices.Register<IConfigurationProvider>(ConfigurationProvider);
            MapsServices.Register<ILayersManagerService>(LayersManagerService);
            MapsServices.Register<ITileSetTemplatesService>(TileSetTemplatesService);
            MapsServices.Register<IImageProcessingService>(ImageProcessingService);
            MapsServices.Register<IImageDataService>(ImageDataService);
            MapsServices.Register<ISystemLockService>(SystemLockService);
            MapsServices.Register<ILayerLockService>(LayerLockService);
            MapsServices.Register<IDispatcherService>(DispatcherService);
            MapsServices.Register<IViewerService>(ViewerService);
            MapsServices.Register<IHistogramService>(HistogramService);
            MapsServices.Register<IAnalyticsService>(AnalyticsService);
            MapsServices.Register<IDialogService>(DialogService);
            MapsServices.Register<IDialogFactoryService>(DialogFactoryService);
            MapsServices.Register<INotificationsService>(NotificationsService);
            MapsServices.Register<IJobControlTimeEstimationService>(TimeEstimationService);
            MapsServices.Register<IJobControlPostAcquisitionService>(PostAcquisitionService);
            MapsServices.Register<IJobEstimationStatisticsService>(StatisticsService);
            MapsServices.Register<IHealthMonitoringAutoFunctionsReporter>(HealthMonitoring);
            MapsServices.Register<IHealthMonitoringAcquisitionReporter>(HealthMonitoring);
            MapsServices.Register<IHealthMonitoringEdsAcquisitionReporter>(HealthMonitoring);
            MapsServices.Register<IHealthMonitoringStageReporter>(HealthMonitoring);
            MapsServices.Register<IHealthMonitoringJobStatusReporter>(HealthMonitoring);
            MapsServices.Register<IRevulyticsService>(RevulyticsService);
            MapsServices.Register<IPerformanceLoggingService>(PerformanceLoggingService);
            MapsServices.Register<IAcquisitionJobDirector>(AcquisitionJobDirector);
            MapsServices.Register<IJobDirector>(AcquisitionJobDirector);
            MapsServices.Register<IProcessingJobDirector>(ProcessingJobDirector);
            return this;
        }
    }
}
