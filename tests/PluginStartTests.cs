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
    }
}
