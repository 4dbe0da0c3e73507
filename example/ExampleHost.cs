using System;
using System.IO;
using System.Linq;
using Maps.Plugins.Data;
using Maps.Plugins.Interfaces;
using Maps.Common.Extensions;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Plugin.TEM.Manager.Helper;
using Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction;
using Rendario.Applications.Common.Omp.Base;
using Rendario.Applications.Common.Omp.Simulation;
using Maps.Common.Services;
using Maps.Plugins.Services.Layers.DataCache;
using Rendario.Applications.Common.Tasks;
using Rendario.Applications.Perseus.Plugin.TEM.Manager;
using Stubs.HostServices;

namespace Example
{
    /// <summary>
    /// The host's part: registers the stand-in host services in MapsServices, starts the plug-in
    /// through its start class and hands its job engines to the host's job directors; disposing it
    /// disconnects the plug-in from the microscope, which ends its watcher.
    /// </summary>
    public sealed class ExampleHost : IDisposable
    {
        public HostServiceSet Services { get; }
        public TemManagerPlugin Plugin { get; } = new TemManagerPlugin();
        public LayerDataCache<AcquisitionParametersTem> CacheTem { get; } = new LayerDataCache<AcquisitionParametersTem>();
        public LayerDataCache<AcquisitionParametersEftem> CacheEftem { get; } = new LayerDataCache<AcquisitionParametersEftem>();
        public LayerDataCache<AcquisitionParametersStem> CacheStem { get; } = new LayerDataCache<AcquisitionParametersStem>();

        /// <param name="instrument">What the simulated instrument has (gun type, STEM unit, energy filter): the plug-in
        /// reads it once when it connects, so it is set before the start; null for the default instrument.</param>
        public ExampleHost(string rootFolder, OmpConfigurationBase instrument = null)
        {
            OmpConfigurationBase.Installed = instrument ?? new OmpConfigurationBase();
            Directory.CreateDirectory(rootFolder);
            Services = new HostServiceSet(rootFolder).Register();
            MapsServices.Register<ILayerDataCache<AcquisitionParametersTem>>(CacheTem);
            MapsServices.Register<ILayerDataCache<AcquisitionParametersEftem>>(CacheEftem);
            MapsServices.Register<ILayerDataCache<AcquisitionParametersStem>>(CacheStem);
            MapsServices.Register(new TaskFactory());

            Plugin.Start();
            foreach (var engine in Plugin.JobEngines.Values)
            {
                Services.AcquisitionJobDirector.RegisterEngine(engine);
            }
            Services.ProcessingJobDirector.RegisterEngine(Plugin.IdpcProcessingJobEngine);
        }

        /// <summary>
        /// Puts the simulated microscope into the mode as the user at the microscope does (STEM
        /// button; for EFTEM the energy-filtered magnification series: the plug-in's Microscope
        /// reads EFTEM from instrument mode TEM with series Diffraction).
        /// </summary>
        public static void SetMicroscopeMode(InstrumentMode mode)
        {
            var instrument = SimulatedInstrument.Current;
            instrument.Mode = mode == InstrumentMode.Stem
                ? Rendario.Applications.Common.Omp.Interface.InstrumentMode.InstrumentModeStem
                : Rendario.Applications.Common.Omp.Interface.InstrumentMode.InstrumentModeTem;
            if (mode != InstrumentMode.Stem)
            {
                instrument.Column.Optics.Projection.MagnificationSeries = mode == InstrumentMode.Eftem
                    ? Rendario.Applications.Common.Omp.Interface.MagnificationSeries.Diffraction
                    : Rendario.Applications.Common.Omp.Interface.MagnificationSeries.Imaging;
            }
        }

        /// <summary>The plug-in's factory template for a mode, as the host asks for it.</summary>
        public ITileSetTemplate FactoryTemplate(InstrumentMode mode) =>
            Plugin.TemplateManager.CreateFactoryTemplates(InstrumentModeConverter.InstrumentModeToString(mode),
                id => new TileSetTemplate(Plugin.MicroscopeManager.PluginGuid, "Factory", isFactory: true, guid: id)).Single();

        /// <summary>The mode's factory template with the smallest image the camera or scan offers (the microscope must be in the mode).</summary>
        public ITileSetTemplate SmallTemplate(InstrumentMode mode)
        {
            var template = FactoryTemplate(mode);
            ((ITemAcquisitionParameters)template.PluginParametersObject).Resolution = Plugin.MicroscopeManager.GetAvailableResolutions()
                .OrderBy(r => r.Width * r.Height).First();
            return template;
        }

        public void Dispose() => Plugin.MicroscopeManager.Disconnect();

        /// <summary>Waits until the condition holds or the time is up (the plug-in follows the microscope on its own loop); tells whether it held.</summary>
        public static bool WaitFor(Func<bool> condition, int timeoutMs)
        {
            var watch = System.Diagnostics.Stopwatch.StartNew();
            while (!condition() && watch.ElapsedMilliseconds < timeoutMs)
            {
                System.Threading.Thread.Sleep(20);
            }
            return condition();
        }

        /// <summary>
        /// Creates a tile layer as the host does when the user draws one: a new layer of the
        /// plug-in with the template's overlap, resized and placed at the stage position given
        /// (metres), initialised by TemTileLayerManager from the mode's template, then added to the project.
        /// </summary>
        public TileLayer CreateTileLayer(InstrumentMode mode, uint rows, uint columns, double x, double y, ITileSetTemplate template = null)
        {
            var layer = new TileLayer(Plugin.MicroscopeManager.PluginGuid, mode + " tile set");
            template = template ?? FactoryTemplate(mode);
            // The host takes the grid's overlap from the template's tile layer.
            layer.HorizontalOverlap = template.TileLayer.HorizontalOverlap;
            layer.VerticalOverlap = template.TileLayer.VerticalOverlap;
            // The grid is drawn (size and place) before the plug-in initialises it: OnCreateNewTileLayer
            // sizes the tiles and then dequeues the tiles lying outside the stage limits.
            layer.Resize(rows, columns);
            layer.Origin = new Position(Length.FromMeters(x), Length.FromMeters(y)).ToPluginType();
            if (!Plugin.TileLayerManager.OnCreateNewTileLayer(layer, template))
            {
                throw new InvalidOperationException("The plug-in refused to create the tile layer.");
            }
            Services.LayersManagerService.AddLayer(layer);
            return layer;
        }
    }
}
