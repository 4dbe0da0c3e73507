using System;
using System.Collections.Generic;

namespace Example
{
    public static class MicroscopeJobs
    {
        public static void Register(IDictionary<string, Action<ExampleHost, string[]>> jobs)
        {
            jobs["start"] = (host, args) =>
            {
                var plugin = host.Plugin;
                Console.WriteLine($"Microscope: {plugin.Microscope.MicroscopeModel}, connected {plugin.Microscope.IsConnected}, mode {plugin.Microscope.InstrumentMode}");
                Console.WriteLine($"Supported modes: {string.Join(", ", plugin.MicroscopeManager.GetSupportedModes())}; job engines: {plugin.JobEngines.Count}");
            };
        }
    }
}
