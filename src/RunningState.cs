/*
 * State of the job engine while tiles are acquired: a second start throws, a stop is passed to the
 * engine without leaving this state, and EndRunning picks the next state from the outcome.
 */
using System;
using Rendario.Applications.Perseus.Plugin.TEM.Manager.Properties;
using Maps.Common.PerseusBase;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    public class RunningState : TemAcquisitionJobEngineState
    {
        public RunningState(TemAcquisitionJobEngine jobEngine)
        {
            Context = jobEngine;
        }

        internal override void Start(IJob job)
        {
            throw new InvalidOperationException(Resources.RunningState_Start_AlreadyRunning);
        }

        internal override void Stop()
        {
            Context.DoStopping();
        }

        /// <summary>
        /// Cancel or failure goes to Stopping; otherwise missing tiles return to Idle with an
        /// error; all tiles acquired goes to Completed.
        /// </summary>
        internal void EndRunning(bool allTilesAcquired, bool jobCanceled, bool jobFailed)
        {
            // With every tile acquired, the cancel and failure flags are ignored and the job
            // counts as completed.
            if (!allTilesAcquired)
            {
                if (jobCanceled || jobFailed)
                {
                    this.ChangeState(JobState.Stopping);
                    return;
                }
                // The engine is moved to Idle before the error is reported, so error handlers see
                // it Idle.
                this.ChangeState(JobState.Idle);
                Context.OnError(new InvalidOperationException(Resources.RunningState_EndRunning_FailureInOneOrMoreTilesPleaseRerun));
                return;
            }

            this.ChangeState(JobState.Completed);
        }
    }
}
