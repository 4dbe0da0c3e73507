using System;
using System.IO;
using Example;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>Starts the plug-in through its start class, with the example's stand-in host, in a new folder.</summary>
    public static class TestHost
    {
        public static ExampleHost Start() =>
            new ExampleHost(Path.Combine(Path.GetTempPath(), "tem-tests", Guid.NewGuid().ToString("N")));
    }
}
