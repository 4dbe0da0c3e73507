using System;
using System.Linq;
using Example;
using Maps.Common.PerseusBase;
using Rendario.Applications.Perseus.Plugin.TEM.Manager;
using Rendario.Applications.Perseus.Plugin.TEM.Manager.AutoFunctions;
using Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction;
using Stubs.HostServices;
using Xunit;

namespace Tests
{
    public class EstimateJobsTests
    {
        [Fact]
        public void EstimateGivesTheJobsTimeAndDataSize()
        {
            var host = TestHost.Start();

            var result = EstimateJobs.Estimate(host, InstrumentMode.Tem, 2, 2, run: false);

            // Per tile: twice the exposure plus one second, 3 s to save, one 4 s stage move; the first tile one 2 s set-up.
            var layer = result.Layer;
            var exposure = host.CacheTem.GetParameters(layer).ExposureTime.Value;
            Assert.Equal(4 * (exposure * 2 + 1 + 3 + 4) + 2, result.Estimate.TotalSeconds, 6);
            Assert.Equal((LayersManagerService.CoreDataSize(layer) + LayersManagerService.PyramidDataSize(layer)).ToString(), result.DataSize);
        }

        [Fact]
        public void ARunFeedsTheMeasuredTimesIntoTheDefaultEstimates()
        {
            var host = TestHost.Start();
            host.Services.AcquisitionJobDirector.Print = false;

            // One tile: the default takes the tracked average only when it moved by more than 1 ms, so
            // after a second tile within 2 ms of the first it would keep the first tile's time.
            var result = EstimateJobs.Estimate(host, InstrumentMode.Tem, 1, 1, run: true);

            Assert.True(result.TrackedTileAcquisitionMs > 0);
            Assert.Equal(result.TrackedTileAcquisitionMs.Value, result.DefaultTileAcquisitionMs, 6);
            Assert.True(result.EstimateAfterRun < result.Estimate);
        }

        [Fact]
        public void TheEstimateSkipsDequeuedTilesAndChargesLongMovesPerTwentyColumns()
        {
            var host = TestHost.Start();
            var layer = host.CreateTileLayer(InstrumentMode.Tem, 2, 21, 0, 0);
            var parameters = host.CacheTem.GetParameters(layer);
            parameters.StageSettlingTime = 1;
            var estimator = new TemJobTimeEstimator(host.Plugin.Microscope, host.Plugin.TileLayerManager, new TemJobTimeTracker(), new DefaultDurationEstimates());
            double tile = parameters.ExposureTime.Value * 2 + 1 + 3;

            // 42 tiles: 41 moves along a row or the first (4 s + 1 s settling); the move from the row's end
            // (column 20) to the next row is charged per 20 columns: (20 + 1) / 20 + 1 = 2 moves (8 s + 1 s);
            // one set-up (2 s).
            Assert.Equal(42 * tile + 41 * 5 + 9 + 2, estimator.CalculateJobTime(layer, JobState.Pending).TotalSeconds, 6);

            layer.Tiles[20, 0].Queued = false;
            // The move to the next row now starts at column 19: (19 + 1) / 20 + 1 = 2 moves still.
            Assert.Equal(41 * tile + 40 * 5 + 9 + 2, estimator.CalculateJobTime(layer, JobState.Pending).TotalSeconds, 6);
            layer.Tiles[19, 0].Queued = false;
            layer.Tiles[18, 0].Queued = false;
            // From column 17: (17 + 1) / 20 + 1 = 1 move.
            Assert.Equal(39 * tile + 38 * 5 + 5 + 2, estimator.CalculateJobTime(layer, JobState.Pending).TotalSeconds, 6);
        }

        [Fact]
        public void InStemTheTileTimeIsTheScanFrameTime()
        {
            var host = TestHost.Start();

            var result = EstimateJobs.Estimate(host, InstrumentMode.Stem, 1, 2, run: false);

            var parameters = (IAcquisitionParametersStem)host.Plugin.TileLayerManager.GetTileLayerParameters(result.Layer);
            var frame = host.Plugin.Microscope.AcquisitionStem.GetFrameTime(parameters.DwellTime.Value,
                new System.Drawing.Size(parameters.Resolution.Value.Width, parameters.Resolution.Value.Height));
            // TimeSpan.FromSeconds keeps whole milliseconds.
            Assert.Equal(2 * (frame + 3 + 4) + 2, result.Estimate.TotalSeconds, 2);
        }

        [Fact]
        public void AOnceOnlyAutoFunctionIsChargedOnTheFirstQueuedTileUntilTheJobRuns()
        {
            var host = TestHost.Start();
            var layer = host.CreateTileLayer(InstrumentMode.Tem, 1, 3, 0, 0);
            var parameters = host.CacheTem.GetParameters(layer);
            var focus = new AutoFunctionsContainer(parameters).AutoFunctions.Single(f => f.Definition.Guid == AutoFunctionHelper.AutoFocusId);
            focus.Settings.Mode = AutoFunctionMode.Once;
            var estimator = new TemJobTimeEstimator(host.Plugin.Microscope, host.Plugin.TileLayerManager, new TemJobTimeTracker(), new DefaultDurationEstimates());
            double tile = parameters.ExposureTime.Value * 2 + 1 + 3 + 4;
            // The first tile: one set-up, one for running auto functions, one per function, and the 30 s focus.
            double first = 2 + 2 + 2 + 30;

            Assert.Equal(3 * tile + first, estimator.CalculateJobTime(layer, JobState.Pending).TotalSeconds, 6);

            // Running, after the first tile: the focus already ran; no tile pays it (nor the first set-up).
            layer.Tiles[0, 0].Queued = false;
            Assert.Equal(2 * tile, estimator.CalculateJobTime(layer, JobState.Running).TotalSeconds, 6);

            // Not running: the first queued tile is the first again.
            Assert.Equal(2 * tile + first, estimator.CalculateJobTime(layer, JobState.Pending).TotalSeconds, 6);
        }

