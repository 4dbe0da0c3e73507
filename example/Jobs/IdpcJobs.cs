using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Maps.Plugins.Data;
using Maps.Plugins.Interfaces;
using Rendario.Applications.Perseus.Plugin.TEM.Manager;
using Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction;
using Maps.Common.PerseusBase;
using Maps.Common.Utils;
using Rendario.Imaging;

namespace Example
{
    /// <summary>
    /// iDPC processing: a STEM tile set with the DF-S segment channels is
    /// processed by IdpcProcessingService / IdpcProcessingJobEngine / DpcFilter into a new "iDPC"
    /// channel.
    /// </summary>
    public static class IdpcJobs
    {
        public static void Register(IDictionary<string, Action<ExampleHost, string[]>> jobs)
        {
            // idpc [rows] [columns] [resolution] [dwell µs] [again]: a DPC tile set acquired by the
            // plug-in's acquisition job, then iDPC processing; with "again" the user queues it once
            // more on the acquired layer (QueueIdpcProcessing).
            jobs["idpc"] = (host, args) =>
            {
                uint rows = args.Length > 0 ? uint.Parse(args[0]) : 1;
                uint columns = args.Length > 1 ? uint.Parse(args[1]) : 2;
                int resolution = args.Length > 2 ? int.Parse(args[2]) : 256;
                double dwell = args.Length > 3 && args[3] != "again" ? double.Parse(args[3], CultureInfo.InvariantCulture) * 1e-6 : 100e-6;

                var layer = CreateStemLayer(host, rows, columns, resolution, dpc: true, dwell);
                // The acquisition job; its completion queues the iDPC job (JobCompleted).
                AcquireThroughPlugin(host, layer);

                var parameters = host.CacheStem.GetParameters(layer);
                Console.WriteLine($"Tile set '{layer.DisplayName}': {layer.Rows} x {layer.Columns}, {parameters.Resolution}, dwell {parameters.DwellTime * 1e6:0.#} µs, DPC {parameters.IsDpcModeEnabled}, {layer.CountAcquiredTiles()} tiles acquired, channels {ChannelList(layer)}");
                Console.WriteLine($"Processing queue: {string.Join(", ", host.Services.ProcessingJobDirector.QueuedJobs.Select(j => j.DisplayName))}");
                var result = RunProcessing(host, layer);
                Print(result);
                if (args.Contains("again"))
                {
                    host.Plugin.IdpcProcessingService.QueueIdpcProcessing(layer);
                    Console.WriteLine($"Queued again (QueueIdpcProcessing): {string.Join(", ", host.Services.ProcessingJobDirector.QueuedJobs.Select(j => $"{j.DisplayName} ({j.JobState})"))}");
                    var again = RunProcessing(host, layer);
                    Console.WriteLine($"Processed again: {(again.Error ?? "no error")}; channels {ChannelList(layer)}; the same {again.Files.Count} files: {again.Files.SequenceEqual(result.Files)}; mean {again.Mean:0.0}");
                }
            };

            // idpc-refused: STEM tile sets without the DF segment channels.
            jobs["idpc-refused"] = (host, args) =>
            {
                var layer = CreateStemLayer(host, 1, 1, 256, dpc: false);
                AcquireThroughPlugin(host, layer);
                Console.WriteLine($"Tile set '{layer.DisplayName}' (DPC off): {layer.CountAcquiredTiles()} tiles acquired, channels {ChannelList(layer)}; iDPC jobs queued on its completion: {host.Services.ProcessingJobDirector.QueuedJobs.Count()}; can process iDPC: {host.Plugin.IdpcProcessingService.CanProcessIdpc(layer)}");
                try
                {
                    host.Plugin.IdpcProcessingService.QueueIdpcProcessing(layer);
                    Console.WriteLine("Queued (unexpected).");
                }
                catch (InvalidOperationException e)
                {
                    Console.WriteLine($"Refused: {e.Message}");
                }

                // DPC switched on after HAADF-only tiles were taken: queued, but the engine fails.
                host.CacheStem.GetParameters(layer).IsDpcModeEnabled = true;
                host.Plugin.IdpcProcessingService.QueueIdpcProcessing(layer);
                var result = RunProcessing(host, layer);
                Console.WriteLine($"With DPC switched on afterwards: {(result.Error == null ? "processed (unexpected)" : "failed: " + result.Error)}");
            };
        }

        /// <summary>What the processing run left behind.</summary>
        public sealed class IdpcResult
        {
            public ITileLayer Layer;
            public int ChannelIndex = -1;
            public string Error;
            public List<string> Files = new List<string>();
            public double Min, Max, Mean, StdDev;
            public bool HasNaN;

            /// <summary>
            /// The smaller of the correlations of DF-A - DF-C with the HAADF image's x gradient and
            /// of DF-B - DF-D with its y gradient (4 x 4 pixel blocks): high when the segment
            /// channels hold the segments their names say (A towards +x, B towards +y of the scan).
            /// </summary>
            public double SegmentAxesCorrelation;

