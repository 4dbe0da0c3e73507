using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Maps.Plugins.Data;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Services.AnalyticsService;
using Rendario.Applications.Common.Omp.Simulation;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Plugin.TEM.Manager;
using Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction;

namespace Example
{
    /// <summary>
    /// Acquisition jobs: a TEM, EFTEM or STEM tile set acquired through the plug-in's job creator
    /// (TemTileLayerJobCreator) and job engine (TemAcquisitionJobEngine), run by the host's
    /// acquisition director; stopping a running acquisition; a mistake the plug-in reports.
    /// </summary>
    public static class AcquisitionJobs
    {
        public static void Register(IDictionary<string, Action<ExampleHost, string[]>> jobs)
        {
            // acquire-tem <rows> <columns> <x µm> <y µm>
            jobs["acquire-tem"] = (host, args) => Print(host, Acquire(host, InstrumentMode.Tem, args, new AcquisitionOptions { CloseValves = true }));

            // acquire-eftem <rows> <columns> <x µm> <y µm> [slit width eV, or "none" for no slit]
            jobs["acquire-eftem"] = (host, args) =>
            {
                var options = new AcquisitionOptions();
                if (args.Length > 4)
                {
                    options.SlitWidth = args[4].Equals("none", StringComparison.OrdinalIgnoreCase)
                        ? (double?)null
                        : double.Parse(args[4], CultureInfo.InvariantCulture);
                }

                Print(host, Acquire(host, InstrumentMode.Eftem, args, options));
            };

            // acquire-stem <rows> <columns> <x µm> <y µm> [detector,detector...] [dpc] [eds]
            jobs["acquire-stem"] = (host, args) =>
            {
                var options = new AcquisitionOptions();
                foreach (var arg in args.Skip(4))
                {
                    if (arg.Equals("dpc", StringComparison.OrdinalIgnoreCase)) options.Dpc = true;
                    else if (arg.Equals("eds", StringComparison.OrdinalIgnoreCase)) options.Eds = true;
                    else options.Detectors = arg.Split(',');
                }

                Print(host, Acquire(host, InstrumentMode.Stem, args, options));
            };

            // acquire-stop <rows> <columns> <x µm> <y µm> <tiles to acquire before stopping>
            jobs["acquire-stop"] = (host, args) =>
            {
                var options = new AcquisitionOptions { StopAfterTiles = args.Length > 4 ? int.Parse(args[4], CultureInfo.InvariantCulture) : 1 };
                Print(host, Acquire(host, InstrumentMode.Tem, args, options));
            };

            // acquire-mistake <wrong-mode|focus-points|outside-stage>
            jobs["acquire-mistake"] = (host, args) => Mistake(host, args.Length > 0 ? args[0] : "wrong-mode");
        }

        /// <summary>What the layer asks for beyond the factory template.</summary>
        public sealed class AcquisitionOptions
        {
            /// <summary>EFTEM: the slit width (eV) to insert, or null for no slit.</summary>
            public double? SlitWidth = 10;

            /// <summary>STEM: the detectors selected (null: the template's).</summary>
            public string[] Detectors;

            /// <summary>STEM: DPC mode on the selected multi-segment detector.</summary>
            public bool Dpc;

            /// <summary>STEM: EDS (analytics) acquisition enabled on the layer.</summary>
            public bool Eds;

            /// <summary>Close the column valves before the job.</summary>
            public bool CloseValves;

            /// <summary>Stop the acquisition (as the user's Stop button) once this many tiles are saved.</summary>
            public int? StopAfterTiles;
        }

        /// <summary>One tile as the job took it.</summary>
        public sealed class TileRecord
        {
            public int Row;
            public int Column;
            public double X;
            public double Y;
            public double Focus;
            public bool BeamBlankedBefore;
            public bool? SlitInserted;
        }

