using System;
using System.IO;
using Example;
using Rendario.Applications.Common.Omp.Base;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Starts the plug-in through its start class, with the example's stand-in host, in a new folder;
    /// the previous test's host is ended first (disconnected from its microscope, which stops its watcher).
    /// </summary>
    public static class TestHost
    {
        private static ExampleHost last;

        public static ExampleHost Start(OmpConfigurationBase instrument = null)
        {
            last?.Dispose();
            return last = new ExampleHost(Path.Combine(Path.GetTempPath(), "tem-tests", Guid.NewGuid().ToString("N")), instrument);
        }
    }
}
