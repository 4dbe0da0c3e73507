/*
 * Checks what the plug-in does at the edges of an acquisition job and at start-up. The topics are
 * the protective actions after a job ends (closing column valves, powering down a cold FEG,
 * switching off thermionic emission), the dongle, choosing the microscope interface library from a
 * platform file, and saving and reloading settings. The GateJobs helpers run each scenario and
 * return before and after snapshots of the simulated microscope state. The last test edits the
 * plug-in's config file on disk and restores the original text in a finally block.
 */
using System;
using System.IO;
using Example;
using Maps.Common.PerseusBase;
using Rendario.Applications.Common.Omp.Base;
using Rendario.Applications.Perseus.Plugin.TEM.Manager;
using Xunit;

namespace Tests
{
    public class GateJobsTests
    {
        [Fact]
        public void AfterACompletedJobTheColumnValvesCloseAndTheColdFegPowersDown()
        {
            var host = TestHost.Start();
            host.Services.AcquisitionJobDirector.Print = false;

            // The valves are closed before the job: the engine's prerequisite check offers to open them.
            var result = GateJobs.Protect(host, "valves", "cfeg", "closed");

            // Before the job the valves were closed and the log shows the offered fix was applied.
            // One tile was stored, and afterwards the valves are closed again, the beam is blanked
            // and the FEG is off.
            Assert.True(result.Before.ValvesClosed);
            Assert.Contains(host.Services.AcquisitionJobDirector.Log, l => l.Contains("applying the offered fix"));
            Assert.Single(host.Services.ImageDataService.StoredTiles);
            Assert.True(result.After.ValvesClosed);
            Assert.True(result.After.BeamBlanked);
            Assert.False(result.After.FegOperating);
        }

        [Fact]
        public void AfterAFailedJobTheThermionicEmissionIsSwitchedOffAndNothingElseAsked()
        {
            // A thermionic source, known when the plug-in starts: the emission option; the valves are left as they are.
            var host = TestHost.Start(new OmpConfigurationBase { ColdFeg = false });
            host.Services.AcquisitionJobDirector.Print = false;

            // The tile lies beyond the stage's travel: the job fails at the stage move.
            var result = GateJobs.Protect(host, "emission", "thermionic", "outside-stage");

            // The failed job ends Stopped with the stage-move error. Emission goes from on to off
            // and the beam becomes blanked, but the valves stay open because only the emission
            // option was chosen.
            Assert.True(result.EndedInError);
            Assert.Equal(JobState.Stopped, result.Job.JobState);
            Assert.Contains("Failed to move to position", result.Job.ErrorMessage);
            Assert.True(result.Before.Emission);
            Assert.False(result.Before.BeamBlanked);
            Assert.False(result.After.Emission);
            Assert.True(result.After.BeamBlanked);
            Assert.False(result.After.ValvesClosed);
        }

        [Fact]
        public void TheDongleIsNeverPresent()
        {
            var host = TestHost.Start();

            Assert.False(host.Plugin.Dongle.IsDonglePresent);
        }

        [Fact]
        public void ThePlatformFileChoosesTheInterfaceAssemblyOrRefusesTheVersion()
        {
            // A new folder for each run, so the platform file written below starts from nothing.
            var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "tem-tests", Guid.NewGuid().ToString("N"))).FullName;
            var file = Path.Combine(folder, "TemPlatform.xml");

            // The platform lists this Maps version: the newest library not above 7.0.3.
            GateJobs.WritePlatformFile(file, "7.0.3", new[] { "3.19", "3.20" });
            var listed = GateJobs.CheckPlatform(file, string.Empty, new Version(3, 20, 1));
            Assert.True(listed.Online);
            Assert.Equal("Rendario.Applications.Common.Omp.Tem7000.dll", listed.Assembly);
            Assert.Null(listed.Message);

            // Neither side lists the other: refused with the plug-in's message.
            GateJobs.WritePlatformFile(file, "7.2.1", new[] { "3.19" });
            // The second argument lists server versions the plug-in accepts; 7.2.1 is not among
            // them.
            var refused = GateJobs.CheckPlatform(file, "7.0;7.1", new Version(3, 20));
            Assert.False(refused.Online);
            Assert.Contains("incompatible with version 7.2.1 of TEM server software", refused.Message);
            // Validator spells out the two checks behind the refusal; only its start is pinned.
            Assert.StartsWith("compatible False, only an older version listed True", refused.Validator);

            // No platform file: the offline library, no message.
            var missing = GateJobs.CheckPlatform(Path.Combine(folder, "none.xml"), string.Empty, new Version(3, 20));
            Assert.False(missing.Online);
            Assert.Equal("Rendario.Applications.Common.Omp.Offline.dll", missing.Assembly);
            Assert.Null(missing.Message);
        }

        [Fact]
        public void SettingsAreSavedAndReloaded()
        {
            var host = TestHost.Start();

            // Settings saves 0.25 and reads the settings back. The same round trip must keep a
            // backlash flag false, an angle of 1.5, both post-job flags and the snapshot exposure
            // of 0.75.
            var result = GateJobs.Settings(host, 0.25);

            Assert.Equal(0.25, result.Reloaded);
            Assert.False(result.BacklashReloaded);
            Assert.Equal(1.5, result.AngleReloaded, 9);
            var back = result.AppSettingsRoundTrip;
            Assert.True(back.CloseColumnValvesWhenDone);
            Assert.True(back.SwitchOffCfegWhenDone);
            Assert.Equal(0.75, back.SnapshotAcquisitionParameters.ExposureTime);
        }

        [Fact]
        public void ASettingThatIsNoNumberGivesItsDefault()
        {
            // The plug-in's .dll.config is put back afterwards.
            var file = TestHost.Start().Plugin.Configuration.MicroscopeSettings.ConfigurationFileFullPath;
            var original = File.ReadAllText(file);
            try
            {
                // The replacement must match the shipped entry exactly. The NotEqual assert fails
                // the test if it does not, rather than quietly testing the unchanged file.
                var changed = original.Replace("key=\"AutoEucentricMaximumZHeightDeviation\" value=\"0.00000025\"", "key=\"AutoEucentricMaximumZHeightDeviation\" value=\"250 nm\"");
                Assert.NotEqual(original, changed);
                File.WriteAllText(file, changed);
                // A new TemConfiguration reads the edited file. "250 nm" does not parse as a
                // number, so the default is used, and it equals the shipped 0.00000025.
                Assert.Equal(250e-9, new TemConfiguration(new TemMicroscopeSettings()).AutoEucentricMaximumZHeightDeviation);
            }
            finally
            {
                File.WriteAllText(file, original);
            }
        }
    }
}