            /// <summary>Correlation of the iDPC image with the magnitude of the HAADF image's gradient (the specimen's mass-thickness gradient), on 4 x 4 pixel blocks.</summary>
            public double GradientCorrelation;
        }

        /// <summary>
        /// A STEM tile set on the simulated microscope, switched into STEM mode as the operator
        /// does; DPC switched on (or off) through the plug-in's tile-set model, as the user does
        /// in the tile-set panel, with the resolution (one the microscope offers) and dwell time (s) given.
        /// </summary>
        public static TileLayer CreateStemLayer(ExampleHost host, uint rows, uint columns, int resolution, bool dpc, double? dwellTime = null)
        {
            ExampleHost.SetMicroscopeMode(InstrumentMode.Stem);
            var layer = host.CreateTileLayer(InstrumentMode.Stem, rows, columns, 0, 0);
            var parameters = host.CacheStem.GetParameters(layer);
            var microscope = host.Plugin.Microscope;
            var model = new TileSetModelStem(parameters, new DigitalCorrectionModel(layer, parameters), microscope.AcquisitionStem,
                microscope.Stage, microscope.FovModel, new InstrumentConfigurationModel(microscope), layer);
            model.ScanResolution = model.AvailableResolutions.First(r => r.Width == resolution);
            if (dwellTime.HasValue)
            {
                model.DwellTime = dwellTime;
            }

            model.IsDpcModeEnabled = dpc;
            return layer;
        }

        /// <summary>Runs the acquisition job of the layer through the host's acquisition director.</summary>
        public static void AcquireThroughPlugin(ExampleHost host, TileLayer layer)
        {
            var job = host.Plugin.JobCreator.CreateJobForTileLayer(layer);
            host.Services.AcquisitionJobDirector.QueueJob(job);
            host.Services.AcquisitionJobDirector.Start();
        }

        /// <summary>
        /// Runs the processing director (it pumps this thread's Dispatcher, to which the engine
        /// posts its events) and reads back the iDPC tiles the engine saved.
        /// </summary>
        public static IdpcResult RunProcessing(ExampleHost host, ITileLayer layer)
        {
            var director = host.Services.ProcessingJobDirector;
            var engine = host.Plugin.IdpcProcessingJobEngine;
            var result = new IdpcResult { Layer = layer };
            EventHandler<JobErrorEventArgs> onError = (s, e) =>
                result.Error = e.Exception.Message + (e.Exception.InnerException == null ? string.Empty : " (" + e.Exception.InnerException.Message + ")");
            engine.Error += onError;
            try
            {
                director.Start();
            }
            finally
            {
                engine.Error -= onError;
            }

            var channel = layer.ChannelDefinitions.FirstOrDefault(c => c.DisplayName == "iDPC");
            if (channel == null)
            {
                return result;
            }

            result.ChannelIndex = layer.ChannelDefinitions.IndexOf(channel);
            var tileLayer = layer.GetTileLayerForAdapter();
            var folder = host.Services.ProjectService.CurrentProject.FileSystemLocation;
            var values = new List<double>();
            var blocks = new List<double>();
            var gradientBlocks = new List<double>();
            int haadf = IndexOf(layer, "HAADF");
            var segments = new[] { "DF-A", "DF-B", "DF-C", "DF-D" }.Select(n => IndexOf(layer, n)).ToArray();
            var acBlocks = new List<double>();
            var bdBlocks = new List<double>();
            var gxBlocks = new List<double>();
            var gyBlocks = new List<double>();
            foreach (var tile in tileLayer.Tiles)
            {
                var name = tile.GetImageFilename(result.ChannelIndex, layer.DisplayPlaneIndex, 0);
                if (string.IsNullOrEmpty(name))
                {
                    continue;
                }

                var file = tileLayer.GetFullTileName(folder, name);
                result.Files.Add(file);
                var image = ImageFileHelper.LoadRawImage(file);
                values.AddRange(Pixels(image));
                if (haadf >= 0)
                {
                    // Compared on 4 x 4 pixel blocks, so that the shot noise of single pixels does not hide the pattern.
                    int w = image.Descriptor.Width, h = image.Descriptor.Height;
                    Func<int, double[]> load = index => Pixels(ImageFileHelper.LoadRawImage(tileLayer.GetFullTileName(folder, tile.GetImageFilename(index, layer.DisplayPlaneIndex, 0))));
                    Gradient(load(haadf), w, h, out var gx, out var gy);
                    blocks.AddRange(BlockMeans(Pixels(image), w, h, 4));
                    gradientBlocks.AddRange(BlockMeans(gx.Zip(gy, (x, y) => Math.Sqrt(x * x + y * y)).ToArray(), w, h, 4));
                    if (segments.All(i => i >= 0))
                    {
                        var a = load(segments[0]);
                        var b = load(segments[1]);
                        var c = load(segments[2]);
                        var d = load(segments[3]);
                        acBlocks.AddRange(BlockMeans(a.Zip(c, (x, y) => x - y).ToArray(), w, h, 4));
                        bdBlocks.AddRange(BlockMeans(b.Zip(d, (x, y) => x - y).ToArray(), w, h, 4));
                        gxBlocks.AddRange(BlockMeans(gx, w, h, 4));
                        gyBlocks.AddRange(BlockMeans(gy, w, h, 4));
                    }
                }
            }

            if (values.Count > 0)
            {
                result.HasNaN = values.Any(double.IsNaN);
                result.Min = values.Min();
                result.Max = values.Max();
                result.Mean = values.Average();
                result.StdDev = Math.Sqrt(values.Sum(v => (v - result.Mean) * (v - result.Mean)) / values.Count);
                result.GradientCorrelation = blocks.Count > 0 ? Correlation(blocks, gradientBlocks) : double.NaN;
                result.SegmentAxesCorrelation = acBlocks.Count > 0 ? Math.Min(Correlation(acBlocks, gxBlocks), Correlation(bdBlocks, gyBlocks)) : double.NaN;
            }

            return result;
        }

