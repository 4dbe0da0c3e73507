using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Maps.Plugins.Data;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Rendario.Applications.Common.Omp.Simulation;
using Rendario.Applications.Perseus.Plugin.TEM.Manager;
using Rendario.Applications.Perseus.Plugin.TEM.Manager.AutoFunctions;
using Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction;

namespace Example
{
    /// <summary>
    /// Auto focus and auto eucentric height per tile: the modes set on the layer's
    /// auto-function settings, the layer acquired through TemTileLayerJobCreator, the host's
    /// acquisition director and TemAcquisitionJobEngine.
    /// </summary>
    public static class AutoFunctionJobs
    {
        public static void Register(IDictionary<string, Action<ExampleHost, string[]>> jobs)
        {
            // autofunctions <tem|eftem|stem> <rows>x<cols> <focus: none|once|local|tiles:r,c;r,c> <eucentric: none|once> [heightOffsetUm]
            // [optistem[:mode]]: OptiSTEM enabled in the configuration (TemConfiguration.EnableOptiStem), run in that mode (default local)
            jobs["autofunctions"] = (host, args) =>
            {
                var optiStem = args.FirstOrDefault(a => a.StartsWith("optistem"));
                args = args.Where(a => a != optiStem).ToArray();
                var mode = ParseMode(args.ElementAtOrDefault(0) ?? "tem");
                var (rows, columns) = ParseSize(args.ElementAtOrDefault(1) ?? "2x2");
                TemConfiguration.Current.EnableOptiStem = optiStem != null;
                var run = new AutoFunctionRun(host, mode, rows, columns);
                if (optiStem != null)
                    run.SetOptiStemMode(optiStem.Contains(":") ? optiStem.Substring(optiStem.IndexOf(':') + 1) : "local");
                run.SetFocusMode(args.ElementAtOrDefault(2) ?? "local");
                run.SetEucentricMode(args.ElementAtOrDefault(3) ?? "once");
                run.RaiseSpecimen(Double(args.ElementAtOrDefault(4), 3));
                Console.WriteLine($"{mode} {rows}x{columns}: " +
                                  string.Join(", ", run.Container.AutoFunctions.Select(f => $"{f.Definition.DisplayName}={f.Settings.Mode}")));
                run.Acquire();
                foreach (var t in run.Results)
                    Console.WriteLine(FormattableString.Invariant(
                        $"tile [{t.Column + 1}, {t.Row + 1}]: {(t.AutoFunctions.Count == 0 ? "no auto functions" : string.Join(", ", t.AutoFunctions))}; focus error {t.FocusBefore * 1e6:F3} -> {t.FocusAfter * 1e6:F3} µm, height error {t.HeightBefore * 1e6:F3} -> {t.HeightAfter * 1e6:F3} µm"));
                Console.WriteLine(FormattableString.Invariant(
                    $"Job '{run.Job.DisplayName}': {run.Job.JobState}, progress {run.Job.Progress:0.00}; tile set Z {run.Parameters.StageZ * 1e6:F3} µm"));
            };

            // autofunctions-fail <tem|eftem|stem> [ignore]: a tile set whose specimen is out of the
            // stage's Z reach, acquired through the plug-in's job engine
            jobs["autofunctions-fail"] = (host, args) =>
            {
                var mode = ParseMode(args.ElementAtOrDefault(0) ?? "tem");
                var outcome = AcquireWithFailingAutoFunctions(host, mode, args.Contains("ignore"));
                Console.WriteLine($"dialogs shown: {outcome.Dialogs.Count}");
                foreach (var dialog in outcome.Dialogs) Console.WriteLine("  " + dialog);
                Console.WriteLine("health reports: " + string.Join(", ", outcome.HealthReports));
                Console.WriteLine("auto-function notifications:");
                foreach (var n in outcome.Notifications) Console.WriteLine("  " + n);
                Console.WriteLine($"tiles acquired: {outcome.TilesAcquired}; job {outcome.JobState}");
            };

            // autofunction-templates: the default-template model, a changed default and Save
            jobs["autofunction-templates"] = (host, args) => RunTemplates(host).ForEach(Console.WriteLine);

            // autofunction-validate <finalAngleDeg> <maxIterations> <minQuality> | stem <coarseUm> <fineUm> <steps> <dwellUs>
            jobs["autofunction-validate"] = (host, args) => Console.WriteLine(Validate(host, args));
        }

