/*
 * Checks that starting the host connects the microscope, makes one acquisition engine per mode and
 * registers them with the host's acquisition director, registers the iDPC engine as the only
 * processing engine, and serves a new TEM layer.
 */
using System.Linq;
using Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction;
using Xunit;

namespace Tests
{
    public class PluginStartTests
    {
        [Fact]
        public void StartConnectsMakesAJobEnginePerModeAndServesItsLayers()
        {
            var host = TestHost.Start();

            Assert.True(host.Plugin.Microscope.IsConnected);
            Assert.Equal(new[] { InstrumentMode.Eftem, InstrumentMode.Stem, InstrumentMode.Tem }, host.Plugin.JobEngines.Keys.OrderBy(m => m).ToArray());
            Assert.Equal(host.Plugin.JobEngines.Values, host.Services.AcquisitionJobDirector.Engines);
            Assert.Same(host.Plugin.IdpcProcessingJobEngine, host.Services.ProcessingJobDirector.Engines.Single());
            Assert.True(host.Plugin.TileLayerManager.CanServe(host.CreateTileLayer(InstrumentMode.Tem, 1, 1, 0, 0)));
        }
    }
}