        public static void Print(IdpcResult result)
        {
            if (result.Error != null)
            {
                Console.WriteLine($"iDPC processing failed: {result.Error}");
            }

            if (result.ChannelIndex < 0)
            {
                Console.WriteLine("No iDPC channel.");
                return;
            }

            Console.WriteLine($"New channel: '{result.Layer.ChannelDefinitions[result.ChannelIndex].DisplayName}' at index {result.ChannelIndex}; channels now {ChannelList(result.Layer)}");
            Console.WriteLine($"iDPC tile files ({result.Files.Count}):");
            foreach (var file in result.Files)
            {
                Console.WriteLine("  " + file);
            }

            Console.WriteLine($"iDPC image: min {result.Min:0}, max {result.Max:0}, mean {result.Mean:0.0}, std dev {result.StdDev:0.0}, NaN {(result.HasNaN ? "yes" : "none")}");
            Console.WriteLine($"Correlation with the HAADF image's gradient magnitude (the specimen's mass-thickness gradient), on 4 x 4 pixel blocks: {result.GradientCorrelation:0.00}");
            Console.WriteLine($"Segment channels: DF-A - DF-C follows the x gradient, DF-B - DF-D the y gradient, correlation at least {result.SegmentAxesCorrelation:0.00}");
            bool sensible = !result.HasNaN && result.Max > result.Min && result.GradientCorrelation > 0.3;
            Console.WriteLine($"Sensible (not constant, no NaN, follows the specimen's gradient): {(sensible ? "yes" : "NO")}");
        }

        private static string ChannelList(ITileLayer layer) => string.Join(", ", layer.ChannelDefinitions.Select(c => c.DisplayName ?? "(unnamed)"));

        private static int IndexOf(ITileLayer layer, string channelName)
        {
            var channel = layer.ChannelDefinitions.FirstOrDefault(c => c.DisplayName == channelName);
            return channel == null ? -1 : layer.ChannelDefinitions.IndexOf(channel);
        }

        /// <summary>The pixels of a 16-bit image, row by row.</summary>
        private static double[] Pixels(RawImage image)
        {
            int w = image.Descriptor.Width, h = image.Descriptor.Height;
            var access = image.GetReadAccess<ushort>();
            var values = new double[w * h];
            for (int row = 0; row < h; row++)
            {
                for (int col = 0; col < w; col++)
                {
                    values[row * w + col] = access[row, col];
                }
            }

            return values;
        }

        /// <summary>Central-difference gradient of a w x h image along x (columns) and y (rows).</summary>
        private static void Gradient(double[] v, int w, int h, out double[] gx, out double[] gy)
        {
            gx = new double[w * h];
            gy = new double[w * h];
            for (int row = 0; row < h; row++)
            {
                for (int col = 0; col < w; col++)
                {
                    gx[row * w + col] = (v[row * w + Math.Min(w - 1, col + 1)] - v[row * w + Math.Max(0, col - 1)]) / 2;
                    gy[row * w + col] = (v[Math.Min(h - 1, row + 1) * w + col] - v[Math.Max(0, row - 1) * w + col]) / 2;
                }
            }
        }

        /// <summary>Means of the n x n pixel blocks of a w x h image (row by row; partial blocks left out).</summary>
        private static IEnumerable<double> BlockMeans(double[] v, int w, int h, int n)
        {
            for (int by = 0; by + n <= h; by += n)
            {
                for (int bx = 0; bx + n <= w; bx += n)
                {
                    double sum = 0;
                    for (int row = by; row < by + n; row++)
                    {
                        for (int col = bx; col < bx + n; col++)
                        {
                            sum += v[row * w + col];
                        }
                    }

                    yield return sum / (n * n);
                }
            }
        }

        private static double Correlation(IList<double> a, IList<double> b)
        {
            double ma = a.Average(), mb = b.Average(), sab = 0, saa = 0, sbb = 0;
            for (int i = 0; i < a.Count; i++)
            {
                sab += (a[i] - ma) * (b[i] - mb);
                saa += (a[i] - ma) * (a[i] - ma);
                sbb += (b[i] - mb) * (b[i] - mb);
            }

            return saa > 0 && sbb > 0 ? sab / Math.Sqrt(saa * sbb) : 0;
        }
    }
}
