/*
 * Registers console jobs that drive a tile-layer plug-in through an ExampleHost and print what the
 * plug-in answers. Each job reads its positional arguments through Arg, which falls back to a
 * default string. It then creates layers through the host and calls the plug-in's tile layer
 * manager, layer manager or metadata provider. Results go to the console through PrintLayer,
 * PrintChecks, PrintTiles and PrintMetadataState, and Describe turns a parameters object into one
 * line by reflection. Several steps change host state first, such as the microscope mode, the tile
 * queued state or the open project, so the order of calls inside each job matters.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Maps.Common.Extensions;
using Maps.Plugins.Data;
using Maps.Plugins.DataTypes;
using Maps.Plugins.Interfaces;
using Rendario.Applications.Common.Omp.Simulation;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Plugin.TEM.Manager;
using Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction;
using Rendario.Common.Metadata;
using MagnificationSeries = Rendario.Applications.Common.Omp.Interface.MagnificationSeries;

namespace Example
{
    /// <summary>
    /// Tile layers: create and initialise one (TemTileLayerManager.OnCreateNewTileLayer) and check it
    /// (CanBeAcquired, HasAcquisitionWarnings, GetLimits); layer metadata (TemMetadataProvider); layer
    /// operations (TemLayerManager, OnCopyGrid, OnImportGrid, OnSplitChannels, CanAlign, GetLimits) and
    /// tiles dequeued by the user or by the stage limits (HandleTilesDeQueuedByUser).
    /// </summary>
    public static class LayerJobs
    {
        /// <summary>
        /// Every parse and format uses this culture, so "1.5" reads as one and a half and prints
        /// with a dot on any machine locale.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// Adds four entries keyed by job name. The indexer replaces an existing entry with the
        /// same key. Each action receives the host and the arguments that follow the job name.
        /// </summary>
        public static void Register(IDictionary<string, Action<ExampleHost, string[]>> jobs)
        {
            // layer <Tem|Eftem|Stem> <rows> <columns> <x µm> <y µm>
            jobs["layer"] = (host, args) =>
            {
                // The name is matched case-insensitively, so "stem" selects Stem. An unknown name
                // makes Enum.Parse throw before anything is created.
                var mode = Arg(args, 0, "Tem", s => (InstrumentMode)Enum.Parse(typeof(InstrumentMode), s, true));
                // uint.Parse rejects a negative count such as "-1" with an exception, so rows and
                // columns are never negative.
                var rows = Arg(args, 1, "3", s => uint.Parse(s, Inv));
                var columns = Arg(args, 2, "3", s => uint.Parse(s, Inv));
                // Positions are typed in micrometres and converted to metres: "12.5" becomes
                // 1.25e-5.
                var x = Arg(args, 3, "0", s => double.Parse(s, Inv)) * 1e-6;
                var y = Arg(args, 4, "0", s => double.Parse(s, Inv)) * 1e-6;

                // The mode is set on the host before the layer is created, so creation happens
                // with the microscope already in the requested mode.
                ExampleHost.SetMicroscopeMode(mode);
                var layer = host.CreateTileLayer(mode, rows, columns, x, y);
                PrintLayer(host, layer);
                PrintChecks(host, layer);
            };

            // layer-metadata [Tem|Eftem|Stem]: grab an image, import it as an image layer, read, store and check its metadata
            jobs["layer-metadata"] = (host, args) =>
            {
                var mode = Arg(args, 0, "Tem", s => (InstrumentMode)Enum.Parse(typeof(InstrumentMode), s, true));
                RunMetadata(host, mode);
            };

            // layer-ops: areas and sites of interest, copy and import a grid, split channels, alignment and limits
            jobs["layer-ops"] = (host, args) => RunOperations(host);

            // layer-dequeue <rows> <columns> <x µm> <y µm> <row,column>...: the user dequeues tiles; the stage limits dequeue others
            jobs["layer-dequeue"] = (host, args) =>
            {
                // These defaults differ from the "layer" job: 3 rows by 4 columns at x = 893 um.
                var rows = Arg(args, 0, "3", s => uint.Parse(s, Inv));
                var columns = Arg(args, 1, "4", s => uint.Parse(s, Inv));
                var x = Arg(args, 2, "893", s => double.Parse(s, Inv)) * 1e-6;
                var y = Arg(args, 3, "0", s => double.Parse(s, Inv)) * 1e-6;
                // Every argument after the fourth must be "row,column". For example "1,2" gives
                // (1, 2); an argument without a comma throws when a[1] is read.
                var tiles = args.Skip(4).Select(a => a.Split(',')).Select(a => (int.Parse(a[0], Inv), int.Parse(a[1], Inv))).ToList();
                RunDequeue(host, rows, columns, x, y, tiles);
            };
        }

        /// <summary>
        /// A TEM layer reaching past the stage limit; the user dequeues tiles (HandleTilesDeQueuedByUser),
        /// the host re-evaluates the queued state, then the layer is moved back onto the stage.
        /// </summary>
        public static void RunDequeue(ExampleHost host, uint rows, uint columns, double x, double y, IList<(int row, int column)> userTiles)
        {
            // The layer is created, user tiles are unqueued and handed to the manager, then the
            // queued state is re-evaluated twice: once after the user change and once after moving
            // the origin.
            var manager = host.Plugin.TileLayerManager;
            var layers = host.Services.LayersManagerService;
            var layer = host.CreateTileLayer(InstrumentMode.Tem, rows, columns, x, y);
            var limits = host.Plugin.Microscope.Stage.StageLimits;
            // Prints the stage range, keep-away distance and X backlash, all converted from metres
            // to micrometres, so the tile maps that follow can be read against them.
            Console.WriteLine(string.Format(Inv, "Stage limits x {0:0.###}..{1:0.###} um, y {2:0.###}..{3:0.###} um; keep-away {4:0.###} um, backlash {5:0.###} um (correction {6})",
                limits.Min.X.Value.Meters * 1e6, limits.Max.X.Value.Meters * 1e6, limits.Min.Y.Value.Meters * 1e6, limits.Max.Y.Value.Meters * 1e6,
                host.Plugin.Microscope.Stage.KeepAwayDistance.Meters * 1e6, host.Plugin.MicroscopeManager.BacklashX().Meters * 1e6,
                TemConfiguration.Current.MicroscopeSettings.UseStageBacklashCorrection ? "on" : "off"));
            PrintTiles("Created", layer);

            foreach (var (row, column) in userTiles)
            {
                // Tiles is indexed [column, row], the reverse of the (row, column) tuples, so the
                // loop swaps them. The flags are cleared before the manager is told.
                layer.Tiles[column, row].Queued = false;
            }
            manager.HandleTilesDeQueuedByUser(userTiles.Select(t => (t.row, t.column)).ToList(), layer);
            // The host recomputes queued flags after the manager call, so the next map shows the
            // combined effect of the user and the stage limits.
            layers.InvalidateTilesQueuedState(layer);
            PrintTiles("User dequeued " + string.Join(" ", userTiles.Select(t => $"({t.row},{t.column})")), layer);

            // Moves the layer origin to (0, 0) and invalidates again, so the last map shows the
            // queued state at the new place.
            layer.Origin = new Position(Length.FromMeters(0), Length.FromMeters(0)).ToPluginType();
            layers.InvalidateTilesQueuedState(layer);
            PrintTiles("Moved to (0, 0) um", layer);
        }

        private static void PrintTiles(string title, TileLayer layer)
        {
            // CalcTilePosition takes (column, row). The header line gives the x of each column in
            // row 0, and each map line gives the y of column 0 of that row.
            var calculator = new RotatedTilePositionCalculator(layer);
            Console.WriteLine($"{title}: {layer.CountTiles()} of {layer.Rows * layer.Columns} tiles queued (Q queued, - dequeued; x of each column in um)");
            // For a 3 x 4 layer this prints four x values, then three lines of four Q or -
            // characters each.
            Console.WriteLine("  " + string.Join(" ", Enumerable.Range(0, (int)layer.Columns).Select(c =>
                (calculator.CalcTilePosition(c, 0).X.Value.Meters * 1e6).ToString("0.0", Inv))));
            for (var row = 0; row < layer.Rows; row++)
            {
                var y = calculator.CalcTilePosition(0, row).Y.Value.Meters * 1e6;
                Console.WriteLine("  " + new string(Enumerable.Range(0, (int)layer.Columns).Select(c => layer.Tiles[c, row].Queued ? 'Q' : '-').ToArray()) +
                                  "  y " + y.ToString("0.0", Inv));
            }
        }

        /// <summary>The layers RunOperations made and what the plug-in answered for them.</summary>
        public sealed class OperationsResult
        {
            /// <summary>
            /// Filled in the order RunOperations runs. Split holds one target layer per STEM
            /// channel.
            /// </summary>
            public TileLayer Tem, Copy, Imported, Stem;
            public ITileLayer[] Split;
            public bool ForeignCopied, ForeignImported;
            public ITileLayerLimits Limits;
            /// <summary>
            /// Counts RowsLimitsChanged events raised after the handler is attached, which is just
            /// before the STEM layer is resized.
            /// </summary>
            public int RowsLimitsChanged;
        }

        /// <summary>TemLayerManager and the layer operations of TemTileLayerManager.</summary>
        public static OperationsResult RunOperations(ExampleHost host)
        {
            var result = new OperationsResult();
            var manager = host.Plugin.TileLayerManager;
            var layers = host.Services.LayersManagerService;

            // Areas and sites of interest: the host's annotation layers (no plug-in), and one of another plug-in.
            layers.AddLayer(new AnnotationLayer("Area 20 x 10 um", new LengthValue(20e-6), new LengthValue(10e-6)));
            layers.AddLayer(new AnnotationLayer("Line 20 um", new LengthValue(20e-6), new LengthValue(0)));
            layers.AddLayer(new AnnotationLayer("Site", new LengthValue(0), new LengthValue(0)));
            layers.AddLayer(new AnnotationLayer("Other plug-in's area", new LengthValue(20e-6), new LengthValue(10e-6), Guid.NewGuid()));
            // The TEM layer is added after the annotations, so the GetAllLayers loop classifies it
            // as well.
            var tem = result.Tem = host.CreateTileLayer(InstrumentMode.Tem, 2, 2, 0, 0);
            var layerManager = host.Plugin.LayerManager;
            foreach (var layer in layers.GetAllLayers())
            {
                Console.WriteLine($"{layer.DisplayName}: area of interest {layerManager.IsAreaOfInterestLayer(layer)}, site of interest {layerManager.IsSiteOfInterestLayer(layer)}");
            }
            Console.WriteLine("Areas of interest: " + string.Join(", ", layerManager.GetAllAreaOfInterestLayers().Select(l => l.DisplayName)));
            Console.WriteLine("Sites of interest: " + string.Join(", ", layerManager.GetAllSiteOfInterestLayers().Select(l => l.DisplayName)));

            // Copy a grid: the copy takes the parameters without the source's alignment correction.
            var temParameters = host.CacheTem.GetParameters(tem);
            // The source's cached parameters are changed before the copy is made. The printed copy
            // then shows whether the magnification of 6500 carried over and how its alignment
            // correction compares with the source's.
            temParameters.AlignmentCorrection = new AlignmentCorrection(1e-6, -2e-6, 0.01);
            temParameters.Magnification = 6500;
            // The copy carries this plug-in's Guid and a 2 x 2 size; the foreign layer below gets
            // a new random Guid instead.
            var copy = result.Copy = new TileLayer(host.Plugin.MicroscopeManager.PluginGuid, "Copy of the TEM grid", 2, 2);
            Console.WriteLine($"OnCopyGrid(TEM layer -> new layer): {manager.OnCopyGrid(tem, copy)}; copy mode {manager.GetTileLayerParametersWithMode(copy).instrumentMode}, " +
                              $"magnification {host.CacheTem.GetParameters(copy).Magnification}, alignment correction {Show(host.CacheTem.GetParameters(copy).AlignmentCorrection)} (source {Show(temParameters.AlignmentCorrection)})");
            var foreign = new TileLayer(Guid.NewGuid(), "Other plug-in's tile layer");
            Console.WriteLine($"OnCopyGrid(other plug-in's layer -> new layer): {result.ForeignCopied = manager.OnCopyGrid(foreign, new TileLayer(Guid.NewGuid(), "Copy"))}");

            // Import a grid with a STEM template.
            var imported = result.Imported = new TileLayer(host.Plugin.MicroscopeManager.PluginGuid, "Imported STEM grid", 2, 3);
            // The printed mode, tile width, pixel size and default detector are read back from the
            // imported layer after the call.
            Console.WriteLine($"OnImportGrid(new layer, STEM template): {manager.OnImportGrid(imported, host.FactoryTemplate(InstrumentMode.Stem))}; " +
                              string.Format(Inv, "mode {0}, tile {1:0.###} um, {2} x {3} pixels, detector {4}", manager.GetTileLayerParametersWithMode(imported).instrumentMode,
                                  imported.TileHfw.Meters * 1e6, imported.TilePixelWidth, imported.TilePixelHeight, host.CacheStem.GetParameters(imported).DefaultStemDetectorName));
            // The template's plug-in Guid is random, but its parameters object is a TEM one, so
            // only the Guid marks it as foreign.
            var foreignTemplate = new TileSetTemplate(Guid.NewGuid(), "Other plug-in's template") { PluginParametersObject = new AcquisitionParametersTem() };
            Console.WriteLine($"OnImportGrid(new layer, other plug-in's template): {result.ForeignImported = manager.OnImportGrid(new TileLayer(host.Plugin.MicroscopeManager.PluginGuid, "Import"), foreignTemplate)}");

            // Split the channels of a STEM layer acquired with several detectors.
            var stem = result.Stem = host.CreateTileLayer(InstrumentMode.Stem, 2, 2, 0, 0);
            var stemParameters = host.CacheStem.GetParameters(stem);
            // Every detector is selected, so SelectedStemDetectors lists them all and one channel
            // is built per detector.
            foreach (var detector in stemParameters.StemDetectorParameters)
            {
                detector.Value.IsSelected = true;
            }
            // Existing channels are dropped first. Each new channel gets the detector name both as
            // its display name and as its DetectorName metadata.
            stem.ClearChannels();
            foreach (var name in stemParameters.SelectedStemDetectors)
            {
                var channel = (ChannelDefinition)stem.CreateChannel();
                channel.DisplayName = name;
                channel.SetMetadata("DetectorName", name);
                stem.AddChannel(channel);
            }
            Console.WriteLine($"STEM layer channels: {string.Join(", ", stem.ChannelDefinitions.Select(c => c.DisplayName))}; selected detectors {string.Join(", ", stemParameters.SelectedStemDetectors)}");
            // Builds one empty target per channel with the STEM layer's plug-in Guid and the name
            // "<layer> - <channel>", in channel order.
            var targets = result.Split = stem.ChannelDefinitions.Select(c => (ITileLayer)new TileLayer(stem.PluginGuid, stem.DisplayName + " - " + c.DisplayName)).ToArray();
            manager.OnSplitChannels(stem, targets);
            foreach (var target in targets)
            {
                var p = host.CacheStem.GetParameters(target);
                Console.WriteLine($"  split '{target.DisplayName}': mode {manager.GetTileLayerParametersWithMode(target).instrumentMode}, default detector {p.DefaultStemDetectorName}, selected {string.Join(", ", p.SelectedStemDetectors)}");
            }

            // Alignment: a layer moved away from its stage alignment can no longer be registered or acquired.
            Console.WriteLine($"CanAlign(TEM layer): stage calibration {manager.CanAlign(AlignmentType.StageCalibration, tem)}, layer registration {manager.CanAlign(AlignmentType.LayerRegistration, tem)}");
            // Matrix is a value type, so Translate changes only this local copy; the assignment to
            // AggregatedTransform is what moves the layer, by 5e-6 in x.
            var moved = System.Windows.Media.Matrix.Identity;
            moved.Translate(5e-6, 0);
            tem.AggregatedTransform = moved;
            // The boolean is discarded; only the reason text is printed with the later CanAlign
            // answers.
            manager.CanBeAcquired(tem, out var reason);
            Console.WriteLine($"CanAlign(TEM layer re-aligned): stage calibration {manager.CanAlign(AlignmentType.StageCalibration, tem)}, layer registration {manager.CanAlign(AlignmentType.LayerRegistration, tem)}; " +
                              $"can reacquire tiles {manager.CanReacquireTiles(tem)}; CanBeAcquired: {reason}");
            Console.WriteLine($"CanAlign(other plug-in's layer): layer registration {manager.CanAlign(AlignmentType.LayerRegistration, foreign)}");

            // Limits: one object per layer until the project changes; rows and columns bounded by the tile count.
            var limits = result.Limits = manager.GetLimits(stem);
            // The handler is attached before ResizeTileLayer, so the count reflects the events
            // that the resize raises.
            limits.RowsLimitsChanged += (sender, e) => result.RowsLimitsChanged++;
            layers.ResizeTileLayer(stem, 4, 8);
            Console.WriteLine($"GetLimits(STEM layer 4 x 8): at most {limits.TilesMax} tiles, rows {limits.RowsMin}..{limits.RowsMax}, columns {limits.ColumnsMin}..{limits.ColumnsMax}; " +
                              $"rows limits changed {result.RowsLimitsChanged} time(s); same object again {ReferenceEquals(limits, manager.GetLimits(stem))}");
            // Opening another project before asking again shows whether the limits object survives
            // a project change.
            host.Services.ApplicationService.OpenProject("Second project", Path.Combine(host.Services.RootFolder, "Second project"));
            Console.WriteLine($"After opening another project: same limits object {ReferenceEquals(limits, manager.GetLimits(stem))}");
            return result;
        }

        /// <summary>
        /// Prints "none" when the layer has no correction.
        /// </summary>
        private static string Show(AlignmentCorrection? correction) => correction.HasValue ? correction.Value.ToString() : "none";

        /// <summary>
        /// One image grabbed by the plug-in (a TIFF holding its metadata) is imported as an image
        /// layer; TemMetadataProvider reads its metadata from the TIFF, stores it for a second image
        /// layer (imageMetadata.xml in that layer's metadata folder), reads it back, and CheckMetadata
        /// tells which layers have their metadata file.
        /// </summary>
        public static void RunMetadata(ExampleHost host, InstrumentMode mode)
        {
            var provider = host.Plugin.MetadataProvider;
            var layers = host.Services.LayersManagerService;
            // Asks about MetadataQuantified and about string, so both answers appear before
            // SetMetadata is later called with each type.
            Console.WriteLine($"CanServe(MetadataQuantified): {provider.CanServe(typeof(MetadataQuantified))}, CanServe(string): {provider.CanServe(typeof(string))}");

            // A small image with the parameters the plug-in gives a new layer of the mode.
            ExampleHost.SetMicroscopeMode(mode);
            var tileLayer = host.CreateTileLayer(mode, 1, 1, 0, 0);
            var parameters = host.Plugin.TileLayerManager.GetLayerAcquisitionParametersForMode(tileLayer, host.FactoryTemplate(mode), mode, updateCache: false);
            ((ITemAcquisitionParameters)parameters).Resolution = new ScanResolution(512, 512);
            // The result is used as a file path: its file name is printed and its directory is
            // deleted below.
            var grabbed = host.Plugin.MicroscopeManager.GrabImage(new object(), (IAcquisitionParameters)parameters);
            Console.WriteLine($"Grabbed a {mode} image: {Path.GetFileName(grabbed)}");

            // The host imports the image: an image layer whose data folder holds the file.
            var image = new ImageLayer("Grabbed image", "grabbed.tif");
            // The file goes into the image layer's data folder under OriginalFilename. Deleting
            // the grab's directory afterwards leaves that copy as the only one.
            File.Copy(grabbed, Path.Combine(host.Services.ConfigurationProvider.GetImageLayerDataFolder(image), image.OriginalFilename));
            Directory.Delete(Path.GetDirectoryName(grabbed), true);
            layers.AddLayer(image);
            // The second image layer gets no file at all; its metadata can only come from
            // StoreAllLayerMetadata.
            var copy = new ImageLayer("Copy of the grabbed image", "copy.tif");
            layers.AddLayer(copy);

            PrintMetadataState(host, "image layer", image);
            PrintMetadataState(host, "copy layer", copy);

            Console.WriteLine("StoreAllLayerMetadata(image -> copy)");
            // Copies all of the image layer's metadata to the copy layer by Guid. The copy's state
            // is printed before and after this call.
            provider.StoreAllLayerMetadata(image.Guid, copy.Guid);
            PrintMetadataState(host, "copy layer", copy);

            // The metadata is read, its acquisition time changed, and written back. Then a plain
            // string is passed too, so the printed image state shows what the provider kept.
            var changed = provider.GetMetadata<MetadataQuantified>(image.Guid);
            changed.Acquisition.AcquisitionDateTime = new DateTime(2020, 2, 2, 12, 0, 0, DateTimeKind.Utc);
            Console.WriteLine("SetMetadata(image layer, acquired 2020-02-02 12:00:00Z)");
            provider.SetMetadata(image.Guid, changed);
            provider.SetMetadata(image.Guid, "not metadata");
            PrintMetadataState(host, "image layer", image);
            // The tile layer that produced the parameters has no image, so its state is printed
            // for comparison.
            PrintMetadataState(host, "tile layer", tileLayer);
        }

        private static void PrintMetadataState(ExampleHost host, string name, ILayer layer)
        {
            var provider = host.Plugin.MetadataProvider;
            // May be null, or may have no Acquisition; the print below handles both as "(no
            // metadata)".
            var metadata = provider.GetMetadata<MetadataQuantified>(layer.Guid);
            // The expected metadata file path is used only in the message when CheckMetadata says
            // no.
            var file = Path.Combine(host.Services.ConfigurationProvider.GetLayerMetaDataFolder(layer), "imageMetadata.xml");
            Console.WriteLine($"  {name}: CheckMetadata {(provider.CheckMetadata(layer.Guid) ? "yes" : "no, missing " + file)}");
            // The time is converted to UTC and printed with a Z suffix, so output is the same in
            // any time zone.
            Console.WriteLine("    acquired: " + (metadata?.Acquisition == null ? "(no metadata)" :
                metadata.Acquisition.AcquisitionDateTime.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss'Z'", Inv)));
            // A null dictionary prints nothing more. Each value is flattened to one line,
            // replacing Environment.NewLine first so that a Windows "\r\n" becomes a single space
            // rather than leaving a stray "\r".
            var all = provider.GetAllLayerMetadata(layer.Guid);
            if (all != null)
            {
                foreach (var entry in all)
                {
                    Console.WriteLine($"    {entry.Key}: {entry.Value.Replace(Environment.NewLine, " ").Replace("\n", " ")}");
                }
            }
        }

        /// <summary>The layer's parameters (as the plug-in filled them), size, tile size and queued tiles.</summary>
        public static void PrintLayer(ExampleHost host, TileLayer layer)
        {
            var manager = host.Plugin.TileLayerManager;
            // The tuple gives the cached parameters and the instrument mode together, so both
            // print from one call.
            var (parameters, mode) = manager.GetTileLayerParametersWithMode(layer);
            Console.WriteLine($"Layer '{layer.DisplayName}' {layer.Guid}: mode {mode}");
            Console.WriteLine("Parameters: " + Describe(parameters));
            // Micrometres returns NaN for an unset coordinate, so a missing origin prints as NaN
            // rather than throwing.
            Console.WriteLine(string.Format(Inv, "Size: {0} rows x {1} columns, origin ({2:0.###}, {3:0.###}) um, overlap {4:0.##} x {5:0.##}",
                layer.Rows, layer.Columns, Micrometres(layer.Origin.X), Micrometres(layer.Origin.Y), layer.HorizontalOverlap, layer.VerticalOverlap));
            Console.WriteLine(string.Format(Inv, "Tile: {0:0.###} x {1:0.###} um, {2} x {3} pixels, {4} bits, scan rotation {5:0.##} deg",
                layer.TileHfw.Meters * 1e6, layer.TileVfw.Meters * 1e6, layer.TilePixelWidth, layer.TilePixelHeight,
                layer.PixelFormat.BitsPerPixel, layer.ScanRotation.Radians * 180 / Math.PI));
            Console.WriteLine($"Queued tiles: {layer.CountTiles()} of {layer.Rows * layer.Columns} (Q queued, - dequeued; row 0 on top)");
            // Row 0 is printed first, on top. Tiles is indexed [column, row], as in RunDequeue.
            for (var row = 0; row < layer.Rows; row++)
            {
                var line = new StringBuilder("  ");
                for (var column = 0; column < layer.Columns; column++)
                {
                    line.Append(layer.Tiles[column, row].Queued ? 'Q' : '-');
                }
                Console.WriteLine(line);
            }

            // Enumerates Tiles as a flat sequence and lists dequeued tiles by their own Row and
            // Column, so this list can be checked against the map above.
            var dequeued = layer.Tiles.Where(t => !t.Queued).Select(t => $"({t.Row},{t.Column})").ToList();
            if (dequeued.Count > 0)
            {
                Console.WriteLine("Dequeued (row,column): " + string.Join(" ", dequeued));
            }
        }

        /// <summary>CanBeAcquired, HasAcquisitionWarnings and the layer's limits.</summary>
        public static void PrintChecks(ExampleHost host, TileLayer layer)
        {
            var manager = host.Plugin.TileLayerManager;
            // The reason text is printed only when the answer is no, and warnings only when there
            // are some.
            var canBeAcquired = manager.CanBeAcquired(layer, out var reasonWhyNot);
            Console.WriteLine("CanBeAcquired: " + (canBeAcquired ? "yes" : "no: " + reasonWhyNot));
            var hasWarnings = manager.HasAcquisitionWarnings(layer, out var warnings);
            Console.WriteLine("HasAcquisitionWarnings: " + (hasWarnings ? "yes: " + warnings : "no"));
            var limits = manager.GetLimits(layer);
            // Origin limits are printed in metres with four decimals, unlike the micrometre values
            // elsewhere.
            Console.WriteLine(string.Format(Inv, "Limits: at most {0} tiles ({1}..{2} rows, {3}..{4} columns), overlap {5:0.##}..{6:0.##}, origin {7:0.####}..{8:0.####} m",
                limits.TilesMax, limits.RowsMin, limits.RowsMax, limits.ColumnsMin, limits.ColumnsMax, limits.OverlapMin, limits.OverlapMax,
                limits.OriginMin.Meters, limits.OriginMax.Meters));
            // Checks the layer against the very limits object just printed.
            var valid = manager.ValidateTileLayerLimits(layer, limits, out var error);
            Console.WriteLine("Within limits: " + (valid ? "yes" : "no: " + error));
        }

        private static double Micrometres(LengthValue? value) => value.HasValue ? value.Value.Meters * 1e6 : double.NaN;

        /// <summary>The parameters' set values, property by property (lists by their count).</summary>
        public static string Describe(object parameters)
        {
            // A null parameters object prints "none", which covers a layer whose manager returned
            // no parameters.
            if (parameters == null)
            {
                return "none";
            }

            var parts = new List<string>();
            // Only readable, non-indexed public properties are listed, sorted by name so the
            // output order is stable across runs.
            foreach (var property in parameters.GetType().GetProperties().Where(p => p.CanRead && p.GetIndexParameters().Length == 0).OrderBy(p => p.Name))
            {
                object value;
                // A getter that throws only drops its property; Describe itself never fails on a
                // bad getter.
                try
                {
                    value = property.GetValue(parameters);
                }
                catch (Exception)
                {
                    continue;
                }

                // Null values are left out, so only set values appear.
                if (value == null)
                {
                    continue;
                }

                var type = value.GetType();
                // Strings, primitives, enums and Guids are formatted with the invariant culture: a
                // double 0.5 prints "0.5" and an enum prints its name.
                if (value is string || type.IsPrimitive || type.IsEnum || value is Guid)
                {
                    parts.Add($"{property.Name}={Convert.ToString(value, Inv)}");
                }
                else if (value is ICollection collection)
                {
                    // Collections show only their count; a list of three prints as "Name=[3]".
                    parts.Add($"{property.Name}=[{collection.Count}]");
                }
                else if (type.IsValueType)
                {
                    // Other structs print through ToString. Reference types that are neither
                    // strings nor collections are omitted entirely.
                    parts.Add($"{property.Name}={value}");
                }
            }

            return string.Join(", ", parts);
        }

        /// <summary>
        /// Uses the fallback only when the index is past the end. A present but empty argument is
        /// still passed to parse, so "" for a count throws rather than using the default.
        /// </summary>
        private static T Arg<T>(string[] args, int index, string fallback, Func<string, T> parse) =>
            parse(args.Length > index ? args[index] : fallback);
    }
}
