/*
 * Checks the per-tile auto functions (autofocus, eucentric height search and OptiSTEM) that run
 * inside tile-set acquisitions built by AutoFunctionJobs. Most tests set mode strings on an
 * AutoFunctionRun, such as "local", "once", "none" or "tiles:…", acquire, and read from Results
 * which auto functions ran on each tile, with the height or focus before and after. Failure
 * handling goes through AcquireWithFailingAutoFunctions, comparing dialogs, notifications and
 * health reports when errors are asked about and when they are ignored. The last tests cover how a
 * default template choice reaches a queued job, and the range checks of the parameter validator.
 */
using System;
using System.Linq;
using Example;
using Maps.Common.PerseusBase;
using Rendario.Applications.Perseus.Plugin.TEM.Manager;
using Rendario.Applications.Perseus.Plugin.TEM.Manager.AutoFunctions;
using Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction;
using Xunit;

namespace Tests
{
    public class AutoFunctionJobsTests
    {
        /// <summary>
        /// Raises the specimen by heightUm micrometres, 3 by default, before acquiring. It asserts
        /// a finished job with one result per tile, so a test calling it fails here first when the
        /// run goes wrong.
        /// </summary>
        private static AutoFunctionJobs.AutoFunctionRun Run(ExampleHost host, InstrumentMode mode, uint rows, uint columns,
            string focus, string eucentric, double heightUm = 3)
        {
            var run = new AutoFunctionJobs.AutoFunctionRun(host, mode, rows, columns);
            run.SetFocusMode(focus);
            run.SetEucentricMode(eucentric);
            run.RaiseSpecimen(heightUm);
            run.Acquire();
            Assert.Equal(JobState.Finished, run.Job.JobState);
            Assert.Equal((int)(rows * columns), run.Results.Count);
            return run;
        }

        [Fact]
        public void TemFocusesEveryTileAndFindsTheHeightOnce()
        {
            var host = TestHost.Start();

            // With "once", the height search runs on the first tile only, while "local" focuses
            // every tile, as the assertions on the two results show.
            var run = Run(host, InstrumentMode.Tem, 1, 2, "local", "once");

            var first = run.Results[0];
            Assert.Equal(new[] { "AutoEucentric completed", "AutoFocus completed" }, first.AutoFunctions);
            // The tile starts more than 2 µm from eucentric height and must end within 0.1 µm of
            // it.
            Assert.True(Math.Abs(first.HeightBefore.Value) > 2e-6 && Math.Abs(first.HeightAfter) < 0.1e-6, $"height {first.HeightBefore} -> {first.HeightAfter}");
            Assert.True(Math.Abs(first.FocusBefore.Value) > 2e-6 && Math.Abs(first.FocusAfter) < 0.1e-6, $"focus {first.FocusBefore} -> {first.FocusAfter}");
            // The found height is written back into the tile set.
            Assert.InRange(run.Parameters.StageZ.Value, 4.9e-6, 5.1e-6); // specimen at 2 µm + 3 µm
            // The second tile gets no height search, only autofocus.
            Assert.Equal(new[] { "AutoFocus completed" }, run.Results[1].AutoFunctions);
            Assert.True(Math.Abs(run.Results[1].FocusAfter) < 0.1e-6, $"focus {run.Results[1].FocusAfter}");
        }

        [Fact]
        public void EftemFocusesOnlyTheSelectedTiles()
        {
            var host = TestHost.Start();

            // With heightUm 0 the specimen is not raised, and the eucentric search is off.
            var run = Run(host, InstrumentMode.Eftem, 1, 2, "tiles:1,2", "none", heightUm: 0);

            // Under "tiles:1,2", the first result has no auto function and stays more than 1 µm
            // out of focus, while the second is focused.
            Assert.Empty(run.Results[0].AutoFunctions);
            Assert.True(Math.Abs(run.Results[0].FocusAfter) > 1e-6, $"focus {run.Results[0].FocusAfter}");
            Assert.Equal(new[] { "AutoFocus completed" }, run.Results[1].AutoFunctions);
            Assert.True(Math.Abs(run.Results[1].FocusAfter) < 0.1e-6, $"focus {run.Results[1].FocusBefore} -> {run.Results[1].FocusAfter}");
        }

