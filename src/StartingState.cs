/*
 * Transitional state that tries to start the job: entering it runs the engine's start and moves to
 * Running on success or Stopping on failure. A stop here notifies the engine and goes to Stopping;
 * another start throws.
 */
using Rendario.Applications.Perseus.Plugin.TEM.Manager.Properties;
using Maps.Common.PerseusBase;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    public class StartingState : TemAcquisitionJobEngineState
    {
        public StartingState(TemAcquisitionJobEngine jobEngine)
        {
            Context = jobEngine;
        }

        internal override void Enter()
        {
            bool successfullyStarted = Context.DoStart();
            this.ChangeState(successfullyStarted ? JobState.Running : JobState.Stopping);
        }

        internal override void Start(IJob job)
        {
            throw new System.InvalidOperationException(Resources.StartingState_Start_AlreadyStarting);
        }

        internal override void Stop()
        {
            Context.DoStopping();
            this.ChangeState(JobState.Stopping);
        }
    }
}
