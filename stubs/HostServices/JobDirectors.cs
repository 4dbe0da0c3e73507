// Stand-in for the host application's job directors: queue jobs and run them one at a time through the registered plug-in job engines.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows.Threading;
using Maps.Common.PerseusBase;
using Maps.Plugins.Interfaces.Services;

namespace Stubs.HostServices
{
    /// <summary>
    /// A job queue run through job engines. Start() runs the queued jobs in order on the calling
    /// thread and returns when the queue has run out or was stopped; while a job runs it pumps the
    /// calling thread's Dispatcher, so engines that post their events to the thread that built them
    /// are heard. For each job: the first registered engine that can serve it is asked for its
    /// prerequisites (an offered fix is applied, as a user answering the default button would, and
    /// the check repeated), then started; the run ends at the engine's Completed, Stopped or Error.
    /// A completed job raises JobCompleted and becomes Finished and leaves the queue; a stopped job
    /// stays queued (Stopped) and ends the run; a failed job stays queued (Stopped, with its error)
    /// and ends the run unless the engine asked to skip it. Jobs that cannot be started now
    /// (CanBeStarted false, no engine) are left queued and passed over.
    /// </summary>
    public abstract class JobDirectorBase : IJobDirector
    {
        private readonly object sync = new object();
        private readonly List<IJob> queue = new List<IJob>();
        private readonly List<IJobEngine> engines = new List<IJobEngine>();
        private readonly List<string> log = new List<string>();
        private JobState state = JobState.Stopped;
        private IJob currentJob;
        private IJobEngine currentEngine;
        private volatile bool stopRequested;

        public IReadOnlyList<IJobEngine> Engines { get { lock (sync) return engines.ToList(); } }

        protected JobDirectorBase(string name) => Name = name;

        public string Name { get; }

        /// <summary>Longest time one job may run before the director stops it.</summary>
        private static readonly TimeSpan JobTimeout = TimeSpan.FromMinutes(30);

        /// <summary>How long to wait, after an engine reported an error, for it to report that it stopped.</summary>
        public TimeSpan ErrorSettleTime { get; set; } = TimeSpan.FromSeconds(5);

        /// <summary>When false, nothing is printed (the log is still kept).</summary>
        public bool Print { get; set; } = true;

        public JobState State
        {
            get { lock (sync) return state; }
            private set
            {
                lock (sync)
                {
                    if (state == value) return;
                    state = value;
                }
            }
        }

        public IJob CurrentJob { get { lock (sync) return currentJob; } }

        public IEnumerable<IJob> QueuedJobs { get { lock (sync) return queue.ToList(); } }

        /// <summary>What the director did, one line per event.</summary>
        public IReadOnlyList<string> Log { get { lock (sync) return log.ToList(); } }

        public event EventHandler<JobEventArgs> JobCompleted;

        public T FindJob<T>(Func<T, bool> predicate) where T : class, IJob
        {
            if (predicate == null) throw new ArgumentNullException(nameof(predicate));
            lock (sync)
            {
                var jobs = currentJob != null && !queue.Contains(currentJob) ? new[] { currentJob }.Concat(queue) : queue;
                return jobs.OfType<T>().FirstOrDefault(predicate);
            }
        }

        public void QueueJob(IJob job)
        {
            if (job == null) throw new ArgumentNullException(nameof(job));
            lock (sync)
            {
                if (queue.Contains(job)) return;
                queue.Add(job);
            }
            if (job.JobState == JobState.NotStarted || job.JobState == JobState.Ready || job.JobState == JobState.Finished || job.JobState == JobState.Stopped)
                job.JobState = JobState.Pending;
            Write($"queued {Describe(job)}");
        }

        public void RegisterEngine(IJobEngine engine)
        {
            if (engine == null) throw new ArgumentNullException(nameof(engine));
            lock (sync)
            {
                if (!engines.Contains(engine)) engines.Add(engine);
            }
        }

        public void Stop()
        {
            stopRequested = true;
            IJobEngine engine;
            lock (sync) engine = currentEngine;
            if (engine == null) return;
            State = JobState.Stopping;
            if (engine.SupportsStop)
            {
                Write("stopping the current job");
                try { engine.Stop(); }
                catch (Exception ex) { Write($"the engine could not stop: {ex.Message}"); }
            }
        }

