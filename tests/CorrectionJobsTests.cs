/*
 * Exercises the TEM plug-in's correction paths, each test on a fresh TestHost. The paths covered
 * are alignment corrections (stored per magnification key, applied to tile layers, exported and
 * imported), tiling corrections (scale and angle applied to tile positions, written to and read
 * back from files), reference-matrix lookup, registration quality scoring and the
 * cross-correlation display model. Most tests call a CorrectionJobs helper that runs the whole
 * scenario and returns a result record, whose fields are then compared with values worked out
 * here. The one process-wide setting a test changes is put back in a finally block.
 */
using System;
using System.IO;
using System.Linq;
using Example;
using Maps.Common.Extensions;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Plugin.TEM.Manager;
using Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction;
using Xunit;

namespace Tests
{
    public class CorrectionJobsTests
    {
        /// <summary>
        /// Each call gives a new path under the temp folder's tem-tests subfolder, with a
        /// 32-hex-digit GUID ("N" format, no hyphens) before the name, so repeated runs never share
        /// a file; nothing here creates the folder or deletes the file.
        /// </summary>
        private static string TempFile(string name) =>
            Path.Combine(Path.GetTempPath(), "tem-tests", Guid.NewGuid().ToString("N") + "-" + name);

        [Fact]
        public void AlignJobSavesTheTableMovesTheStageAgainstItAndExportsIt()
        {
            var host = TestHost.Start();
            var export = TempFile("alignment.xml");

            // The three numbers form the AlignmentCorrection that Align must store and return as
            // Stored; the last argument is the path the table is exported to.
            var result = CorrectionJobs.Align(host, 2e-6, -1e-6, 0.01, export);

            Assert.Equal(new AlignmentCorrection(2e-6, -1e-6, 0.01), result.Stored);
            // A second AlignmentCorrections that loads its tables on creation reads them from
            // disk, so the asserts below check what was persisted rather than the instance Align
            // used.
            var reloaded = new AlignmentCorrections(host.Services.ConfigurationProvider, loadTablesOnCreation: true);
            Assert.Equal(Path.Combine(host.Services.ConfigurationProvider.CurrentVersionAppDataFullPath, "AlignmentCorrectionsTableTem.xml"), result.TableFile);
            Assert.Equal(result.Stored, reloaded.LookupTableTem.Get(result.Key));
            // The same correction is also the only entry in the EFTEM and STEM tables.
            Assert.Equal(new AlignmentCorrection(2e-6, -1e-6, 0.01), reloaded.LookupTableEftem.GetAll().Single().Value);
            Assert.Equal(new AlignmentCorrection(2e-6, -1e-6, 0.01), reloaded.LookupTableStem.GetAll().Single().Value);
            // The stage goes to the target less the shift, so the field of view lands on the target.
            Assert.Equal(18e-6, result.StageAfter.X.Value.Meters, 9);
            // With the 2 µm, -1 µm shift, stage positions of 18 µm and 11 µm mean the target was
            // 20 µm, 10 µm.
            Assert.Equal(11e-6, result.StageAfter.Y.Value.Meters, 9);
            Assert.True(result.FovFollowed);

            // These tables are filled from the exported file through Import, so the entry found
            // shows the export round-trips.
            var imported = new AlignmentCorrections(host.Services.ConfigurationProvider);
            imported.Import(export);
            Assert.Equal(result.Stored, imported.LookupTableTem.Get(result.Key));

            // A truncated XML document must make Import throw FileFormatException with this exact
            // message, and the plug-in's existing TEM entry must still be there afterwards.
            File.WriteAllText(export, "<AlignmentCorrectionsLookupTables><broken");
            var error = Assert.Throws<FileFormatException>(() => host.Plugin.AlignmentCorrections.Import(export));
            Assert.Equal("Could not import", error.Message);
            Assert.Equal(result.Stored, host.Plugin.AlignmentCorrections.LookupTableTem.Get(result.Key));
        }