        /// <summary>What one acquisition run gave.</summary>
        public sealed class AcquisitionResult
        {
            public TileLayer Layer;
            public ITemAcquisitionParameters Parameters;
            public IAcquisitionJob Job;
            public TemAcquisitionJobEngine Engine;
            public readonly List<TileRecord> Tiles = new List<TileRecord>();
            public readonly List<string> EngineStates = new List<string>();
            public uint SpotSizeBefore;
            public uint SpotSizeAfter;
            public bool? SlitInsertedBefore;
            public bool? SlitInsertedAfter;
            public double? SlitWidthAfter;
            public bool BeamBlankedAfter;
            public IReadOnlyList<string> DirectorLog;
        }

        /// <summary>
        /// Creates a layer of rows x columns at (x, y) µm from the mode's factory template, with the
        /// smallest image the camera or scan offers, another spot size than the microscope's (so
        /// the first tile's set-up sets the optics and normalises) and, for TEM/EFTEM, focus
        /// interpolated from three focus points; makes its job through the plug-in's job creator,
        /// queues it and runs the acquisition director.
        /// </summary>
        public static AcquisitionResult Acquire(ExampleHost host, InstrumentMode mode, string[] args, AcquisitionOptions options)
        {
            uint rows = args.Length > 0 ? uint.Parse(args[0], CultureInfo.InvariantCulture) : 2;
            uint columns = args.Length > 1 ? uint.Parse(args[1], CultureInfo.InvariantCulture) : 2;
            double x = args.Length > 2 ? double.Parse(args[2], CultureInfo.InvariantCulture) * 1e-6 : 0;
            double y = args.Length > 3 ? double.Parse(args[3], CultureInfo.InvariantCulture) * 1e-6 : 0;

            ExampleHost.SetMicroscopeMode(mode);
            var microscope = host.Plugin.Microscope;
            var result = new AcquisitionResult { Engine = host.Plugin.JobEngines[mode] };

            var template = host.SmallTemplate(mode);
            var templateParameters = (ITemAcquisitionParameters)template.PluginParametersObject;
            result.SpotSizeBefore = CurrentSpotSize(host, mode);
            // The next smaller probe (larger index) when there is one.
            templateParameters.SpotSize = AvailableSpotSizes(host, mode).Where(size => size != result.SpotSizeBefore)
                .OrderBy(size => size > result.SpotSizeBefore ? 0 : 1).ThenBy(size => Math.Abs((int)size - (int)result.SpotSizeBefore)).First();
            if (mode != InstrumentMode.Stem)
            {
                var temEftem = (IAcquisitionParametersTemEftem)templateParameters;
                temEftem.ExposureTime = 0.2;
                temEftem.FocusMethod = FocusMethod.Interpolated;
                temEftem.FocusPoints = new List<FocusPoint>
                {
                    FocusPointAt(0, x - 10e-6, y - 10e-6, x, y),
                    FocusPointAt(1, x + 10e-6, y - 10e-6, x, y),
                    FocusPointAt(2, x - 10e-6, y + 10e-6, x, y),
                };
            }

            if (templateParameters is AcquisitionParametersEftem eftem)
            {
                eftem.UseEnergyFilterSlit = options.SlitWidth.HasValue;
                eftem.EnergyFilterSlitWidth = options.SlitWidth;
                // The slit as the user left it: out when the layer wants it, in when it does not.
                var filter = SimulatedInstrument.Current.Column.Optics.Energyfilter;
                if (options.SlitWidth.HasValue && filter.IsSlitInserted) filter.RetractSlit();
                if (!options.SlitWidth.HasValue && !filter.IsSlitInserted) filter.InsertSlit();
                result.SlitInsertedBefore = filter.IsSlitInserted;
            }

            var layer = host.CreateTileLayer(mode, rows, columns, x, y, template);
            result.Layer = layer;
            result.Parameters = host.Plugin.TileLayerManager.GetTileLayerParameters(layer);
            if (result.Parameters is AcquisitionParametersStem stem)
            {
                // The user's choices on the layer: detectors, DPC, EDS.
                if (options.Detectors != null)
                {
                    // As the layer's detector list does: the first is the default detector, the
                    // others are ticked.
                    stem.DefaultStemDetectorName = options.Detectors[0];
                    foreach (var detector in stem.StemDetectorParameters)
                    {
                        detector.Value.IsSelected = options.Detectors.Contains(detector.Key);
                    }
                }

                stem.IsDpcModeEnabled = options.Dpc;
                stem.EdsAcquisitionEnabled = options.Eds;
                if (layer.IsAnalyticsAvailable())
                {
                    layer.GetAnalyticsDataset().IsAcquisitionEnabled = options.Eds;
                }
            }

            result.Job = host.Plugin.JobCreator.CreateJobForTileLayer(layer);
            if (options.CloseValves)
            {
                // The user left the column valves closed: the engine's prerequisites say so and
                // offer to open them, which the director does.
                SimulatedInstrument.Current.Vacuum.CloseColumnValves();
            }

            // What the job does, seen from outside: the stage, focus, blanker and slit when each
            // tile's image is taken, and the engine's states.
            var engine = result.Engine;
            var director = host.Services.AcquisitionJobDirector;
            bool beamBlankedBeforeTile = false;
            EventHandler onActivity = (s, e) =>
            {
                string activity = engine.CurrentActivityDescription ?? string.Empty;
                if (activity.StartsWith("Preparing to acquire tile", StringComparison.Ordinal))
                {
                    beamBlankedBeforeTile = SimulatedInstrument.Current.Column.Optics.IsBeamBlanked();
                }

                var match = Regex.Match(activity, @"^Acquiring tile \[(\d+), (\d+)\]");
                if (!match.Success)
                {
                    return;
                }

                if (options.StopAfterTiles.HasValue && result.Tiles.Count >= options.StopAfterTiles.Value)
                {
                    // The user presses Stop while the next tile is being acquired.
                    director.Stop();
                    return;
                }

                var position = microscope.Stage.CurrentStagePosition;
                result.Tiles.Add(new TileRecord
                {
                    Row = int.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture) - 1,
                    Column = int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture) - 1,
                    X = position.X?.Meters ?? double.NaN,
                    Y = position.Y?.Meters ?? double.NaN,
                    Focus = CurrentFocus(host, mode),
                    BeamBlankedBefore = beamBlankedBeforeTile,
                    SlitInserted = microscope.IsEnergyFilterAvailable ? microscope.EnergyFilter.IsSlitInserted : (bool?)null,
                });
            };
            EventHandler onState = (s, e) => result.EngineStates.Add(engine.State.ToString());
            engine.CurrentActivityDescriptionChanged += onActivity;
            engine.StateChanged += onState;
            try
            {
                director.QueueJob(result.Job);
                director.Start();
            }
            finally
            {
                engine.CurrentActivityDescriptionChanged -= onActivity;
                engine.StateChanged -= onState;
            }