        [Fact]
        public void StemFindsHeightAndFocusWithTheLinearSearch()
        {
            var host = TestHost.Start();

            var run = Run(host, InstrumentMode.Stem, 1, 1, "local", "once");

            var tile = run.Results[0];
            Assert.Equal(new[] { "AutoEucentric completed", "AutoFocus completed" }, tile.AutoFunctions);
            Assert.True(Math.Abs(tile.HeightAfter) < 0.1e-6, $"height {tile.HeightBefore} -> {tile.HeightAfter}");
            // The linear search ran and set the sharpest focus it scanned: the one within half a
            // fine step (0.6 µm) of focus.
            Assert.True(Math.Abs(tile.FocusBefore.Value) > 1e-6 && Math.Abs(tile.FocusAfter) < 0.35e-6, $"focus {tile.FocusBefore} -> {tile.FocusAfter}");
        }

        [Fact]
        public void OptiStemRunsOnlyWhenTheConfigurationEnablesIt()
        {
            var host = TestHost.Start();
            try
            {
                // TemConfiguration.Current is shared by every test, so the finally block below
                // restores the flag even when an assertion fails.
                TemConfiguration.Current.EnableOptiStem = false;
                var gated = new AutoFunctionJobs.AutoFunctionRun(host, InstrumentMode.Stem, 1, 1);
                // The gated run is checked straight after it is built, so the container's list
                // reflects the flag at construction time.
                Assert.DoesNotContain(gated.Container.AutoFunctions, f => f.Definition.Guid == AutoFunctionHelper.OptiStemId);

                TemConfiguration.Current.EnableOptiStem = true;
                // A new run is built after enabling the flag, so its container includes OptiSTEM.
                var run = new AutoFunctionJobs.AutoFunctionRun(host, InstrumentMode.Stem, 1, 2);
                run.SetFocusMode("none");
                run.SetEucentricMode("none");
                run.SetOptiStemMode("local");
                run.Acquire();

                // The second tile is tuned after the first tile's acquisition has blanked the beam.
                Assert.Equal(2, run.Results.Count);
                Assert.All(run.Results, t => Assert.Equal(new[] { "OptiSTEM completed" }, t.AutoFunctions));
                var tile = run.Results.First();
                Assert.True(Math.Abs(tile.FocusBefore.Value) > 1e-6 && Math.Abs(tile.FocusAfter) < 0.1e-6, $"focus {tile.FocusBefore} -> {tile.FocusAfter}");
                Assert.Contains(host.Services.NotificationsService.Notifications, n => n.Message == "OptiSTEM successful. Quality: Good");
            }
            finally
            {
                TemConfiguration.Current.EnableOptiStem = false;
            }
        }

        [Fact]
        public void FailingAutoFunctionAsksWithTheTimedDialogAndTheJobGoesOn()
        {
            var host = TestHost.Start();

            // With ignoreErrors false, a failing height search raises a single Question dialog
            // with a 30 s timer.
            var outcome = AutoFunctionJobs.AcquireWithFailingAutoFunctions(host, InstrumentMode.Tem, ignoreErrors: false);

            var dialog = Assert.Single(outcome.Dialogs, d => d.StartsWith("[dialog Question]"));
            Assert.Contains("Eucentric Height error", dialog);
            Assert.Contains("(timer 30 s)", dialog);
            Assert.Contains("AutoEucentric failed", outcome.HealthReports);
            Assert.Contains(outcome.Notifications, n => n.StartsWith("[error] Eucentric Height failed.") && n.Contains("outside"));
            // The dialog's default (Ignore) lets the acquisition go on.
            Assert.Equal(2, outcome.TilesAcquired);
            Assert.Equal("Finished", outcome.JobState);
        }

        [Fact]
        public void StemTilesReportTheirAcquisitionAfterAFailedAutoFunction()
        {
            var host = TestHost.Start();

            var outcome = AutoFunctionJobs.AcquireWithFailingAutoFunctions(host, InstrumentMode.Stem, ignoreErrors: true);

            Assert.Contains("AutoEucentric failed", outcome.HealthReports);
            var reports = host.Services.HealthMonitoring.Reports.ToList();
            // Keeps only the reports after the last "AutoEucentric failed". If that string were
            // missing, LastIndexOf would give -1 and Skip(0) would keep the whole list, but the
            // Contains assertion above rules this out.
            var afterFailure = reports.Skip(reports.LastIndexOf("AutoEucentric failed") + 1);
            Assert.Equal(2, outcome.TilesAcquired);
            // Both tiles must still report a completed acquisition after the failure.
            Assert.Equal(2, afterFailure.Count(r => r == "Acquisition completed"));
        }

