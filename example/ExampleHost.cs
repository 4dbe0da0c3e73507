using System;
using System.IO;
using Maps.Common.Services;
using Maps.Plugins.Services.Layers.DataCache;
using Rendario.Applications.Common.Tasks;
using Rendario.Applications.Perseus.Plugin.TEM.Manager;
using Stubs.HostServices;

namespace Example
{
    /// <summary>
    /// The host's part: registers the stand-in host services in MapsServices, starts the plug-in
    /// through its start class and hands its job engines to the host's job directors.
    /// </summary>
    public sealed class ExampleHost
    {
        public HostServiceSet Services { get; }
        public TemManagerPlugin Plugin { get; } = new TemManagerPlugin();
        public LayerDataCache<AcquisitionParametersTem> CacheTem { get; } = new LayerDataCache<AcquisitionParametersTem>();
        public LayerDataCache<AcquisitionParametersEftem> CacheEftem { get; } = new LayerDataCache<AcquisitionParametersEftem>();
        public LayerDataCache<AcquisitionParametersStem> CacheStem { get; } = new LayerDataCache<AcquisitionParametersStem>();

        public ExampleHost(string rootFolder)
        {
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
    }
}
