using System;
using System.Collections.Generic;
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
        private static string RunJob(ExampleHost host, string job, params string[] args)
        {
            var jobs = new Dictionary<string, Action<ExampleHost, string[]>>();
            LayerJobs.Register(jobs);
            var output = new StringWriter();
            var console = Console.Out;
            Console.SetOut(output);
            try
            {
                jobs[job](host, args);
            }
            finally
            {
                Console.SetOut(console);
            }

            return output.ToString().Replace("\r", string.Empty);
        }

        /// <summary>The simulated microscope is one per process: a test that changes it puts it back.</summary>
        private static void WithMode(InstrumentMode mode, Action action)
        {
            ExampleHost.SetMicroscopeMode(mode);
            try
            {
                action();
            }
            finally
            {
                ExampleHost.SetMicroscopeMode(InstrumentMode.Tem);
            }
        }

        [Fact]
        public void LayerJobInitialisesTheLayerFromTheMicroscopeAndDequeuesTilesPastTheStageLimit()
        {
            var text = RunJob(TestHost.Start(), "layer", "Tem", "3", "5", "893", "-897");

            Assert.Contains("CameraName=BM-Ceta", text);
            Assert.Contains("Magnification=13500", text);
            Assert.Contains("Tile: 4.148 x 4.148 um, 4000 x 4000 pixels, 16 bits", text);
            // Stage ±1 mm less twice the 50 µm keep-away and the 5 µm backlash: x <= 895 µm, y >= -895 µm.
            Assert.Contains("Queued tiles: 3 of 15", text);
            Assert.Contains("\n  QQQ--\n  -----\n  -----\n", text);
            Assert.Contains("CanBeAcquired: yes", text);
            Assert.Contains("HasAcquisitionWarnings: no", text);
            // MaxTilesInTileSet 400 and TileOverlapMinimum 0.05 of the host's app.config.
            Assert.Contains("Limits: at most 400 tiles (1..80 rows, 1..133 columns), overlap 0.05..0.8", text);
        }

        [Fact]
        public void LayerMetadataJobReadsTheTiffStoresTheMetadataAndReadsItBack()
        {
            var host = TestHost.Start();
            var text = RunJob(host, "layer-metadata", "Tem");

            var image = host.Services.LayersManagerService.GetAllLayers().Single(l => l.DisplayName == "Grabbed image");
            var copy = host.Services.LayersManagerService.GetAllLayers().Single(l => l.DisplayName == "Copy of the grabbed image");
            Assert.Contains("image layer: CheckMetadata no, missing", text);
            Assert.Contains("MetadataTIFF.xml: <Metadata", text);
            Assert.True(File.Exists(Path.Combine(host.Services.ConfigurationProvider.GetLayerMetaDataFolder(copy), "imageMetadata.xml")));
            Assert.True(host.Plugin.MetadataProvider.CheckMetadata(copy.Guid));
            // The stored file wins over the image's own TIFF metadata.
            Assert.Equal(new DateTime(2020, 2, 2, 12, 0, 0, DateTimeKind.Utc),
                host.Plugin.MetadataProvider.GetMetadata<Rendario.Common.Metadata.MetadataQuantified>(image.Guid).Acquisition.AcquisitionDateTime.ToUniversalTime());
            Assert.Contains("tile layer: CheckMetadata no", text);
        }

        [Fact]
        public void AnEmptyMetadataFileCountsAsMissingAndTheImagesOwnMetadataIsRead()
        {
            var host = TestHost.Start();
            var image = new ImageLayer("Image", "image.tif");
            var tiffXml = new Rendario.Common.Metadata.MetadataQuantified { Acquisition = new Rendario.Common.Metadata.AcquisitionQuantified(new DateTime(2021, 3, 4, 5, 6, 7, DateTimeKind.Utc)) }.Serialize();
            using (var writer = new Rendario.Imaging.IO.TiffFileWriter(Path.Combine(host.Services.ConfigurationProvider.GetImageLayerDataFolder(image), image.OriginalFilename)))
            {
                writer.RendarioXmlPrivateData = tiffXml;
                writer.Write(new Rendario.Imaging.RawImage(4, 4, Rendario.Imaging.RawImage.Encoding.Integer, 16, Rendario.Imaging.RawImage.Access.ReadWrite));
            }
            host.Services.LayersManagerService.AddLayer(image);
            File.WriteAllText(Path.Combine(host.Services.ConfigurationProvider.GetLayerMetaDataFolder(image), "imageMetadata.xml"), string.Empty);

            var provider = host.Plugin.MetadataProvider;
            Assert.False(provider.CheckMetadata(image.Guid));
            Assert.Equal(new DateTime(2021, 3, 4, 5, 6, 7, DateTimeKind.Utc), provider.GetMetadata<Rendario.Common.Metadata.MetadataQuantified>(image.Guid).Acquisition.AcquisitionDateTime.ToUniversalTime());
        }

        [Fact]
        public void LayerOpsJobSortsInterestLayersCopiesImportsSplitsAlignsAndLimits()
        {
            var text = RunJob(TestHost.Start(), "layer-ops");

            Assert.Contains("Areas of interest: Area 20 x 10 um, Line 20 um\n", text);
            Assert.Contains("Sites of interest: Site\n", text);
            Assert.Contains("OnCopyGrid(TEM layer -> new layer): True; copy mode Tem, magnification 6500, alignment correction none", text);
            Assert.Contains("OnCopyGrid(other plug-in's layer -> new layer): False", text);
            Assert.Contains("OnImportGrid(new layer, STEM template): True; mode Stem, tile 1.953 um, 500 x 500 pixels", text);
            Assert.Contains("OnImportGrid(new layer, other plug-in's template): False", text);
            Assert.Contains("split 'Stem tile set - BF-S': mode Stem, default detector BF-S, selected BF-S\n", text);
            Assert.Contains("CanAlign(TEM layer re-aligned): stage calibration True, layer registration False; can reacquire tiles False", text);
            Assert.Contains("rows 1..50, columns 1..100; rows limits changed 1 time(s); same object again True", text);
            Assert.Contains("After opening another project: same limits object False", text);
        }

        [Fact]
        public void LayerDequeueJobKeepsTheUsersTilesOutAndQueuesTilesBackOnTheStage()
        {
            var text = RunJob(TestHost.Start(), "layer-dequeue", "3", "4", "893", "0", "0,0", "1,3", "2,1");

            Assert.Contains("Created: 9 of 12 tiles queued", text);
            Assert.Contains("\n  -QQ-  y 3.3\n  QQQ-  y 0.0\n  Q-Q-  y -3.3\n", text);
            // Back on the stage: the tiles past the limit are queued again, also (1,3), which the
            // user dequeued while it lay outside; (0,0) and (2,1) stay out.
            Assert.Contains("\n  -QQQ  y 3.3\n  QQQQ  y 0.0\n  Q-QQ  y -3.3\n", text);
        }

        [Fact]
        public void ALayerOfAModeThatIsNotActiveCannotBeAcquired()
        {
            var host = TestHost.Start();
            var layer = host.CreateTileLayer(InstrumentMode.Stem, 1, 1, 0, 0);

            Assert.False(host.Plugin.TileLayerManager.CanBeAcquired(layer, out var reason));
            Assert.StartsWith("STEM mode is not available", reason);
        }

        [Fact]
        public void AnOverlapBelowTheHostsMinimumIsRefused()
        {
            var host = TestHost.Start();
            var layer = host.CreateTileLayer(InstrumentMode.Tem, 2, 2, 0, 0);
            layer.VerticalOverlap = 0.04;

            Assert.False(host.Plugin.TileLayerManager.CanBeAcquired(layer, out var reason));
            Assert.Contains("4 %", reason);
            Assert.Contains("5 % to 80 %", reason);
        }

        [Fact]
        public void AGeneratedLayerIsReadOnly()
        {
            var host = TestHost.Start();
            var layer = host.CreateTileLayer(InstrumentMode.Tem, 1, 1, 0, 0);
            layer.IsGeneratedLayer = true;

            Assert.False(host.Plugin.TileLayerManager.CanBeAcquired(layer, out var reason));
            Assert.Contains("generated", reason);
        }

        [Fact]
        public void ClosedColumnValvesGiveAWarningButDoNotStopTheAcquisition()
        {
            var host = TestHost.Start();
            var layer = host.CreateTileLayer(InstrumentMode.Tem, 1, 1, 0, 0);
            host.Plugin.Microscope.Column.CloseColumnValves();
            try
            {
                Assert.True(host.Plugin.TileLayerManager.HasAcquisitionWarnings(layer, out var warnings));
                Assert.Contains("Column valves are closed", warnings);
                Assert.True(host.Plugin.TileLayerManager.CanBeAcquired(layer, out _));
            }
            finally
            {
                host.Plugin.Microscope.Column.OpenColumnValves();
            }

            Assert.False(host.Plugin.TileLayerManager.HasAcquisitionWarnings(layer, out _));
        }

        [Fact]
        public void ALayerWithParametersOfTwoModesIsBroken()
        {
            var host = TestHost.Start();
            var layer = host.CreateTileLayer(InstrumentMode.Tem, 1, 1, 0, 0);
            host.CacheStem.GetOrCreateParameters(layer);

            Assert.Throws<InvalidOperationException>(() => host.Plugin.TileLayerManager.CanServe(layer));
        }

        [Fact]
        public void OnlyTheLayersOfThePluginAreCreatedAndATemplateIsNeeded()
        {
            var host = TestHost.Start();
            var manager = host.Plugin.TileLayerManager;

            var foreign = new TileLayer(Guid.NewGuid(), "Other plug-in's layer");
            Assert.False(manager.OnCreateNewTileLayer(foreign, host.FactoryTemplate(InstrumentMode.Tem)));
            Assert.Null(host.CacheTem.GetParameters(foreign));
            Assert.Throws<ArgumentNullException>(() => manager.OnCreateNewTileLayer(new TileLayer(host.Plugin.MicroscopeManager.PluginGuid, "No template"), null));
        }

        [Fact]
        public void AStemLayerNeedsTheThreeCondenserLensModeOnAThreeLensSystem()
        {
            var host = TestHost.Start();
            var illumination = SimulatedInstrument.Current.Column.Optics.Illumination;
            illumination.CondenserMode = OmpCondenserMode.TwoLenses;
            try
            {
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
            parameters.AlignmentCorrection = new AlignmentCorrection(1e-6, 1e-6, 0.01);
            layer.Permissions = LayerPermission.None;
            var tileHfw = layer.TileHfw.Meters;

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
            layers.CurrentLayer = other;
            layers.InvalidateTilesQueuedState(layer);
            Assert.False(layer.Tiles[1, 1].Queued);

            // A tile not recorded anywhere is queued again when the queued state is re-evaluated.
            layer.Tiles[0, 0].Queued = false;
            layers.InvalidateTilesQueuedState(layer);
            Assert.True(layer.Tiles[0, 0].Queued);
            Assert.Equal(3, layer.CountTiles());
        }
    }
}
