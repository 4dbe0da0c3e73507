/*
 * Tests the iDPC processing of STEM tile layers. An acquisition run through the plug-in queues an
 * IdpcProcessingJob only when DPC is on. That job builds an iDPC channel from the four DF segment
 * channels and writes one file per acquired tile under the project's Layers folder. Refused or
 * failed requests leave the engine ready for the next job. IdpcJobs helpers create the layer,
 * drive the acquisition and run the processing, returning the error, files and image statistics
 * that the asserts read. The last test calls DpcFilter.ComputeDpc directly on tiny hand-made
 * segment images.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Example;
using Maps.Common.PerseusBase;
using Rendario.Applications.Perseus.Plugin.TEM.Manager;
using Rendario.Applications.Common.Omp.Interface;
using Rendario.Common.Metadata;
using Rendario.Imaging;
using Xunit;

namespace Tests
{
    public class IdpcJobsTests
    {
        [Fact]
        public void IdpcJobSavesTheIdpcChannelComputedFromTheAcquiredSegmentTiles()
        {
            var host = TestHost.Start();
            // One row of two 256-pixel tiles with DPC on.
            var layer = IdpcJobs.CreateStemLayer(host, 1, 2, 256, dpc: true, dwellTime: 100e-6);

            // The acquisition job's completion queues the iDPC job.
            IdpcJobs.AcquireThroughPlugin(host, layer);
            var job = host.Services.ProcessingJobDirector.QueuedJobs.OfType<IdpcProcessingJob>().Single();
            Assert.Same(layer, job.TileLayerAdapter);
            // 2 tiles of 256 pixels: 2 * (256 / 512)^2 * 0.2 s.
            Assert.Equal(TimeSpan.FromSeconds(0.1), host.Services.TimeEstimationService.GetTimeEstimation(job.Guid));
            // Once the job has run, its time estimate is removed, and the asserts below check
            // that.
            var result = IdpcJobs.RunProcessing(host, layer);

            Assert.Null(result.Error);
            Assert.Equal(JobState.Finished, job.JobState);
            Assert.Null(host.Services.TimeEstimationService.GetTimeEstimation(job.Guid));
            // The new channel is added after the four segments and HAADF, at index 5.
            Assert.Equal(new[] { "DF-A", "DF-B", "DF-C", "DF-D", "HAADF", "iDPC" }, layer.ChannelDefinitions.Select(c => c.DisplayName));
            Assert.True(result.SegmentAxesCorrelation > 0.8, $"segment channels against the specimen's gradient: {result.SegmentAxesCorrelation}");
            Assert.Equal(5, result.ChannelIndex);
            Assert.Equal(2, result.Files.Count);
            Assert.All(result.Files, f => Assert.True(File.Exists(f), f));
            Assert.All(result.Files, f => Assert.StartsWith(Path.Combine(host.Services.ProjectService.CurrentProject.FileSystemLocation, "Layers"), f));
            Assert.False(result.HasNaN);
            Assert.True(result.Max > result.Min);
            // The correlations are thresholds, not exact values, since the result depends on the
            // simulated specimen.
            Assert.True(result.GradientCorrelation > 0.4, $"correlation with the specimen's gradient {result.GradientCorrelation}");

            // Processing again overwrites the same channel instead of adding another.
            host.Plugin.IdpcProcessingService.QueueIdpcProcessing(layer);
            var again = IdpcJobs.RunProcessing(host, layer);
            Assert.Null(again.Error);
            Assert.Equal(6, layer.ChannelDefinitions.Count);
            // The second run writes to the same paths, so neither a channel nor a file is added.
            Assert.Equal(result.Files, again.Files);
        }

        [Fact]
        public void IdpcSkipsTilesNotAcquired()
        {
            var host = TestHost.Start();
            var layer = IdpcJobs.CreateStemLayer(host, 1, 2, 256, dpc: true);
            // The user dequeues the first tile: the engine acquires only the second.
            layer.Tiles[0, 0].Queued = false;
            IdpcJobs.AcquireThroughPlugin(host, layer);

            var result = IdpcJobs.RunProcessing(host, layer);

            Assert.Null(result.Error);
            Assert.Single(result.Files);
            // The only file written is the one for row 0, column 1.
            Assert.Contains("_R0_C1_", Path.GetFileName(result.Files[0]));
            // Progress still reaches 1.0 with one tile skipped.
            Assert.Equal(1.0, host.Plugin.IdpcProcessingJobEngine.Progress);
        }

        [Fact]
        public void IdpcRefusesTileSetsWithoutTheSegmentChannels()
        {
            var host = TestHost.Start();
            var service = host.Plugin.IdpcProcessingService;
            var layer = IdpcJobs.CreateStemLayer(host, 1, 1, 256, dpc: true);
            // Nothing acquired yet.
            Assert.False(service.CanProcessIdpc(layer));

            // An acquisition without DPC queues nothing on its completion, and a manual request is refused.
            var plain = IdpcJobs.CreateStemLayer(host, 1, 1, 256, dpc: false);
            IdpcJobs.AcquireThroughPlugin(host, plain);
            Assert.True(plain.HasAcquiredTiles);
            Assert.Empty(host.Services.ProcessingJobDirector.QueuedJobs);
            var refused = Assert.Throws<InvalidOperationException>(() => service.QueueIdpcProcessing(plain));
            Assert.Equal("Cannot process iDPC on the given tile layer.", refused.Message);
            Assert.Empty(host.Services.ProcessingJobDirector.QueuedJobs);

            // DPC switched on after HAADF-only tiles: the job runs and fails on the missing segments.
            host.CacheStem.GetParameters(plain).IsDpcModeEnabled = true;
            service.QueueIdpcProcessing(plain);
            var result = IdpcJobs.RunProcessing(host, plain);

            Assert.StartsWith("It was not possible to process iDPC on tile layer 'Stem tile set'.", result.Error);
            Assert.Contains("(DF-A, DF-B, DF-C, DF-D)", result.Error);
            Assert.Empty(result.Files);
            // The failed job is left in the queue as Stopped.
            Assert.Equal(JobState.Stopped, host.Services.ProcessingJobDirector.QueuedJobs.Single().JobState);
            // The failed engine is free for the next job.
            Assert.Equal(JobState.NotStarted, host.Plugin.IdpcProcessingJobEngine.State);
        }

        [Fact]
        public void DpcFilterGivesTheScaledMagnitudeOfTheMeanFreeSegmentDifferences()
        {
            // 2 rows x 3 columns. A - C: 0, 400, 200 / 200, 200, 200 (mean 200);
            // B - D: 100, 100, 100 / 400, 100, 250 (mean 175).
            var segments = new Dictionary<string, RawImageResult>
            {
                ["DF-A"] = Image(new ushort[,] { { 1000, 1400, 1200 }, { 1200, 1200, 1200 } }),
                ["DF-C"] = Image(new ushort[,] { { 1000, 1000, 1000 }, { 1000, 1000, 1000 } }),
                ["DF-B"] = Image(new ushort[,] { { 600, 600, 600 }, { 900, 600, 750 } }),
                ["DF-D"] = Image(new ushort[,] { { 500, 500, 500 }, { 500, 500, 500 } }),
            };

            // ComputeDpc takes A - C and B - D, subtracts each difference's mean, and returns the
            // magnitude scaled by k and rounded to 16-bit.
            var dpc = DpcFilter.ComputeDpc(segments).RawImage;

            // k = π / (2√2) ≈ 1.1107.
            double k = Math.PI / (2 * Math.Sqrt(2));
            // Top-left worked: A - C = 0 less its mean 200 is -200, and B - D = 100 less 175 is
            // -75. The hypotenuse is about 213.6, times k about 237.2, so the pixel is 237.
            var expected = new[,]
            {
                { Hypot(-200, -75), Hypot(200, -75), Hypot(0, -75) },
                { Hypot(0, 225), Hypot(0, -75), Hypot(0, 75) },
            };
            var pixels = dpc.GetReadAccess<ushort>();
            // Size is width 3 by height 2, from the arrays' columns and rows.
            Assert.Equal(new System.Drawing.Size(3, 2), dpc.Size);
            for (int row = 0; row < 2; row++)
            {
                for (int column = 0; column < 3; column++)
                {
                    Assert.Equal((ushort)Math.Round(k * expected[row, column]), pixels[row, column]);
                }
            }

            // With DF-C missing, the filter throws ArgumentException.
            segments.Remove("DF-C");
            Assert.Throws<ArgumentException>(() => DpcFilter.ComputeDpc(segments));
        }

        private static double Hypot(double x, double y) => Math.Sqrt(x * x + y * y);

        private static RawImageResult Image(ushort[,] values)
        {
            int rows = values.GetLength(0), columns = values.GetLength(1);
            // RawImage takes the width (columns) before the height (rows); 16-bit integer encoding
            // matches the ushort access used on both sides.
            var image = new RawImage(columns, rows, RawImage.Encoding.Integer, 16, RawImage.Access.ReadWrite);
            var pixels = image.GetWriteAccess<ushort>();
            for (int row = 0; row < rows; row++)
            {
                for (int column = 0; column < columns; column++)
                {
                    pixels[row, column] = values[row, column];
                }
            }

            return new RawImageResult { RawImage = image, Metadata = new MetadataQuantified() };
        }
    }
}
