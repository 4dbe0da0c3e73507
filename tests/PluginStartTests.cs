using System.Linq;
using Rendario.Applications.Perseus.Plugin.TEM.Manager;
using Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction;
using Rendario.Applications.Perseus.Plugin.TEM.Manager.Properties;
using Xunit;

namespace Tests
{
    public class PluginStartTests
    {
        [Fact]
        public void ResourcesReadTheEmbeddedText()
        {
            Assert.Equal("Bit depth is required on the acquisition parameters.", Resources.Acquisition_BitDepthRequired);
        }

        [Fact]
        public void StartJoinsTheTopLevelClasses()
        {
            var host = TestHost.Start();

            Assert.True(host.Plugin.Microscope.IsConnected);
            Assert.Equal(host.Plugin.MicroscopeManager.GetSupportedModes().OrderBy(m => m), host.Plugin.JobEngines.Keys.OrderBy(m => m));
            var layer = host.CreateTileLayer(InstrumentMode.Tem, 2, 3, 0, 0);
            Assert.NotNull(host.CacheTem.GetParameters(layer));
            Assert.Same(layer, host.Services.LayersManagerService.FindLayer(layer.Guid));
        }

        [Fact]
        public void OnlineWithoutSimulationConnectsThroughOneOmp()
        {
            var configuration = TemConfiguration.Current;
            configuration.Online = true;
            configuration.UseMicroscopeSimulation = false;
            try
            {
                var host = TestHost.Start();

                Assert.IsType<OneOmpMicroscopeConnection>(host.Plugin.Connection);
                Assert.True(host.Plugin.Microscope.IsConnected);
                Assert.True(host.Plugin.Connection.IsRunning);
            }
            finally
            {
                configuration.Online = false;
                configuration.UseMicroscopeSimulation = true;
            }
        }
    }
}
