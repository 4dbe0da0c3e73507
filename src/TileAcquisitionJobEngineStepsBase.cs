using Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Interfaces.Services.NotificationsService;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager;

/// <summary>
/// Base class for the automated tile acquisition engine steps.
/// </summary>
public abstract class TileAcquisitionJobEngineStepsBase
{
    protected readonly IPluginDescriptor pluginDescriptor;
    protected readonly ILayersManagerService layersManagerService;
    protected readonly IMicroscope microscope;
    protected readonly ITemTileLayerManager temTileLayerManager;
    protected readonly IFocusCalculator interpolatedFocusCalculator;
    protected readonly INotificationsService notificationsService;

    /// <summary>
    /// Instrument mode the engine is compatible with.
    /// </summary>
    protected InstrumentMode instrumentMode;

    /// <summary>
    /// <see cref="INotificationPipeline"/> that can be used to send notifications.
    /// </summary>
    protected INotificationPipeline? notificationPipeline;

    /// <summary>
    /// Create a new instance of the Tile Acquisition Job Engine steps.
    /// </summary>
    protected TileAcquisitionJobEngineStepsBase(ILayersManagerService layersManagerService, IMicroscope microscope,
        IPluginDescriptor pluginDescriptor, ITemTileLayerManager temTileLayerManager,
        IFocusCalculator interpolatedFocusCalculator, INotificationsService notificationsService)
    {
        this.pluginDescriptor = pluginDescriptor;
        this.layersManagerService = layersManagerService;
        this.microscope = microscope;
        this.temTileLayerManager = temTileLayerManager;
        this.interpolatedFocusCalculator = interpolatedFocusCalculator;
        this.notificationsService = notificationsService;

        // The default mode, so an engine that never sets a mode reports Unknown from
        // GetCompatibleInstrumentMode.
        instrumentMode = InstrumentMode.Unknown;
    }

    /// <summary>
    /// Returns the instrument mode the engine is compatible with, e.g. to filter out tile layers thats depend on a
    /// certain instrument mode.
    /// </summary>
    public InstrumentMode GetCompatibleInstrumentMode() => instrumentMode;

    /// <summary>
    /// Sets the notification pipeline.
    /// </summary>
    /// <param name="notificationPipeline">Notification Pipeline to be set</param>
    public void SetNotificationPipeline(INotificationPipeline notificationPipeline) =>
        this.notificationPipeline = notificationPipeline;
}