        public void Start()
        {
            lock (sync)
            {
                if (state == JobState.Running || state == JobState.Stopping)
                    throw new InvalidOperationException($"The {Name} director is already running.");
                state = JobState.Running;
            }
            stopRequested = false;

            var passedOver = new HashSet<IJob>();
            bool endedByError = false;
            IJob failedJob = null;
            int completed = 0;
            try
            {
                while (!stopRequested)
                {
                    IJob job;
                    lock (sync) job = queue.FirstOrDefault(j => !passedOver.Contains(j));
                    if (job == null) break;

                    var outcome = RunJob(job);
                    switch (outcome)
                    {
                        case Outcome.Completed:
                            completed++;
                            break;
                        case Outcome.PassedOver:
                        case Outcome.SkippedAfterError:
                            passedOver.Add(job);
                            break;
                        case Outcome.Stopped:
                            stopRequested = true;
                            break;
                        case Outcome.Failed:
                            endedByError = true;
                            failedJob = job;
                            stopRequested = true;
                            break;
                    }
                }
            }
            finally
            {
                lock (sync)
                {
                    currentJob = null;
                    currentEngine = null;
                }
                State = JobState.Stopped;
            }

            if (endedByError)
            {
                Write($"idle after the error of {Describe(failedJob)}");
                OnIdleAfterError(failedJob);
            }
            else if (completed > 0 && !QueuedJobs.Except(passedOver).Any())
            {
                Write("the queue has run to its end");
                OnQueueCompleted();
            }
        }

        /// <summary>The queue ran to its end with at least one completed job.</summary>
        protected virtual void OnQueueCompleted()
        {
        }

        /// <summary>The run ended because a job failed.</summary>
        protected virtual void OnIdleAfterError(IJob job)
        {
        }

        private enum Outcome
        {
            Completed,
            PassedOver,
            Stopped,
            Failed,
            SkippedAfterError,
        }

        private Outcome RunJob(IJob job)
        {
            if (!job.CanBeStarted)
            {
                Write($"passing over {Describe(job)}: it cannot be started ({job.ErrorMessage ?? "no reason given"})");
                return Outcome.PassedOver;
            }

            IJobEngine engine;
            lock (sync) engine = engines.FirstOrDefault(e => e.CanServeJob(job));
            if (engine == null)
            {
                Write($"passing over {Describe(job)}: no engine serves it");
                return Outcome.PassedOver;
            }

            if (!CheckPrerequisites(engine, job, out string reason))
            {
                job.ErrorMessage = reason;
                job.JobState = JobState.Stopped;
                Write($"{Describe(job)} cannot run: {reason}");
                return Outcome.Failed;
            }

            var finished = new ManualResetEventSlim(false);
            bool completedEvent = false, stoppedEvent = false;
            JobErrorEventArgs error = null;
            EventHandler onCompleted = (s, e) => { completedEvent = true; finished.Set(); };
            EventHandler onStopped = (s, e) => { stoppedEvent = true; finished.Set(); };
            EventHandler<JobErrorEventArgs> onError = (s, e) => { error = e; finished.Set(); };
            EventHandler<WarningEventArgs> onWarning = (s, e) => Write($"warning from {Describe(job)}: {e.Message} (it goes on: {e.CanContinue})");

            engine.Completed += onCompleted;
            engine.Stopped += onStopped;
            engine.Error += onError;
            engine.Warning += onWarning;
            lock (sync)
            {
                currentJob = job;
                currentEngine = engine;
            }
            // The host starts jobs on its UI thread, whose synchronisation context is the
            // Dispatcher's: what an engine hands back through it (a BackgroundWorker's completion)
            // runs on this thread while it pumps, not on a pool thread racing the engine's start.
            var previousContext = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(new DispatcherPostContext(Dispatcher.CurrentDispatcher));
            try
            {
                Write($"starting {Describe(job)}");
                var watch = Stopwatch.StartNew();
                try
                {
                    engine.Start(job);
                }
                catch (Exception ex)
                {
                    error = new JobErrorEventArgs(ex);
                    finished.Set();
                }

                if (!PumpUntil(finished, JobTimeout))
                {
                    Write($"{Describe(job)} ran longer than {JobTimeout}; stopping it");
                    if (engine.SupportsStop) engine.Stop();
                    PumpUntil(finished, ErrorSettleTime);
                    if (!completedEvent && error == null) stoppedEvent = true;
                }

                if (error != null && !stoppedEvent && !completedEvent)
                {
                    // An engine that failed usually reports that it stopped right after, or goes
                    // idle; wait for that (briefly) so it is ready for the next job.
                    PumpUntil(() => stoppedEvent || IsIdle(engine.State), ErrorSettleTime);
                }

                if (error != null)
                {
                    string message = error.Exception?.Message ?? "unknown error";
                    job.ErrorMessage = job.ErrorMessage ?? message;
                    job.JobState = JobState.Stopped;
                    Write($"{Describe(job)} failed after {watch.Elapsed.TotalSeconds:0.0} s: {message}");
                    return error.SkipJob ? Outcome.SkippedAfterError : Outcome.Failed;
                }

                if (completedEvent)
                {
                    lock (sync) queue.Remove(job);
                    if (job.JobState != JobState.Completed) job.JobState = JobState.Completed;
                    Write($"{Describe(job)} completed in {watch.Elapsed.TotalSeconds:0.0} s");
                    JobCompleted?.Invoke(this, new JobEventArgs(job));
                    job.JobState = JobState.Finished;
                    return Outcome.Completed;
                }

                job.JobState = JobState.Stopped;
                Write($"{Describe(job)} stopped after {watch.Elapsed.TotalSeconds:0.0} s");
                return Outcome.Stopped;
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(previousContext);
                engine.Completed -= onCompleted;
                engine.Stopped -= onStopped;
                engine.Error -= onError;
                engine.Warning -= onWarning;
            }
        }

