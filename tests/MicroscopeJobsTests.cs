/*
 * Exercises the plug-in's microscope manager and microscope abstraction against the simulated
 * instrument. The tests cover the reported modes, stage limits, field width and backlash; stage
 * moves corrected for alignment shift and backlash; and refusals outside the limits. They also
 * grab images in each mode and carry optics settings between microscope and layer. The rest
 * reconnect with and without a camera, dispose a job while disconnected, and poll with the watcher
 * until it marks the connection lost. Each test starts its own host, but
 * SimulatedInstrument.Current and TemConfiguration.Current are global, and are read or changed
 * directly.
 */
using System;
using System.Linq;
using System.Threading;
using Example;
using Maps.Plugins.Data;
using Maps.Plugins.Interfaces;
using Rendario.Applications.Common.Omp.Simulation;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Plugin.TEM.Manager;
using Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction;
using Xunit;
using InstrumentMode = Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction.InstrumentMode;
using OmpCondenserMode = Rendario.Applications.Common.Omp.Interface.CondenserMode;

namespace Tests
{
    public class MicroscopeJobsTests
    {
        /// <summary>
        /// Converts metres to micrometres rounded to 6 decimals. Reading Value on a null length
        /// throws InvalidOperationException, so a missing limit or backlash fails the test here.
        /// </summary>
        private static double Um(Length? length) => Math.Round(length.Value.Meters * 1e6, 6);

        [Fact]
        public void InstrumentReportsModesLimitsFieldOfViewAndBacklash()
        {
            var host = TestHost.Start();
            var mm = host.Plugin.MicroscopeManager;

            Assert.Equal(new[] { "EFTEM", "STEM", "TEM" }, mm.GetAvailableModes());
            Assert.Equal(new[] { InstrumentMode.Eftem, InstrumentMode.Stem, InstrumentMode.Tem }, mm.GetSupportedModes().ToArray());
            // Sorted before comparing, so only the members must match, not their order.
            Assert.Equal(mm.GetAvailableModes().OrderBy(m => m), mm.GetAllModes().OrderBy(m => m));
            Assert.Contains(new ScanResolution(512, 512), mm.GetAvailableResolutions());
            // The stage's ±1 mm range less the 50 µm keep-away distance at each end.
            Assert.Equal(-950, Um(mm.StageLimits.Value.Min.X));
            Assert.Equal(950, Um(mm.StageLimits.Value.Max.Y));
            // 4096 pixels of 1.037 nm at 13500x on the simulated Ceta.
            Assert.Equal(4.2477, Math.Round(mm.Hfw.Meters * 1e6, 4));
            // The current field of view has the same width as the reported horizontal field width.
            Assert.Equal(mm.Hfw.Meters, ((FovRectangle)mm.CurrentFov).Width.Meters);
            // The test runner's configuration has no BacklashX/Y keys: the plug-in's default applies.
            Assert.Equal(5, Um(mm.BacklashX()));
            Assert.Equal(5, Um(mm.BacklashY()));
        }

        [Fact]
        public void MoveCorrectsForAlignmentAndApproachesFromBelow()
        {
            var host = TestHost.Start();
            // Alignment shift of +3 µm in x and -2 µm in y.
            MicroscopeJobs.SetAlignmentShift(host, 3e-6, -2e-6);

            var first = MicroscopeJobs.Move(host, 100e-6, 50e-6);
            // The stage goes to target minus the alignment shift; the field of view reads the target.
            Assert.Null(first.Refused);
            Assert.True(first.FovFollowed);
            // 100 - 3 = 97 and 50 - (-2) = 52 µm: the stage takes the shift off the target.
            Assert.Equal((97.0, 52.0), (Math.Round(first.Stage.X * 1e6, 6), Math.Round(first.Stage.Y * 1e6, 6)));
            Assert.Equal((100.0, 50.0), (Math.Round(first.Fov.X * 1e6, 6), Math.Round(first.Fov.Y * 1e6, 6)));
            // Moving up from the origin needs no backlash pass, so the path has one point.
            Assert.Single(first.StagePath);

            // Going back down, backlash correction first passes below the target on both axes.
            var back = MicroscopeJobs.Move(host, -20e-6, -30e-6, async: true);
            Assert.True(back.FovFollowed);
            Assert.Equal(2, back.StagePath.Count);
            Assert.True(back.StagePath[0].X < back.StagePath[1].X && back.StagePath[0].Y < back.StagePath[1].Y);
            Assert.Equal((-20.0, -30.0), (Math.Round(back.Fov.X * 1e6, 6), Math.Round(back.Fov.Y * 1e6, 6)));
        }

