/*
 * Keeps a field-of-view writer in step with the microscope by polling its state at a fixed
 * interval and by serving change requests that other threads post between polls. OpticsChange and
 * StagePositionChange record a request under a lock and wake the Watch loop, and three or more
 * consecutive failed reads raise MicroscopeConnectionFailed.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Plugin.TEM.Manager.Helper;
using Rendario.Applications.Perseus.Plugin.TEM.Manager.Properties;
using Maps.LoggingService;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    internal sealed class MicroscopeWatcher
    {
        private readonly MicroscopeStateFactory microscopeStateFactory;
        /// <summary>
        /// Doubles as the lock object guarding pendingRequest and newStagePosition.
        /// </summary>
        private readonly AsyncAutoResetEvent signal = new AsyncAutoResetEvent(false);
        /// <summary>
        /// Last state handed to the writer; an unforced poll forwards a new state only when it
        /// differs from this one.
        /// </summary>
        private MicroscopeState microscopeState;
        private readonly IFieldOfViewWriter fieldOfViewWriter;
        private readonly TimeSpan poll;
        private Position newStagePosition;

        /// <summary>
        /// Counts consecutive failed reads; a successful read resets it to zero.
        /// </summary>
        private int failedConnectionAttemptCount;

        private Request pendingRequest;

        public event EventHandler MicroscopeConnectionFailed;

        public MicroscopeWatcher(MicroscopeStateFactory microscopeStateFactory, IFieldOfViewWriter fieldOfViewWriter, TimeSpan poll)
        {
            this.microscopeStateFactory = microscopeStateFactory;
            this.fieldOfViewWriter = fieldOfViewWriter;
            this.poll = poll;
        }

        internal async Task Watch(CancellationToken cancellationToken)
        {
            Stopwatch sw = Stopwatch.StartNew();
            while (true)
            {
                // The stopwatch restarts only after a poll, so handled requests do not delay the
                // next poll: with a 1 s interval and a request at 0.3 s, the next wait lasts 0.7
                // s.
                TimeSpan remaining = poll - sw.Elapsed;
                bool requestPending = remaining > TimeSpan.Zero && await signal.WaitAsync(remaining, cancellationToken);
                if (requestPending)
                {
                    HandlePendingRequest();
                }
                else
                {
                    PollMicroscopeAndHandleChanges(false);
                    sw.Restart();
                }
            }
        }

        public void OpticsChange()
        {
            lock (this.signal)
            {
                pendingRequest = Request.HandleMicroscopeChange;
            }
            signal.Set();
        }

        public void StagePositionChange(Position newStagePosition)
        {
            lock (this.signal)
            {
                // A pending microscope change is not replaced by a stage change; in that case the
                // passed position is discarded and only the forced poll runs.
                if (pendingRequest != Request.HandleMicroscopeChange)
                {
                    pendingRequest = Request.HandleCurrentStagePositionChange;
                    this.newStagePosition = newStagePosition;
                }
            }
            signal.Set();
        }

        private void HandlePendingRequest()
        {
            Request currentRequest = pendingRequest;
            lock (this.signal)
            {
                currentRequest = pendingRequest;
                // The pending value is reset to a stage-position change, so an extra wake-up
                // handles the last stored position again.
                pendingRequest = Request.HandleCurrentStagePositionChange;
            }
            switch (currentRequest)
            {
                case Request.HandleCurrentStagePositionChange:
                    fieldOfViewWriter.HandleCurrentStagePositionChange(newStagePosition);
                    break;
                case Request.HandleMicroscopeChange:
                    PollMicroscopeAndHandleChanges(true);
                    break;
                // Only Idle can land here, and the field holds Idle only before the first request
                // is posted.
                default:
                    throw new InvalidOperationException(
                        string.Format(Resources.MicroscopeWatcher_HandlePendingRequest_MicroscopeWatcherDoesNotKnowWhatToDoWithRequest, currentRequest));
            }
        }

        private void PollMicroscopeAndHandleChanges(bool force)
        {
            MicroscopeState microscopeState;
            try
            {
                // A throw from the factory counts as a failed connection attempt and leaves the
                // stored state untouched.
                microscopeState = microscopeStateFactory.Get();
                failedConnectionAttemptCount = 0;
            }
            catch (Exception)
            {
                failedConnectionAttemptCount++;
                Log.Error(this, $"Microscope connection failed. Attempt {failedConnectionAttemptCount} out of 3");
                // The event fires on the third consecutive failure and again on every further one
                // until a read succeeds.
                if (failedConnectionAttemptCount >= 3)
                {
                    OnMicroscopeConnectionFailed();
                }
                return;
            }
            // Forced polls come from OpticsChange and always reach the writer, even when the state
            // compares equal.
            if (force || this.microscopeState != microscopeState)
            {
                this.microscopeState = microscopeState;
                fieldOfViewWriter.HandleMicroscopeChange(this.microscopeState);
            }
        }

        private void OnMicroscopeConnectionFailed()
        {
            MicroscopeConnectionFailed?.Invoke(this, EventArgs.Empty);
        }

        enum Request
        {
            Idle = 0,
            HandleCurrentStagePositionChange,
            HandleMicroscopeChange,
        }
    }
}