        public static InstrumentMode ParseMode(string text)
        {
            switch (text.ToLowerInvariant())
            {
                case "tem": return InstrumentMode.Tem;
                case "eftem": return InstrumentMode.Eftem;
                case "stem": return InstrumentMode.Stem;
                default: throw new ArgumentException("mode must be tem, eftem or stem: " + text);
            }
        }

        private static (uint, uint) ParseSize(string text)
        {
            var parts = text.ToLowerInvariant().Split('x');
            return (uint.Parse(parts[0]), uint.Parse(parts[1]));
        }

        private static double Double(string text, double fallback) =>
            text == null ? fallback : double.Parse(text, CultureInfo.InvariantCulture);

        /// <summary>
        /// Saves a user template of the mode from a tile layer (as the host does on "save as
        /// template"); the default-template model reloads on the service's event.
        /// </summary>
        public static ITileSetTemplate SaveUserTemplate(ExampleHost host, TileLayer layer, string name)
        {
            var template = host.Services.TileSetTemplatesService.CreateTemplate(host.Plugin.MicroscopeManager.PluginGuid);
            template.DisplayName = name;
            template.Mode = host.Plugin.TemplateManager.GetModeForTileLayer(layer);
            if (!host.Plugin.TemplateManager.OnCreateTemplate(layer, template))
                throw new InvalidOperationException("The plug-in refused to create the template.");
            host.Services.TileSetTemplatesService.AddTemplate(template);
            return template;
        }

        /// <summary>Dwell time (s) of the STEM auto-focus scans.</summary>
        public static double StemAutoFocusDwellTime = 2e-5;

        /// <summary>
        /// One layer with its auto functions set on the layer's own settings, queued through the
        /// plug-in's job creator and acquired by the host's acquisition director.
        /// </summary>
        public sealed class AutoFunctionRun
        {
            private readonly ExampleHost host;
            private readonly InstrumentMode mode;
            private readonly TileLayer layer;

            public AutoFunctionRun(ExampleHost host, InstrumentMode mode, uint rows, uint columns)
            {
                this.host = host;
                this.mode = mode;
                ExampleHost.SetMicroscopeMode(mode);
                // The mode's factory template with the smallest image (small images keep the
                // simulated auto functions fast) and, in STEM, a longer auto-focus dwell time.
                var factory = host.SmallTemplate(mode);
                if (factory.PluginParametersObject is IAcquisitionParametersStem stem)
                    stem.AutoFocusDwellTime = StemAutoFocusDwellTime;
                layer = host.CreateTileLayer(mode, rows, columns, 0, 0, factory);
                Parameters = host.Plugin.TileLayerManager.GetTileLayerParameters(layer);

                // The auto functions run with the mode's default templates: one user template
                // of the mode, selected as default for focus and eucentric height, then saved.
                var model = host.Plugin.AutoFunctionsDefaultTemplatesModel;
                SaveUserTemplate(host, layer, mode + " auto functions");
                var selected = model.GetSelectedTemplatesForMode(mode);
                var template = model.GetAllTemplatesForMode(mode).Last();
                selected.AutoFocusTemplateSettings = template;
                selected.AutoEucentricTemplateSettings = template;
                model.Save();

                // The layer's own auto-function settings, as the tile-set panel holds them.
                Container = new AutoFunctionsContainer(Parameters);
            }

            public ITemAcquisitionParameters Parameters { get; }
            public AutoFunctionsContainer Container { get; }
            public IAcquisitionJob Job { get; private set; }

            /// <summary>Per tile, in the engine's order: the auto functions' health reports and the simulated errors (m) before and after them.</summary>
            public List<TileResult> Results { get; } = new List<TileResult>();