        [Fact]
        public void AHeightTemplateTheCameraCannotBinToFailsTheSearchWithTheDefocusUndone()
        {
            var host = TestHost.Start();
            var run = new AutoFunctionJobs.AutoFunctionRun(host, InstrumentMode.Tem, 1, 2);
            run.SetFocusMode("none");
            run.SetEucentricMode("local");
            // The default height template asks for a size the camera can't bin to.
            var template = (IAcquisitionParametersTemEftem)host.Plugin.AutoFunctionsDefaultTemplatesModel
                .GetSelectedTemplatesForMode(InstrumentMode.Tem).AutoEucentricTemplateSettings.AcquisitionParameters;
            // A 1000 × 1000 request with a -20 µm defocus for the eucentric template, which the
            // search applies and then undoes.
            template.Resolution = new Rendario.Applications.Perseus.Base.Types.ScanResolution(1000, 1000);
            template.Defocus = -20e-6;
            // Recorded before the run, so the assertion after both tiles proves the defocus was
            // undone.
            double defocusBefore = host.Plugin.Microscope.AcquisitionTem.CurrentFocus;

            run.Acquire();

            Assert.Equal(new[] { "AutoEucentric failed" }, run.Results[0].AutoFunctions);
            // Undone after the first tile, so the second tile's search applies it again and fails the same way.
            Assert.Equal(new[] { "AutoEucentric failed" }, run.Results[1].AutoFunctions);
            Assert.Equal(defocusBefore, host.Plugin.Microscope.AcquisitionTem.CurrentFocus, 9);
            Assert.Equal(JobState.Finished, run.Job.JobState);
        }

        [Fact]
        public void IgnoredAutoFunctionErrorsOnlyWarn()
        {
            var host = TestHost.Start();

            // The same failing run as above, with errors ignored: no dialog, a warning instead of
            // an error, and both tiles acquired.
            var outcome = AutoFunctionJobs.AcquireWithFailingAutoFunctions(host, InstrumentMode.Tem, ignoreErrors: true);

            Assert.Empty(outcome.Dialogs);
            Assert.Contains(outcome.Notifications, n => n.StartsWith("[warning] Eucentric Height failed."));
            Assert.DoesNotContain(outcome.Notifications, n => n.StartsWith("[error]"));
            Assert.Equal(2, outcome.TilesAcquired);
        }

        [Fact]
        public void DefaultTemplateSelectionReachesTheQueuedJobAndIsSaved()
        {
            var host = TestHost.Start();

            var steps = AutoFunctionJobs.RunTemplates(host);

            // start, template saved, default selected and saved, reloaded, template removed
            Assert.Equal(new[] { null, null, "Focus at 13500x", "Focus at 13500x", null }, steps.Select(s => s.DefaultFocus));
            Assert.Equal(new[] { null, null, "Focus at 13500x", "Focus at 13500x", "Focus at 13500x" }, steps.Select(s => s.Stored));
            // The job can start only while a default focus template is selected. Removing the
            // template clears the default but leaves the stored name.
            Assert.Equal(new[] { false, false, true, true, false }, steps.Select(s => s.CanStart));
            Assert.Equal(new[] { "Focus at 13500x" }, steps[1].Templates);
            // Every step leaves the job queued, never started.
            Assert.All(steps, s => Assert.Equal(JobState.Pending, s.JobState));
        }

        [Fact]
        public void ValidatorRejectsParametersOutOfRange()
        {
            var host = TestHost.Start();
            string Validate(params string[] args) => AutoFunctionJobs.Validate(host, args);

            // The three-argument form is stage angle, maximum iterations and minimum
            // cross-correlation quality.
            Assert.Equal("valid", Validate("15", "5", "0.1"));
            // The angle is rounded to 0.1° before the check.
            Assert.Equal("valid", Validate("0.96", "5", "0.1"));
            // 0.96 rounds to 1.0 and passes, while 0.94 rounds to 0.9 and fails, so the lowest
            // accepted angle lies above 0.9 and at or below 1.0.
            Assert.Equal("rejected: Final stage angle is not valid. Please set a valid angle to proceed.", Validate("0.94", "5", "0.1"));
            // 5 iterations pass and 101 fail; a quality of 0.1 passes and 0 fails.
            Assert.StartsWith("rejected: Maximum iterations is not valid.", Validate("15", "101", "0.1"));
            Assert.StartsWith("rejected: Minimum cross correlation quality is not valid.", Validate("15", "5", "0"));
            // The "stem" form takes four values; a fine step of 0 and a dwell value of 5000 are
            // each rejected.
            Assert.Equal("valid", Validate("stem", "3", "0.6", "10", "2"));
            Assert.Equal("rejected: AutoFocus Fine Step Value is incorrect.", Validate("stem", "3", "0", "10", "2"));
            Assert.Equal("rejected: AutoFocus dwell Time value not in valid range.", Validate("stem", "3", "0.6", "10", "5000"));
        }
    }
}
