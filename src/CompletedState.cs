/*
 * State reached when every tile was acquired: entering it lets the engine finish the job, returns
 * to Idle and only then reports completion, so listeners see an idle engine. A start here throws;
 * a stop is ignored.
 */
using System;
using Rendario.Applications.Perseus.Plugin.TEM.Manager.Properties;
using Maps.Common.PerseusBase;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    public class CompletedState : TemAcquisitionJobEngineState
    {
        public CompletedState(TemAcquisitionJobEngine jobEngine)
        {
            Context = jobEngine;
        }

        internal override void Enter()
        {
            Context.DoCompleted();
            this.ChangeState(JobState.Idle);
            Context.OnCompleted();
        }

        internal override void Start(IJob job)
        {
            throw new InvalidOperationException(Resources.CompletedState_Start_AlreadyCompleted);
        }

        internal override void Stop()
        {}
    }
}
