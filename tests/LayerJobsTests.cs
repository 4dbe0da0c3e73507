/*
 * Tests the plug-in's tile-layer handling, each on a freshly started host: creating layers from
 * the simulated microscope, acquisition checks and limits, stored metadata, layer operations and
 * the queued state of tiles. Most tests create layers with host.CreateTileLayer (mode, rows,
 * columns, then a position) and query host.Plugin.TileLayerManager or host.Services. The longer
 * scenarios are driven by the LayerJobs runners, and their outcome is asserted afterwards. The
 * instrument mode, condenser mode, column valves and current culture are process-wide, so tests
 * that change them restore them in finally blocks before other tests run.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Example;
using Maps.Plugins.Data;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Services.AnalyticsService;
using Rendario.Applications.Common.Omp.Simulation;
using Rendario.Applications.Perseus.Plugin.TEM.Manager;
using Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction;
using Xunit;
using OmpCondenserMode = Rendario.Applications.Common.Omp.Interface.CondenserMode;

namespace Tests
{
    /// <summary>The layer jobs (create, check, metadata, operations, dequeue) and the rules they rest on.</summary>
    public class LayerJobsTests
    {
        /// <summary>The simulated microscope is one per process: a test that changes it puts it back.</summary>
        private static void WithMode(InstrumentMode mode, Action action)
        {
            // The mode is set before the try, so the reset below only runs once the switch has
            // succeeded.
            ExampleHost.SetMicroscopeMode(mode);
            try
            {
                action();
            }
            finally
            {
                // This restores Tem rather than whatever mode was in force before the call, so it
                // assumes Tem is the resting mode between tests.
                ExampleHost.SetMicroscopeMode(InstrumentMode.Tem);
            }
        }

        [Fact]
        public void LayerJobInitialisesTheLayerFromTheMicroscopeAndDequeuesTilesPastTheStageLimit()
        {
            var host = TestHost.Start();
            var manager = host.Plugin.TileLayerManager;
            // A 3 by 5 grid placed near the edge of the stage range, so that only part of it can
            // be reached.
            var layer = host.CreateTileLayer(InstrumentMode.Tem, 3, 5, 893e-6, -897e-6);

            var parameters = host.CacheTem.GetParameters(layer);
            Assert.Equal(("BM-Ceta", 13500.0), (parameters.CameraName, parameters.Magnification.Value));
            // The tile width is read in micrometres and rounded to three places; 4000 x 4000
            // pixels at 16 bits per pixel is the camera frame the layer takes from the microscope.
            Assert.Equal((4.148, 4000, 4000, 16), (Math.Round(layer.TileHfw.Meters * 1e6, 3), layer.TilePixelWidth, layer.TilePixelHeight, layer.PixelFormat.BitsPerPixel));
            // Stage ±1 mm less twice the 50 µm keep-away and the 5 µm backlash: x <= 895 µm, y >= -895 µm.
            Assert.Equal(new[] { (0, 0), (0, 1), (0, 2) }, layer.Tiles.Where(t => t.Queued).Select(t => (t.Row, t.Column)).OrderBy(t => t));
            // Tiles dequeued past the stage limit do not block acquisition: the layer stays
            // acquirable with only three tiles queued.
            Assert.True(manager.CanBeAcquired(layer, out _));
            // MaxTilesInTileSet 400 and TileOverlapMinimum 0.05 of the host's app.config.
            var limits = manager.GetLimits(layer);
            // The row and column maxima match the 400-tile cap divided by the other dimension of
            // this 3 by 5 layer: 400 / 5 columns = 80 rows, and 400 / 3 rows = 133 columns,
            // rounded down.
            Assert.Equal((400u, 80u, 133u, 0.05, 0.8), (limits.TilesMax, limits.RowsMax, limits.ColumnsMax, limits.OverlapMin, limits.OverlapMax));
        }

        [Fact]
        public void LayerMetadataJobReadsTheTiffStoresTheMetadataAndReadsItBack()
        {
            var host = TestHost.Start();
            // The metadata runner leaves a grabbed image, a copy of it and a tile layer in the
            // host; the assertions below pick them out by display name and type.
            LayerJobs.RunMetadata(host, InstrumentMode.Tem);

            var layers = host.Services.LayersManagerService.GetAllLayers().ToList();
            // Single also checks that exactly one layer has each name.
            var image = layers.Single(l => l.DisplayName == "Grabbed image");
            var copy = layers.Single(l => l.DisplayName == "Copy of the grabbed image");
            var provider = host.Plugin.MetadataProvider;
            // The copy's metadata is exposed under the MetadataTIFF.xml key as the XML text
            // itself.
            Assert.StartsWith("<Metadata", provider.GetAllLayerMetadata(copy.Guid).Single(e => e.Key == "MetadataTIFF.xml").Value);
            // Besides the in-memory entry, the metadata is written to imageMetadata.xml in the
            // copy's metadata folder.
            Assert.True(File.Exists(Path.Combine(host.Services.ConfigurationProvider.GetLayerMetaDataFolder(copy), "imageMetadata.xml")));
            Assert.True(provider.CheckMetadata(copy.Guid));
            // The stored file wins over the image's own TIFF metadata.
            Assert.Equal(new DateTime(2020, 2, 2, 12, 0, 0, DateTimeKind.Utc),
                provider.GetMetadata<Rendario.Common.Metadata.MetadataQuantified>(image.Guid).Acquisition.AcquisitionDateTime.ToUniversalTime());
            // The tile layer has no stored metadata, so the check fails for it.
            Assert.False(provider.CheckMetadata(layers.OfType<TileLayer>().Single().Guid));
        }

        [Fact]
        public void AnEmptyMetadataFileCountsAsMissingAndTheImagesOwnMetadataIsRead()
        {
            var host = TestHost.Start();
            var image = new ImageLayer("Image", "image.tif");
            var tiffXml = new Rendario.Common.Metadata.MetadataQuantified { Acquisition = new Rendario.Common.Metadata.AcquisitionQuantified(new DateTime(2021, 3, 4, 5, 6, 7, DateTimeKind.Utc)) }.Serialize();
            // Writes a 4 x 4 16-bit TIFF whose private XML holds a known acquisition time, giving
            // the provider a fallback source to read.
            using (var writer = new Rendario.Imaging.IO.TiffFileWriter(Path.Combine(host.Services.ConfigurationProvider.GetImageLayerDataFolder(image), image.OriginalFilename)))
            {
                writer.RendarioXmlPrivateData = tiffXml;
                writer.Write(new Rendario.Imaging.RawImage(4, 4, Rendario.Imaging.RawImage.Encoding.Integer, 16, Rendario.Imaging.RawImage.Access.ReadWrite));
            }
            host.Services.LayersManagerService.AddLayer(image);
            // An imageMetadata.xml file now exists but is empty, so the test covers the case where
            // the file is present yet has no content.
            File.WriteAllText(Path.Combine(host.Services.ConfigurationProvider.GetLayerMetaDataFolder(image), "imageMetadata.xml"), string.Empty);

            var provider = host.Plugin.MetadataProvider;
            Assert.False(provider.CheckMetadata(image.Guid));
            // With the stored file empty, the acquisition time comes from the XML inside the TIFF
            // written above.
            Assert.Equal(new DateTime(2021, 3, 4, 5, 6, 7, DateTimeKind.Utc), provider.GetMetadata<Rendario.Common.Metadata.MetadataQuantified>(image.Guid).Acquisition.AcquisitionDateTime.ToUniversalTime());
        }

        [Fact]
        public void LayerOpsJobSortsInterestLayersCopiesImportsSplitsAlignsAndLimits()
        {
            var host = TestHost.Start();
            var manager = host.Plugin.TileLayerManager;

            // The result holds the layers the run made or touched (copy, imported, split, TEM,
            // STEM), the limits it read and how often the row limits changed.
            var r = LayerJobs.RunOperations(host);

            // The area-of-interest layers must come back in exactly this order, not merely contain
            // these names.
            Assert.Equal(new[] { "Area 20 x 10 um", "Line 20 um" }, host.Plugin.LayerManager.GetAllAreaOfInterestLayers().Select(l => l.DisplayName));
            Assert.Equal("Site", host.Plugin.LayerManager.GetAllSiteOfInterestLayers().Single().DisplayName);
            var copy = host.CacheTem.GetParameters(r.Copy);
            // The copy keeps the TEM mode and its 6500 magnification but does not carry over an
            // alignment correction.
            Assert.Equal((InstrumentMode.Tem, 6500.0, null), (manager.GetTileLayerParametersWithMode(r.Copy).instrumentMode, copy.Magnification.Value, copy.AlignmentCorrection));
            // Neither copying nor importing a layer belonging to another plug-in takes effect.
            Assert.False(r.ForeignCopied || r.ForeignImported);
            // The imported layer becomes a STEM layer with 500 x 500 pixel tiles and its own tile
            // width.
            Assert.Equal((InstrumentMode.Stem, 1.953, 500, 500), (manager.GetTileLayerParametersWithMode(r.Imported).instrumentMode,
                Math.Round(r.Imported.TileHfw.Meters * 1e6, 3), r.Imported.TilePixelWidth, r.Imported.TilePixelHeight));
            // Splitting makes a layer per detector; the one for BF-S has that detector as its
            // default and as its only selected detector.
            var split = host.CacheStem.GetParameters(r.Split.Single(t => t.DisplayName == "Stem tile set - BF-S"));
            Assert.Equal("BF-S", split.DefaultStemDetectorName);
            Assert.Equal(new[] { "BF-S" }, split.SelectedStemDetectors);
            // Moved away from its stage alignment: still calibrated to the stage, no longer registered.
            Assert.True(manager.CanAlign(AlignmentType.StageCalibration, r.Tem));
            Assert.False(manager.CanAlign(AlignmentType.LayerRegistration, r.Tem));
            // The moved layer also refuses tile reacquisition.
            Assert.False(manager.CanReacquireTiles(r.Tem));
            // The limits run from 1 to 50 rows and from 1 to 100 columns, and the row limits
            // changed exactly once during the run.
            Assert.Equal((1u, 50u, 1u, 100u, 1), (r.Limits.RowsMin, r.Limits.RowsMax, r.Limits.ColumnsMin, r.Limits.ColumnsMax, r.RowsLimitsChanged));
            // Another project: new limits objects.
            Assert.NotSame(r.Limits, manager.GetLimits(r.Stem));
        }

        [Fact]
        public void LayerDequeueJobKeepsTheUsersTilesOutAndQueuesTilesBackOnTheStage()
        {
            var host = TestHost.Start();
            // A 3 by 4 grid starting past the stage limit; the last argument lists the tiles the
            // user dequeues during the run.
            LayerJobs.RunDequeue(host, 3, 4, 893e-6, 0, new[] { (0, 0), (1, 3), (2, 1) });

            // Back on the stage: the tiles past the limit are queued again, also (1,3), which the
            // user dequeued while it lay outside; (0,0) and (2,1) stay out.
            var layer = host.Services.LayersManagerService.GetAllLayers().OfType<TileLayer>().Single();
            Assert.Equal(new[] { (0, 0), (2, 1) }, layer.Tiles.Where(t => !t.Queued).Select(t => (t.Row, t.Column)).OrderBy(t => t));
        }

        [Fact]
        public void AnOverlapBelowTheHostsMinimumIsRefused()
        {
            var host = TestHost.Start();
            var layer = host.CreateTileLayer(InstrumentMode.Tem, 2, 2, 0, 0);
            // 0.04 is just below the 0.05 minimum from the host's configuration.
            layer.VerticalOverlap = 0.04;

            Assert.False(host.Plugin.TileLayerManager.CanBeAcquired(layer, out var reason));
            // The refusal text shows fractions as percentages: the overlap 0.04 as "4 %" and the
            // allowed range 0.05 to 0.8 as "5 % to 80 %".
            Assert.Contains("4 %", reason);
            Assert.Contains("5 % to 80 %", reason);
        }

        [Fact]
        public void AGeneratedLayerIsReadOnly()
        {
            var host = TestHost.Start();
            var layer = host.CreateTileLayer(InstrumentMode.Tem, 1, 1, 0, 0);
            // Setting the generated flag is the only change from a layer that could otherwise be
            // acquired.
            layer.IsGeneratedLayer = true;

            Assert.False(host.Plugin.TileLayerManager.CanBeAcquired(layer, out var reason));
            Assert.Contains("generated", reason);
        }

        [Fact]
        public void ClosedColumnValvesGiveAWarningButDoNotStopTheAcquisition()
        {
            var host = TestHost.Start();
            var layer = host.CreateTileLayer(InstrumentMode.Tem, 1, 1, 0, 0);
            // The valves belong to the shared simulated instrument, so they are reopened in
            // finally whatever the assertions do.
            host.Plugin.Microscope.Column.CloseColumnValves();
            try
            {
                Assert.True(host.Plugin.TileLayerManager.HasAcquisitionWarnings(layer, out var warnings));
                Assert.Contains("Column valves are closed", warnings);
                // A warning is kept apart from a refusal: the layer stays acquirable with the
                // valves closed.
                Assert.True(host.Plugin.TileLayerManager.CanBeAcquired(layer, out _));
            }
            finally
            {
                host.Plugin.Microscope.Column.OpenColumnValves();
            }

            // Once the valves are open again the warning is gone, so it follows the live valve
            // state rather than one captured when the layer was made.
            Assert.False(host.Plugin.TileLayerManager.HasAcquisitionWarnings(layer, out _));
        }

        [Fact]
        public void ALayerWithParametersOfTwoModesIsBroken()
        {
            var host = TestHost.Start();
            var layer = host.CreateTileLayer(InstrumentMode.Tem, 1, 1, 0, 0);
            // Creating STEM parameters for a TEM layer leaves the layer with parameters in two
            // modes.
            host.CacheStem.GetOrCreateParameters(layer);

            // The manager throws on such a layer instead of returning false.
            Assert.Throws<InvalidOperationException>(() => host.Plugin.TileLayerManager.CanServe(layer));
        }

        [Fact]
        public void OnlyTheLayersOfThePluginAreCreatedAndATemplateIsNeeded()
        {
            var host = TestHost.Start();
            var manager = host.Plugin.TileLayerManager;

            var foreign = new TileLayer(Guid.NewGuid(), "Other plug-in's layer");
            // A layer whose Guid is not the plug-in's is declined, and no parameters are cached
            // for it.
            Assert.False(manager.OnCreateNewTileLayer(foreign, host.FactoryTemplate(InstrumentMode.Tem)));
            Assert.Null(host.CacheTem.GetParameters(foreign));
            // For the plug-in's own layer, a null template is an argument error rather than a
            // refusal.
            Assert.Throws<ArgumentNullException>(() => manager.OnCreateNewTileLayer(new TileLayer(host.Plugin.MicroscopeManager.PluginGuid, "No template"), null));
        }

        [Fact]
        public void AStemLayerNeedsTheThreeCondenserLensModeOnAThreeLensSystem()
        {
            var host = TestHost.Start();
            var illumination = SimulatedInstrument.Current.Column.Optics.Illumination;
            // The condenser mode lives on the shared simulated instrument, so the three-lens mode
            // is restored in finally.
            illumination.CondenserMode = OmpCondenserMode.TwoLenses;
            try
            {
                // Creating the STEM layer itself throws in two-lens mode; no layer is left to
                // check.
                Assert.Throws<InvalidOperationException>(() => host.CreateTileLayer(InstrumentMode.Stem, 1, 1, 0, 0));
            }
            finally
            {
                illumination.CondenserMode = OmpCondenserMode.ThreeLenses;
            }
        }

        [Fact]
        public void ResettingALayerDropsItsAlignmentCorrectionAndPermissions()
        {
            var host = TestHost.Start();
            var layer = host.CreateTileLayer(InstrumentMode.Tem, 2, 2, 0, 0);
            var parameters = host.CacheTem.GetParameters(layer);
            // A correction and an empty permission set are put in place so that the reset has
            // something to undo.
            parameters.AlignmentCorrection = new AlignmentCorrection(1e-6, 1e-6, 0.01);
            layer.Permissions = LayerPermission.None;
            var tileHfw = layer.TileHfw.Meters;

            // The reset drops the correction and restores all permissions, while the tile width
            // (to 12 places) and the 4000-pixel tile size stay as they were.
            host.Services.LayersManagerService.ResetTileLayer(layer);

            Assert.Null(parameters.AlignmentCorrection);
            Assert.Equal(LayerPermission.All, layer.Permissions);
            Assert.Equal(tileHfw, layer.TileHfw.Meters, 12);
            Assert.Equal(4000, layer.TilePixelWidth);
        }

        [Fact]
        public void TilesTheUserDequeuedStayOutWhenTheCurrentLayerChanges()
        {
            var host = TestHost.Start();
            var layers = host.Services.LayersManagerService;
            var layer = host.CreateTileLayer(InstrumentMode.Tem, 2, 2, 0, 0);
            var other = host.CreateTileLayer(InstrumentMode.Tem, 1, 1, 100e-6, 0);

            // The host dequeued a tile without telling the plug-in: switching layers records it.
            layer.Tiles[1, 1].Queued = false;
            // Changing the current layer is the step that records the tile the host dequeued.
            layers.CurrentLayer = other;
            // Re-evaluating the queued state afterwards keeps (1, 1) out because it was recorded.
            layers.InvalidateTilesQueuedState(layer);
            Assert.False(layer.Tiles[1, 1].Queued);

            // A tile not recorded anywhere is queued again when the queued state is re-evaluated.
            layer.Tiles[0, 0].Queued = false;
            layers.InvalidateTilesQueuedState(layer);
            Assert.True(layer.Tiles[0, 0].Queued);
            // Of the four tiles, only the recorded one stays dequeued, leaving three counted.
            Assert.Equal(3, layer.CountTiles());
        }

        [Fact]
        public void TheHostsMinimumOverlapIsReadWithADotUnderACommaCulture()
        {
            var host = TestHost.Start();
            var layer = host.CreateTileLayer(InstrumentMode.Tem, 2, 2, 0, 0);
            var culture = CultureInfo.CurrentCulture;
            // de-DE uses a comma as the decimal separator, so reading the host's "0.05" under this
            // culture would go wrong if the parse depended on it.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                Assert.Equal(0.05, host.Plugin.TileLayerManager.GetLimits(layer).OverlapMin);
            }
            finally
            {
                // The culture is per thread and is restored so that other tests keep theirs.
                CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public void AStoredDefaultDetectorTheMicroscopeDoesNotReportDoesNotBreakDetectorChanges()
        {
            var host = TestHost.Start();
            var layer = host.CreateTileLayer(InstrumentMode.Stem, 1, 1, 0, 0);
            var parameters = host.CacheStem.GetParameters(layer);
            // DF4 is stored as the default even though the microscope does not report that
            // detector.
            parameters.DefaultStemDetectorName = "DF4";
            var microscope = host.Plugin.Microscope;
            // The model is built by hand from the microscope's parts so that its change event can
            // be observed directly.
            var model = new TileSetModelStem(parameters, new DigitalCorrectionModel(layer, parameters), microscope.AcquisitionStem,
                microscope.Stage, microscope.FovModel, new InstrumentConfigurationModel(microscope), layer);
            var changes = 0;
            model.DetectorParametersChanged += (s, e) => changes++;

            // One contrast change on HAADF must raise exactly one change event despite the unknown
            // default.
            model.StemDetectorParameters["HAADF"].Contrast = 0.35;

            Assert.Equal(1, changes);
        }

        [Fact]
        public void AClonedLayersParametersKeepTheSelectedMask()
        {
            var host = TestHost.Start();
            var mask = Guid.NewGuid();
            var tem = host.CacheTem.GetParameters(host.CreateTileLayer(InstrumentMode.Tem, 1, 1, 0, 0));
            var stem = host.CacheStem.GetParameters(host.CreateTileLayer(InstrumentMode.Stem, 1, 1, 0, 0));
            AcquisitionParametersEftem eftem = null;
            // An EFTEM layer needs the microscope in EFTEM mode, so it is created inside WithMode,
            // and the closure assigns the parameters to eftem.
            WithMode(InstrumentMode.Eftem, () => eftem = host.CacheEftem.GetParameters(host.CreateTileLayer(InstrumentMode.Eftem, 1, 1, 0, 0)));
            tem.MaskSelected = stem.MaskSelected = eftem.MaskSelected = mask;

            // Cloning keeps the selected mask for all three parameter types.
            Assert.Equal(new Guid?[] { mask, mask, mask }, new[] { tem.Clone().MaskSelected, stem.Clone().MaskSelected, eftem.Clone().MaskSelected });
        }
    }
}