        [Fact]
        public void MoveOutsideTheStageLimitsIsRefusedOnTheCallersThread()
        {
            var host = TestHost.Start();
            var mm = host.Plugin.MicroscopeManager;
            var outside = new Position(Length.FromMeters(0), Length.FromMeters(951e-6));

            // The refusal is thrown by the call itself, not delivered through the returned task,
            // and the stage does not move.
            var e = Assert.Throws<ArgumentOutOfRangeException>(() => mm.MoveToAsync(new object(), outside));
            Assert.Contains("Requested position is outside of stage limits.", e.Message);
            Assert.Throws<ArgumentOutOfRangeException>(() => mm.GrabImage(new object(), outside, host.CacheTem.GetParameters(host.CreateTileLayer(InstrumentMode.Tem, 1, 1, 0, 0))));
            Assert.Equal(0, SimulatedInstrument.Current.Column.Stage.Position.Y);

            // The limits are inclusive.
            var onLimit = MicroscopeJobs.Move(host, 0, 950e-6);
            Assert.Null(onLimit.Refused);
            Assert.Equal(950e-6, onLimit.Stage.Y, 12);
        }

        [Theory]
        [InlineData(InstrumentMode.Tem)]
        [InlineData(InstrumentMode.Eftem)]
        [InlineData(InstrumentMode.Stem)]
        public void GrabGivesAnImageOfTheSizeAsked(InstrumentMode mode)
        {
            var host = TestHost.Start();
            // Counted before the grab, to prove each grab makes exactly one acquisition.
            int before = SimulatedInstrument.Current.AcquisitionCount;

            var grab = MicroscopeJobs.Grab(host, mode);

            // Reports the mode in upper case and gives the image the size asked for, holding more
            // than one grey level.
            Assert.Equal(mode.ToString().ToUpperInvariant(), grab.Mode);
            Assert.Equal((grab.Asked.Width, grab.Asked.Height), (grab.Width, grab.Height));
            Assert.True(System.IO.File.Exists(grab.File));
            Assert.True(grab.Max > grab.Min, "the image shows the specimen");
            Assert.Equal(before + 1, SimulatedInstrument.Current.AcquisitionCount);
        }

        [Fact]
        public void GrabRefusesParametersOfNoKnownMode()
        {
            var host = TestHost.Start();

            // Anything that is neither TEM nor EFTEM is taken for STEM and refused by type.
            var e = Assert.Throws<ArgumentException>(() => host.Plugin.MicroscopeManager.GrabImage(new object(), null));
            Assert.Contains(typeof(AcquisitionParametersStem).FullName, e.Message);
        }

        [Fact]
        public void OpticsGoFromMicroscopeToLayerAndBackWithNormalisation()
        {
            var host = TestHost.Start();
            var sim = SimulatedInstrument.Current;

            var layer = host.CreateTileLayer(InstrumentMode.Tem, 1, 1, 0, 0);

            // Magnification index 20 reads as 13500 (SA) on this instrument.
            var text = MicroscopeJobs.Optics(host, 20, layer);

            var parameters = host.CacheTem.GetParameters(layer);
            Assert.Equal("BM-Ceta", parameters.CameraName);
            // Three condenser lenses: the illuminated area is copied, the intensity left empty.
            Assert.Equal(10e-6, parameters.IlluminatedArea);
            Assert.Null(parameters.Intensity);
            Assert.Equal(20u, sim.Column.Optics.Projection.MagnificationIndex);
            Assert.Equal(3u, sim.Column.Optics.Illumination.SpotSizeIndex);
            // Applying the optics normalises once and leaves no lens hysteresis.
            Assert.Equal(1, sim.NormalizationCount);
            Assert.Equal(0, sim.LensHysteresis);
            Assert.Contains("magnification 13500 (SA)", text);
        }

        [Fact]
        public void MicroscopeSettingsInTwoCondenserModeGiveTheIntensity()
        {
            var host = TestHost.Start();
            var sim = SimulatedInstrument.Current;
            // In two-lens condenser mode the intensity is copied and the illuminated area is left
            // empty, the reverse of the three-lens case.
            sim.Column.Optics.Illumination.CondenserMode = OmpCondenserMode.TwoLenses;
            sim.Column.Optics.Illumination.Intensity = 0.42;
            var layer = host.CreateTileLayer(InstrumentMode.Tem, 1, 1, 0, 0);

            host.Plugin.MicroscopeManager.ApplyMicroscopeSettings(layer);

            var parameters = host.CacheTem.GetParameters(layer);
            Assert.Equal(0.42, parameters.Intensity);
            Assert.Null(parameters.IlluminatedArea);
        }