            public sealed class TileResult
            {
                public int Row, Column, ReportsBefore;
                public List<string> AutoFunctions = new List<string>();
                public double? FocusBefore, HeightBefore;
                public double FocusAfter, HeightAfter;
            }

            private IAutoFunction Function(Guid id) => Container.AutoFunctions.Single(f => f.Definition.Guid == id);

            /// <summary>none, once, local (every tile) or tiles:r,c;r,c (selected tiles, 1-based).</summary>
            public void SetFocusMode(string text) => SetMode(Function(AutoFunctionHelper.AutoFocusId), text);

            public void SetEucentricMode(string text) => SetMode(Function(AutoFunctionHelper.AutoEucentricId), text);

            public void SetOptiStemMode(string text) => SetMode(Function(AutoFunctionHelper.OptiStemId), text);

            private void SetMode(IAutoFunction function, string text)
            {
                text = text.ToLowerInvariant();
                if (text.StartsWith("tiles:"))
                {
                    var list = new SelectedTileList(Guid.NewGuid(), function.Definition.DisplayName + " tiles");
                    foreach (var pair in text.Substring(6).Split(';'))
                    {
                        var rc = pair.Split(',');
                        list.AddTile(layer.Tiles[int.Parse(rc[1]) - 1, int.Parse(rc[0]) - 1]);
                    }

                    Container.AddAutoFunctionSelectedTileList(list);
                    function.Settings.Mode = AutoFunctionMode.SelectedTiles;
                    function.Settings.SelectedTileListGuid = list.Guid;
                    return;
                }

                function.Settings.Mode = text == "once" ? AutoFunctionMode.Once : text == "local" ? AutoFunctionMode.Local : AutoFunctionMode.None;
            }

            /// <summary>Raises the specimen's eucentric height (µm).</summary>
            public void RaiseSpecimen(double heightUm) => SimulatedInstrument.Current.Specimen.EucentricHeight += heightUm * 1e-6;

            /// <summary>
            /// Queues the layer's job and runs the director. The engine's activity tells the tile
            /// ("Preparing to acquire tile"), its first auto function or, without one, the set-up
            /// after the stage move (errors before), and the tile's acquisition (errors after).
            /// </summary>
            public void Acquire()
            {
                var sim = SimulatedInstrument.Current;
                var engine = host.Plugin.JobEngines[mode];
                var reports = host.Services.HealthMonitoring;
                Job = host.Plugin.JobCreator.CreateJobForTileLayer(layer);
                EventHandler onActivity = (s, e) =>
                {
                    var activity = engine.CurrentActivityDescription ?? string.Empty;
                    var tile = Regex.Match(activity, @"^Preparing to acquire tile \[(\d+), (\d+)\]");
                    if (tile.Success)
                        Results.Add(new TileResult { Column = int.Parse(tile.Groups[1].Value) - 1, Row = int.Parse(tile.Groups[2].Value) - 1, ReportsBefore = reports.Reports.Count });
                    var current = Results.LastOrDefault();
                    if (current == null || tile.Success)
                        return;
                    if ((activity == "Performing auto function" || activity == "Set up microscope") && current.FocusBefore == null)
                    {
                        current.FocusBefore = sim.FocusError;
                        current.HeightBefore = sim.EucentricHeightError;
                    }

                    if (activity.StartsWith("Acquiring tile"))
                    {
                        current.FocusAfter = sim.FocusError;
                        current.HeightAfter = sim.EucentricHeightError;
                        current.AutoFunctions.AddRange(reports.Reports.Skip(current.ReportsBefore).Where(r => (r.StartsWith("Auto") || r.StartsWith("OptiSTEM")) && !r.EndsWith("started")));
                    }
                };
                engine.CurrentActivityDescriptionChanged += onActivity;
                try
                {
                    host.Services.AcquisitionJobDirector.QueueJob(Job);
                    host.Services.AcquisitionJobDirector.Start();
                }
                finally
                {
                    engine.CurrentActivityDescriptionChanged -= onActivity;
                }
            }
        }