        [Fact]
        public void AlignmentCorrectionsAddUpOncePerMagnificationAndFallBackToTheNextLowerOne()
        {
            var host = TestHost.Start();
            var first = host.CreateTileLayer(InstrumentMode.Tem, 1, 1, 0, 0);
            // Both layers are made alike and so share one TEM magnification key; the second starts
            // 50 µm to the right.
            var second = host.CreateTileLayer(InstrumentMode.Tem, 1, 1, 50e-6, 0);

            // Corrections for one key add up: 1 µm, 0, 0 and then 2 µm, 1 µm, 0 leave a single
            // entry of 3 µm, 1 µm, 0. The second layer is only in the first call, so it moves just
            // 1 µm, from 50 µm to 51 µm.
            host.Plugin.AlignmentCorrector.ApplyAlignmentCorrection(new[] { first, second }, new AlignmentCorrection(1e-6, 0, 0));
            host.Plugin.AlignmentCorrector.ApplyAlignmentCorrection(new[] { first }, new AlignmentCorrection(2e-6, 1e-6, 0));

            var key = host.Plugin.AlignmentCorrections.LookupTableTem.GetAllKeys().Single();
            Assert.Equal(new AlignmentCorrection(3e-6, 1e-6, 0), host.Plugin.AlignmentCorrections.LookupTableTem.Get(key));
            Assert.Equal(51e-6, second.Origin.X.Value.Meters, 9);
            // A key at twice the magnification has no entry of its own and falls back to the lower
            // one. An LM key of 1000 finds nothing and gives AlignmentCorrection.Empty.
            var higher = new MagnificationKeyTem(key.MagnificationMode, key.MagnificationValue * 2);
            Assert.Equal(new AlignmentCorrection(3e-6, 1e-6, 0), host.Plugin.AlignmentCorrections.GetAlignmentCorrectionByKey(higher));
            Assert.Equal(AlignmentCorrection.Empty, host.Plugin.AlignmentCorrections.GetAlignmentCorrectionByKey(new MagnificationKeyTem(MagnificationModeTem.LM, 1000)));
            // An empty layer array is rejected with InvalidOperationException rather than stored
            // as a correction.
            Assert.Throws<InvalidOperationException>(() => host.Plugin.AlignmentCorrector.ApplyAlignmentCorrection(new Maps.Plugins.Interfaces.ITileLayer[0], new AlignmentCorrection(1e-6, 0, 0)));
        }

        [Fact]
        public void FieldOfViewTurnsByTheAlignmentRotationOnceHoweverOftenTheStageMoves()
        {
            var host = TestHost.Start();
            var fov = host.Plugin.Microscope.FovModel;
            var layer = host.CreateTileLayer(InstrumentMode.Tem, 1, 1, 0, 0);
            host.Plugin.AlignmentCorrector.ApplyAlignmentCorrection(new[] { layer }, new AlignmentCorrection(0, 0, 0.01));

            // The simulated optics give the field of view no turn of its own (0 rad), so after
            // each move it is turned by the correction's 0.01 rad, not once more per move.
            foreach (var x in new[] { 40e-6, 60e-6 })
            {
                // Each move goes to a different X, so the wait can only succeed once the field of
                // view has followed this move, not the previous one.
                host.Plugin.MicroscopeManager.MoveTo(host, new Position(Length.FromMeters(x), Length.FromMeters(10e-6)));
                bool landed = ExampleHost.WaitFor(() => Math.Abs(fov.CurrentFov.X.Meters - x) < 1e-10
                    && Math.Abs(fov.CurrentFov.RotationAngle.Radians - 0.01) < 1e-9, 5000);
                // When WaitFor gives up, the message reports where the field of view ended and how
                // far it was turned.
                Assert.True(landed, $"field of view at {fov.CurrentFov.X.Meters} m, turned {fov.CurrentFov.RotationAngle.Radians} rad");
            }
        }