        [Fact]
        public void TheEstimateTakesTheTrackersAverageOfTheLastFifteenMeasurementsWithoutDiscardedOnes()
        {
            var host = TestHost.Start();
            var tracker = new TemJobTimeTracker();
            for (int i = 1; i <= 16; i++)
            {
                tracker.StartMeasurement(MeasurementType.StageMove);
                tracker.StopMeasurement(MeasurementType.StageMove, offset: i * 1000.0);
            }

            tracker.StartMeasurement(MeasurementType.StageMove);
            tracker.StopMeasurement(MeasurementType.StageMove, discardMeasuredTime: true, offset: 1e6);
            // A stop without a start records nothing.
            tracker.StopMeasurement(MeasurementType.StageMove, offset: 1e6);

            // 2000 .. 16000 ms, the first measurement dropped: 9 s per move, one per tile.
            var layer = host.CreateTileLayer(InstrumentMode.Tem, 1, 2, 0, 0);
            double tile = host.CacheTem.GetParameters(layer).ExposureTime.Value * 2 + 1 + 3;
            var estimator = new TemJobTimeEstimator(host.Plugin.Microscope, host.Plugin.TileLayerManager, tracker, new DefaultDurationEstimates());
            Assert.Equal(2 * (tile + 9) + 2, estimator.CalculateJobTime(layer, JobState.Pending).TotalSeconds, 0);
        }

        private static TemJobTimeTracker Tracker(double tileMs, double moveMs)
        {
            // Each time is the offset plus the few µs between start and stop; a first, discarded
            // stop compiles what the stop runs before it reads the time.
            var tracker = new TemJobTimeTracker();
            tracker.StartMeasurement(MeasurementType.TileAcquisition);
            tracker.StopMeasurement(MeasurementType.TileAcquisition, discardMeasuredTime: true);
            tracker.StartMeasurement(MeasurementType.TileAcquisition);
            tracker.StopMeasurement(MeasurementType.TileAcquisition, offset: tileMs);
            tracker.StartMeasurement(MeasurementType.StageMove);
            tracker.StopMeasurement(MeasurementType.StageMove, offset: moveMs);
            return tracker;
        }

        [Fact]
        public void DefaultEstimatesTakeOnlyMeasurementsDifferingByMoreThanOneMillisecond()
        {
            var host = TestHost.Start();
            var layer = host.CreateTileLayer(InstrumentMode.Tem, 1, 1, 0, 0);
            // Without an exposure time the tile time is the default estimate's.
            host.CacheTem.GetParameters(layer).ExposureTime = null;
            var estimates = new DefaultDurationEstimates();
            var estimator = new TemJobTimeEstimator(host.Plugin.Microscope, host.Plugin.TileLayerManager, new TemJobTimeTracker(), estimates);
            int updates = 0;
            estimates.DefaultEstimatesUpdated += (s, e) => updates++;

            // The tile takes 500 ms; 4000.7 ms is within 1 ms of the 4 s move, which stays; 3 s to save, 2 s set-up.
            estimates.UpdateDefaultDurationEstimates(Tracker(500, 4000.7));
            Assert.Equal(0.5 + 4 + 3 + 2, estimator.CalculateJobTime(layer, JobState.Pending).TotalSeconds, 3);

            // Now the tile time stays and the move takes 3998 ms; the event is raised all the same.
            estimates.UpdateDefaultDurationEstimates(Tracker(500.7, 3998));
            Assert.Equal(0.5 + 3.998 + 3 + 2, estimator.CalculateJobTime(layer, JobState.Pending).TotalSeconds, 3);
            Assert.Equal(2, updates);
        }

        [Fact]
        public void LoadedJobsAreInitialisedAndJobsWithoutTheirLayerDropped()
        {
            var host = TestHost.Start();

            var result = EstimateJobs.ReloadJobs(host, 1, 2);

            Assert.Equal(2, result.Saved);
            var job = Assert.Single(result.Loaded);
            Assert.Equal(result.KeptLayerGuid, job.TileLayerGuid);
            Assert.Same(host.Services.LayersManagerService.FindLayer(result.KeptLayerGuid), job.TileLayer);
            Assert.True(job.CanBeStarted);
            // Two tiles: twice the exposure plus one second, 3 s to save, one 4 s move each; one 2 s set-up.
            var exposure = host.CacheTem.GetParameters(job.TileLayer).ExposureTime.Value;
            Assert.Equal(2 * (exposure * 2 + 1 + 3 + 4) + 2, result.LoadedEstimate.Value.TotalSeconds, 6);
        }
    }
}
