/*
 * Base class for engine states: each state must implement Start and Stop, may override Enter and
 * Exit, and moves the engine on through ChangeState.
 */
namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    using Maps.Common.PerseusBase;

    public abstract class TemAcquisitionJobEngineState
    {
        #region Public Methods

        internal abstract void Start(IJob job);

        internal abstract void Stop();

        internal virtual void Enter() { }

        internal virtual void Exit() { }

        #endregion Public Methods

        #region Protected Members

        /// <summary>
        /// ChangeState dereferences this field, so it must be assigned before any state calls
        /// ChangeState.
        /// </summary>
        protected TemAcquisitionJobEngine Context;

        #endregion Protected Members

        protected void ChangeState(JobState nextState)
        {
            Context.ChangeState(nextState);
        }
    }
}