        [Fact]
        public void TilingJobCorrectsTilePositionsAndKeepsTheCorrectionInItsFiles()
        {
            var host = TestHost.Start();
            var file = TempFile("tiling.xml");

            // Tiling stores a correction with scale 1.25 and angle 10° for a layer, computes
            // corrected and uncorrected tile positions, and writes and reads the correction
            // through the given file.
            var result = CorrectionJobs.Tiling(host, 1.25, 10, file);

            var origin = result.Layer.Origin.ToBaseType();
            // Worked example: a tile 10 µm right of the origin (dx = 10e-6, dy = 0) with c ≈ 0.985
            // and s ≈ 0.174 gets corrected offsets of about 7.88 µm in X and -1.39 µm in Y.
            double c = Math.Cos(10 * Math.PI / 180), s = Math.Sin(10 * Math.PI / 180);
            foreach (var tile in result.Tiles)
            {
                // Offset from the origin turned 10° clockwise and divided by the scale (scan rotation 0).
                double dx = tile.Uncorrected.X.Value.Meters - origin.X.Value.Meters;
                double dy = tile.Uncorrected.Y.Value.Meters - origin.Y.Value.Meters;
                Assert.Equal(origin.X.Value.Meters + (c * dx + s * dy) / 1.25, tile.Corrected.X.Value.Meters, 9);
                Assert.Equal(origin.Y.Value.Meters + (-s * dx + c * dy) / 1.25, tile.Corrected.Y.Value.Meters, 9);
            }

            // At least one tile must move by more than 0.1 µm in X, so the loop cannot pass with
            // every tile sitting on the origin.
            Assert.Contains(result.Tiles, t => Math.Abs(t.Corrected.X.Value.Meters - t.Uncorrected.X.Value.Meters) > 1e-7);
            // The reloaded correction keeps scale and angle, the write reports success, and the
            // file read back holds exactly one correction, under the job's key.
            Assert.Equal(1.25, result.Reloaded.Scale);
            Assert.Equal(10, result.Reloaded.Angle.Value.Degrees, 9);
            Assert.True(result.WriteResult.Success);
            Assert.Equal(result.Key, result.ReadBack.Corrections.Single().CorrectionKey);

            // A malformed file gives a Failure result and an empty list, not an exception.
            File.WriteAllText(file, "<ArrayOfTilingCorrection><broken");
            var (read, corrections) = host.Plugin.TilingCorrectionsService.ReadCorrectionsFromFile(file);
            Assert.True(read.Failure);
            Assert.Empty(corrections);
        }

        [Fact]
        public void TilingCorrectionReplacesTheOneOfAnEqualKeyAndIsSkippedWhenTheLayerDisablesIt()
        {
            var host = TestHost.Start();
            var layer = host.CreateTileLayer(InstrumentMode.Tem, 2, 2, 0, 0);
            var parameters = host.CacheTem.GetParameters(layer);
            // The key is built from the layer's own parameters: upper-cased camera name,
            // magnification rounded to an int, probe mode defaulted when null, and the LM or HM
            // range from the magnification mode.
            var key = new TilingCorrectionKey(InstrumentMode.Tem, parameters.CameraName.ToUpperInvariant(), (int)Math.Round(parameters.Magnification.Value),
                parameters.ProbeMode ?? default, parameters.MagnificationMode == MagnificationModeTem.LM ? MagnificationRange.LM : MagnificationRange.HM);
            var service = host.Plugin.TilingCorrectionsService;
            // Two corrections under an equal key: the second replaces the first, so only the 0.5
            // scale is left.
            service.AddCorrection(key, 2.0, Angle.Empty, null);
            service.AddCorrection(key, 0.5, Angle.Empty, null);
            var calculator = new TilingCorrectedTilePositionCalculator(layer, host.Plugin.Microscope, parameters, InstrumentMode.Tem,
                new RotatedTilePositionCalculator(layer), host.Services.NotificationsService, host.Services.NotificationsService.OpenPipeline("test"));
            var uncorrected = new RotatedTilePositionCalculator(layer).CalcTilePosition(1, 1);

            Assert.Equal(0.5, service.GetCorrections().Single().Scale);
            // With scale 0.5 and no angle, dividing by the scale doubles the uncorrected X.
            Assert.Equal(2 * uncorrected.X.Value.Meters, calculator.CalcTilePosition(1, 1).X.Value.Meters, 9);
            // Turning the layer's TilingCorrectionEnabled off makes the same calculator instance
            // return the uncorrected X, so the flag is read on each call.
            parameters.TilingCorrectionEnabled = false;
            Assert.Equal(uncorrected.X.Value.Meters, calculator.CalcTilePosition(1, 1).X.Value.Meters, 12);
        }

