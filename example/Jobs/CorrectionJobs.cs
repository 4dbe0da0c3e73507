/*
 * Registers named console jobs that drive the correction features of a TEM plug-in through an
 * ExampleHost: alignment, tiling, reference corrections, registration quality and cross
 * correlation. Each job parses its string arguments, falling back to defaults where an argument is
 * missing and converting micrometre arguments to metres. It then builds tile layers through the
 * host, calls the plug-in's services and prints what it sees. Most jobs also return a result
 * object so a caller can inspect the same values. The class keeps no state of its own: every job
 * reads and changes the plug-in's correction tables, so one job's additions are visible to later
 * jobs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Maps.Common.Extensions;
using Maps.Plugins.Data;
using Rendario.Applications.Calibrations.BusinessLogic.Tasks;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Plugin.TEM.Manager;
using Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction;

namespace Example
{
    /// <summary>
    /// Correction jobs: alignment corrections (table, file, stage move), tiling corrections (library,
    /// file, tile positions), reference corrections, registration quality and cross correlation.
    /// </summary>
    public static class CorrectionJobs
    {
        /// <summary>
        /// Each entry receives the host and the job's own arguments. Trailing arguments may be
        /// omitted and fall back to the defaults written here. For example, "align 3" gives a 3e-6
        /// m x shift, a -1e-6 m y shift, a 0.01 rad rotation and no export file.
        /// </summary>
        public static void Register(IDictionary<string, Action<ExampleHost, string[]>> jobs)
        {
            jobs["align"] = (host, args) => Align(host, Um(args, 0, 2), Um(args, 1, -1), Num(args, 2, 0.01),
                args.Length > 3 ? args[3] : null);
            // align-import and tiling-read have no default, so running either without an argument
            // throws IndexOutOfRangeException when args[0] is read.
            jobs["align-import"] = (host, args) => AlignImport(host, args[0]);
            // Defaults for tiling are a scale of 1.25 and an angle of 10 degrees; the third
            // argument, if given, is the file to write and read back.
            jobs["tiling"] = (host, args) => Tiling(host, Num(args, 0, 1.25), Num(args, 1, 10), args.Length > 2 ? args[2] : null);
            jobs["tiling-read"] = (host, args) => TilingRead(host, args[0]);
            // Defaults are a scale of 1.02 and a rotation of 3 degrees.
            jobs["reference"] = (host, args) => Reference(host, Num(args, 0, 1.02), Num(args, 1, 3));
            // Rows, columns and the failed count are parsed as doubles and then cast, so a
            // fractional argument such as "3.7" truncates to 3. The last two arguments are
            // micrometres converted to metres.
            jobs["quality"] = (host, args) => Quality(host, (uint)Num(args, 0, 3), (uint)Num(args, 1, 3), (int)Num(args, 2, 0),
                Um(args, 3, 0.1), Um(args, 4, 0.2));
            // xcorr <shift x> <shift y> [<second x> <second y> <confidence>]: the measured shift in pixels
            jobs["xcorr"] = (host, args) => CrossCorrelate(host, new MeasureShiftResults(new Rendario.Drawing.PointD(Num(args, 0, 12), Num(args, 1, -8)),
                new Rendario.Drawing.PointD(Num(args, 2, 0), Num(args, 3, 0)), Num(args, 4, 0)));
        }

        /// <summary>
        /// Parsing uses the invariant culture, so "0.5" is accepted but "0,5" is not. A present but
        /// malformed argument throws FormatException instead of falling back; only a missing index
        /// uses the fallback.
        /// </summary>
        private static double Num(string[] args, int index, double fallback) =>
            args.Length > index ? double.Parse(args[index], CultureInfo.InvariantCulture) : fallback;

        /// <summary>
        /// Reads an argument in micrometres and returns metres, applying the conversion to the
        /// fallback as well. For example, "2" becomes 2e-6, and a missing argument with fallback 2
        /// also becomes 2e-6.
        /// </summary>
        private static double Um(string[] args, int index, double fallback) => Num(args, index, fallback) * 1e-6;

        /// <summary>
        /// Prints a length in micrometres with at most three decimals, or "-" when there is no
        /// value. For example, 20e-6 m prints as "20 µm", and 1.23456e-6 m prints as "1.235 µm".
        /// </summary>
        private static string Um(Length? length) => length.HasValue ? (length.Value.Meters * 1e6).ToString("0.###", CultureInfo.InvariantCulture) + " µm" : "-";

        private static string Xy(Position p) => $"({Um(p.X)}, {Um(p.Y)})";

        /// <summary>What the alignment job saw.</summary>
        public sealed class AlignResult
        {
            /// <summary>
            /// The only key in the TEM alignment table after the correction is applied.
            /// </summary>
            public MagnificationKeyTem Key;
            public AlignmentCorrection Stored;
            public string TableFile;
            public Position Target;
            public Position StageBefore;
            public Position StageAfter;
            /// <summary>
            /// True when the field of view reached the target within the wait in Align.
            /// </summary>
            public bool FovFollowed;
        }

        /// <summary>
        /// Creates a TEM tile layer at the microscope's magnification (and an EFTEM and a STEM
        /// layer), moves the field of view to the TEM layer's origin through
        /// TemMicroscopeManager.MoveTo, applies the correction (shift in metres, rotation in
        /// radians) to the three layers through AlignmentCorrector and moves again; with
        /// exportFile, exports the tables there and imports them into an empty copy.
        /// </summary>
        public static AlignResult Align(ExampleHost host, double shiftX, double shiftY, double rotation, string exportFile)
        {
            var plugin = host.Plugin;
            // The target (20, 10) µm equals the origin given to the TEM layer below, so both moves
            // aim at that layer's origin.
            var result = new AlignResult { Target = new Position(Length.FromMeters(20e-6), Length.FromMeters(10e-6)) };
            var layer = host.CreateTileLayer(InstrumentMode.Tem, 2, 2, 20e-6, 10e-6);
            var parameters = host.CacheTem.GetParameters(layer);
            Console.WriteLine($"TEM layer '{layer.DisplayName}': {parameters.MagnificationMode} {parameters.Magnification}x, origin {Xy(layer.Origin.ToBaseType())}");

            // This move happens before any correction exists, so StageBefore is the baseline that
            // StageAfter is compared with.
            plugin.MicroscopeManager.MoveTo(host, result.Target);
            result.StageBefore = plugin.Microscope.Stage.CurrentStagePosition;
            Console.WriteLine($"Move to {Xy(result.Target)} without a correction: stage at {Xy(result.StageBefore)}");

            var correction = new AlignmentCorrection(shiftX, shiftY, rotation);
            // The EFTEM and STEM layers make the one correction reach all three lookup tables,
            // whose files are listed below.
            var eftemLayer = host.CreateTileLayer(InstrumentMode.Eftem, 1, 1, -20e-6, 0);
            var stemLayer = host.CreateTileLayer(InstrumentMode.Stem, 1, 1, 0, -20e-6);
            plugin.AlignmentCorrector.ApplyAlignmentCorrection(new[] { layer, eftemLayer, stemLayer }, correction);
            // Single throws InvalidOperationException unless the TEM table holds exactly one key.
            // The job therefore expects a TEM table that had no other entries before this
            // correction.
            result.Key = plugin.AlignmentCorrections.LookupTableTem.GetAllKeys().Single();
            result.Stored = plugin.AlignmentCorrections.LookupTableTem.Get(result.Key);
            result.TableFile = plugin.AlignmentCorrections.LookupTableTem.StorageLocation;
            Console.WriteLine($"Applied {correction} to a TEM, an EFTEM and a STEM layer: {PrintTables(plugin.AlignmentCorrections)}");
            // FileInfo.Length throws FileNotFoundException if a table's storage file does not
            // exist at this point.
            foreach (var table in new[] { result.TableFile, plugin.AlignmentCorrections.LookupTableEftem.StorageLocation, plugin.AlignmentCorrections.LookupTableStem.StorageLocation })
            {
                Console.WriteLine($"saved {table} ({new FileInfo(table).Length} bytes)");
            }
            Console.WriteLine($"Layer origin after the correction: {Xy(layer.Origin.ToBaseType())}");

            // This second move is the same as the first, except that the correction is now stored.
            plugin.MicroscopeManager.MoveTo(host, result.Target);
            result.StageAfter = plugin.Microscope.Stage.CurrentStagePosition;
            // The field of view follows the stage on the microscope watcher's loop, after the
            // correction's optics round: give it time to land on the target (it stays elsewhere if wrong).
            result.FovFollowed = ExampleHost.WaitFor(() => Math.Abs(plugin.Microscope.FovModel.CurrentPosition.X.Value.Meters - result.Target.X.Value.Meters) < 1e-10
                && Math.Abs(plugin.Microscope.FovModel.CurrentPosition.Y.Value.Meters - result.Target.Y.Value.Meters) < 1e-10, 5000);
            Console.WriteLine($"Move to {Xy(result.Target)} with the correction: stage at {Xy(result.StageAfter)}; field of view at {Xy(plugin.Microscope.FovModel.CurrentPosition)}");

            if (exportFile != null)
            {
                // The export is imported into an empty copy, not into plugin.AlignmentCorrections,
                // so the printed copy shows only what survived the round trip through the file.
                plugin.AlignmentCorrections.Export(exportFile);
                var copy = plugin.AlignmentCorrections.CreateEmptyCopy();
                copy.Import(exportFile);
                Console.WriteLine($"Exported to {exportFile}; imported into an empty copy: {PrintTables(copy)}");
            }

            return result;
        }

        /// <summary>Imports a tables file into the plug-in's tables and prints them, or the plug-in's refusal.</summary>
        public static void AlignImport(ExampleHost host, string file)
        {
            // Only IOException and FormatException are reported as a refusal; any other exception
            // from Import propagates to the caller.
            try
            {
                host.Plugin.AlignmentCorrections.Import(file);
                Console.WriteLine($"Imported {file}: {PrintTables(host.Plugin.AlignmentCorrections)}");
            }
            catch (Exception e) when (e is IOException || e is FormatException)
            {
                Console.WriteLine($"Refused: {e.Message}");
            }
        }

        /// <summary>
        /// Lists the TEM, then EFTEM, then STEM entries, joined by "; ". Empty tables produce an
        /// empty string.
        /// </summary>
        private static string PrintTables(IAlignmentCorrections tables) =>
            string.Join("; ",
                tables.LookupTableTem.GetAll().Select(e => $"TEM {e.Key} = {e.Value}")
                    .Concat(tables.LookupTableEftem.GetAll().Select(e => $"EFTEM {e.Key} = {e.Value}"))
                    .Concat(tables.LookupTableStem.GetAll().Select(e => $"STEM {e.Key} = {e.Value}")));
    
        /// <summary>Tile positions of a layer, without and with the tiling correction.</summary>
        public sealed class TilingResult
        {
            public TileLayer Layer;
            public TilingCorrectionKey Key;
            /// <summary>
            /// Holds one entry per tile, added with the row in the outer loop and the column in the
            /// inner loop, so (0,0), (1,0), (2,0), (0,1) and so on.
            /// </summary>
            public readonly List<(int Column, int Row, Position Uncorrected, Position Corrected)> Tiles = new List<(int, int, Position, Position)>();
            public TilingCorrection Reloaded;
            public FileAccessResult WriteResult;
            public (FileAccessResult Result, List<TilingCorrection> Corrections) ReadBack;
        }

        /// <summary>
        /// Creates a 3x3 TEM layer at (30, -20) µm, computes its tile positions through
        /// TilingCorrectedTilePositionCalculator without a correction, adds a scale-and-angle
        /// correction (angle in degrees) for the layer's key through TilingCorrectionsService and
        /// computes them again; then loads TilingCorrections.xml into a new service and, with file,
        /// writes the corrections there and reads them back.
        /// </summary>
        public static TilingResult Tiling(ExampleHost host, double scale, double angleDegrees, string file)
        {
            var plugin = host.Plugin;
            var result = new TilingResult { Layer = host.CreateTileLayer(InstrumentMode.Tem, 3, 3, 30e-6, -20e-6) };
            var parameters = host.CacheTem.GetParameters(result.Layer);
            // Builds the key from the cached layer parameters. The magnification is rounded half
            // away from zero, so 2250.5 becomes 2251. A null magnification gives 0 and a null
            // probe mode gives the default value. The LM mode maps to the LM range and every other
            // mode maps to HM.
            result.Key = new TilingCorrectionKey(InstrumentMode.Tem, parameters.CameraName,
                (int)Math.Round(parameters.Magnification ?? 0.0, MidpointRounding.AwayFromZero), parameters.ProbeMode ?? default,
                parameters.MagnificationMode == MagnificationModeTem.LM ? MagnificationRange.LM : MagnificationRange.HM);
            Console.WriteLine($"TEM layer 3x3 at {Xy(result.Layer.Origin.ToBaseType())}, tile {Um(result.Layer.TileHfw.ToBaseType())}, overlap {result.Layer.HorizontalOverlap:0.##}; " +
                              $"tiling correction enabled {parameters.TilingCorrectionEnabled}; key {result.Key.CameraName} {result.Key.MagnificationValue}x {result.Key.ProbeMode} {result.Key.MagnificationRange}");

            // The same calculator serves both passes; the only change between them is the
            // correction added to TilingCorrectionsService.
            var calculator = new TilingCorrectedTilePositionCalculator(result.Layer, plugin.Microscope, parameters, InstrumentMode.Tem,
                new RotatedTilePositionCalculator(result.Layer), host.Services.NotificationsService,
                host.Services.NotificationsService.OpenPipeline("tiling"));
            // Keyed by (column, row) so the second pass can pair each corrected position with its
            // uncorrected one.
            var uncorrected = new Dictionary<(int, int), Position>();
            for (int row = 0; row < 3; row++)
            for (int column = 0; column < 3; column++)
                uncorrected[(column, row)] = calculator.CalcTilePosition(column, row);

            // The quality stored with the correction comes from only two checks: zero failed
            // registrations and the layer's dimensions.
            var quality = new RegistrationQualityChecker().CheckInvalidRegistrationCount(0).CheckTileSetDimensions(result.Layer).GetResult();
            plugin.TilingCorrectionsService.AddCorrection(result.Key, scale, Angle.FromDegrees(angleDegrees), quality);
            Console.WriteLine($"Added correction scale {scale}, angle {angleDegrees}° ({quality.QualityScore}); found for the key: {plugin.TilingCorrectionsService.GetCorrection(result.Key) != null}");
            for (int row = 0; row < 3; row++)
            for (int column = 0; column < 3; column++)
            {
                var corrected = calculator.CalcTilePosition(column, row);
                result.Tiles.Add((column, row, uncorrected[(column, row)], corrected));
                Console.WriteLine($"tile column {column} row {row}: without {Xy(uncorrected[(column, row)])}, with {Xy(corrected)}");
            }

            // The new service is built from the configuration provider, not from the plug-in's
            // service. Reloaded is null when the key is not found, and the null-conditional reads
            // then print blanks.
            var reloaded = new TilingCorrectionsService(host.Services.ConfigurationProvider);
            result.Reloaded = reloaded.GetCorrection(result.Key);
            Console.WriteLine($"TilingCorrections.xml loaded by a new service: {reloaded.GetCorrections().Count} correction(s), scale {result.Reloaded?.Scale}, angle {result.Reloaded?.Angle}, quality {result.Reloaded?.Quality?.QualityScore}");

            if (file != null)
            {
                // Writes every correction the plug-in's service holds, then reads the same file
                // back through that same service.
                result.WriteResult = plugin.TilingCorrectionsService.WriteCorrectionsToFile(file, plugin.TilingCorrectionsService.GetCorrections());
                result.ReadBack = plugin.TilingCorrectionsService.ReadCorrectionsFromFile(file);
                Console.WriteLine($"Written to {file}: {(result.WriteResult.Success ? "ok" : result.WriteResult.ErrorMessage)}; read back: {Describe(result.ReadBack)}");
            }

            return result;
        }

        /// <summary>Reads a tiling corrections file the user names and prints what the plug-in read or its refusal.</summary>
        public static void TilingRead(ExampleHost host, string file) =>
            Console.WriteLine($"Read {file}: {Describe(host.Plugin.TilingCorrectionsService.ReadCorrectionsFromFile(file))}");

        /// <summary>
        /// On success, each correction prints its matrix if it has one, otherwise its scale and
        /// angle. On failure, only the error message is used and Corrections is not read.
        /// </summary>
        private static string Describe((FileAccessResult Result, List<TilingCorrection> Corrections) read) =>
            read.Result.Success
                ? string.Join("; ", read.Corrections.Select(c => $"{c.CorrectionKey.InstrumentMode} {c.CorrectionKey.CameraName} {c.CorrectionKey.MagnificationValue}x: " +
                                                               (c.Matrix.HasValue ? $"matrix {c.Matrix}" : $"scale {c.Scale}, angle {c.Angle}")))
                : "refused: " + read.Result.ErrorMessage;

        /// <summary>
        /// Stores a reference correction (scale, rotation in degrees) for the microscope's TEM
        /// camera and magnification in ReferenceCorrections and reads it back with an equal key of
        /// other camera-name case, with a key of another magnification index, and after clearing.
        /// </summary>
        public static (System.Windows.Media.Matrix? Found, System.Windows.Media.Matrix? Other, System.Windows.Media.Matrix? Cleared) Reference(ExampleHost host, double scale, double rotationDegrees)
        {
            var plugin = host.Plugin;
            var camera = plugin.Microscope.AcquisitionTem.CurrentCamera;
            // Scale and then Rotate each append to the identity, so a point is scaled first and
            // then rotated by degrees. For example, with a scale of 1.02 and 3 degrees, (1, 0)
            // maps to about (1.0186, 0.0534).
            var matrix = System.Windows.Media.Matrix.Identity;
            matrix.Scale(scale, scale);
            matrix.Rotate(rotationDegrees);
            // The key uses magnification index 20, micro-probe and HM; the two lookups below each
            // change exactly one part of it.
            var key = new ReferenceCorrectionKey(InstrumentMode.Tem, camera, 20, ProbeModeTem.MicroProbe, MagnificationRange.HM);
            plugin.ReferenceCorrections.AddReferenceCorrection(key, matrix);
            // Only the case of the camera name differs from the stored key, so Found holds a value
            // only if the lookup matches camera names regardless of case.
            var found = plugin.ReferenceCorrections.GetReferenceCorrection(
                new ReferenceCorrectionKey(InstrumentMode.Tem, camera.ToUpperInvariant(), 20, ProbeModeTem.MicroProbe, MagnificationRange.HM));
            // Index 21 shows whether a neighbouring magnification shares the index-20 entry.
            var other = plugin.ReferenceCorrections.GetReferenceCorrection(
                new ReferenceCorrectionKey(InstrumentMode.Tem, camera, 21, ProbeModeTem.MicroProbe, MagnificationRange.HM));
            Console.WriteLine($"Stored for {camera} index 20: {matrix}; read with {camera.ToUpperInvariant()}: {found}; (1 µm, 0) maps to {found?.Transform(new System.Windows.Vector(1, 0))} µm; index 21: {(other.HasValue ? other.ToString() : "none")}");
            plugin.ReferenceCorrections.ClearReferenceCorrections();
            // Looks up with the original key, so Cleared holds a value only if clearing left that
            // entry in place.
            var cleared = plugin.ReferenceCorrections.GetReferenceCorrection(key);
            Console.WriteLine($"After clearing: {(cleared.HasValue ? "still stored" : "none")}");
            return (found, other, cleared);
        }

        /// <summary>
        /// Scores a registration of a rows x columns TEM tile layer: each check of
        /// RegistrationQualityChecker alone, then all of them chained.
        /// </summary>
        public static RegistrationQuality Quality(ExampleHost host, uint rows, uint columns, int failed, double errorMargin, double tilingError)
        {
            var layer = host.CreateTileLayer(InstrumentMode.Tem, rows, columns, 0, 0);
            Console.WriteLine($"TEM layer {rows}x{columns}, tile {Um(layer.TileHfw.ToBaseType())} x {Um(layer.TileVfw.ToBaseType())}, overlap {layer.HorizontalOverlap:0.##} x {layer.VerticalOverlap:0.##}");
            // Each check is paired with its printed name so the same list drives both the
            // one-check-at-a-time scores and the chained score.
            var checks = new (string Name, Func<RegistrationQualityChecker, RegistrationQualityChecker> Check)[]
            {
                ($"failed registrations {failed}", c => c.CheckInvalidRegistrationCount(failed)),
                ("overlap", c => c.CheckTileSetOverlapSize(layer)),
                ("dimensions", c => c.CheckTileSetDimensions(layer)),
                ($"error margin {Um(Length.FromMeters(errorMargin))}", c => c.CheckCorrectionErrorMargin(layer, errorMargin)),
                ($"tiling error {Um(Length.FromMeters(tilingError))}", c => c.CheckTilingErrorSize(layer, tilingError)),
            };
            foreach (var (name, check) in checks)
            {
                // A fresh checker for each check isolates that check's contribution to the score.
                Console.WriteLine($"{name}: {check(new RegistrationQualityChecker()).GetResult().QualityScore}");
            }

            var checker = new RegistrationQualityChecker();
            foreach (var (_, check) in checks)
            {
                // The returned checker is reassigned each time, so the chain works whether a check
                // returns the same checker or a new one.
                checker = check(checker);
            }

            var quality = checker.GetResult();
            // A null hint prints as "none".
            Console.WriteLine($"Registration quality: {quality.QualityScore}; hint: {quality.Hint ?? "none"}");
            return quality;
        }
    
        /// <summary>What the cross-correlation job placed.</summary>
        public sealed class CrossCorrelationResult
        {
            public Rendario.SharedObjects.MicroscopeImage Image1, Image2;
            public IDictionary<string, System.Windows.Point> Graphics;
            public CrossCorrelationImageDataModel Model;
        }

        /// <summary>
        /// Grabs two camera images through TemMicroscopeManager.GrabImage at the smallest
        /// resolution and hands them, with the shift the host's measure-shift step gave (pixels),
        /// to the plug-in's CrossCorrelationHelper and CrossCorrelationImageDataModel, which place
        /// the circles and the cross on the second image.
        /// </summary>
        public static CrossCorrelationResult CrossCorrelate(ExampleHost host, MeasureShiftResults shift)
        {
            var plugin = host.Plugin;
            var layer = host.CreateTileLayer(InstrumentMode.Tem, 1, 1, 10e-6, 10e-6);
            var parameters = host.CacheTem.GetParameters(layer);
            // Picks the resolution with the smallest width. First throws InvalidOperationException
            // if the microscope reports no resolutions.
            parameters.Resolution = plugin.MicroscopeManager.GetAvailableResolutions().OrderBy(r => r.Width).First();
            var position = new Position(Length.FromMeters(10e-6), Length.FromMeters(10e-6));
            // Both grabs use the same position and parameters, so the two images show the same
            // spot.
            Rendario.SharedObjects.MicroscopeImage Grab() =>
                new Rendario.SharedObjects.MicroscopeImage(Maps.Common.Utils.ImageFileHelper.LoadRawImage(plugin.MicroscopeManager.GrabImage(host, position, parameters)));
            var result = new CrossCorrelationResult { Image1 = Grab(), Image2 = Grab() };
            Console.WriteLine($"Two {result.Image2.Size.Width}x{result.Image2.Size.Height} images; shift ({shift.PixelShiftVector.X:0.##}, {shift.PixelShiftVector.Y:0.##}) px, " +
                              $"second ({shift.SecondaryPixelShiftVector.X:0.##}, {shift.SecondaryPixelShiftVector.Y:0.##}) px, confidence {shift.SecondaryShiftVectorConfidence:0.##}");

            // The shift reaches the helper only through the "ShiftResults" entry of this
            // dictionary.
            result.Graphics = new Rendario.Applications.Perseus.Plugin.TEM.Manager.Helper.CrossCorrelationHelper().GetCorrelationData(
                new Dictionary<string, object> { ["ShiftResults"] = shift }, result.Image1, result.Image2);
            // The model receives the second image together with the helper's graphics, matching
            // the helper's placement on Image2.
            result.Model = new CrossCorrelationImageDataModel(host.Services.DispatcherService) { MicroscopeImage = result.Image2 };
            result.Model.ImageGraphicData = result.Graphics;
            Console.WriteLine($"Graphics: {string.Join(", ", result.Graphics.Select(g => $"{g.Key} {g.Value}"))}");
            // The null-conditional reads print blanks where the model built no circle or cross.
            Console.WriteLine($"Image model: primary circle at {result.Model.PrimaryCircle?.Center}, secondary at {result.Model.SecondaryCircle?.Center}, " +
                              $"cross {result.Model.CrossData?.Line1.Item1}-{result.Model.CrossData?.Line2.Item1} and {result.Model.CrossData?.Line3.Item1}-{result.Model.CrossData?.Line4.Item1}");
            return result;
        }
    }
}
