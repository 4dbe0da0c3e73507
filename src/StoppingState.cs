/*
 * Transitional state that stops the job: entering it runs the engine's stop, returns to Idle and
 * only then reports the stop, so listeners see an idle engine. Further stops are ignored; a start
 * throws.
 */
using System;
using Rendario.Applications.Perseus.Plugin.TEM.Manager.Properties;
using Maps.Common.PerseusBase;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    public class StoppingState : TemAcquisitionJobEngineState
    {
        public StoppingState(TemAcquisitionJobEngine jobEngine)
        {
            Context = jobEngine;
        }

        internal override void Enter()
        {
            Context.DoStop();
            this.ChangeState(JobState.Idle);
            Context.OnStopped();
        }

        internal override void Start(IJob job)
        {
            throw new System.InvalidOperationException(Resources.StoppingState_Start_AlreadyStopping);
        }

        internal override void Stop()
        {
        }
    }
}