        [Fact]
        public void TilingCorrectedPositionKeepsItsAlphaTilt()
        {
            var host = TestHost.Start();
            var parameters = host.CacheTem.GetParameters(host.CreateTileLayer(InstrumentMode.Tem, 1, 1, 0, 0));
            var key = new TilingCorrectionKey(InstrumentMode.Tem, parameters.CameraName, (int)Math.Round(parameters.Magnification.Value),
                parameters.ProbeMode ?? default, parameters.MagnificationMode == MagnificationModeTem.LM ? MagnificationRange.LM : MagnificationRange.HM);
            // The identity matrix leaves the plane coordinates as they are; the test is about what
            // happens to the tilt and rotation.
            host.Plugin.TilingCorrectionsService.AddCorrection(key, System.Windows.Media.Matrix.Identity);
            // EnableTomographyTilingCorrection in the plug-in's settings, which are read once per
            // process (off in the shipped file): set for this case only.
            var setting = typeof(TemConfiguration).GetProperty(nameof(TemConfiguration.EnableTomographyTilingCorrection));
            // The shipped value is kept so the finally block can restore it for the rest of the
            // process.
            var shipped = TemConfiguration.Current.EnableTomographyTilingCorrection;
            setting.SetValue(TemConfiguration.Current, true);
            try
            {
                // The 30° angle passed here must come back as AT, and the position has no
                // rotation, which must stay null.
                var tilted = new Position(Length.FromMeters(10e-6), Length.FromMeters(5e-6), null, null, Angle.FromDegrees(30), null);

                var corrected = host.Plugin.Microscope.FovModel.ConvertUncorrectedPositionToTilingCorrected(tilted, new FovContextTemEftem(InstrumentMode.Tem, parameters));

                Assert.Equal(30, corrected.AT.Value.Degrees, 9);
                Assert.Null(corrected.R);
            }
            finally
            {
                setting.SetValue(TemConfiguration.Current, shipped);
            }
        }

        [Fact]
        public void ReferenceJobFindsTheMatrixForAnEqualKeyOnlyAndNoneAfterClearing()
        {
            var host = TestHost.Start();

            // Reference stores a matrix and then looks it up three times: for an equal key, for a
            // different key, and after the store is cleared. Only the first lookup may return a
            // matrix.
            var (found, other, cleared) = CorrectionJobs.Reference(host, 2, 90);

            Assert.NotNull(found);
            Assert.Null(other);
            Assert.Null(cleared);
        }

        [Fact]
        public void QualityJobScoresTheWorstCheckAndGivesItsHint()
        {
            var host = TestHost.Start();

            // Only the arguments after the host change between calls. Going from 3, 3, 0 to 2, 3,
            // 1 drops the score from High to Medium with the "could not be computed" hint. Keeping
            // 3, 3, 1 but raising the last value from 0.2e-6 to 1e-6 gives Low with the "very
            // large" hint.
            Assert.Equal(RegistrationQualityScore.High, CorrectionJobs.Quality(host, 3, 3, 0, 0.1e-6, 0.2e-6).QualityScore);
            var medium = CorrectionJobs.Quality(host, 2, 3, 1, 0.1e-6, 0.2e-6);
            Assert.Equal(RegistrationQualityScore.Medium, medium.QualityScore);
            Assert.StartsWith("Correction could not be computed", medium.Hint);
            var low = CorrectionJobs.Quality(host, 3, 3, 1, 0.1e-6, 1e-6);
            Assert.Equal(RegistrationQualityScore.Low, low.QualityScore);
            Assert.StartsWith("The computed correction is very large", low.Hint);
        }

        [Fact]
        public void CrossCorrelationPlacesTheCirclesAtTheShiftsFromTheImageCentre()
        {
            var host = TestHost.Start();
            // Two measured shifts in pixels, (-36.2, 24) and (61, -3), plus a third value of 0.3.
            var shift = new Rendario.Applications.Calibrations.BusinessLogic.Tasks.MeasureShiftResults(
                new Rendario.Drawing.PointD(-36.2, 24), new Rendario.Drawing.PointD(61, -3), 0.3);

            var result = CorrectionJobs.CrossCorrelate(host, shift);

            // The cross marks the image's centre; each circle sits at its shift from it (the
            // helper's rounding adds one pixel).
            var model = result.Model;
            // Integer division takes the lower pixel as the centre when a size is odd.
            int cx = result.Image2.Size.Width / 2, cy = result.Image2.Size.Height / 2;
            // The cross's first line ends 5 pixels left of the centre.
            Assert.Equal(new System.Windows.Point(cx - 5, cy), model.CrossData.Line1.Item2);
            // -36.2 becomes -36 before the helper's extra pixel; for an image 512 pixels wide, X
            // is 256 - 36 + 1 = 221.
            Assert.Equal(new System.Windows.Point(cx - 36 + 1, cy + 24 + 1), model.PrimaryCircle.Center);
            Assert.Equal(new System.Windows.Point(cx + 61 + 1, cy - 3 + 1), model.SecondaryCircle.Center);
            // The CrossCenter graphic is placed at the primary circle's centre, not at the image
            // centre marked by the cross.
            Assert.Equal(model.PrimaryCircle.Center, result.Graphics["CrossCenter"]);
        }
    }
}