            result.SpotSizeAfter = CurrentSpotSize(host, mode);
            result.SlitInsertedAfter = microscope.IsEnergyFilterAvailable ? microscope.EnergyFilter.IsSlitInserted : (bool?)null;
            result.SlitWidthAfter = microscope.IsEnergyFilterAvailable ? microscope.EnergyFilter.SlitWidth : (double?)null;
            result.BeamBlankedAfter = SimulatedInstrument.Current.Column.Optics.IsBeamBlanked();
            result.DirectorLog = director.Log;
            return result;
        }

        /// <summary>
        /// A harmless mistake the plug-in checks for; prints the plug-in's own message.
        /// wrong-mode: an EFTEM tile set queued while the microscope is in TEM.
        /// focus-points: interpolated focus with two focus points.
        /// outside-stage: a tile set placed beyond the stage limits (its tile is dequeued; queued
        /// anyway, the stage move fails).
        /// </summary>
        public static string Mistake(ExampleHost host, string which)
        {
            string message;
            switch (which)
            {
                case "wrong-mode":
                {
                    ExampleHost.SetMicroscopeMode(InstrumentMode.Eftem);
                    var layer = host.CreateTileLayer(InstrumentMode.Eftem, 1, 1, 0, 0, host.SmallTemplate(InstrumentMode.Eftem));
                    ExampleHost.SetMicroscopeMode(InstrumentMode.Tem);
                    var job = host.Plugin.JobCreator.CreateJobForTileLayer(layer);
                    host.Services.AcquisitionJobDirector.QueueJob(job);
                    host.Services.AcquisitionJobDirector.Start();
                    message = job.ErrorMessage;
                    Console.WriteLine($"Job state: {job.JobState}; can be started: {job.CanBeStarted}");
                    break;
                }

                case "outside-stage":
                {
                    // The tile's centre is beyond the stage's travel: the plug-in dequeues it;
                    // the user queues it anyway.
                    var layer = host.CreateTileLayer(InstrumentMode.Tem, 1, 1, SimulatedInstrument.StageXyLimit + 5e-6, 0, host.SmallTemplate(InstrumentMode.Tem));
                    Console.WriteLine($"Queued tiles: {layer.Tiles.Count(t => t.Queued)} of {layer.Rows * layer.Columns}");
                    foreach (var tile in layer.Tiles) tile.Queued = true;
                    Console.WriteLine($"Queued tiles after the user queues them: {layer.Tiles.Count(t => t.Queued)} of {layer.Rows * layer.Columns}");
                    var job = host.Plugin.JobCreator.CreateJobForTileLayer(layer);
                    host.Services.AcquisitionJobDirector.QueueJob(job);
                    host.Services.AcquisitionJobDirector.Start();
                    message = job.ErrorMessage;
                    Console.WriteLine($"Job state: {job.JobState}; images: {host.Services.ImageDataService.StoredTiles.Count}");
                    break;
                }

                case "focus-points":
                {
                    // Interpolated focus asked for with two focus points only.
                    var template = host.SmallTemplate(InstrumentMode.Tem);
                    var parameters = (IAcquisitionParametersTemEftem)template.PluginParametersObject;
                    parameters.FocusMethod = FocusMethod.Interpolated;
                    parameters.FocusPoints = new List<FocusPoint> { FocusPointAt(0, -10e-6, 0, 0, 0), FocusPointAt(1, 10e-6, 0, 0, 0) };
                    var layer = host.CreateTileLayer(InstrumentMode.Tem, 1, 1, 0, 0, template);
                    var job = host.Plugin.JobCreator.CreateJobForTileLayer(layer);
                    host.Services.AcquisitionJobDirector.QueueJob(job);
                    host.Services.AcquisitionJobDirector.Start();
                    message = job.ErrorMessage;
                    Console.WriteLine($"Job state: {job.JobState}; images: {host.Services.ImageDataService.StoredTiles.Count}");
                    break;
                }

                default:
                    throw new ArgumentException("wrong-mode, focus-points or outside-stage: " + which);
            }

            Console.WriteLine("The plug-in says: " + message);
            return message;
        }

        private static uint CurrentSpotSize(ExampleHost host, InstrumentMode mode) =>
            mode == InstrumentMode.Stem ? host.Plugin.Microscope.AcquisitionStem.CurrentSpotSize
            : mode == InstrumentMode.Eftem ? host.Plugin.Microscope.AcquisitionEftem.CurrentSpotSize
            : host.Plugin.Microscope.AcquisitionTem.CurrentSpotSize;

        private static IEnumerable<uint> AvailableSpotSizes(ExampleHost host, InstrumentMode mode) =>
            mode == InstrumentMode.Stem ? host.Plugin.Microscope.AcquisitionStem.CurrentAvailableSpotSizes
            : mode == InstrumentMode.Eftem ? host.Plugin.Microscope.AcquisitionEftem.CurrentAvailableSpotSizes
            : host.Plugin.Microscope.AcquisitionTem.CurrentAvailableSpotSizes;

        private static double CurrentFocus(ExampleHost host, InstrumentMode mode) =>
            mode == InstrumentMode.Stem ? host.Plugin.Microscope.AcquisitionStem.CurrentObjectiveFocus
            : mode == InstrumentMode.Eftem ? host.Plugin.Microscope.AcquisitionEftem.CurrentFocus
            : host.Plugin.Microscope.AcquisitionTem.CurrentFocus;

        /// <summary>The focus plane the points sample: -1 µm at the layer's origin, +0.05 µm per µm in x, +0.02 µm per µm in y.</summary>
        public static double FocusPlane(double px, double py, double x, double y) => -1e-6 + 0.05 * (px - x) + 0.02 * (py - y);

        private static FocusPoint FocusPointAt(int index, double px, double py, double x, double y) =>
            new FocusPoint(index, new Position(Length.FromMeters(px), Length.FromMeters(py)), FocusPlane(px, py, x, y));

        private static void Print(ExampleHost host, AcquisitionResult result)
        {
            var layer = result.Layer;
            var p = result.Parameters;
            Console.WriteLine($"Job '{result.Job.DisplayName}': {result.Job.JobState}, progress {result.Job.Progress:0.00}{(result.Job.ErrorMessage == null ? string.Empty : ", error: " + result.Job.ErrorMessage)}");
            Console.WriteLine("Engine states: " + string.Join(" -> ", result.EngineStates));
            Console.WriteLine($"Column valves after the job: {SimulatedInstrument.Current.Vacuum.ColumnValvesState}");
            Console.WriteLine(FormattableString.Invariant(
                $"Layer {layer.Rows} x {layer.Columns}, origin ({layer.Origin.X.Value.Meters * 1e6:0.###}, {layer.Origin.Y.Value.Meters * 1e6:0.###}) µm, tile {layer.TilePixelWidth} x {layer.TilePixelHeight} px, {layer.TileHfw.Meters * 1e6:0.###} µm wide, overlap {layer.HorizontalOverlap * 100:0} %, scan rotation {layer.ScanRotation.Degrees:0.##}°"));
            Console.WriteLine($"Digital correction: {p.DigitalCorrectionEnabled}, tiling correction: {p.TilingCorrectionEnabled}, spot size {result.SpotSizeBefore} -> {result.SpotSizeAfter}");
            if (p is AcquisitionParametersEftem eftem)
            {
                Console.WriteLine($"Layer's slit: use {eftem.UseEnergyFilterSlit}, width {eftem.EnergyFilterSlitWidth} eV; filter's slit inserted before the job: {result.SlitInsertedBefore}, after: {result.SlitInsertedAfter}, width {result.SlitWidthAfter} eV");
            }

            if (p is AcquisitionParametersStem stem)
            {
                Console.WriteLine($"Detectors offered: {string.Join(", ", stem.StemDetectorParameters.Select(d => d.Key + (d.Value.IsMultiSegmentDetector ? " (segments " + string.Join(" ", d.Value.SegmentNames) + ")" : string.Empty)))}");
                Console.WriteLine($"Detectors selected: {string.Join(", ", stem.SelectedStemDetectors)}; DPC {stem.IsDpcModeEnabled}; EDS {stem.EdsAcquisitionEnabled}; beam blanked after the job: {result.BeamBlankedAfter}");
                Console.WriteLine("Channels: " + string.Join(", ", layer.ChannelDefinitions.Select((c, i) => $"{i}:{c.DisplayName ?? "(unnamed)"}")));
            }

            foreach (var t in result.Tiles)
            {
                Console.WriteLine(FormattableString.Invariant(
                    $"tile row {t.Row} column {t.Column} acquired at stage ({t.X * 1e6:0.###}, {t.Y * 1e6:0.###}) µm, focus {t.Focus * 1e6:0.####} µm, beam blanked before the tile: {t.BeamBlankedBefore}{(t.SlitInserted.HasValue ? ", slit in: " + t.SlitInserted : string.Empty)}"));
            }

            foreach (var stored in host.Services.ImageDataService.StoredTiles.Where(t => t.LayerGuid == layer.Guid))
            {
                Console.WriteLine($"image row {stored.Row} column {stored.Column} channel {stored.ChannelIndex}: {stored.FilePath}");
            }
        }
    }
}
