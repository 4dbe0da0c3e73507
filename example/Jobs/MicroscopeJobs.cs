/*
 * Registers the named console jobs for the microscope and implements each as a public method that
 * returns a result object or a string for the job to print. Job arguments are parsed with the
 * invariant culture, and distances are read as micrometres and converted to metres before the
 * methods see them. Move watches the simulated stage's PositionChanged only while the move runs,
 * then waits for the plug-in's field of view to follow. Grab switches the instrument mode before
 * it builds a layer and grabs. Watch changes the simulated instrument directly and reads what the
 * plug-in reports back, and it ends by disposing that instrument, so nothing driven afterwards
 * uses the same simulated instance.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using Maps.Plugins.Data;
using Maps.Plugins.Interfaces;
using Rendario.Applications.Common.Omp.Interface;
using Rendario.Applications.Common.Omp.Simulation;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Plugin.TEM.Manager;
using Rendario.SharedObjects;
using Maps.Common.Utils;
using Stubs.HostServices;
using InstrumentMode = Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction.InstrumentMode;
using MagnificationSeries = Rendario.Applications.Common.Omp.Interface.MagnificationSeries;

namespace Example
{
    /// <summary>
    /// Microscope jobs: report the instrument, move the stage, grab one image, copy optics between
    /// the microscope and a layer, watch the microscope, all through TemMicroscopeManager and the
    /// Microscope it drives.
    /// </summary>
    public static class MicroscopeJobs
    {
        /// <summary>
        /// Assigning through the indexer replaces any job already registered under the same name
        /// instead of throwing.
        /// </summary>
        public static void Register(IDictionary<string, Action<ExampleHost, string[]>> jobs)
        {
            jobs["start"] = (host, args) =>
            {
                var plugin = host.Plugin;
                // Reads the plug-in's Microscope object directly, while the "instrument" job
                // reports through MicroscopeManager.
                Console.WriteLine($"Microscope: {plugin.Microscope.MicroscopeModel}, connected {plugin.Microscope.IsConnected}, mode {plugin.Microscope.InstrumentMode}");
                Console.WriteLine($"Supported modes: {string.Join(", ", plugin.MicroscopeManager.GetSupportedModes())}; job engines: {plugin.JobEngines.Count}");
            };
            jobs["instrument"] = (host, args) => Console.WriteLine(Report(host));
            jobs["move"] = (host, args) =>
            {
                // "async" is a flag that may appear anywhere in the arguments. It is removed
                // before the positional numbers are read, so "move async 10 20" leaves ["10",
                // "20"] at indexes 0 and 1.
                bool async = args.Contains("async");
                args = args.Where(a => a != "async").ToArray();
                // The alignment shift is set only when both shift values are given, which takes
                // four numbers. It is stored before the move so that this move is already
                // corrected by it.
                if (args.Length > 3)
                {
                    SetAlignmentShift(host, Um(args, 2, 0), Um(args, 3, 0));
                }

                // The defaults are x 100 µm and y 50 µm. Um turns "100" into 1e-4 m.
                var result = Move(host, Um(args, 0, 100), Um(args, 1, 50), async);
                // Refused stays null unless the move was refused, and only then is its message
                // printed instead of the path. Path points are in metres, so they are multiplied
                // by 1e6 to print micrometres.
                Console.WriteLine(result.Refused ?? $"Stage path: {string.Join(" -> ", result.StagePath.Select(p => $"({p.X * 1e6:0.###}, {p.Y * 1e6:0.###}) µm"))}");
                Console.WriteLine($"Field of view at ({result.Fov.X * 1e6:0.###}, {result.Fov.Y * 1e6:0.###}) µm; stage at ({result.Stage.X * 1e6:0.###}, {result.Stage.Y * 1e6:0.###}) µm");
            };
            jobs["grab"] = (host, args) =>
            {
                // The mode name is matched without regard to case, and Enum.Parse throws on a name
                // that is not a member. With no argument the mode is Tem.
                var mode = args.Length > 0 ? (InstrumentMode)Enum.Parse(typeof(InstrumentMode), args[0], true) : InstrumentMode.Tem;
                var grab = Grab(host, mode);
                Console.WriteLine($"{mode} image (microscope in {grab.Mode}): {grab.File}, {grab.Width} x {grab.Height} pixels (asked {grab.Asked}), {grab.Bits} bits, pixel values {grab.Min}..{grab.Max}");
            };
            jobs["optics"] = (host, args) =>
            {
                // The default magnification index is 20.
                int index = args.Length > 0 ? int.Parse(args[0], CultureInfo.InvariantCulture) : 20;
                Console.WriteLine(Optics(host, index));
            };
            jobs["watch"] = (host, args) =>
            {
                int index = args.Length > 0 ? int.Parse(args[0], CultureInfo.InvariantCulture) : 20;
                // The arguments are the magnification index, then x and y in micrometres, with
                // defaults of 30 and -20 µm.
                Console.WriteLine(string.Join(Environment.NewLine, Watch(host, index, Um(args, 1, 30), Um(args, 2, -20)).Lines));
            };
        }

        /// <summary>
        /// Reads argument i as micrometres and returns metres. A missing argument uses the
        /// fallback, which is also in micrometres, and text that is not a number makes double.Parse
        /// throw.
        /// </summary>
        private static double Um(string[] args, int i, double fallback) =>
            (args.Length > i ? double.Parse(args[i], CultureInfo.InvariantCulture) : fallback) * 1e-6;

        /// <summary>
        /// Prints a length in micrometres with at most three decimals, or "-" when the value is
        /// absent.
        /// </summary>
        private static string Um(Length? length) => length.HasValue ? $"{length.Value.Meters * 1e6:0.###} µm" : "-";

        /// <summary>The plug-in's view of the instrument.</summary>
        public static string Report(ExampleHost host)
        {
            var mm = host.Plugin.MicroscopeManager;
            var limits = mm.StageLimits.Value;
            // The cast assumes that the current field of view is a FovRectangle. Any other type
            // throws InvalidCastException.
            var fov = (FovRectangle)mm.CurrentFov;
            return string.Join(Environment.NewLine,
                $"Model {mm.MicroscopeModel} {mm.MicroscopeVersion}, connection {mm.ConnectionState}, current mode {mm.CurrentMode}",
                $"Available modes: {string.Join(", ", mm.GetAvailableModes())}",
                $"All modes: {string.Join(", ", mm.GetAllModes())}",
                $"Supported modes: {string.Join(", ", mm.GetSupportedModes())}",
                $"Resolutions ({mm.CurrentMode}): {string.Join(", ", mm.GetAvailableResolutions())}",
                $"Stage limits: X {Um(limits.Min.X)} .. {Um(limits.Max.X)}, Y {Um(limits.Min.Y)} .. {Um(limits.Max.Y)}",
                $"Field of view: {fov.Width.Meters * 1e6:0.###} x {fov.Height.Meters * 1e6:0.###} µm at ({fov.X.Meters * 1e6:0.###}, {fov.Y.Meters * 1e6:0.###}) µm, rotation {fov.RotationAngle.Radians * 180 / Math.PI:0.##}°",
                $"HFW {Um(mm.Hfw)}",
                $"Backlash X {Um(mm.BacklashX())}, Y {Um(mm.BacklashY())}");
        }

        /// <summary>
        /// Stores an alignment correction (shift, m) for the current TEM magnification, as the
        /// alignment procedure does; the field of view model then corrects moves by it.
        /// </summary>
        public static void SetAlignmentShift(ExampleHost host, double shiftX, double shiftY)
        {
            // The cast requires a TEM or EFTEM field-of-view context. The key built from its
            // magnification mode and magnification makes the correction apply to that
            // magnification only, and the third AlignmentCorrection argument is passed as 0.
            var context = (FovContextTemEftem)host.Plugin.MicroscopeManager.GetCurrentFovContext();
            host.Plugin.AlignmentCorrections.UpdateAlignmentCorrection(new MagnificationKeyTem(context.MagnificationMode, context.Magnification),
                new AlignmentCorrection(shiftX, shiftY, 0));
        }

        /// <summary>What a move did.</summary>
        public sealed class MoveResult
        {
            /// <summary>
            /// Null when the move succeeded, otherwise "Refused: " followed by the exception
            /// message.
            /// </summary>
            public string Refused;
            /// <summary>
            /// Filled from stage events under a lock on the list itself, because the handler may
            /// run on another thread.
            /// </summary>
            public readonly List<StagePosition> StagePath = new List<StagePosition>();
            /// <summary>
            /// The plug-in's field of view position in metres, read after the wait for it to
            /// follow.
            /// </summary>
            public (double X, double Y) Fov;
            public (double X, double Y) Stage;
            /// <summary>
            /// True when the field of view X came within 1 nm of the target within 3 s, or when the
            /// move was refused.
            /// </summary>
            public bool FovFollowed;
        }

        /// <summary>
        /// Moves the field of view to (x, y) m through TemMicroscopeManager.MoveTo (or MoveToAsync,
        /// then waits for the stage) and records every position the simulated stage went through.
        /// </summary>
        public static MoveResult Move(ExampleHost host, double x, double y, bool async = false)
        {
            var mm = host.Plugin.MicroscopeManager;
            var result = new MoveResult();
            var stage = SimulatedInstrument.Current.Column.Stage;
            // The handler locks the path list because PositionChanged may be raised on a thread
            // other than the caller's.
            EventHandler<EventArgs<StagePosition>> record = (s, e) => { lock (result.StagePath) result.StagePath.Add(e.Data); };
            stage.PositionChanged += record;
            // A fresh object is passed as the caller key for this single move.
            var key = new object();
            try
            {
                var target = new Position(Length.FromMeters(x), Length.FromMeters(y));
                if (async)
                {
                    // Disposed at the end of the async branch. The completion handler is
                    // subscribed before MoveToAsync is called, so a task that finishes quickly is
                    // not missed.
                    using var done = new ManualResetEventSlim();
                    EventHandler completed = (s, e) => done.Set();
                    host.Plugin.BackgroundTask.BackgroundTaskCompleted += completed;
                    mm.MoveToAsync(key, target);
                    // Waits at most 10 s. The bool that Wait returns is not checked, so on a
                    // timeout the code carries on and reads whatever state has been reached.
                    done.Wait(10000);
                    host.Plugin.BackgroundTask.BackgroundTaskCompleted -= completed;
                }
                else
                {
                    mm.MoveTo(key, target);
                }
            }
            catch (ArgumentOutOfRangeException e)
            {
                result.Refused = "Refused: " + e.Message;
            }
            finally
            {
                // The handler is removed in finally so that later stage moves are never added to
                // this result, even when MoveTo throws.
                stage.PositionChanged -= record;
            }

            // Only X is compared, with a 1e-9 m tolerance. For example, a target of 1e-4 m and a
            // field of view X of 1.00000005e-4 m differ by 5e-11 and count as followed. A refusal
            // makes the predicate true at once.
            result.FovFollowed = ExampleHost.WaitFor(() => Math.Abs(host.Plugin.Microscope.FovModel.CurrentFov.X.Meters - x) < 1e-9 || result.Refused != null, 3000);
            var fov = host.Plugin.Microscope.FovModel.CurrentFov;
            result.Fov = (fov.X.Meters, fov.Y.Meters);
            // The stage position is read after the wait and is reported in metres.
            var p = stage.Position;
            result.Stage = (p.X, p.Y);
            return result;
        }

        /// <summary>What a grab gave.</summary>
        public sealed class GrabResult
        {
            /// <summary>
            /// The mode string the manager reports after the grab, which may differ from the mode
            /// that was asked for.
            /// </summary>
            public string Mode;
            public string File;
            public int Width;
            public int Height;
            /// <summary>
            /// The resolution requested, which can be compared with the Width and Height of the
            /// file that was read back.
            /// </summary>
            public ScanResolution Asked;
            public int Bits;
            public int Min;
            public int Max;
        }

        /// <summary>
        /// Grabs one image in the mode through TemMicroscopeManager.GrabImage with the parameters of
        /// a new layer of that mode at its smallest resolution, and reads the file back.
        /// </summary>
        public static GrabResult Grab(ExampleHost host, InstrumentMode mode)
        {
            var mm = host.Plugin.MicroscopeManager;
            // The instrument is switched, and the switch is waited for, before the layer and its
            // parameters are made and the image is grabbed.
            SetMode(host, mode);
            var layer = host.CreateTileLayer(mode, 1, 1, 0, 0);
            // Each mode has its own parameter cache. The EFTEM cast gives the nested conditional a
            // single common type.
            ITemAcquisitionParameters parameters = mode == InstrumentMode.Tem ? host.CacheTem.GetParameters(layer)
                : mode == InstrumentMode.Eftem ? (ITemAcquisitionParameters)host.CacheEftem.GetParameters(layer)
                : host.CacheStem.GetParameters(layer);
            var smallest = SmallestResolution(host, mode);
            parameters.Resolution = smallest;
            // GrabImage returns the path of the written file, and a fresh object is passed as the
            // caller key.
            var file = mm.GrabImage(new object(), (IAcquisitionParameters)parameters);
            using var image = ImageFileHelper.LoadRawImage(file);
            // Pixels are read as 16-bit unsigned values. Because min starts at int.MaxValue, the
            // first pixel sets it, and an image with no pixels leaves min at int.MaxValue and max
            // at 0.
            var pixels = image.GetReadAccess<ushort>();
            int min = int.MaxValue, max = 0;
            for (int row = 0; row < image.Descriptor.Height; row++)
            {
                for (int column = 0; column < image.Descriptor.Width; column++)
                {
                    min = Math.Min(min, pixels[row, column]);
                    max = Math.Max(max, pixels[row, column]);
                }
            }

            return new GrabResult { Mode = mm.CurrentMode, File = file, Width = image.Descriptor.Width, Height = image.Descriptor.Height, Bits = image.Descriptor.Bits, Min = min, Max = max, Asked = smallest };
        }

        /// <summary>
        /// Switches the simulated instrument to the mode as a user at the microscope does (STEM
        /// button, energy-filtered series for EFTEM) and waits until the plug-in reports it.
        /// </summary>
        public static void SetMode(ExampleHost host, InstrumentMode mode)
        {
            // The bool returned by WaitFor is ignored, so after 5 s without the plug-in reporting
            // the mode, SetMode returns anyway.
            ExampleHost.SetMicroscopeMode(mode);
            ExampleHost.WaitFor(() => host.Plugin.Microscope.InstrumentMode == mode, 5000);
        }

        private static ScanResolution SmallestResolution(ExampleHost host, InstrumentMode mode)
        {
            var microscope = host.Plugin.Microscope;
            // TEM and EFTEM ask for the resolutions of the current camera, while STEM asks without
            // a camera.
            var all = mode == InstrumentMode.Tem ? microscope.AcquisitionTem.GetSupportedResolutions(microscope.AcquisitionTem.CurrentCamera)
                : mode == InstrumentMode.Eftem ? microscope.AcquisitionEftem.GetSupportedResolutions(microscope.AcquisitionEftem.CurrentCamera)
                : microscope.AcquisitionStem.GetSupportedResolutions();
            // Picks the resolution with the fewest pixels, so 512x512 (262144 pixels) comes before
            // 1024x1024. First throws when the list is empty.
            return all.OrderBy(r => r.Width * r.Height).First();
        }

        /// <summary>
        /// Copies the microscope's optics into a new TEM layer (ApplyMicroscopeSettings), then sets
        /// another magnification index on the layer and applies it back to the microscope
        /// (ApplyAcquisitionParameters, which normalises the lenses).
        /// </summary>
        public static string Optics(ExampleHost host, int magnificationIndex, TileLayer layer = null)
        {
            var mm = host.Plugin.MicroscopeManager;
            var sim = SimulatedInstrument.Current;
            // With no layer given, a new 1x1 TEM layer at the origin is made.
            layer ??= host.CreateTileLayer(InstrumentMode.Tem, 1, 1, 0, 0);
            var parameters = host.CacheTem.GetParameters(layer);
            // Clearing the magnification before ApplyMicroscopeSettings means that any
            // magnification printed on the next line was filled in by that call.
            parameters.Magnification = null;
            mm.ApplyMicroscopeSettings(layer);
            var lines = new List<string>
            {
                $"Layer from microscope: camera {parameters.CameraName}, magnification {parameters.Magnification} ({parameters.MagnificationMode}), spot {parameters.SpotSize}, illuminated area {parameters.IlluminatedArea * 1e6:0.###} µm, intensity {parameters.Intensity?.ToString() ?? "-"}, focus {parameters.Focus}, probe {parameters.ProbeMode}, stage Z {parameters.StageZ}",
            };

            var target = SimulatedInstrument.GetMagnification(magnificationIndex);
            parameters.Magnification = target.Nominal;
            // The spot size is fixed at 3, so the read-back spot index shows whether it reached
            // the microscope.
            parameters.SpotSize = 3;
            // The count is taken just before the apply, so the difference printed below is the
            // number of normalisations this one call caused.
            int normalisations = sim.NormalizationCount;
            mm.ApplyAcquisitionParameters(new object(), parameters);
            var projection = sim.Column.Optics.Projection;
            // The values are read back from the simulated column, not from the plug-in, to show
            // what actually reached the instrument.
            lines.Add($"Microscope from layer: magnification {projection.Magnification} (index {projection.MagnificationIndex}), spot {sim.Column.Optics.Illumination.SpotSizeIndex}, normalisations {sim.NormalizationCount - normalisations}, lens hysteresis {sim.LensHysteresis}");
            return string.Join(Environment.NewLine, lines);
        }

        /// <summary>What the plug-in reported while watching; Seen: every wait saw what it waited for.</summary>
        public sealed class WatchResult
        {
            /// <summary>
            /// The report lines, in the order the steps ran.
            /// </summary>
            public readonly List<string> Lines = new List<string>();
            /// <summary>
            /// Starts true, and each wait ANDs its outcome into it, so one timeout makes it false
            /// for good.
            /// </summary>
            public bool Seen = true;
            /// <summary>
            /// The HFWs of the first watcher round that reported a new HFW, or null if no such
            /// round was seen within 5 s.
            /// </summary>
            public List<double> Hfw;
            /// <summary>
            /// Every stage position reported after the simulated stage move began, in metres.
            /// </summary>
            public List<(double X, double Y)> Positions;
            public (double X, double Y) Fov;
        }

        /// <summary>
        /// Watches the microscope as a user at it changes the magnification and moves the stage,
        /// then stops the simulated instrument and waits for the connection to be marked lost.
        /// </summary>
        public static WatchResult Watch(ExampleHost host, int magnificationIndex, double x, double y)
        {
            var mm = host.Plugin.MicroscopeManager;
            var viewer = host.Services.ViewerService;
            var sim = SimulatedInstrument.Current;
            // The HFW before the magnification change, used to tell the rounds that report the new
            // HFW apart from the rounds before it.
            double hfwBefore = mm.Hfw.Meters;
            var result = new WatchResult();
            var lines = result.Lines;
            lines.Add($"Before: HFW {Um(mm.Hfw)}, label '{viewer.FovLabel}', state {viewer.FovState}");
            // HfwChanged (an HFW) and CurrentStagePositionChanged (a position) in the order raised.
            var events = new List<(bool IsHfw, double X, double Y)>();
            mm.HfwChanged += (s, e) => { lock (events) events.Add((true, e.Hfw.Meters, 0)); };
            // The handlers lock the shared list because the watcher raises these events on another
            // thread. Reading .Value assumes that each reported position has both X and Y set.
            mm.CurrentStagePositionChanged += (s, e) => { lock (events) events.Add((false, e.NewPosition.X.Value.Meters, e.NewPosition.Y.Value.Meters)); };

            // The magnification is changed on the simulated projection system, as at the
            // microscope, and not through the plug-in.
            sim.Column.Optics.Projection.MagnificationIndex = (uint)magnificationIndex;
            // A watcher round raises HfwChanged for the size and for the orientation, then
            // CurrentStagePositionChanged (FovModel.HandleMicroscopeChange): wait for the end of the
            // round that reports the new HFW, so none of its events is taken for the stage move's.
            result.Seen &= ExampleHost.WaitFor(() => { lock (events) return (result.Hfw = RoundWithNewHfw(events, hfwBefore)) != null; }, 5000);
            lines.Add($"Magnification {sim.Column.Optics.Projection.Magnification}: HfwChanged {string.Join(", ", (result.Hfw ?? new List<double>()).Select(h => $"{h * 1e6:0.###} µm"))}; label '{viewer.FovLabel}', state {viewer.FovState}");

            int moveStart;
            // The event count is taken under the lock before the stage moves, so only events from
            // this point on are examined for the move.
            lock (events) moveStart = events.Count;
            // Only the X and Y axes are moved. The Z value of 0 is ignored through the axis mask.
            sim.Column.Stage.MoveTo(new StagePosition(x, y, 0), StageAxisMask.X | StageAxisMask.Y);
            result.Seen &= ExampleHost.WaitFor(() => { lock (events) return events.Skip(moveStart).Any(ev => !ev.IsHfw); }, 5000);
            // Every position event after the start is kept, so a move the watcher sees part way
            // through yields several positions.
            lock (events) result.Positions = events.Skip(moveStart).Where(ev => !ev.IsHfw).Select(ev => (ev.X, ev.Y)).ToList();
            var fov = (FovRectangle)mm.CurrentFov;
            result.Fov = (fov.X.Meters, fov.Y.Meters);
            lines.Add($"Stage moved at the microscope: CurrentStagePositionChanged {string.Join(", ", result.Positions.Select(p => $"({p.X * 1e6:0.###}, {p.Y * 1e6:0.###}) µm"))}; field of view at ({result.Fov.X * 1e6:0.###}, {result.Fov.Y * 1e6:0.###}) µm");

            int modeChanges = 0;
            // Interlocked is used because the handler runs on the watcher's thread while the count
            // is read on this one.
            mm.CurrentModeChanged += (s, e) => Interlocked.Increment(ref modeChanges);
            // This is the Omp interface enum, written out in full because InstrumentMode in this
            // file is aliased to the plug-in's own enum.
            sim.Mode = Rendario.Applications.Common.Omp.Interface.InstrumentMode.InstrumentModeStem;
            // The wait is on the viewer label turning "STEM", which means the change has reached
            // the viewer service, not just the manager.
            result.Seen &= ExampleHost.WaitFor(() => viewer.FovLabel == "STEM", 5000);
            lines.Add($"STEM selected at the microscope: mode {mm.CurrentMode} ({modeChanges} CurrentModeChanged), HFW {Um(mm.Hfw)}, label '{viewer.FovLabel}', state {viewer.FovState}");

            // Times how long the plug-in takes to notice that the instrument has gone.
            var watch = System.Diagnostics.Stopwatch.StartNew();
            sim.Dispose();
            // Both conditions must hold within 10 s: ConnectionState must be Disconnected and
            // IsConnected must be false.
            result.Seen &= ExampleHost.WaitFor(() => mm.ConnectionState == MicroscopeConnectionState.Disconnected && !mm.IsConnected, 10000);
            lines.Add($"Instrument stopped: connection {mm.ConnectionState} after {watch.Elapsed.TotalSeconds:0.0} s, connected {mm.IsConnected}");
            return result;
        }

        /// <summary>The HFWs of the first complete round (ended by its position event) that reports an HFW other than the one before; null if none yet.</summary>
        private static List<double> RoundWithNewHfw(List<(bool IsHfw, double X, double Y)> events, double hfwBefore)
        {
            // For example, with hfwBefore at 100 µm and events H100, H100, P, H50, H50, P, the
            // first round is all 100 µm and is cleared at its P. The second round differs by more
            // than 1e-12 m and is returned as [50, 50]. HFWs with no position event after them yet
            // give null.
            var round = new List<double>();
            foreach (var ev in events)
            {
                if (ev.IsHfw)
                {
                    round.Add(ev.X);
                }
                else if (round.Any(h => Math.Abs(h - hfwBefore) > 1e-12))
                {
                    return round;
                }
                else
                {
                    round.Clear();
                }
            }
            return null;
        }
    }
}
