/*
 * Adapts the TEM auto-eucentric-height stage-tilt task to IControllableTask. Each tuning property
 * get and set, and the Execute and Stop calls, are passed to the AbstractionBase CallFunc and
 * CallAction helpers together with the member's name. Status changes, new images and posted errors
 * from the inner task are re-raised through this wrapper's own events, which are wired once in the
 * constructor. The class mirrors the STEM variant member for member, differing only in the wrapped
 * task type. Pausing is refused: IsPausable is false, and Pause and Resume throw
 * NotImplementedException.
 */
using Rendario.Applications.AutoFunctions.BusinessLogic.Tasks;
using Rendario.Applications.Common.Tasks;
using Rendario.Applications.Perseus.Base.Types;
using System;
using System.ServiceProcess;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction
{
    internal class LoggingTemAutoEucentricHeightStageTiltTask : AbstractionBase, IControllableTask
    {
        private readonly AutoEucentricHeightStageTiltTask temAutoEucentricHeightStageTiltTask;

        public event EventHandler<EventArgs<TaskExecutionStatus>> ExecutionStatusChange;
        public event EventHandler<CommunicateImageEventArgs> NewAutoEucentricImageAvailable;

        public bool IsPausable => false;

        /// <summary>
        /// This bypasses CallFunc, so reading the status does not go through the helper.
        /// </summary>
        public TaskExecutionStatus ExecutionStatus => temAutoEucentricHeightStageTiltTask.ExecutionStatus;

        public LoggingTemAutoEucentricHeightStageTiltTask(AutoEucentricHeightStageTiltTask temAutoEucentricHeightStageTiltTask)
        {
            this.temAutoEucentricHeightStageTiltTask = temAutoEucentricHeightStageTiltTask;
            // These handlers stay subscribed for the wrapper's whole life with no matching
            // unsubscribe. Passing null throws here.
            temAutoEucentricHeightStageTiltTask.ExecutionStatusChange += TemAutoEucentricHeightStageTiltTask_ExecutionStatusChange;
            temAutoEucentricHeightStageTiltTask.NewImageAvailable += TemAutoEucentricHeightStageTiltTask_NewImageAvailable;
            temAutoEucentricHeightStageTiltTask.ErrorPosted += TemAutoEucentricHeightStageTiltTask_ErrorPosted;
        }

        public event EventHandler<FeedbackSourceEventArgs> ErrorPosted;

        private void TemAutoEucentricHeightStageTiltTask_ErrorPosted(object sender, FeedbackSourceEventArgs e)
        {
            // Errors name this wrapper as sender, whereas image and status events keep the inner
            // task as sender.
            ErrorPosted?.Invoke(this, e);
        }

        public int MaximumIterations
        {
            get => CallFunc<int>(nameof(MaximumIterations), () => temAutoEucentricHeightStageTiltTask.MaximumIterations);
            set => CallAction<int>(nameof(MaximumIterations), (v) => temAutoEucentricHeightStageTiltTask.MaximumIterations = v, value);
        }

        public double MinimumCrossCorrelationQuality
        {
            get => CallFunc<double>(nameof(MinimumCrossCorrelationQuality), () => temAutoEucentricHeightStageTiltTask.MinimumCrossCorrelationQuality);
            set => CallAction<double>(nameof(MinimumCrossCorrelationQuality), (v) => temAutoEucentricHeightStageTiltTask.MinimumCrossCorrelationQuality = v, value);
        }

        public double FinalStageAngle
        {
            // FinalStageAngle is stored in the inner FinalStageTiltAngle, while the helper sees
            // the outer name.
            get => CallFunc<double>(nameof(FinalStageAngle), () => temAutoEucentricHeightStageTiltTask.FinalStageTiltAngle);
            set => CallAction<double>(nameof(FinalStageAngle), (v) => temAutoEucentricHeightStageTiltTask.FinalStageTiltAngle = v, value);
        }

        public double MaximumZMoveDeviationFromExpectation
        {
            get => CallFunc<double>(nameof(MaximumZMoveDeviationFromExpectation), () => temAutoEucentricHeightStageTiltTask.MaximumZMoveDeviationFromExpectation);
            set => CallAction<double>(nameof(MaximumZMoveDeviationFromExpectation), (v) => temAutoEucentricHeightStageTiltTask.MaximumZMoveDeviationFromExpectation = v, value);
        }

        public void Execute() => CallAction(nameof(Execute), temAutoEucentricHeightStageTiltTask.Execute);

        public void Stop() => CallAction(nameof(Stop), temAutoEucentricHeightStageTiltTask.Stop);

        public void Pause()
        {
            // Pausing is not supported; IsPausable returns false to tell callers beforehand.
            throw new NotImplementedException();
        }

        public void Resume()
        {
            throw new NotImplementedException();
        }

        private void TemAutoEucentricHeightStageTiltTask_NewImageAvailable(object sender, CommunicateImageEventArgs e)
        {
            NewAutoEucentricImageAvailable?.Invoke(sender, e);
        }

        private void TemAutoEucentricHeightStageTiltTask_ExecutionStatusChange(object sender, EventArgs<TaskExecutionStatus> e)
        {
            // The event is forwarded with the inner task's sender and arguments unchanged.
            ExecutionStatusChange?.Invoke(sender, e);
        }
    }

}
