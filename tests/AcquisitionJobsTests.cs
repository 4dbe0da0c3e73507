/*
 * Runs whole tile-set acquisitions on a freshly started test host in TEM, EFTEM and STEM mode,
 * through AcquisitionJobs.Acquire. The tests check the job and engine states, where each tile was
 * taken, and the instrument state the run leaves behind. Tile positions are compared with the
 * plug-in's own position calculators. Stored tiles are reloaded as ushort arrays, and neighbouring
 * images are compared by Pearson correlation of pixel strips, so overlap is proved by content and
 * not only by coordinates. The failure cases go through AcquisitionJobs.Mistake with a scenario
 * name and check only the message it returns and what was stored.
 */
using System;
using System.IO;
using System.Linq;
using Example;
using Maps.Common.PerseusBase;
using Maps.Common.Utils;
using Rendario.Applications.Common.Omp.Simulation;
using Rendario.Applications.Perseus.Plugin.TEM.Manager;
using Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Tile-set acquisition through the plug-in's job creator and TemAcquisitionJobEngine, run by the
    /// host's acquisition director (example/Jobs/AcquisitionJobs.cs).
    /// </summary>
    public class AcquisitionJobsTests
    {
        /// <summary>
        /// Turns off console printing on the director and health monitoring, then acquires. In the
        /// tests, the first two args give the rows and columns: "1", "2" yields tiles in columns 0
        /// and 1, and "2", "2" yields four tiles. The last two are matched in the first test
        /// against FocusPlane(..., 10e-6, -8e-6).
        /// </summary>
        private static AcquisitionJobs.AcquisitionResult Run(ExampleHost host, InstrumentMode mode, AcquisitionJobs.AcquisitionOptions options, params string[] args)
        {
            host.Services.AcquisitionJobDirector.Print = false;
            host.Services.HealthMonitoring.Print = false;
            return AcquisitionJobs.Acquire(host, mode, args, options);
        }

        /// <summary>
        /// Loads a stored raw tile into a [row, column] array of Height × Width, so that column
        /// indices run across the image as StripCorrelation expects.
        /// </summary>
        private static ushort[,] Pixels(string file)
        {
            var image = ImageFileHelper.LoadRawImage(file);
            var access = image.GetReadAccess<ushort>();
            var pixels = new ushort[image.Descriptor.Height, image.Descriptor.Width];
            for (int r = 0; r < pixels.GetLength(0); r++)
                for (int c = 0; c < pixels.GetLength(1); c++)
                    pixels[r, c] = access[r, c];
            return pixels;
        }

        /// <summary>Pearson correlation of two equally sized column strips of two images.</summary>
        private static double StripCorrelation(ushort[,] a, int aColumn, ushort[,] b, int bColumn, int width)
        {
            int rows = a.GetLength(0);
            var xs = new double[rows * width];
            var ys = new double[rows * width];
            for (int r = 0, i = 0; r < rows; r++)
                for (int c = 0; c < width; c++, i++)
                {
                    xs[i] = a[r, aColumn + c];
                    ys[i] = b[r, bColumn + c];
                }

            return Correlation(xs, ys);
        }

        /// <summary>
        /// Pearson r is the sum of the products of deviations divided by the square root of the
        /// product of the sums of squared deviations. For example, xs {1,2,3} and ys {2,4,6} have
        /// means 2 and 4, giving sxy = 4, sxx = 2, syy = 8 and r = 4 / 4 = 1. A constant input
        /// gives 0/0 = NaN, and any comparison with NaN is false, so the asserts below fail.
        /// </summary>
        private static double Correlation(double[] xs, double[] ys)
        {
            double mx = xs.Average(), my = ys.Average(), sxy = 0, sxx = 0, syy = 0;
            for (int i = 0; i < xs.Length; i++)
            {
                sxy += (xs[i] - mx) * (ys[i] - my);
                sxx += (xs[i] - mx) * (xs[i] - mx);
                syy += (ys[i] - my) * (ys[i] - my);
            }

            return sxy / Math.Sqrt(sxx * syy);
        }

        /// <summary>
        /// Swaps rows and columns, so that the vertical overlap can be measured with the
        /// column-based StripCorrelation.
        /// </summary>
        private static ushort[,] Transpose(ushort[,] pixels)
        {
            var result = new ushort[pixels.GetLength(1), pixels.GetLength(0)];
            for (int r = 0; r < pixels.GetLength(0); r++)
                for (int c = 0; c < pixels.GetLength(1); c++)
                    result[c, r] = pixels[r, c];
            return result;
        }

        /// <summary>
        /// Cast on a rectangular array enumerates it row by row, so two Flat results of equally
        /// sized images line up pixel for pixel.
        /// </summary>
        private static double[] Flat(ushort[,] pixels) => pixels.Cast<ushort>().Select(p => (double)p).ToArray();

        [Fact]
        public void TemTileSetIsAcquiredTileByTileAtTheCalculatorsPositions()
        {
            var host = TestHost.Start();
            // CloseValves starts the run with the column valves closed. The assertions below
            // expect the director to log the offered fix and the valves to end up OPEN.
            var result = Run(host, InstrumentMode.Tem, new AcquisitionJobs.AcquisitionOptions { CloseValves = true }, "2", "2", "10", "-8");
            var layer = result.Layer;

            Assert.Equal(JobState.Finished, result.Job.JobState);
            Assert.Equal(1.0, result.Job.Progress, 6);
            // The engine passes through these states exactly once, in this order, for a run that
            // ends normally.
            Assert.Equal(new[] { "Starting", "Running", "Completed", "Idle" }, result.EngineStates);
            Assert.Contains(host.Services.AcquisitionJobDirector.Log, l => l.Contains("column valves are closed") && l.Contains("applying the offered fix"));
            Assert.Equal(Rendario.Applications.Common.Omp.Interface.ValveState.OPEN, SimulatedInstrument.Current.Vacuum.ColumnValvesState);
            Assert.Equal(result.SpotSizeAfter, result.Parameters.SpotSize);

            // One image per tile, each at the position the plug-in's calculator gives, with the
            // focus interpolated from the three focus points there.
            var stored = host.Services.ImageDataService.StoredTiles.Where(t => t.LayerGuid == layer.Guid).ToList();
            Assert.Equal(4, stored.Count);
            // Builds the same calculator chain the plug-in uses for TEM: a tiling-corrected
            // calculator wrapped around the rotated one, for the same layer and parameters.
            var calculator = new TilingCorrectedTilePositionCalculator(layer, host.Plugin.Microscope, (IAcquisitionParametersTemEftem)result.Parameters,
                InstrumentMode.Tem, new RotatedTilePositionCalculator(layer), host.Services.NotificationsService, host.Services.NotificationsService.OpenPipeline("test"));
            Assert.Equal(4, result.Tiles.Count);
            foreach (var tile in result.Tiles)
            {
                var expected = calculator.CalcTilePosition(tile.Column, tile.Row);
                Assert.Equal(expected.X.Value.Meters, tile.X, 9);
                Assert.Equal(expected.Y.Value.Meters, tile.Y, 9);
                // Focus comes from the plane given by the run's last two arguments in metres,
                // checked to 12 decimals at the tile's own position.
                Assert.Equal(AcquisitionJobs.FocusPlane(tile.X, tile.Y, 10e-6, -8e-6), tile.Focus, 12);
                Assert.Single(stored, s => s.Row == tile.Row && s.Column == tile.Column && File.Exists(s.FilePath));
            }

            // Neighbouring tiles are one tile less the overlap apart, and their images overlap:
            // the right edge of a tile shows what the left edge of the next one shows.
            var t00 = result.Tiles.Single(t => t.Row == 0 && t.Column == 0);
            var t01 = result.Tiles.Single(t => t.Row == 0 && t.Column == 1);
            // The step between columns is the tile width less its overlap. For example, a 4 µm
            // tile with 0.1 overlap puts the columns 3.6 µm apart.
            Assert.Equal((1 - layer.HorizontalOverlap) * layer.TileHfw.Meters, t01.X - t00.X, 9);
            var left = Pixels(stored.Single(s => s.Row == 0 && s.Column == 0).FilePath);
            var right = Pixels(stored.Single(s => s.Row == 0 && s.Column == 1).FilePath);
            Assert.Equal(layer.TilePixelWidth, left.GetLength(1));
            Assert.Equal(layer.TilePixelHeight, left.GetLength(0));
            // The cast truncates: a 512-pixel tile with 0.1 overlap gives 51 shared columns.
            int overlap = (int)(layer.HorizontalOverlap * layer.TilePixelWidth);
            // The strip is half the overlap and starts a quarter of the overlap in. Both strips
            // therefore lie inside the shared band, away from its edges.
            int strip = overlap / 2;
            int width = left.GetLength(1);
            // Column width - overlap + k of the left tile shows the same specimen as column k of
            // the right tile. In the 512 px example, columns 473–497 of the left tile are compared
            // with columns 12–36 of the right tile.
            double same = StripCorrelation(left, width - overlap + strip / 2, right, strip / 2, strip);
            // The control strip pairs the left edges of both tiles, which show different parts of
            // the specimen.
            double other = StripCorrelation(left, strip / 2, right, strip / 2, strip);
            // The overlap must match well in absolute terms and clearly better than the unrelated
            // strips, so a uniformly bright image cannot pass.
            Assert.True(same > 0.5 && same > other + 0.3, $"overlap correlation {same:0.00}, elsewhere {other:0.00}");

            // Row 1 lies below row 0 (towards -y): the bottom edge of a tile shows what the top
            // edge of the one below shows.
            var t10 = result.Tiles.Single(t => t.Row == 1 && t.Column == 0);
            // Row 1 sits one tile height less the vertical overlap lower, so the difference in Y
            // is negative.
            Assert.Equal(-(1 - layer.VerticalOverlap) * layer.TileVfw.Meters, t10.Y - t00.Y, 9);
            var top = Transpose(left);
            var bottom = Transpose(Pixels(stored.Single(s => s.Row == 1 && s.Column == 0).FilePath));
            int overlapV = (int)(layer.VerticalOverlap * layer.TilePixelHeight);
            int stripV = overlapV / 2;
            // After the transpose, GetLength(1) is the original image height, so these column
            // offsets count rows from the top.
            int height = top.GetLength(1);
            double sameV = StripCorrelation(top, height - overlapV + stripV / 2, bottom, stripV / 2, stripV);
            double otherV = StripCorrelation(top, stripV / 2, bottom, stripV / 2, stripV);
            Assert.True(sameV > 0.5 && sameV > otherV + 0.3, $"vertical overlap correlation {sameV:0.00}, elsewhere {otherV:0.00}");
        }

        [Fact]
        public void EftemTileSetInsertsOrRetractsTheSlitAsTheLayerAsks()
        {
            var host = TestHost.Start();
            // Runs one row of two tiles with the slit requested at width 15.
            var withSlit = Run(host, InstrumentMode.Eftem, new AcquisitionJobs.AcquisitionOptions { SlitWidth = 15 }, "1", "2", "20", "20");

            Assert.Equal(JobState.Finished, withSlit.Job.JobState);
            Assert.False(withSlit.SlitInsertedBefore);
            Assert.True(withSlit.SlitInsertedAfter);
            Assert.Equal(15, withSlit.SlitWidthAfter.Value, 6);
            Assert.All(withSlit.Tiles, t => Assert.True(t.SlitInserted));
            Assert.Equal(2, host.Services.ImageDataService.StoredTiles.Count(t => t.LayerGuid == withSlit.Layer.Guid));

            // The same host still has the slit inserted from the first run. A null SlitWidth must
            // retract it before any tile is taken.
            var withoutSlit = Run(host, InstrumentMode.Eftem, new AcquisitionJobs.AcquisitionOptions { SlitWidth = null }, "1", "1", "-20", "20");

            Assert.Equal(JobState.Finished, withoutSlit.Job.JobState);
            Assert.True(withoutSlit.SlitInsertedBefore);
            Assert.False(withoutSlit.SlitInsertedAfter);
            Assert.All(withoutSlit.Tiles, t => Assert.False(t.SlitInserted));
        }

        [Fact]
        public void StemTileSetFillsOneChannelPerDetectorWithTheBeamBlankedBetweenTiles()
        {
            var host = TestHost.Start();
            // Two detectors on two tiles: four stored images are expected, one per tile and
            // channel.
            var result = Run(host, InstrumentMode.Stem, new AcquisitionJobs.AcquisitionOptions { Detectors = new[] { "HAADF", "BF-S" } }, "1", "2", "0", "0");
            var layer = result.Layer;

            Assert.Equal(JobState.Finished, result.Job.JobState);
            // Channels in reverse selection order; the reference channel is the first detector.
            Assert.Equal(new[] { "BF-S", "HAADF" }, layer.ChannelDefinitions.Select(c => c.DisplayName));
            // Index 1 is HAADF, the first detector selected, because the channels are stored in
            // reverse order.
            Assert.Equal(1, layer.ReferenceChannelIndex);
            // STEM tiles are expected at the plain rotated positions, with none of the tiling
            // correction checked for TEM.
            var rotated = new RotatedTilePositionCalculator(layer);
            foreach (var tile in result.Tiles)
            {
                var expected = rotated.CalcTilePosition(tile.Column, tile.Row);
                Assert.Equal(expected.X.Value.Meters, tile.X, 9);
                Assert.Equal(expected.Y.Value.Meters, tile.Y, 9);
            }

            // The second tile is entered with the beam already blanked by the end of the first
            // tile.
            Assert.True(result.Tiles.Single(t => t.Column == 1).BeamBlankedBefore);
            Assert.True(result.BeamBlankedAfter);

            // Each channel holds its own detector's image: bright field is the negative of the
            // annular dark field of the same scan.
            var stored = host.Services.ImageDataService.StoredTiles.Where(t => t.LayerGuid == layer.Guid).ToList();
            Assert.Equal(4, stored.Count);
            foreach (int column in new[] { 0, 1 })
            {
                // Channel 0 is BF-S and channel 1 is HAADF, following the reversed order checked
                // above.
                var bf = Flat(Pixels(stored.Single(s => s.Column == column && s.ChannelIndex == 0).FilePath));
                var haadf = Flat(Pixels(stored.Single(s => s.Column == column && s.ChannelIndex == 1).FilePath));
                Assert.True(Correlation(bf, haadf) < -0.3, $"BF/HAADF correlation {Correlation(bf, haadf):0.00}");
            }
        }

        [Fact]
        public void AStemScanTheMicroscopeRefusesFailsTheJobWithTheBeamBlanked()
        {
            var host = TestHost.Start();
            // The microscope's own user interface is scanning: the job's scan is refused.
            SimulatedInstrument.Current.OtherApplicationScanning = true;
            // Default options: one tile, no detectors named.
            var result = Run(host, InstrumentMode.Stem, new AcquisitionJobs.AcquisitionOptions(), "1", "1", "0", "0");

            Assert.Equal("error trying to acquire an image.", result.Job.ErrorMessage);
            // Looks only at the last report starting with "Acquisition", so earlier reports of
            // other kinds do not matter.
            Assert.Equal("Acquisition failed", host.Services.HealthMonitoring.Reports.Last(r => r.StartsWith("Acquisition", StringComparison.Ordinal)));
            Assert.Empty(host.Services.ImageDataService.StoredTiles);
            // The beam is expected blanked after a failed scan as well as after a successful one.
            Assert.True(result.BeamBlankedAfter);
        }

        [Fact]
        public void StemEdsStopsAtTheAnalyticsLicence()
        {
            var host = TestHost.Start();
            var result = Run(host, InstrumentMode.Stem, new AcquisitionJobs.AcquisitionOptions { Eds = true }, "1", "1", "0", "0");

            // Without the licence the job is refused before it starts, so the engine never changes
            // state and nothing is stored.
            Assert.False(result.Job.CanBeStarted);
            Assert.Equal("Chosen tile layer type STEM requires analytics license.", result.Job.ErrorMessage);
            Assert.Empty(result.EngineStates);
            Assert.Empty(host.Services.ImageDataService.StoredTiles);
        }

        [Fact]
        public void StemEdsWithTheAnalyticsLicenceStoresTheEdsChannelImages()
        {
            var host = TestHost.Start();
            // Grants the analytics licence for this host only.
            host.Services.AnalyticsService.Provider.SetAcquisitionLicensedForTest(true);
            var result = Run(host, InstrumentMode.Stem, new AcquisitionJobs.AcquisitionOptions { Eds = true }, "1", "1", "0", "0");

            Assert.Equal(JobState.Finished, result.Job.JobState);
            var channels = result.Layer.ChannelDefinitions.Select(c => c.DisplayName).ToList();
            Assert.Equal(new[] { "HAADF", "C K", "Cu K" }, channels);
            // Keys each stored file by its channel's display name. This relies on the single tile
            // giving exactly one stored image per channel, since ToDictionary throws on a
            // duplicate key.
            var files = host.Services.ImageDataService.StoredTiles.Where(t => t.LayerGuid == result.Layer.Guid)
                .ToDictionary(t => channels[t.ChannelIndex], t => t.FilePath);
            // On the film: the carbon map follows the HAADF image (both the mass thickness), no copper.
            Assert.True(Correlation(Flat(Pixels(files["HAADF"])), Flat(Pixels(files["C K"]))) > 0.5);
            // The mean carbon count must exceed ten times the mean copper count.
            Assert.True(Flat(Pixels(files["C K"])).Average() > 10 * Flat(Pixels(files["Cu K"])).Average());
        }

        [Fact]
        public void StopEndsTheJobStoppedKeepingTheTilesAcquiredAndTheEngineCanRunItAgain()
        {
            var host = TestHost.Start();
            // Asks the run to stop after one of four tiles, so the progress of 0.25 below is 1/4.
            var result = Run(host, InstrumentMode.Tem, new AcquisitionJobs.AcquisitionOptions { StopAfterTiles = 1 }, "2", "2", "0", "0");

            Assert.Equal(JobState.Stopped, result.Job.JobState);
            Assert.Equal(new[] { "Starting", "Running", "Stopping", "Idle" }, result.EngineStates);
            Assert.Equal(0.25, result.Job.Progress, 6);
            // Single also proves that no other layer stored a tile.
            var kept = host.Services.ImageDataService.StoredTiles.Single();
            Assert.Equal((0, 0), (kept.Row, kept.Column));
            Assert.True(File.Exists(kept.FilePath));
            Assert.True(result.Layer.Tiles[0, 0].Acquired);
            Assert.False(result.Layer.Tiles[1, 0].Acquired);

            // The engine is idle again: the same layer's job runs to the end, with no warning
            // about a changed alignment.
            var job = host.Plugin.JobCreator.CreateJobForTileLayer(result.Layer);
            Assert.Same(result.Job, job);
            // The state is checked as soon as Start returns, so this relies on Start running the
            // job to its end before returning.
            host.Services.AcquisitionJobDirector.Start();
            Assert.Equal(JobState.Finished, job.JobState);
            Assert.DoesNotContain(host.Services.AcquisitionJobDirector.Log, l => l.StartsWith("warning", StringComparison.Ordinal));
            Assert.All(result.Layer.Tiles, t => Assert.True(t.Acquired));
        }

        [Fact]
        public void AnEftemJobWithTheMicroscopeInTemIsRefusedWithThePluginsMessage()
        {
            var host = TestHost.Start();
            host.Services.AcquisitionJobDirector.Print = false;

            // Mistake sets up the named wrong situation and returns the message the job was
            // refused or failed with.
            string message = AcquisitionJobs.Mistake(host, "wrong-mode");

            Assert.Equal("EFTEM mode is not available on microscope. In order to acquire a TEM Layer, please set microscope into EFTEM mode.", message);
        }

        [Fact]
        public void TheMicroscopeLeavingTheModeWhileTheJobStartsFailsItWithItsNotificationsClosed()
        {
            var host = TestHost.Start();
            // A first normal run proves the host works before the mode is switched underneath the
            // next run.
            Assert.Equal(JobState.Finished, Run(host, InstrumentMode.Tem, new AcquisitionJobs.AcquisitionOptions(), "1", "1", "0", "0").Job.JobState);
            // The user switches the microscope to STEM after the director's checks, as the engine starts.
            var engine = host.Plugin.JobEngines[InstrumentMode.Tem];
            // StateChanged fires on every transition; the handler acts only on Starting, which is
            // after the director's checks have passed.
            EventHandler toStem = (s, e) => { if (engine.State == JobState.Starting) ExampleHost.SetMicroscopeMode(InstrumentMode.Stem); };
            engine.StateChanged += toStem;
            var result = Run(host, InstrumentMode.Tem, new AcquisitionJobs.AcquisitionOptions(), "1", "1", "0", "0");
            // Unsubscribes so that later runs on this engine are not switched to STEM.
            engine.StateChanged -= toStem;

            Assert.Equal(JobState.Stopped, result.Job.JobState);
            Assert.Contains(result.DirectorLog, l => l.EndsWith("Microscope is not in the Instrument mode: TEM. Cannot Execute the Job.", StringComparison.Ordinal));
            // The last notification shows that the run's notification pipeline was closed even
            // though the job stopped early.
            Assert.Equal("pipeline closed", host.Services.NotificationsService.Notifications.Last().Message);
        }

        [Fact]
        public void InterpolatedFocusWithTwoFocusPointsFailsTheJobBeforeAnyTile()
        {
            var host = TestHost.Start();
            host.Services.AcquisitionJobDirector.Print = false;

            string message = AcquisitionJobs.Mistake(host, "focus-points");

            Assert.Equal("There are not enough finished 3D focus points to use interpolation.", message);
            Assert.Empty(host.Services.ImageDataService.StoredTiles);
            // The failure is caught before the engine leaves Idle.
            Assert.Equal(JobState.Idle, host.Plugin.JobEngines[InstrumentMode.Tem].State);
        }

        [Fact]
        public void ATileBeyondTheStageTravelIsDequeuedAndQueuedAnywayFailsItsJobAtTheMove()
        {
            var host = TestHost.Start();
            host.Services.AcquisitionJobDirector.Print = false;

            string message = AcquisitionJobs.Mistake(host, "outside-stage");

            // The tile lies 5 µm beyond the +1 mm end of the stage's x range, and the failure
            // comes only when the stage is asked to move there.
            Assert.Equal("Failed to move to position: Exception: Stage axis x: 0.001005 is outside -0.001..0.001.", message);
            Assert.Empty(host.Services.ImageDataService.StoredTiles);
            // Re-evaluated, the tile the user queued is dequeued again.
            var layer = host.Services.LayersManagerService.GetAllLayers().OfType<Maps.Plugins.Interfaces.ITileLayer>().Single();
            // Re-evaluating the queued state of the single tile layer clears the queued flag
            // again.
            host.Services.LayersManagerService.InvalidateTilesQueuedState(layer);
            Assert.False(layer.Tiles[0, 0].Queued);
        }
    }
}
