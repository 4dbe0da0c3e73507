/*
 * Adapts a linear STEM autofocus task to IControllableTask. Its parameter object and its Execute
 * and Stop calls go through the AbstractionBase helpers under the member's name. Status and image
 * events are forwarded with the inner task as sender. Each per-point measurement event is turned
 * into a full snapshot of the measurement list. Pause and Resume are not supported, and IsPausable
 * reports false.
 */
using System.Collections.Generic;
using Rendario.Applications.AutoFunctions.BusinessLogic.Tasks;
using Rendario.Applications.AutoFunctions.Datamodel;
using Rendario.Applications.Common.Tasks;
using Rendario.Applications.Perseus.Base.Types;
using System.Linq;
using System;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction
{
    internal class LoggingStemAutoFocusLinearTask : AbstractionBase, IControllableTask
    {
        private readonly StemAutoFocusLinearTask stemAutoFocusLinearTask;

        public event EventHandler<EventArgs<TaskExecutionStatus>> ExecutionStatusChange;
        public event EventHandler<CommunicateImageEventArgs> NewAutoFocusImageAvailable;
        public event EventHandler<EventArgs<List<DefocusPoint>>> MeasurementUpdated;

        /// <summary>
        /// This is read directly from the inner task rather than through CallFunc.
        /// </summary>
        public TaskExecutionStatus ExecutionStatus => stemAutoFocusLinearTask.ExecutionStatus;
        public bool IsPausable => false;

        public LoggingStemAutoFocusLinearTask(StemAutoFocusLinearTask stemAutoFocusLinearTask)
        {
            this.stemAutoFocusLinearTask = stemAutoFocusLinearTask;
            stemAutoFocusLinearTask.ExecutionStatusChange += StemAutoFocusLinearTask_ExecutionStatusChange;
            stemAutoFocusLinearTask.NewImageAvailable += StemAutoFocusLinearTask_NewImageAvailable;
            stemAutoFocusLinearTask.MeasurementUpdated += StemAutoFocusLinearTask_MeasurementUpdated;
        }

        public void Execute() => CallAction(nameof(Execute), stemAutoFocusLinearTask.Execute);

        public void Stop() => CallAction(nameof(Stop), stemAutoFocusLinearTask.Stop);

        public void Pause()
        {
            throw new System.NotImplementedException();
        }

        public void Resume()
        {
            throw new System.NotImplementedException();
        }

        public IStemAutoFocusLinearParameters AutofocusParameters
        {
            // The whole parameter object passes through as one value, so changes made to its
            // members after the get are not routed through the setter's helper call.
            get => CallFunc<IStemAutoFocusLinearParameters>(nameof(AutofocusParameters), () => stemAutoFocusLinearTask.AutofocusParameters);
            set => CallAction<IStemAutoFocusLinearParameters>(nameof(AutofocusParameters), (v) => stemAutoFocusLinearTask.AutofocusParameters = v, value);
        }

        private void StemAutoFocusLinearTask_MeasurementUpdated(object sender, EventArgs<DefocusPoint> e)
        {
            // The single DefocusPoint in e is ignored. Instead, CurrentMeasurements is copied with
            // ToList, so subscribers get the whole series as it stands at that moment, in a list
            // whose membership later updates do not change.
            MeasurementUpdated?.Invoke(sender, new EventArgs<List<DefocusPoint>>(stemAutoFocusLinearTask.CurrentMeasurements.ToList()));
        }

        private void StemAutoFocusLinearTask_NewImageAvailable(object sender, CommunicateImageEventArgs e)
        {
            NewAutoFocusImageAvailable?.Invoke(sender, e);
        }

        private void StemAutoFocusLinearTask_ExecutionStatusChange(object sender, EventArgs<TaskExecutionStatus> e)
        {
            ExecutionStatusChange?.Invoke(sender, e);
        }
    }
}