        /// <summary>What an acquisition with failing auto functions gave.</summary>
        public sealed class FailureOutcome
        {
            public List<string> Dialogs = new List<string>();
            public List<string> HealthReports = new List<string>();
            public List<string> Notifications = new List<string>();
            public int TilesAcquired;
            public string JobState;
        }

        /// <summary>
        /// A 1x2 tile set that finds the eucentric height once, whose specimen lies beyond the
        /// stage's Z range, so the height search fails for real; the engine's error path decides
        /// (dialog with its timeout, or only a warning when IgnoreAutoFunctionErrors is set).
        /// </summary>
        public static FailureOutcome AcquireWithFailingAutoFunctions(ExampleHost host, InstrumentMode mode, bool ignoreErrors)
        {
            var settings = TemConfiguration.Current.MicroscopeSettings;
            bool ignoreBefore = settings.IgnoreAutoFunctionErrors;
            settings.IgnoreAutoFunctionErrors = ignoreErrors;
            try
            {
                var run = new AutoFunctionRun(host, mode, 1, 2);
                run.SetFocusMode("none");
                run.SetEucentricMode("once");
                SimulatedInstrument.Current.Specimen.EucentricHeight = SimulatedInstrument.StageZLimit + 0.1e-3;
                var outcome = new FailureOutcome();
                int healthBefore = host.Services.HealthMonitoring.Reports.Count;
                int notificationsBefore = host.Services.NotificationsService.Notifications.Count;
                int tilesBefore = host.Services.ImageDataService.StoredTiles.Count;

                var dialogOutput = new System.IO.StringWriter();
                var console = Console.Out;
                Console.SetOut(new TeeWriter(console, dialogOutput));
                try
                {
                    run.Acquire();
                }
                finally
                {
                    Console.SetOut(console);
                }

                outcome.Dialogs.AddRange(dialogOutput.ToString().Split('\n').Where(l => l.StartsWith("[dialog")).Select(l => l.TrimEnd('\r')));
                outcome.HealthReports.AddRange(host.Services.HealthMonitoring.Reports.Skip(healthBefore).Where(r => r.StartsWith("Auto")));
                outcome.Notifications.AddRange(host.Services.NotificationsService.Notifications.Skip(notificationsBefore)
                    .Where(n => n.Message.Contains("Eucentric") || n.Message.Contains("Focus") || n.Message.Contains("auto function")).Select(n => $"[{n.Level}] {n.Message}"));
                outcome.TilesAcquired = host.Services.ImageDataService.StoredTiles.Count - tilesBefore;
                outcome.JobState = run.Job.JobState.ToString();
                return outcome;
            }
            finally
            {
                settings.IgnoreAutoFunctionErrors = ignoreBefore;
            }
        }

        /// <summary>Writes to two writers (the console and a capture of the dialogs).</summary>
        private sealed class TeeWriter : System.IO.TextWriter
        {
            private readonly System.IO.TextWriter first, second;
            public TeeWriter(System.IO.TextWriter first, System.IO.TextWriter second) { this.first = first; this.second = second; }
            public override System.Text.Encoding Encoding => first.Encoding;
            public override void Write(char value) { first.Write(value); second.Write(value); }
            public override void Write(string value) { first.Write(value); second.Write(value); }
            public override void WriteLine(string value) { first.WriteLine(value); second.WriteLine(value); }
        }

        /// <summary>What the default-template model, the stored settings and the queued job say after one step.</summary>
        public class TemplatesStep
        {
            public string Step, DefaultFocus, Stored, Error;
            public List<string> Templates;
            public Maps.Common.PerseusBase.JobState JobState;
            public bool CanStart;
            public int Changes;

            public override string ToString() => $"{Step}: TEM templates [{string.Join(", ", Templates)}], default focus '{DefaultFocus}', stored '{Stored}', " +
                $"queued job ({JobState}) can start: {CanStart}{(CanStart ? "" : " (" + Error + ")")}, change events {Changes}";
        }

