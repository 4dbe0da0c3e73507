/*
 * Resting state of the job engine: a start prepares the given job and moves to Starting, while a
 * stop notifies the engine and moves to Stopping.
 */
using Maps.Common.PerseusBase;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    public class IdleState : TemAcquisitionJobEngineState
    {
        public IdleState(TemAcquisitionJobEngine jobEngine)
        {
            Context = jobEngine;
        }

        internal override void Start(IJob job)
        {
            Context.DoStarting(job);
            this.ChangeState(JobState.Starting);
        }

        internal override void Stop()
        {
            Context.DoStopping();
            this.ChangeState(JobState.Stopping);
        }
    }
}
