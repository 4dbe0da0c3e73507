/*
 * Adapts the TEM beam-tilt autofocus task to IControllableTask. Its defocus values, the
 * three-image and auto-stigmation switches, the focus method and the iteration limit go through
 * the AbstractionBase CallFunc and CallAction helpers with the wrapper's member name. The Execute
 * and Stop calls go through the same helpers. The constructor attaches forwarders for status,
 * image and error events, so subscribers of this object see the inner task's notifications. As
 * with the other task wrappers, pausing is unsupported: IsPausable is false, and Pause and Resume
 * throw.
 */
using Rendario.Applications.AutoFunctions.BusinessLogic.Tasks;
using Rendario.Applications.AutoFunctions.Datamodel;
using Rendario.Applications.Common.Tasks;
using Rendario.Applications.Perseus.Base.Types;
using System;
using System.ServiceProcess;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction
{
    internal class LoggingTemAutoFocusBeamTiltTask : AbstractionBase, IControllableTask
    {
        private readonly AutoFocusBeamTiltTask temAutoFocusBeamTiltTask;

        public event EventHandler<EventArgs<TaskExecutionStatus>> ExecutionStatusChange;
        public event EventHandler<CommunicateImageEventArgs> NewAutoFocusImageAvailable;

        public bool IsPausable => false;

        /// <summary>
        /// This is read from the inner task directly, not through CallFunc.
        /// </summary>
        public TaskExecutionStatus ExecutionStatus => temAutoFocusBeamTiltTask.ExecutionStatus;

        public LoggingTemAutoFocusBeamTiltTask(AutoFocusBeamTiltTask temAutoFocusBeamTiltTask)
        {
            this.temAutoFocusBeamTiltTask = temAutoFocusBeamTiltTask;
            // The three handlers stay attached for as long as the inner task lives. A null task
            // throws at this first subscription.
            temAutoFocusBeamTiltTask.ExecutionStatusChange += TemAutoFocusBeamTiltTask_ExecutionStatusChange;
            temAutoFocusBeamTiltTask.NewImageAvailable += TemAutoFocusBeamTiltTask_NewImageAvailable;
            temAutoFocusBeamTiltTask.ErrorPosted += TemAutoFocusBeamTiltTask_ErrorPosted;
        }

        public double DesiredDefocus
        {
            get => CallFunc<double>(nameof(DesiredDefocus), () => temAutoFocusBeamTiltTask.DesiredDefocus);
            set => CallAction<double>(nameof(DesiredDefocus), (v) => temAutoFocusBeamTiltTask.DesiredDefocus = v, value);
        }

        public double IterateToDefocus
        {
            get => CallFunc<double>(nameof(IterateToDefocus), () => temAutoFocusBeamTiltTask.IterateToDefocus);
            set => CallAction<double>(nameof(IterateToDefocus), (v) => temAutoFocusBeamTiltTask.IterateToDefocus = v, value);
        }

        public bool UseThreeImageMethod
        {
            get => CallFunc<bool>(nameof(UseThreeImageMethod), () => temAutoFocusBeamTiltTask.UseThreeImageMethod);
            set => CallAction<bool>(nameof(UseThreeImageMethod), (v) => temAutoFocusBeamTiltTask.UseThreeImageMethod = v, value);
        }

        public bool AutoStigmate
        {
            get => CallFunc<bool>(nameof(AutoStigmate), () => temAutoFocusBeamTiltTask.AutoStigmate);
            set => CallAction<bool>(nameof(AutoStigmate), (v) => temAutoFocusBeamTiltTask.AutoStigmate = v, value);
        }

        public FocusAdjustmentMethod FocusMethod
        {
            get => CallFunc<FocusAdjustmentMethod>(nameof(FocusMethod), () => temAutoFocusBeamTiltTask.FocusMethod);
            set => CallAction<FocusAdjustmentMethod>(nameof(FocusMethod), (v) => temAutoFocusBeamTiltTask.FocusMethod = v, value);
        }

        public int AutoFocusMaximumIterations
        {
            // The helper receives the outer name AutoFocusMaximumIterations, while the value is
            // the inner task's MaximumIterations.
            get => CallFunc<int>(nameof(AutoFocusMaximumIterations), () => temAutoFocusBeamTiltTask.MaximumIterations);
            set => CallAction<int>(nameof(AutoFocusMaximumIterations), (v) => temAutoFocusBeamTiltTask.MaximumIterations = v, value);
        }

        /// <summary>
        /// This event is declared here but raised only from TemAutoFocusBeamTiltTask_ErrorPosted,
        /// which is wired in the constructor.
        /// </summary>
        public event EventHandler<FeedbackSourceEventArgs> ErrorPosted;

        public void Execute() => CallAction(nameof(Execute), temAutoFocusBeamTiltTask.Execute);

        public void Stop() => CallAction(nameof(Stop), temAutoFocusBeamTiltTask.Stop);

        public void Pause()
        {
            // This always throws; IsPausable returning false signals that in advance.
            throw new NotImplementedException();
        }

        public void Resume()
        {
            throw new NotImplementedException();
        }

        private void TemAutoFocusBeamTiltTask_NewImageAvailable(object sender, CommunicateImageEventArgs e)
        {
            // The inner task is passed through as sender.
            NewAutoFocusImageAvailable?.Invoke(sender, e);
        }

        private void TemAutoFocusBeamTiltTask_ExecutionStatusChange(object sender, EventArgs<TaskExecutionStatus> e)
        {
            ExecutionStatusChange?.Invoke(sender, e);
        }

        private void TemAutoFocusBeamTiltTask_ErrorPosted(object sender, FeedbackSourceEventArgs e)
        {
            // This uses the wrapper as sender, unlike the image and status forwarders.
            ErrorPosted?.Invoke(this, e);
        }
    }
}
