/*
 * Registers console commands that exercise the guards around the plug-in: end-of-job microscope
 * protection, the dongle, the platform version selection, settings persistence and the
 * data-exchange service manager. Each command builds a result object that holds the values it read
 * and the lines Print writes to the console. Protect sets the end-of-job options through the
 * host's post-acquisition service or the plug-in's manager, and can close the column valves first
 * or place the tile beyond the stage's travel. It then runs one job and snapshots the simulated
 * instrument before and after. CheckPlatform and Grpc read values through Try, so an exception
 * becomes a printed message instead of ending the command. Settings edits the plug-in's config
 * file and writes its original text back in a finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Xml;
using Maps.Common.PerseusBase;
using Rendario.Applications.Common.Omp.Simulation;
using Rendario.Applications.Perseus.Plugin.TEM.Manager;
using Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction;

namespace Example
{
    /// <summary>
    /// What guards the plug-in and the microscope: the protection after a job (MicroscopeProtector,
    /// PostAcquisitionsManager, the column-valve prerequisite), the licence dongle, the platform
    /// version check (OmpSelectionFactory, VersionValidator), the settings and the data-exchange
    /// Windows service.
    /// </summary>
    public static class GateJobs
    {
        public static void Register(IDictionary<string, Action<ExampleHost, string[]>> jobs)
        {
            // protect [valves] [emission] [cfeg] [thermionic] [closed] [outside-stage]
            jobs["protect"] = (host, args) => Print(Protect(host, args.Select(a => a.ToLowerInvariant()).ToArray()).Lines);

            jobs["dongle"] = (host, args) =>
                Console.WriteLine($"Dongle.IsDonglePresent: {host.Plugin.Dongle.IsDonglePresent}");

            // omp <platform version|none> <Maps versions the platform file lists> <CompatibleWithOmpVersions> <Maps version> [override assembly]
            jobs["omp"] = (host, args) =>
            {
                // "none" points the check at NoPlatform.xml in the root folder, which this command
                // does not write; any other value is written as the platform version of a new
                // TemPlatform.xml.
                var platform = args.ElementAtOrDefault(0) ?? "7.0.3";
                // The second argument is a comma-separated list with empty entries dropped, so a
                // missing argument gives a Maps dependency with no compatibility descriptors.
                var file = platform == "none" ? Path.Combine(host.Services.RootFolder, "NoPlatform.xml")
                    : WritePlatformFile(Path.Combine(host.Services.RootFolder, "TemPlatform.xml"), platform, (args.ElementAtOrDefault(1) ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
                // The third argument overrides the configured CompatibleWithOmpVersions; "-" lets
                // an empty value be given on the command line.
                var compatibleWith = args.ElementAtOrDefault(2) ?? host.Plugin.Configuration.CompatibleWithOmpVersions;
                if (compatibleWith == "-") compatibleWith = string.Empty;
                // Version.Parse throws on malformed text; the fifth argument, an assembly
                // override, stays null when absent.
                Print(CheckPlatform(file, compatibleWith, Version.Parse(args.ElementAtOrDefault(3) ?? "3.20"), args.ElementAtOrDefault(4)).Lines);
            };

            // settings [new BeamBlankUnblankSettingTime]
            jobs["settings"] = (host, args) =>
                Print(Settings(host, double.Parse(args.ElementAtOrDefault(0) ?? "0.25", System.Globalization.CultureInfo.InvariantCulture)).Lines);

            jobs["grpc"] = (host, args) => Print(Grpc(host).Lines);
        }

        private static void Print(IEnumerable<string> lines)
        {
            foreach (var line in lines) Console.WriteLine(line);
        }

        /// <summary>
        /// A snapshot of the protective state of the simulated instrument, taken by Read at one
        /// moment.
        /// </summary>
        public sealed class MicroscopeProtection
        {
            public bool ValvesClosed { get; set; }
            public bool Emission { get; set; }
            public bool BeamBlanked { get; set; }
            public bool FegOperating { get; set; }
            public bool ColdFeg { get; set; }

            /// <summary>
            /// For example, valves closed, beam not blanked, emission on and no cold FEG give
            /// "column valves closed, beam unblanked, emission on"; the FEG part appears only when
            /// ColdFeg is true.
            /// </summary>
            public override string ToString() =>
                $"column valves {(ValvesClosed ? "closed" : "open")}, beam {(BeamBlanked ? "blanked" : "unblanked")}, emission {(Emission ? "on" : "off")}{(ColdFeg ? (FegOperating ? ", cold FEG operating" : ", cold FEG powered down") : string.Empty)}";

            public static MicroscopeProtection Read()
            {
                // SimulatedInstrument.Current is read at call time, so the snapshot reflects
                // whichever instrument is current then.
                var instrument = SimulatedInstrument.Current;
                // ValvesClosed is true for every valve state other than OPEN, and FegOperating can
                // be true only on a cold FEG.
                return new MicroscopeProtection
                {
                    ValvesClosed = instrument.Vacuum.ColumnValvesState != Rendario.Applications.Common.Omp.Interface.ValveState.OPEN,
                    Emission = instrument.Column.Source.Emission,
                    BeamBlanked = instrument.Column.Optics.IsBeamBlanked(),
                    ColdFeg = instrument.Settings.ColdFeg,
                    FegOperating = instrument.Settings.ColdFeg && instrument.Column.Source.FieldEmissionSource.IsOperating,
                };
            }
        }

        /// <summary>
        /// EndedInError is set from the director's idle-after-error event while the job runs.
        /// </summary>
        public sealed class ProtectResult
        {
            public MicroscopeProtection Before { get; set; }
            public MicroscopeProtection After { get; set; }
            public IJob Job { get; set; }
            public bool EndedInError { get; set; }
            public List<string> Lines { get; } = new List<string>();
        }

        /// <summary>
        /// Sets the end-of-job options as the user does in the host's job panel (the callbacks PostAcquisitionsManager
        /// registered), runs a one-tile acquisition through the host's acquisition director and reads the simulated
        /// microscope before and after. Options: valves, emission, cfeg (the three settings), thermionic (the simulated
        /// source is a thermionic one: set before the plug-in starts, see Program), closed (the column valves are closed
        /// before the job, so the engine's CheckPrerequisites offers to open them and the director applies that offer),
        /// outside-stage (the tile lies beyond the stage's travel: the plug-in dequeues it, the user queues it anyway and
        /// the job fails at the stage move).
        /// </summary>
        public static ProtectResult Protect(ExampleHost host, params string[] options)
        {
            var result = new ProtectResult();
            var post = host.Services.PostAcquisitionService;
            var instrument = SimulatedInstrument.Current;
            // Lists the registered option names before any option is changed.
            result.Lines.Add("Options registered with the host: " + string.Join("; ", post.Registrations.Select(r => r.Name)));
            // The valves option is always set through the host service; the key must match the
            // name the plug-in registered.
            post.SetOption("TEM.PostAcquisitionsManager_CloseColumnValvesWhenDone", options.Contains("valves"));
            // The emission option is registered only for a thermionic source, the cold FEG option only when the
            // configuration allows powering it down; otherwise the setting is changed through the same callback.
            if (host.Plugin.Microscope.Column.HasThermionicSource)
            {
                post.SetOption("TEM.PostAcquisitionsManager_ReduceStopEmissionWhenDone", options.Contains("emission"));
            }
            else
            {
                host.Plugin.PostAcquisitionsManager.UpdateSwitchOffEmission(options.Contains("emission"));
            }

            // The cold FEG setting always goes through the manager directly, whether or not its
            // option is registered.
            host.Plugin.PostAcquisitionsManager.UpdateSwitchOffCfeg(options.Contains("cfeg"));
            // Reads the plug-in's settings back to show where each option ended up.
            result.Lines.Add($"Settings: close valves {host.Plugin.Settings.CloseColumnValvesWhenDone}, switch off emission {host.Plugin.Settings.SwitchOffEmissionWhenDone}, switch off cold FEG {host.Plugin.Settings.SwitchOffCfegWhenDone}; source {instrument.Column.Source.Type}");

            if (options.Contains("closed"))
            {
                // Closed before the first snapshot, so Before shows the valves closed.
                host.Plugin.Microscope.CloseColumnValves();
            }

            result.Before = MicroscopeProtection.Read();
            result.Lines.Add("Before the job: " + result.Before);
            // outside-stage: the tile's centre is beyond the stage's travel, so the plug-in dequeues it; the user queues it anyway.
            var outside = options.Contains("outside-stage");
            // StageXyLimit + 5e-6 places the tile's centre just beyond the stage limit along x;
            // otherwise it sits at the origin.
            var layer = host.CreateTileLayer(InstrumentMode.Tem, 1, 1, outside ? SimulatedInstrument.StageXyLimit + 5e-6 : 0, 0, host.SmallTemplate(InstrumentMode.Tem));
            if (outside)
            {
                foreach (var tile in layer.Tiles) tile.Queued = true;
            }

            var job = host.Plugin.JobCreator.CreateJobForTileLayer(layer);
            result.Job = job;
            var director = host.Services.AcquisitionJobDirector;
            // The handler compares the event's job with this call's job, so an error from another
            // job leaves EndedInError false.
            director.AcqusitionIdleAfterError += (s, e) => result.EndedInError = e.Job == job;
            director.QueueJob(job);
            director.Start();
            // The second snapshot is taken as soon as Start returns.
            result.After = MicroscopeProtection.Read();
            result.Lines.Add($"The job ended {job.JobState}{(job.ErrorMessage != null ? " (" + job.ErrorMessage + ")" : string.Empty)}");
            result.Lines.Add("After the job: " + result.After);
            return result;
        }

        /// <summary>Writes a platform compatibility file in the form OmpSelection and VersionValidator read.</summary>
        public static string WritePlatformFile(string path, string platformVersion, IEnumerable<string> mapsVersions)
        {
            // Builds a root element with Product and Version attributes and one Maps Dependency
            // holding a FullyCompatible descriptor per listed version. For example, "3.20,3.21"
            // gives two descriptors.
            var document = new XmlDocument();
            var root = document.AppendChild(document.CreateElement("RendarioSoftwareCompatibilityList"));
            root.Attributes.Append(document.CreateAttribute("Product")).Value = "TEM_Platform";
            root.Attributes.Append(document.CreateAttribute("Version")).Value = platformVersion;
            var dependency = root.AppendChild(document.CreateElement("Dependency"));
            dependency.Attributes.Append(document.CreateAttribute("Product")).Value = "Maps";
            foreach (var version in mapsVersions)
            {
                var descriptor = dependency.AppendChild(document.CreateElement("CompatibilityDescriptor"));
                descriptor.Attributes.Append(document.CreateAttribute("Version")).Value = version;
                descriptor.Attributes.Append(document.CreateAttribute("Status")).Value = "FullyCompatible";
            }

            // Save overwrites any file already at the path.
            document.Save(path);
            // Returns the path so the caller can use the call inline.
            return path;
        }

        public sealed class PlatformResult
        {
            public bool Online { get; set; }
            public string Assembly { get; set; }
            public string Message { get; set; }
            public string Validator { get; set; }
            public List<string> Lines { get; } = new List<string>();
        }

        /// <summary>
        /// Asks OmpSelectionFactory which microscope-interface assembly to load for the platform file, and
        /// VersionValidator whether plug-in and platform are compatible.
        /// </summary>
        public static PlatformResult CheckPlatform(string platformFile, string compatibleWith, Version mapsVersion, string ompAssemblyOverride = null)
        {
            var result = new PlatformResult();
            // The factory's own AvailableOmpVersions is passed back into its Create.
            var factory = new OmpSelectionFactory();
            var selection = factory.Create(platformFile, compatibleWith, mapsVersion, factory.AvailableOmpVersions, ompAssemblyOverride);
            result.Lines.Add($"Platform file {platformFile} ({(File.Exists(platformFile) ? "present" : "missing")}), CompatibleWithOmpVersions '{compatibleWith}', Maps {mapsVersion}");
            // Online is true only when the read succeeded and returned true; a thrown read leaves
            // it false.
            result.Online = Try(() => selection.Online, out var error) && error == null;
            // When the read threw, the error text is printed in place of the value.
            result.Lines.Add($"Online: {(error ?? result.Online.ToString())}");
            // The out variable is reused: on failure Try returns null for a string, so ??
            // substitutes the error text; a successful null read leaves Assembly null.
            result.Assembly = Try(() => selection.OmpAssemblyName, out error) ?? error;
            result.Lines.Add($"Microscope-interface assembly: {result.Assembly}");
            result.Message = Try(() => selection.Message, out error) ?? error;
            result.Lines.Add($"Message: {result.Message ?? "(none)"}");

            string validator;
            try
            {
                // A missing file is passed as null rather than as a path that does not exist.
                var versionValidator = new VersionValidator(File.Exists(platformFile) ? platformFile : null, mapsVersion, compatibleWith);
                var (inRange, onlyOlder) = versionValidator.ValidateCompatibility();
                validator = $"compatible {inRange}, only an older version listed {onlyOlder}, platform {versionValidator.PlatformVersion}";
            }
            catch (Exception e)
            {
                // Any exception from constructing or validating becomes the printed validator
                // text.
                validator = $"{e.GetType().Name}: {e.Message}";
            }

            result.Validator = validator;
            result.Lines.Add("VersionValidator: " + validator);
            return result;
        }

        /// <summary>
        /// On success error is null; on an exception it holds the type name and message, and the
        /// return is default(T), which is false for bool and null for string.
        /// </summary>
        private static T Try<T>(Func<T> read, out string error)
        {
            try
            {
                error = null;
                return read();
            }
            catch (Exception e)
            {
                error = $"{e.GetType().Name}: {e.Message}";
                return default;
            }
        }

        public sealed class SettingsResult
        {
            public string ConfigFile { get; set; }
            public double Reloaded { get; set; }
            public bool BacklashReloaded { get; set; }
            public double AngleReloaded { get; set; }
            public bool FileRestored { get; set; }
            public TemAppSettings AppSettingsRoundTrip { get; set; }
            public List<string> Lines { get; } = new List<string>();
        }

        /// <summary>
        /// TemConfiguration.Current as read at start; TemMicroscopeSettings changed, saved and reloaded from the
        /// plug-in's .dll.config (the file's text is put back afterwards); TemAppSettings written and read back
        /// through its data contract.
        /// </summary>
        public static SettingsResult Settings(ExampleHost host, double unblankSettingTime)
        {
            var result = new SettingsResult();
            var configuration = host.Plugin.Configuration;
            // This file's text is captured before the settings change and written back afterwards.
            result.ConfigFile = configuration.MicroscopeSettings.ConfigurationFileFullPath;
            result.Lines.Add($"TemConfiguration.Current from {result.ConfigFile}: Online {configuration.Online}, UseMicroscopeSimulation {configuration.UseMicroscopeSimulation}, UseOneOmp {configuration.UseOneOmp}, NormalizationStrategy {configuration.NormalizationStrategy}, OmpPollingInterval {configuration.OmpPollingInterval.TotalMilliseconds} ms, AutoEucentricMaximumIterations {configuration.AutoEucentricMaximumIterations}, ImageLoggingOutputFolder '{configuration.ImageLoggingOutputFolder}', AllowDpcMode {configuration.AllowDpcMode}");

            // Captured before any change so the finally block can restore the exact text even if
            // Save or the reload throws.
            var original = File.ReadAllText(result.ConfigFile);
            try
            {
                // A fresh instance shows the values currently stored.
                var settings = new TemMicroscopeSettings();
                result.Lines.Add($"TemMicroscopeSettings: StageUseBacklashCorrection {settings.UseStageBacklashCorrection}, BeamBlankUnblankSettingTime {settings.BeamBlankerUnblankSettingTime}, StemScanOrientationCorrection {settings.StemScanOrientationCorrection.Degrees} deg, AutoFunctionErrorDialogTimeout {settings.AutoFunctionErrorDialogTimeout}");
                // Flipping the backlash flag makes the reloaded value differ whichever value was
                // stored.
                settings.UseStageBacklashCorrection = !settings.UseStageBacklashCorrection;
                settings.BeamBlankerUnblankSettingTime = unblankSettingTime;
                settings.StemScanOrientationCorrection = Rendario.Applications.Perseus.Base.Types.Angle.FromDegrees(1.5);
                settings.Save();

                // A second instance reads from storage, so matching values show that Save
                // persisted them.
                var reloaded = new TemMicroscopeSettings();
                result.Reloaded = reloaded.BeamBlankerUnblankSettingTime;
                result.BacklashReloaded = reloaded.UseStageBacklashCorrection;
                result.AngleReloaded = reloaded.StemScanOrientationCorrection.Degrees;
                result.Lines.Add($"Saved and reloaded: StageUseBacklashCorrection {reloaded.UseStageBacklashCorrection}, BeamBlankUnblankSettingTime {reloaded.BeamBlankerUnblankSettingTime}, StemScanOrientationCorrection {reloaded.StemScanOrientationCorrection.Degrees} deg");
            }
            finally
            {
                File.WriteAllText(result.ConfigFile, original);
                // Re-reads the file and compares it with the captured text to confirm the restore.
                result.FileRestored = File.ReadAllText(result.ConfigFile) == original;
                result.Lines.Add($"The config file's text was put back: {result.FileRestored}");
            }

            // These settings stay in memory; the round trip goes through a MemoryStream and
            // touches no file.
            var appSettings = new TemAppSettings { CloseColumnValvesWhenDone = true, SwitchOffCfegWhenDone = true, AutoHistogramEqualization = false };
            appSettings.SnapshotAcquisitionParameters.ExposureTime = 0.75;
            var serializer = new DataContractSerializer(typeof(TemAppSettings));
            using (var stream = new MemoryStream())
            {
                serializer.WriteObject(stream, appSettings);
                result.Lines.Add($"TemAppSettings written through its data contract: {stream.Length} bytes");
                // The stream is rewound because WriteObject leaves its position at the end, where
                // ReadObject would find nothing.
                stream.Position = 0;
                result.AppSettingsRoundTrip = (TemAppSettings)serializer.ReadObject(stream);
            }

            var back = result.AppSettingsRoundTrip;
            // SwitchOffEmissionWhenDone was never set, so it shows whatever value survives the
            // round trip.
            result.Lines.Add($"Read back: close valves {back.CloseColumnValvesWhenDone}, switch off emission {back.SwitchOffEmissionWhenDone}, switch off cold FEG {back.SwitchOffCfegWhenDone}, auto histogram equalisation {back.AutoHistogramEqualization}, snapshot exposure {back.SnapshotAcquisitionParameters.ExposureTime} s");
            return result;
        }

        /// <summary>
        /// Construction holds either the state progression or the text of the exception that
        /// interrupted it.
        /// </summary>
        public sealed class GrpcResult
        {
            public string Construction { get; set; }
            public List<string> Lines { get; } = new List<string>();
        }

        /// <summary>
        /// What the data-exchange service manager does here: the start class's attempt (Plugin.GrpcServiceManager),
        /// a new GrpcServiceManager (its constructor reloads the service state through ServiceController), and
        /// ServiceController itself.
        /// </summary>
        public static GrpcResult Grpc(ExampleHost host)
        {
            var result = new GrpcResult();
            // A null manager on the plug-in is reported instead of being dereferenced.
            result.Lines.Add($"Plugin.GrpcServiceManager after start: {(host.Plugin.GrpcServiceManager == null ? "null (not available on this platform)" : host.Plugin.GrpcServiceManager.CurrentServiceState.ToString())}");
            try
            {
                // If the constructor or either service call throws, the catch replaces any partial
                // text with the exception's type name and message.
                var manager = new GrpcServiceManager();
                result.Construction = $"state {manager.CurrentServiceState}, installed {manager.IsServiceInstalled}, running {manager.IsServiceRunning}";
                manager.StartService();
                result.Construction += $"; after StartService: {manager.CurrentServiceState}";
                manager.StopService();
                result.Construction += $"; after StopService: {manager.CurrentServiceState}";
            }
            catch (Exception e)
            {
                result.Construction = $"{e.GetType().Name}: {e.Message}";
            }

            result.Lines.Add("new GrpcServiceManager(): " + result.Construction);
            // The constructor only reloads the state; the start and stop paths are followed on an instance made
            // without it (as if the constructor had passed).
            var uninitialized = (GrpcServiceManager)FormatterServices.GetUninitializedObject(typeof(GrpcServiceManager));
            // GetUninitializedObject runs no constructor and no field initialisers, so every field
            // of this instance holds its default; the counter records how often the state-changed
            // event is raised.
            int stateChanges = 0;
            uninitialized.CurrentServiceStateChanged += (s, e) => stateChanges++;
            // The three calls run in this order, each through Try, so an exception in one does not
            // stop the later ones.
            foreach (var step in new (string name, Action action)[] { ("StartService", uninitialized.StartService), ("StopService", uninitialized.StopService), ("ReloadServiceState", uninitialized.ReloadServiceState) })
            {
                // A call that returns yields "returned"; a call that throws yields its error text.
                var outcome = Try(() => { step.action(); return "returned"; }, out var error) ?? error;
                result.Lines.Add($"{step.name}(): {outcome}; CurrentServiceState {uninitialized.CurrentServiceState} (never set: the field's default); CurrentServiceStateChanged raised {stateChanges} time(s) so far");
            }

            return result;
        }
    }
}