        /// <summary>
        /// The default auto-function templates: a TEM tile set that focuses on every tile is
        /// queued (not started) while no default focus template exists; a user template is saved
        /// (the model reloads from the templates service), selected as the TEM default and saved
        /// (TemAppSettings keeps it and the queued job hears of it); a reload finds it again, and
        /// removing the template clears the selection.
        /// </summary>
        public static List<TemplatesStep> RunTemplates(ExampleHost host)
        {
            var lines = new List<TemplatesStep>();
            var model = host.Plugin.AutoFunctionsDefaultTemplatesModel;
            var settings = host.Plugin.Settings;
            ExampleHost.SetMicroscopeMode(InstrumentMode.Tem);
            var layer = host.CreateTileLayer(InstrumentMode.Tem, 1, 1, 0, 0);
            var container = new AutoFunctionsContainer(host.Plugin.TileLayerManager.GetTileLayerParameters(layer));
            container.AutoFunctions.Single(f => f.Definition.Guid == AutoFunctionHelper.AutoFocusId).Settings.Mode = AutoFunctionMode.Local;
            int changes = 0;
            host.Plugin.TileLayerManager.AutoFunctionsDefaultTemplatesChanged += (s, e) => changes++;
            var job = host.Plugin.JobCreator.CreateJobForTileLayer(layer);
            host.Services.AcquisitionJobDirector.QueueJob(job);
            void Report(string step) => lines.Add(new TemplatesStep
            {
                Step = step, Templates = model.TemTemplates.Select(t => t.Name).ToList(), DefaultFocus = model.SelectedTemplatesTem.AutoFocusTemplateSettings?.Name,
                Stored = settings.AutoFunctionTemplatesSettingsTem.AutoFocusTemplateSettings?.Name, JobState = job.JobState, CanStart = job.CanBeStarted,
                Error = job.ErrorMessage, Changes = changes,
            });

            Report("start");
            var template = SaveUserTemplate(host, layer, "Focus at 13500x");
            Report("template saved");
            model.SelectedTemplatesTem.AutoFocusTemplateSettings = model.TemTemplates.Single(t => t.Guid == template.Guid);
            model.Save();
            Report("default selected and saved");
            model.Load();
            Report("reloaded");
            host.Services.TileSetTemplatesService.RemoveTemplate(template);
            Report("template removed");
            return lines;
        }

        /// <summary>
        /// Runs the plug-in's validator on auto-eucentric parameters (final angle in degrees,
        /// iterations, minimum cross-correlation quality) or, with "stem", on STEM auto-focus
        /// parameters (coarse and fine step in µm, steps, dwell time in µs).
        /// </summary>
        public static string Validate(ExampleHost host, string[] args)
        {
            var validator = new AutoFunctionParametersValidator(host.Plugin.Microscope);
            (bool Success, string ErrorMessage) result;
            double Arg(int i) => double.Parse(args[i], CultureInfo.InvariantCulture);
            if (args.Length > 0 && args[0] == "stem")
            {
                ExampleHost.SetMicroscopeMode(InstrumentMode.Stem);
                var parameters = new AutoFocusParametersStem
                {
                    AutoFocusCoarseStep = Arg(1) * 1e-6,
                    AutoFocusFineStep = Arg(2) * 1e-6,
                    AutoFocusNumberOfSteps = (int)Arg(3),
                    AutoFocusDwellTime = Arg(4) * 1e-6,
                };
                result = validator.ValidateAutoFocusParameters(parameters);
            }
            else
            {
                var parameters = new AutoEucentricParameters
                {
                    FinalStageAngle = Arg(0) * Math.PI / 180,
                    MaximumIterations = (int)Arg(1),
                    MinimumCrossCorrelationQuality = Arg(2),
                };
                result = validator.ValidateAutoEucentricParameters(parameters);
            }

            return result.Success ? "valid" : "rejected: " + result.ErrorMessage;
        }
    }
}
