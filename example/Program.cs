using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Rendario.Applications.Common.Omp.Base;

namespace Example
{
    /// <summary>
    /// Runs one job of the plug-in: <c>mono Example.exe &lt;job&gt; [input…]</c>. The host's files go
    /// under the folder named by the environment variable EXAMPLE_ROOT (default: a new folder in
    /// the temporary folder).
    /// </summary>
    public static class Program
    {
        public static readonly Dictionary<string, Action<ExampleHost, string[]>> Jobs = new Dictionary<string, Action<ExampleHost, string[]>>();

        public static int Main(string[] args)
        {
            AcquisitionJobs.Register(Jobs);
            AutoFunctionJobs.Register(Jobs);
            MicroscopeJobs.Register(Jobs);
            TemplateJobs.Register(Jobs);
            CorrectionJobs.Register(Jobs);
            IdpcJobs.Register(Jobs);
            LayerJobs.Register(Jobs);
            GateJobs.Register(Jobs);
            EstimateJobs.Register(Jobs);
            if (args.Length == 0 || !Jobs.ContainsKey(args[0]))
            {
                Console.WriteLine("usage: Example.exe <job> [input...]; jobs: " + string.Join(", ", Jobs.Keys.OrderBy(k => k)));
                return 2;
            }

            var root = Environment.GetEnvironmentVariable("EXAMPLE_ROOT") ?? Path.Combine(Path.GetTempPath(), "tem-example-" + Guid.NewGuid().ToString("N"));
            // The gun type is read from the command line first: the plug-in reads it once, when it starts.
            var instrument = new OmpConfigurationBase { ColdFeg = !args.Skip(1).Contains("thermionic", StringComparer.OrdinalIgnoreCase) };
            var host = new ExampleHost(root, instrument);
            Console.WriteLine($"Plug-in started; host folder {host.Services.RootFolder}");
            Jobs[args[0]](host, args.Skip(1).ToArray());
            return 0;
        }
    }
}
