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
        public static void Register(IDictionary<string, Action<ExampleHost, string[]>> jobs)
        {
            jobs["align"] = (host, args) => Align(host, Um(args, 0, 2), Um(args, 1, -1), Num(args, 2, 0.01),
                args.Length > 3 ? args[3] : null);
            jobs["align-import"] = (host, args) => AlignImport(host, args[0]);
            jobs["tiling"] = (host, args) => Tiling(host, Num(args, 0, 1.25), Num(args, 1, 10), args.Length > 2 ? args[2] : null);
            jobs["tiling-read"] = (host, args) => TilingRead(host, args[0]);
            jobs["reference"] = (host, args) => Reference(host, Num(args, 0, 1.02), Num(args, 1, 3));
            jobs["quality"] = (host, args) => Quality(host, (uint)Num(args, 0, 3), (uint)Num(args, 1, 3), (int)Num(args, 2, 0),
                Um(args, 3, 0.1), Um(args, 4, 0.2));
            jobs["xcorr"] = (host, args) => CrossCorrelate(host, Num(args, 0, 300) * 1e-9, Num(args, 1, -200) * 1e-9);
        }

        private static double Num(string[] args, int index, double fallback) =>
            args.Length > index ? double.Parse(args[index], CultureInfo.InvariantCulture) : fallback;

        private static double Um(string[] args, int index, double fallback) => Num(args, index, fallback) * 1e-6;

        private static string Um(Length? length) => length.HasValue ? (length.Value.Meters * 1e6).ToString("0.###", CultureInfo.InvariantCulture) + " µm" : "-";

        private static string Xy(Position p) => $"({Um(p.X)}, {Um(p.Y)})";

        /// <summary>What the alignment job saw.</summary>
        public sealed class AlignResult
        {
            public MagnificationKeyTem Key;
            public AlignmentCorrection Stored;
            public string TableFile;
            public Position Target;
            public Position StageBefore;
            public Position StageAfter;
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
            var result = new AlignResult { Target = new Position(Length.FromMeters(20e-6), Length.FromMeters(10e-6)) };
            var layer = host.CreateTileLayer(InstrumentMode.Tem, 2, 2, 20e-6, 10e-6);
            var parameters = host.CacheTem.GetParameters(layer);
            Console.WriteLine($"TEM layer '{layer.DisplayName}': {parameters.MagnificationMode} {parameters.Magnification}x, origin {Xy(layer.Origin.ToBaseType())}");

            plugin.MicroscopeManager.MoveTo(host, result.Target);
            result.StageBefore = plugin.Microscope.Stage.CurrentStagePosition;
            Console.WriteLine($"Move to {Xy(result.Target)} without a correction: stage at {Xy(result.StageBefore)}");

            var correction = new AlignmentCorrection(shiftX, shiftY, rotation);
            var eftemLayer = host.CreateTileLayer(InstrumentMode.Eftem, 1, 1, -20e-6, 0);
            var stemLayer = host.CreateTileLayer(InstrumentMode.Stem, 1, 1, 0, -20e-6);
            plugin.AlignmentCorrector.ApplyAlignmentCorrection(new[] { layer, eftemLayer, stemLayer }, correction);
            result.Key = plugin.AlignmentCorrections.LookupTableTem.GetAllKeys().Single();
            result.Stored = plugin.AlignmentCorrections.LookupTableTem.Get(result.Key);
            result.TableFile = plugin.AlignmentCorrections.LookupTableTem.StorageLocation;
            Console.WriteLine($"Applied {correction} to a TEM, an EFTEM and a STEM layer: {PrintTables(plugin.AlignmentCorrections)}");
            foreach (var table in new[] { result.TableFile, plugin.AlignmentCorrections.LookupTableEftem.StorageLocation, plugin.AlignmentCorrections.LookupTableStem.StorageLocation })
            {
                Console.WriteLine($"saved {table} ({new FileInfo(table).Length} bytes)");
            }
            Console.WriteLine($"Layer origin after the correction: {Xy(layer.Origin.ToBaseType())}");

            plugin.MicroscopeManager.MoveTo(host, result.Target);
            result.StageAfter = plugin.Microscope.Stage.CurrentStagePosition;
            // The field of view follows the stage on the microscope watcher's loop, after the
            // correction's optics round: give it time to land on the target (it stays elsewhere if wrong).
            result.FovFollowed = ExampleHost.WaitFor(() => Math.Abs(plugin.Microscope.FovModel.CurrentPosition.X.Value.Meters - result.Target.X.Value.Meters) < 1e-10
                && Math.Abs(plugin.Microscope.FovModel.CurrentPosition.Y.Value.Meters - result.Target.Y.Value.Meters) < 1e-10, 5000);
            Console.WriteLine($"Move to {Xy(result.Target)} with the correction: stage at {Xy(result.StageAfter)}; field of view at {Xy(plugin.Microscope.FovModel.CurrentPosition)}");

            if (exportFile != null)
            {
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
            result.Key = new TilingCorrectionKey(InstrumentMode.Tem, parameters.CameraName,
                (int)Math.Round(parameters.Magnification ?? 0.0, MidpointRounding.AwayFromZero), parameters.ProbeMode ?? default,
                parameters.MagnificationMode == MagnificationModeTem.LM ? MagnificationRange.LM : MagnificationRange.HM);
            Console.WriteLine($"TEM layer 3x3 at {Xy(result.Layer.Origin.ToBaseType())}, tile {Um(result.Layer.TileHfw.ToBaseType())}, overlap {result.Layer.HorizontalOverlap:0.##}; " +
                              $"tiling correction enabled {parameters.TilingCorrectionEnabled}; key {result.Key.CameraName} {result.Key.MagnificationValue}x {result.Key.ProbeMode} {result.Key.MagnificationRange}");

            var calculator = new TilingCorrectedTilePositionCalculator(result.Layer, plugin.Microscope, parameters, InstrumentMode.Tem,
                new RotatedTilePositionCalculator(result.Layer), host.Services.NotificationsService,
                host.Services.NotificationsService.OpenPipeline("tiling"));
            var uncorrected = new Dictionary<(int, int), Position>();
            for (int row = 0; row < 3; row++)
            for (int column = 0; column < 3; column++)
                uncorrected[(column, row)] = calculator.CalcTilePosition(column, row);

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

            var reloaded = new TilingCorrectionsService(host.Services.ConfigurationProvider);
            result.Reloaded = reloaded.GetCorrection(result.Key);
            Console.WriteLine($"TilingCorrections.xml loaded by a new service: {reloaded.GetCorrections().Count} correction(s), scale {result.Reloaded?.Scale}, angle {result.Reloaded?.Angle}, quality {result.Reloaded?.Quality?.QualityScore}");

            if (file != null)
            {
                result.WriteResult = plugin.TilingCorrectionsService.WriteCorrectionsToFile(file, plugin.TilingCorrectionsService.GetCorrections());
                result.ReadBack = plugin.TilingCorrectionsService.ReadCorrectionsFromFile(file);
                Console.WriteLine($"Written to {file}: {(result.WriteResult.Success ? "ok" : result.WriteResult.ErrorMessage)}; read back: {Describe(result.ReadBack)}");
            }

            return result;
        }

        /// <summary>Reads a tiling corrections file the user names and prints what the plug-in read or its refusal.</summary>
        public static void TilingRead(ExampleHost host, string file) =>
            Console.WriteLine($"Read {file}: {Describe(host.Plugin.TilingCorrectionsService.ReadCorrectionsFromFile(file))}");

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
            var matrix = System.Windows.Media.Matrix.Identity;
            matrix.Scale(scale, scale);
            matrix.Rotate(rotationDegrees);
            var key = new ReferenceCorrectionKey(InstrumentMode.Tem, camera, 20, ProbeModeTem.MicroProbe, MagnificationRange.HM);
            plugin.ReferenceCorrections.AddReferenceCorrection(key, matrix);
            var found = plugin.ReferenceCorrections.GetReferenceCorrection(
                new ReferenceCorrectionKey(InstrumentMode.Tem, camera.ToUpperInvariant(), 20, ProbeModeTem.MicroProbe, MagnificationRange.HM));
            var other = plugin.ReferenceCorrections.GetReferenceCorrection(
                new ReferenceCorrectionKey(InstrumentMode.Tem, camera, 21, ProbeModeTem.MicroProbe, MagnificationRange.HM));
            Console.WriteLine($"Stored for {camera} index 20: {matrix}; read with {camera.ToUpperInvariant()}: {found}; (1 µm, 0) maps to {found?.Transform(new System.Windows.Vector(1, 0))} µm; index 21: {(other.HasValue ? other.ToString() : "none")}");
            plugin.ReferenceCorrections.ClearReferenceCorrections();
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
                Console.WriteLine($"{name}: {check(new RegistrationQualityChecker()).GetResult().QualityScore}");
            }

            var checker = new RegistrationQualityChecker();
            foreach (var (_, check) in checks)
            {
                checker = check(checker);
            }

            var quality = checker.GetResult();
            Console.WriteLine($"Registration quality: {quality.QualityScore}; hint: {quality.Hint ?? "none"}");
            return quality;
        }
    
        /// <summary>What the cross-correlation job measured: shifts of the image content in pixels.</summary>
        public sealed class CrossCorrelationResult
        {
            public double PixelSize;
            public double ExpectedX, ExpectedY;
            public MeasureShiftResults Measured;
            public IDictionary<string, System.Windows.Point> Graphics;
            public CrossCorrelationImageDataModel Model;
        }

        /// <summary>
        /// Grabs two camera images through TemMicroscopeManager.GrabImage at the smallest
        /// resolution, at (10, 10) µm and (dx, dy) metres further; measures the shift between them
        /// by phase correlation (the host's measure-shift step), and hands it to the plug-in's
        /// CrossCorrelationHelper and CrossCorrelationImageDataModel, which place the circles and
        /// the cross on the second image.
        /// </summary>
        public static CrossCorrelationResult CrossCorrelate(ExampleHost host, double dx, double dy)
        {
            var plugin = host.Plugin;
            var layer = host.CreateTileLayer(InstrumentMode.Tem, 1, 1, 10e-6, 10e-6);
            var parameters = host.CacheTem.GetParameters(layer);
            var smallest = plugin.MicroscopeManager.GetAvailableResolutions().OrderBy(r => r.Width).First();
            parameters.Resolution = smallest;
            var first = new Position(Length.FromMeters(10e-6), Length.FromMeters(10e-6));
            var second = new Position(Length.FromMeters(10e-6 + dx), Length.FromMeters(10e-6 + dy));
            var image1 = new Rendario.SharedObjects.MicroscopeImage(Maps.Common.Utils.ImageFileHelper.LoadRawImage(plugin.MicroscopeManager.GrabImage(host, first, parameters)));
            var image2 = new Rendario.SharedObjects.MicroscopeImage(Maps.Common.Utils.ImageFileHelper.LoadRawImage(plugin.MicroscopeManager.GrabImage(host, second, parameters)));

            // The camera's field of view (the layer's TileHfw is the digitally cropped one); the
            // image content moves against the stage (image rows run towards -y on the stage).
            var result = new CrossCorrelationResult { PixelSize = plugin.Microscope.FovModel.CurrentFov.Width.Meters / image2.Size.Width };
            result.ExpectedX = -dx / result.PixelSize;
            result.ExpectedY = dy / result.PixelSize;
            result.Measured = MeasureShift(image1.RawImage, image2.RawImage);
            Console.WriteLine($"Two {image2.Size.Width}x{image2.Size.Height} images, pixel {result.PixelSize * 1e9:0.##} nm, stage moved ({dx * 1e9:0.#}, {dy * 1e9:0.#}) nm: image content expected to move ({result.ExpectedX:0.##}, {result.ExpectedY:0.##}) px");
            Console.WriteLine($"Measured content shift ({result.Measured.PixelShiftVector.X:0.##}, {result.Measured.PixelShiftVector.Y:0.##}) px = " +
                              $"({result.Measured.PixelShiftVector.X * result.PixelSize * 1e9:0.#}, {result.Measured.PixelShiftVector.Y * result.PixelSize * 1e9:0.#}) nm; " +
                              $"second peak ({result.Measured.SecondaryPixelShiftVector.X:0}, {result.Measured.SecondaryPixelShiftVector.Y:0}) px, confidence {result.Measured.SecondaryShiftVectorConfidence:0.##}");

            result.Graphics = new Rendario.Applications.Perseus.Plugin.TEM.Manager.Helper.CrossCorrelationHelper().GetCorrelationData(
                new Dictionary<string, object> { ["ShiftResults"] = result.Measured }, image1, image2);
            result.Model = new CrossCorrelationImageDataModel(host.Services.DispatcherService) { MicroscopeImage = image2 };
            result.Model.ImageGraphicData = result.Graphics;
            Console.WriteLine($"Graphics: {string.Join(", ", result.Graphics.Select(g => $"{g.Key} {g.Value}"))}");
            Console.WriteLine($"Image model: primary circle at {result.Model.PrimaryCircle?.Center}, secondary at {result.Model.SecondaryCircle?.Center}, " +
                              $"cross {result.Model.CrossData?.Line1.Item1}-{result.Model.CrossData?.Line2.Item1}");
            return result;
        }

        /// <summary>
        /// Phase correlation of the central power-of-two square of two 16-bit images: the
        /// position d of the peak of IFFT(F2·conj(F1)/|F2·conj(F1)|), refined by a parabola, is
        /// how far the content moved from image 1 to image 2 (image2(x) ≈ image1(x - d)); the
        /// second peak is the highest one more than 3 pixels from the first, its confidence its
        /// height over the first's.
        /// </summary>
        public static MeasureShiftResults MeasureShift(Rendario.Imaging.RawImage image1, Rendario.Imaging.RawImage image2)
        {
            int n = 1;
            while (n * 2 <= Math.Min(Math.Min(image1.Size.Width, image1.Size.Height), Math.Min(image2.Size.Width, image2.Size.Height)))
                n *= 2;
            var f1 = Spectrum(image1, n);
            var f2 = Spectrum(image2, n);
            var cross = new Complex[n, n];
            for (int r = 0; r < n; r++)
            for (int c = 0; c < n; c++)
            {
                var v = f2[r, c] * f1[r, c].Conjugate;
                cross[r, c] = v.Magnitude > 1e-12 ? v / v.Magnitude : default;
            }

            Fft2(cross, inverse: true);
            double At(int r, int c) => cross[(r % n + n) % n, (c % n + n) % n].Real;
            int pr = 0, pc = 0;
            for (int r = 0; r < n; r++)
            for (int c = 0; c < n; c++)
                if (At(r, c) > At(pr, pc)) { pr = r; pc = c; }
            int sr = -1, sc = -1;
            for (int r = 0; r < n; r++)
            for (int c = 0; c < n; c++)
            {
                int drow = Math.Abs(r - pr), dcol = Math.Abs(c - pc);
                if (Math.Min(drow, n - drow) <= 3 && Math.Min(dcol, n - dcol) <= 3) continue;
                if (sr < 0 || At(r, c) > At(sr, sc)) { sr = r; sc = c; }
            }

            double Parabola(double minus, double centre, double plus) =>
                Math.Abs(minus - 2 * centre + plus) < 1e-12 ? 0 : 0.5 * (minus - plus) / (minus - 2 * centre + plus);
            double Wrap(double v) => v > n / 2 ? v - n : v;
            double x = Wrap(pc) + Parabola(At(pr, pc - 1), At(pr, pc), At(pr, pc + 1));
            double y = Wrap(pr) + Parabola(At(pr - 1, pc), At(pr, pc), At(pr + 1, pc));
            return new MeasureShiftResults(new Rendario.Drawing.PointD(x, y), new Rendario.Drawing.PointD(Wrap(sc), Wrap(sr)),
                Math.Max(0, At(sr, sc) / At(pr, pc)));
        }

        /// <summary>FFT of the central n x n square, mean removed and Hann-windowed.</summary>
        private static Complex[,] Spectrum(Rendario.Imaging.RawImage image, int n)
        {
            var pixels = image.GetReadAccess<ushort>();
            int top = (image.Size.Height - n) / 2, left = (image.Size.Width - n) / 2;
            double mean = 0;
            for (int r = 0; r < n; r++)
            for (int c = 0; c < n; c++)
                mean += pixels[top + r, left + c];
            mean /= n * n;
            var data = new Complex[n, n];
            for (int r = 0; r < n; r++)
            for (int c = 0; c < n; c++)
            {
                double window = (0.5 - 0.5 * Math.Cos(2 * Math.PI * r / n)) * (0.5 - 0.5 * Math.Cos(2 * Math.PI * c / n));
                data[r, c] = (pixels[top + r, left + c] - mean) * window;
            }

            Fft2(data, inverse: false);
            return data;
        }

        private static void Fft2(Complex[,] data, bool inverse)
        {
            int n = data.GetLength(0);
            var line = new Complex[n];
            for (int pass = 0; pass < 2; pass++)
            for (int i = 0; i < n; i++)
            {
                for (int j = 0; j < n; j++) line[j] = pass == 0 ? data[i, j] : data[j, i];
                Fft(line, inverse);
                for (int j = 0; j < n; j++)
                {
                    if (pass == 0) data[i, j] = line[j];
                    else data[j, i] = line[j];
                }
            }
        }

        /// <summary>A complex number (System.Numerics is not referenced by the example).</summary>
        private readonly struct Complex
        {
            public readonly double Real, Imaginary;
            public Complex(double real, double imaginary) { Real = real; Imaginary = imaginary; }
            public double Magnitude => Math.Sqrt(Real * Real + Imaginary * Imaginary);
            public Complex Conjugate => new Complex(Real, -Imaginary);
            public static implicit operator Complex(double value) => new Complex(value, 0);
            public static Complex operator +(Complex a, Complex b) => new Complex(a.Real + b.Real, a.Imaginary + b.Imaginary);
            public static Complex operator -(Complex a, Complex b) => new Complex(a.Real - b.Real, a.Imaginary - b.Imaginary);
            public static Complex operator *(Complex a, Complex b) =>
                new Complex(a.Real * b.Real - a.Imaginary * b.Imaginary, a.Real * b.Imaginary + a.Imaginary * b.Real);
            public static Complex operator /(Complex a, double b) => new Complex(a.Real / b, a.Imaginary / b);
        }

        /// <summary>In-place radix-2 FFT (the inverse scaled by 1/n).</summary>
        private static void Fft(Complex[] a, bool inverse)
        {
            int n = a.Length;
            for (int i = 1, j = 0; i < n; i++)
            {
                int bit = n >> 1;
                for (; (j & bit) != 0; bit >>= 1) j ^= bit;
                j ^= bit;
                if (i < j) (a[i], a[j]) = (a[j], a[i]);
            }

            for (int len = 2; len <= n; len <<= 1)
            {
                double angle = 2 * Math.PI / len * (inverse ? 1 : -1);
                var step = new Complex(Math.Cos(angle), Math.Sin(angle));
                for (int i = 0; i < n; i += len)
                {
                    var w = new Complex(1, 0);
                    for (int k = 0; k < len / 2; k++)
                    {
                        var u = a[i + k];
                        var v = a[i + k + len / 2] * w;
                        a[i + k] = u + v;
                        a[i + k + len / 2] = u - v;
                        w *= step;
                    }
                }
            }

            if (inverse)
                for (int i = 0; i < n; i++) a[i] /= n;
        }
    }
}