        private bool CheckPrerequisites(IJobEngine engine, IJob job, out string reason)
        {
            reason = null;
            if (engine.CheckPrerequisites(job, out var errorTuple))
                return true;

            reason = errorTuple?.Item1 ?? "the engine's prerequisites are not met";
            if (errorTuple?.Item2 == null)
                return false;

            Write($"{Describe(job)}: {reason} - applying the offered fix");
            bool fixedIt;
            try { fixedIt = errorTuple.Item2(); }
            catch (Exception ex)
            {
                reason += " (the fix failed: " + ex.Message + ")";
                return false;
            }

            if (!fixedIt) return false;
            if (engine.CheckPrerequisites(job, out errorTuple))
            {
                reason = null;
                return true;
            }

            reason = errorTuple?.Item1 ?? reason;
            return false;
        }

        private static bool IsIdle(JobState state) =>
            state == JobState.Idle || state == JobState.NotStarted || state == JobState.Stopped || state == JobState.Finished;

        /// <summary>
        /// Waits for the event, pumping the calling thread's Dispatcher so that operations engines
        /// post to it run. Returns false on timeout.
        /// </summary>
        public static bool PumpUntil(ManualResetEventSlim done, TimeSpan timeout) => PumpUntil(() => done.IsSet, timeout, done);

        /// <summary>Waits until the condition holds, pumping the calling thread's Dispatcher. Returns false on timeout.</summary>
        public static bool PumpUntil(Func<bool> condition, TimeSpan timeout, ManualResetEventSlim wakeUp = null)
        {
            var dispatcher = Dispatcher.CurrentDispatcher;
            var watch = Stopwatch.StartNew();
            bool met;
            while (!(met = condition()))
            {
                PumpOnce(dispatcher);
                if (condition()) { met = true; break; }
                if (wakeUp != null) wakeUp.Wait(15); else Thread.Sleep(15);
                if (watch.Elapsed > timeout) { met = condition(); break; }
            }
            // Run what was posted together with the final event.
            PumpOnce(dispatcher);
            return met;
        }

        /// <summary>Runs the operations waiting in the dispatcher's queue.</summary>
        private static void PumpOnce(Dispatcher dispatcher)
        {
            var frame = new DispatcherFrame();
            dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => frame.Continue = false));
            Dispatcher.PushFrame(frame);
        }

        /// <summary>
        /// Posts to a Dispatcher (Mono lacks Dispatcher.BeginInvoke(Delegate, ...), which its own
        /// context uses). At the pump's priority: Mono's Dispatcher keeps one bit mask of non-empty
        /// queues, updated under a lock per priority, so a bit set from another thread can be lost
        /// while the pumping thread clears another priority's; the pump queues at Background every
        /// round, which sets that bit again.
        /// </summary>
        private sealed class DispatcherPostContext : SynchronizationContext
        {
            private readonly Dispatcher dispatcher;

            public DispatcherPostContext(Dispatcher dispatcher) => this.dispatcher = dispatcher;

            public override void Post(SendOrPostCallback d, object state) =>
                dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => d(state)));

            public override void Send(SendOrPostCallback d, object state)
            {
                if (dispatcher.CheckAccess()) { d(state); return; }
                using var done = new ManualResetEventSlim();
                Post(s => { try { d(s); } finally { done.Set(); } }, state);
                done.Wait();
            }

            public override SynchronizationContext CreateCopy() => new DispatcherPostContext(dispatcher);
        }

        protected void Write(string line)
        {
            lock (sync) log.Add(line);
            if (Print) Console.Out.WriteLine($"[{Name} director] {line}");
        }

        private static string Describe(IJob job) => job == null ? "(no job)" : $"job '{job.DisplayName ?? job.Guid.ToString()}'";
    }

    /// <summary>The director of acquisition jobs.</summary>
    public sealed class AcquisitionJobDirector : JobDirectorBase, IAcquisitionJobDirector
    {
        public AcquisitionJobDirector() : base("acquisition")
        {
        }

        public event EventHandler AcquisitionCompleted;

        public event EventHandler<JobEventArgs> AcqusitionIdleAfterError;

        protected override void OnQueueCompleted() => AcquisitionCompleted?.Invoke(this, EventArgs.Empty);

        protected override void OnIdleAfterError(IJob job) => AcqusitionIdleAfterError?.Invoke(this, new JobEventArgs(job));
    }

    /// <summary>The director of processing jobs.</summary>
    public sealed class ProcessingJobDirector : JobDirectorBase, IProcessingJobDirector
    {
        public ProcessingJobDirector() : base("processing")
        {
        }
    }
}