        [Fact]
        public void OpticsRefuseLayersAndParametersTheyCannotApply()
        {
            var host = TestHost.Start();
            var mm = host.Plugin.MicroscopeManager;

            // A layer type the plug-in does not know is refused, and so is applying STEM
            // acquisition parameters.
            Assert.Throws<InvalidOperationException>(() => mm.ApplyMicroscopeSettings(new TileLayer(mm.PluginGuid, "unknown")));
            var stem = host.CacheStem.GetParameters(host.CreateTileLayer(InstrumentMode.Stem, 1, 1, 0, 0));
            Assert.Throws<NotImplementedException>(() => mm.ApplyAcquisitionParameters(new object(), stem));
        }

        [Fact]
        public void ConnectingWithNoCameraForTheModeFailsDisconnectedAndConnectsOnceTheCameraIsBack()
        {
            var host = TestHost.Start();
            var microscope = host.Plugin.Microscope;
            // Captured before disconnecting, so the reconnection can be shown to build a new
            // model.
            var fovModel = microscope.FovModel;
            // Disconnects first, so that Connect below performs a full connection.
            microscope.Disconnect();

            // The TEM camera's control software is not running; the microscope is in TEM.
            var ceta = SimulatedInstrument.Current.Cameras.Single(c => c.Name == "BM-Ceta");
            ceta.IsAvailable = false;
            // With no camera for the current mode, Connect throws and leaves the microscope
            // disconnected.
            Assert.Throws<NoCameraForSelectedModeException>(() => microscope.Connect());
            Assert.False(microscope.IsConnected);

            ceta.IsAvailable = true;
            microscope.Connect();
            Assert.True(microscope.IsConnected);
            // Connected anew: a new field-of-view model on the new stage.
            Assert.NotNull(microscope.FovModel);
            Assert.NotSame(fovModel, microscope.FovModel);
        }

        [Fact]
        public void AJobDisposedWhileDisconnectedNoLongerFollowsTheColumnValves()
        {
            var host = TestHost.Start();
            var microscope = host.Plugin.Microscope;
            var job = (TemTileSetAcquisitionJob)host.Plugin.JobCreator.CreateJobForTileLayer(host.CreateTileLayer(InstrumentMode.Tem, 1, 1, 0, 0));
            microscope.Disconnect();
            // Disposed and its time estimate removed while the microscope is away, before the
            // valves change state.
            job.Dispose();
            host.Services.TimeEstimationService.UnregisterJobTimeEstimation(job.Guid);

            microscope.Connect();
            // Closing the valves after reconnecting must not bring the disposed job back to life.
            Assert.True(microscope.CloseColumnValves());

            // A state refresh of the job would publish its time estimate again.
            Assert.Null(host.Services.TimeEstimationService.GetTimeEstimation(job.Guid));
        }

        [Fact]
        public void WatcherFollowsTheMicroscopeAndMarksTheConnectionLost()
        {
            // The watcher takes the polling interval at the start (1 s unless configured); a
            // shorter one makes the three failed polls that mark the connection lost come sooner.
            var configuration = TemConfiguration.Current;
            // Saved here and restored in finally, so that only the host started in between gets
            // the 250 ms interval.
            var poll = configuration.OmpPollingInterval;
            configuration.OmpPollingInterval = TimeSpan.FromMilliseconds(250);
            ExampleHost host;
            try
            {
                host = TestHost.Start();
            }
            finally
            {
                configuration.OmpPollingInterval = poll;
            }
            var mm = host.Plugin.MicroscopeManager;

            // Watch sets magnification index 20 and moves to (30, -20) µm.
            var result = MicroscopeJobs.Watch(host, 20, 30e-6, -20e-6);

            Assert.True(result.Seen);
            // 38000x; the watcher's round raises HfwChanged for the size and for the orientation.
            Assert.Equal(new[] { 1.509, 1.509 }, result.Hfw.Select(h => Math.Round(h * 1e6, 3)));
            Assert.Equal((30.0, -20.0), (Math.Round(result.Positions.Single().X * 1e6, 6), Math.Round(result.Positions.Single().Y * 1e6, 6)));
            Assert.Equal((30.0, -20.0), (Math.Round(result.Fov.X * 1e6, 6), Math.Round(result.Fov.Y * 1e6, 6)));
            Assert.Equal("STEM", host.Services.ViewerService.FovLabel);
            // After the watch, the failed polls have left the manager disconnected.
            Assert.Equal(MicroscopeConnectionState.Disconnected, mm.ConnectionState);
            Assert.False(mm.IsConnected);
        }
    }
}
