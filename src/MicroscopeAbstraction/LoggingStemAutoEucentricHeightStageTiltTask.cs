/*
 * Adapts a STEM auto-eucentric-height stage-tilt task to IControllableTask. Its tuning properties
 * and its Execute and Stop calls go through the AbstractionBase CallFunc and CallAction helpers,
 * each keyed by the member's name. The constructor subscribes to the inner task's status, image
 * and error events and re-raises them from this wrapper, so callers can work with the wrapper
 * alone. ExecutionStatus and IsPausable are read without the helpers. Pausing is not offered:
 * IsPausable is false, and Pause and Resume throw.
 */
using Rendario.Applications.AutoFunctions.BusinessLogic.Tasks;
using Rendario.Applications.Common.Tasks;
using Rendario.Applications.Perseus.Base.Types;
using System;
using System.ServiceProcess;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction
{
    internal class LoggingStemAutoEucentricHeightStageTiltTask : AbstractionBase, IControllableTask
    {
        private readonly StemAutoEucentricHeightStageTiltTask stemAutoEucentricHeightStageTiltTask;

        public event EventHandler<EventArgs<TaskExecutionStatus>> ExecutionStatusChange;
        public event EventHandler<CommunicateImageEventArgs> NewAutoEucentricImageAvailable;

        public bool IsPausable => false;

        /// <summary>
        /// This reads straight from the inner task and bypasses CallFunc, so status polling is not
        /// routed through the helper.
        /// </summary>
        public TaskExecutionStatus ExecutionStatus => stemAutoEucentricHeightStageTiltTask.ExecutionStatus;

        public LoggingStemAutoEucentricHeightStageTiltTask(StemAutoEucentricHeightStageTiltTask stemAutoEucentricHeightStageTiltTask)
        {
            this.stemAutoEucentricHeightStageTiltTask = stemAutoEucentricHeightStageTiltTask;
            // The handlers are attached here and never detached, so the inner task keeps this
            // wrapper reachable for as long as it lives. A null argument fails at this line with a
            // NullReferenceException.
            stemAutoEucentricHeightStageTiltTask.ExecutionStatusChange += StemAutoEucentricHeightStageTiltTask_ExecutionStatusChange;
            stemAutoEucentricHeightStageTiltTask.NewImageAvailable += StemAutoEucentricHeightStageTiltTask_NewImageAvailable;
            stemAutoEucentricHeightStageTiltTask.ErrorPosted += StemAutoEucentricHeightStageTiltTask_ErrorPosted;
        }

        public event EventHandler<FeedbackSourceEventArgs> ErrorPosted;

        private void StemAutoEucentricHeightStageTiltTask_ErrorPosted(object sender, FeedbackSourceEventArgs e)
        {
            // Errors are re-raised with this wrapper as sender, unlike the image and status
            // forwarders, which pass the inner sender through.
            ErrorPosted?.Invoke(this, e);
        }

        public int MaximumIterations
        {
            get => CallFunc<int>(nameof(MaximumIterations), () => stemAutoEucentricHeightStageTiltTask.MaximumIterations);
            set => CallAction<int>(nameof(MaximumIterations), (v) => stemAutoEucentricHeightStageTiltTask.MaximumIterations = v, value);
        }

        public double MinimumCrossCorrelationQuality
        {
            get => CallFunc<double>(nameof(MinimumCrossCorrelationQuality), () => stemAutoEucentricHeightStageTiltTask.MinimumCrossCorrelationQuality);
            set => CallAction<double>(nameof(MinimumCrossCorrelationQuality), (v) => stemAutoEucentricHeightStageTiltTask.MinimumCrossCorrelationQuality = v, value);
        }

        public double FinalStageAngle
        {
            // The public name FinalStageAngle maps to the inner FinalStageTiltAngle, and the
            // helper receives the outer name.
            get => CallFunc<double>(nameof(FinalStageAngle), () => stemAutoEucentricHeightStageTiltTask.FinalStageTiltAngle);
            set => CallAction<double>(nameof(FinalStageAngle), (v) => stemAutoEucentricHeightStageTiltTask.FinalStageTiltAngle = v, value);
        }

        public double MaximumZMoveDeviationFromExpectation
        {
            get => CallFunc<double>(nameof(MaximumZMoveDeviationFromExpectation), () => stemAutoEucentricHeightStageTiltTask.MaximumZMoveDeviationFromExpectation);
            set => CallAction<double>(nameof(MaximumZMoveDeviationFromExpectation), (v) => stemAutoEucentricHeightStageTiltTask.MaximumZMoveDeviationFromExpectation = v, value);
        }

        public void Execute() => CallAction(nameof(Execute), stemAutoEucentricHeightStageTiltTask.Execute);

        public void Stop() => CallAction(nameof(Stop), stemAutoEucentricHeightStageTiltTask.Stop);

        public void Pause()
        {
            // Callers should check IsPausable, which is false, before calling Pause or Resume.
            throw new NotImplementedException();
        }

        public void Resume()
        {
            throw new NotImplementedException();
        }

        private void StemAutoEucentricHeightStageTiltTask_NewImageAvailable(object sender, CommunicateImageEventArgs e)
        {
            // The sender here is the inner task, not this wrapper.
            NewAutoEucentricImageAvailable?.Invoke(sender, e);
        }

        private void StemAutoEucentricHeightStageTiltTask_ExecutionStatusChange(object sender, EventArgs<TaskExecutionStatus> e)
        {
            ExecutionStatusChange?.Invoke(sender, e);
        }
    }
}
