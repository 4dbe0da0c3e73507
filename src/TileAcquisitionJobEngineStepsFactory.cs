/*
 * Builds the acquisition-steps object that matches a microscope instrument mode. The factory holds
 * the shared services and hands them to the TEM, EFTEM or STEM implementation when Create is
 * called. The STEM steps also get the configuration, analytics and EDS health-reporting services,
 * which the other two modes do not take.
 */
using Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction;
using Maps.Plugins.Interfaces.Services;
using System;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services.AnalyticsService;
using Maps.Plugins.Interfaces.Services.NotificationsService;
using Rendario.Applications.Perseus.Plugin.TEM.HealthMonitoring;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    public class TileAcquisitionJobEngineStepsFactory
    {
        /// <summary>
        /// These fields are held only so that Create can pass them on. The factory itself never
        /// calls them.
        /// </summary>
        private readonly ILayersManagerService layersManagerService;
        private readonly IMicroscope microscope;
        private readonly IPluginDescriptor pluginDescriptor;
        private readonly ITemTileLayerManager temTileLayerManager;
        private readonly IFocusCalculator interpolatedFocusCalculator;
        private readonly IConfigurationProvider configurationProvider;
        private readonly IAnalyticsService analyticsService;
        private readonly INotificationsService notificationsService;
        private readonly IHealthMonitoringEdsAcquisitionReporter edsAcquisitionReporter;

        public TileAcquisitionJobEngineStepsFactory(
          ILayersManagerService layersManagerService,
          IMicroscope microscope,
          IPluginDescriptor pluginDescriptor,
          ITemTileLayerManager temTileLayerManager,
          IFocusCalculator interpolatedFocusCalculator,
          IConfigurationProvider configurationProvider,
          IAnalyticsService analyticsService,
          INotificationsService notificationsService,
          IHealthMonitoringEdsAcquisitionReporter edsAcquisitionReporter)
        {
            this.layersManagerService = layersManagerService;
            this.microscope = microscope;
            this.pluginDescriptor = pluginDescriptor;
            this.temTileLayerManager = temTileLayerManager;
            this.interpolatedFocusCalculator = interpolatedFocusCalculator;
            this.configurationProvider = configurationProvider;
            this.analyticsService = analyticsService;
            this.notificationsService = notificationsService;
            this.edsAcquisitionReporter = edsAcquisitionReporter;
        }

        /// <summary>
        /// Each call builds a new instance. EFTEM and TEM get the same six dependencies. STEM also
        /// needs the configuration provider, the analytics service and the EDS reporter. A new STEM
        /// instance also subscribes to the layers manager's TileLayerReset event in its
        /// constructor. Any mode other than these three throws an ArgumentException with no
        /// message.
        /// </summary>
        public ITemAcquisitionJobEngineSteps Create(InstrumentMode instrumentMode)
        {
            switch (instrumentMode)
            {
                case InstrumentMode.Eftem:
                    return new TileAcquisitionJobEngineStepsEftem(layersManagerService, microscope, 
                      pluginDescriptor, temTileLayerManager, interpolatedFocusCalculator, notificationsService);
                case InstrumentMode.Stem:
                    return new TileAcquisitionJobEngineStepsStem(layersManagerService, microscope, pluginDescriptor, 
                      temTileLayerManager, interpolatedFocusCalculator, configurationProvider, analyticsService, 
                      notificationsService, edsAcquisitionReporter);
                case InstrumentMode.Tem:
                    return new TileAcquisitionJobEngineStepsTem(layersManagerService, microscope, 
                      pluginDescriptor, temTileLayerManager, interpolatedFocusCalculator, notificationsService);
                default:
                    throw new ArgumentException();
            }
        }
    }
}
