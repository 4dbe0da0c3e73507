/*
 * Registers the "estimate" and "reload-jobs" console commands, each of which parses its arguments
 * with defaults and prints the lines of a result object that also keeps the values it read.
 * Estimate switches the simulated microscope to a mode and builds a tile layer and its acquisition
 * job. It reads the job's time estimate from the host's estimation service and its data size from
 * the job. With "run" it also runs the job on the acquisition director, reads the tracker's
 * measured averages and the plug-in's default durations, and estimates a second job made for the
 * same layer. ReloadJobs saves two jobs, removes one job's layer and loads the jobs back through
 * the plug-in's job manager.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Maps.Plugins.Interfaces;
using Rendario.Applications.Common.Omp.Simulation;
using Rendario.Applications.Perseus.Plugin.TEM.Manager;
using Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction;

namespace Example
{

    /// <summary>
    /// Job time and data size estimates (TemTileSetAcquisitionJob → TemJobTimeEstimator,
    /// DefaultDurationEstimates, TemJobTimeTracker; EstimateDataSpaceNeededAsync →
    /// TemTileLayerManager.EstimateDataSizeAsync) and the re-initialisation of saved jobs after a
    /// project load (TemJobManager.CanServe / InitializeJob).
    /// </summary>
    public static class EstimateJobs
    {
        /// <summary>
        /// Indexer assignment replaces any command already stored under the same key.
        /// </summary>
        public static void Register(IDictionary<string, Action<ExampleHost, string[]>> jobs)
        {
            // estimate <tem|eftem|stem> <rows> <columns> [run]
            jobs["estimate"] = (host, args) =>
            {
                // ElementAtOrDefault gives null past the end of args, so a bare "estimate" runs
                // TEM with a 2 x 2 layer; uint.Parse throws on negative or non-numeric text.
                var mode = ParseMode(args.ElementAtOrDefault(0) ?? "tem");
                uint rows = uint.Parse(args.ElementAtOrDefault(1) ?? "2");
                uint columns = uint.Parse(args.ElementAtOrDefault(2) ?? "2");
                // "run" is matched at any position in the arguments, exactly and case-sensitively.
                bool run = args.Contains("run");
                var result = Estimate(host, mode, rows, columns, run);
                foreach (var line in result.Lines) Console.WriteLine(line);
            };

            // reload-jobs <rows> <columns>
            jobs["reload-jobs"] = (host, args) =>
            {
                uint rows = uint.Parse(args.ElementAtOrDefault(0) ?? "2");
                uint columns = uint.Parse(args.ElementAtOrDefault(1) ?? "2");
                foreach (var line in ReloadJobs(host, rows, columns).Lines) Console.WriteLine(line);
            };
        }

        /// <summary>
        /// Accepts the name of any InstrumentMode member in any casing; unknown text makes
        /// Enum.Parse throw ArgumentException.
        /// </summary>
        public static InstrumentMode ParseMode(string text) =>
            (InstrumentMode)Enum.Parse(typeof(InstrumentMode), text, ignoreCase: true);

        /// <summary>
        /// EstimateAfterRun and TrackedTileAcquisitionMs stay null unless the job was run.
        /// </summary>
        public sealed class EstimateResult
        {
            public ITileLayer Layer { get; set; }
            public TimeSpan Estimate { get; set; }
            public string DataSize { get; set; }
            public TimeSpan? EstimateAfterRun { get; set; }
            public double? TrackedTileAcquisitionMs { get; set; }
            public double DefaultTileAcquisitionMs { get; set; }
            public List<string> Lines { get; } = new List<string>();
        }

        /// <summary>
        /// Creates a tile layer and its job, reads the job's time estimate (as the job panel does) and data size;
        /// with <paramref name="run"/> runs the job and reads what the tracker measured and the estimate after it.
        /// </summary>
        public static EstimateResult Estimate(ExampleHost host, InstrumentMode mode, uint rows, uint columns, bool run)
        {
            var result = new EstimateResult();
            ExampleHost.SetMicroscopeMode(mode);
            var layer = host.CreateTileLayer(mode, rows, columns, 0, 0, host.SmallTemplate(mode));
            result.Layer = layer;
            // The cast throws InvalidCastException if the job creator returns another job type.
            var job = (TemTileSetAcquisitionJob)host.Plugin.JobCreator.CreateJobForTileLayer(layer);
            // A missing estimate is stored as zero, so "0 s" in the output also covers the case
            // where the service had no estimate.
            result.Estimate = host.Services.TimeEstimationService.GetTimeEstimation(job.Guid) ?? TimeSpan.Zero;
            // Result blocks until the asynchronous size estimate finishes; a failure surfaces
            // wrapped in an AggregateException.
            result.DataSize = job.EstimateDataSpaceNeededAsync(CancellationToken.None).Result.ToString();
            result.Lines.Add($"Job '{job.DisplayName}' ({rows}x{columns} {mode} tiles): can be started {job.CanBeStarted}{(job.ErrorMessage != null ? " (" + job.ErrorMessage + ")" : string.Empty)}");
            result.Lines.Add($"Estimated time: {result.Estimate.TotalSeconds:0.###} s");
            result.Lines.Add($"Estimated data: {result.DataSize}");
            // Holds the default from before any run; a run overwrites it with the value read
            // afterwards.
            result.DefaultTileAcquisitionMs = host.Plugin.DefaultDurationEstimates.TileAcquisition;

            if (run)
            {
                var director = host.Services.AcquisitionJobDirector;
                director.QueueJob(job);
                director.Start();
                // The tracker and the job state are read as soon as Start returns.
                result.TrackedTileAcquisitionMs = job.JobTimeTracker.TileAcquisition;
                var t = job.JobTimeTracker;
                result.Lines.Add($"After the run ({job.JobState}): measured averages (ms) tile acquisition {Ms(t.TileAcquisition)}, stage move {Ms(t.MoveStage)}, save {Ms(t.SaveTileImage)}, set-up {Ms(t.MicroscopeSetup)}");
                var d = host.Plugin.DefaultDurationEstimates;
                result.DefaultTileAcquisitionMs = d.TileAcquisition;
                result.Lines.Add($"Default estimates now (ms): tile acquisition {d.TileAcquisition:0.#}, stage move {d.MoveStage:0.#}, save {d.SaveTileImage:0.#}, set-up {d.MicroscopeSetup:0.#}");

                // Queue the layer again: a new job for it is estimated from the updated defaults.
                foreach (var tile in layer.Tiles) tile.Queued = true;
                // A new job object is created for the same layer, so the estimate is looked up
                // under its own Guid.
                var again = (TemTileSetAcquisitionJob)host.Plugin.JobCreator.CreateJobForTileLayer(layer);
                result.EstimateAfterRun = host.Services.TimeEstimationService.GetTimeEstimation(again.Guid);
                // If the service has no estimate, the null-conditional leaves the number empty in
                // the printed line.
                result.Lines.Add($"Estimated time of a new job for the layer: {result.EstimateAfterRun?.TotalSeconds:0.###} s");
            }

            return result;
        }

        /// <summary>
        /// Formats a measured average with one decimal, e.g. 12.34 becomes "12.3"; an average with
        /// no value prints "-".
        /// </summary>
        private static string Ms(double? value) => value.HasValue ? value.Value.ToString("0.#") : "-";

        /// <summary>
        /// LoadedEstimate keeps only the estimate of the last loaded job.
        /// </summary>
        public sealed class ReloadResult
        {
            public int Saved { get; set; }
            public List<TemTileSetAcquisitionJob> Loaded { get; set; }
            public Guid KeptLayerGuid { get; set; }
            public TimeSpan? LoadedEstimate { get; set; }
            public List<string> Lines { get; } = new List<string>();
        }

        /// <summary>
        /// Saves two jobs with the project, removes one job's layer, then loads the jobs as the host does after
        /// a project load: TemJobManager.CanServe picks the plug-in's jobs and InitializeJob hands each its layer
        /// and services back (a job whose layer is gone is dropped).
        /// </summary>
        public static ReloadResult ReloadJobs(ExampleHost host, uint rows, uint columns)
        {
            var result = new ReloadResult();
            var kept = host.CreateTileLayer(InstrumentMode.Tem, rows, columns, 0, 0);
            // A second, 1 x 1 layer, offset from the first along the first coordinate; this is the
            // one removed before loading.
            var removed = host.CreateTileLayer(InstrumentMode.Tem, 1, 1, 200e-6, 0);
            // ToList creates both jobs before they are saved together.
            var jobs = new[] { kept, removed }.Select(l => host.Plugin.JobCreator.CreateJobForTileLayer(l)).ToList();
            result.KeptLayerGuid = kept.Guid;

            var folder = host.Services.ConfigurationProvider.ProjectFolder;
            result.Saved = host.Plugin.JobManager.SaveJobs(folder, jobs);
            result.Lines.Add($"Saved {result.Saved} jobs to {host.Plugin.JobManager.GetJobsFileName(folder)}");
            // The layer is removed only after SaveJobs, so the saved file still lists the job
            // whose layer is now gone.
            host.Services.LayersManagerService.RemoveLayer(removed.Guid);
            result.Lines.Add($"Removed the layer '{removed.DisplayName}' {removed.Guid}");

            // The list is materialised because it is both counted and enumerated.
            result.Loaded = host.Plugin.JobManager.LoadJobs(folder).ToList();
            result.Lines.Add($"Loaded and initialised {result.Loaded.Count} job(s):");
            foreach (var job in result.Loaded)
            {
                // Overwritten on each pass, so only the last job's estimate remains in the result.
                result.LoadedEstimate = host.Services.TimeEstimationService.GetTimeEstimation(job.Guid);
                // ReferenceEquals shows whether the loaded job was handed the very layer object
                // created above.
                result.Lines.Add($"  '{job.DisplayName}' layer {job.TileLayerGuid} (same layer object: {ReferenceEquals(job.TileLayer, kept)}), state {job.JobState}, can be started {job.CanBeStarted}, estimate {result.LoadedEstimate?.TotalSeconds:0.###} s");
            }

            return result;
        }
    }
}
