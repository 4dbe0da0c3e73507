/*
 * Adapts an OptiStem tune-first-order-aberrations task to IControllableTask. The constructor
 * creates the tune object and subscribes to its task's state and message events. The handlers
 * translate states through ConvertAscTaskStateToExecutionStatus and raise both again as this
 * class's events. Execute, Stop, GetResult and IsTuneC1A1TaskSupported go through the inherited
 * CallAction or CallFunc, while ExecutionStatus and IsPausable query the task directly.
 */
using System;
using Rendario.Applications.Common.Omp.Interface;
using Rendario.Applications.Common.Services;
using Asc.AutoStar.Common.Task;
using Rendario.Applications.AutoFunctions.BusinessLogic.Tasks.Alignment.ConditionerLensAberrations.PlumaArrangement;
using Rendario.Applications.Common.Tasks;
using Rendario.Applications.Perseus.Base.Types;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction
{
	/// <summary>
	/// Abstraction for OptiStem Tasks. We want to log the OptiStem commands and the output from those commands.
	/// </summary>
	internal class LoggingOptiStemTask : AbstractionBase, IControllableTask
	{
		private readonly Asc.AutoStar.TuneFirstOrderAberrations.ITuneFirstOrderAberrations tuneFirstOrderAberrations;

		public LoggingOptiStemTask(Asc.AutoStar.IOptiStem optiStem)
		{
			// The subscriptions are made here, before any Execute, so state changes and messages
			// from the first run already reach this wrapper's events.
			this.tuneFirstOrderAberrations = optiStem.CreateTuneFirstOrderAberrations();
			tuneFirstOrderAberrations.Task().SubscribeStateChange += LoggingOptiStemTask_SubscribeStateChange;
			tuneFirstOrderAberrations.Task().SubscribeMessage += LoggingOptiStemTask_SubscribeMessage;
		}

		private void LoggingOptiStemTask_SubscribeMessage(object sender, string e)
		{
			// The event is raised again with the original sender, not this wrapper. With no
			// subscribers, the null-conditional call does nothing.
			StatusMessageReceived?.Invoke(sender, new EventArgs<string>(e));
		}

		private void LoggingOptiStemTask_SubscribeStateChange(object sender, TaskState e)
		{
			TaskExecutionStatus newStatus = ConvertAscTaskStateToExecutionStatus(e);
			// An unmapped state makes the conversion throw ArgumentOutOfRangeException here,
			// inside the task's event callback, before this event is raised.
			ExecutionStatusChange?.Invoke(sender, new EventArgs<TaskExecutionStatus>(newStatus));
		}

		/// <summary>
		/// Runs the tune task and returns when it has ended.
		/// </summary>
		public void Execute()
		{
			CallAction(nameof(Execute), () => tuneFirstOrderAberrations.Task().Execute());
		}

		public void Stop()
		{
			CallAction(nameof(Stop), () => tuneFirstOrderAberrations.Task().Stop());
		}

		public void Pause()
		{
			throw new NotImplementedException();
		}

		public void Resume()
		{
			throw new NotImplementedException();
		}

		public Asc.AutoStar.TuneFirstOrderAberrations.Result GetResult()
		{
			return CallFunc(nameof(GetResult), () => tuneFirstOrderAberrations.GetResult());
		}

		/// <summary>
		/// Reads the state fresh on each access and converts it with the same mapping as the
		/// state-change handler.
		/// </summary>
		public TaskExecutionStatus ExecutionStatus => ConvertAscTaskStateToExecutionStatus(tuneFirstOrderAberrations.Task().GetState());

		public bool IsPausable => tuneFirstOrderAberrations.Task().CanPause();

		public event EventHandler<EventArgs<TaskExecutionStatus>> ExecutionStatusChange;

		public event EventHandler<EventArgs<string>> StatusMessageReceived;

		/// <summary>
		/// Maps each state one to one except Aborted, Cancelled and Stopping, which all become
		/// Aborted. For example, a task still in Stopping already reports Aborted. Any other value
		/// throws.
		/// </summary>
		private static TaskExecutionStatus ConvertAscTaskStateToExecutionStatus(TaskState state)
		{
			switch (state)
			{
				case TaskState.Idle:
					return TaskExecutionStatus.Idle;
				case TaskState.Running:
					return TaskExecutionStatus.Active;
				case TaskState.Paused:
					return TaskExecutionStatus.Paused;
				case TaskState.Completed:
					return TaskExecutionStatus.Completed;
				case TaskState.Error:
					return TaskExecutionStatus.Faulted;
				case TaskState.Aborted:
				case TaskState.Cancelled:
				case TaskState.Stopping:
					return TaskExecutionStatus.Aborted;
				default:
					throw new ArgumentOutOfRangeException(nameof(state), state, null);
			}
		}

		public bool IsTuneC1A1TaskSupported => CallFunc(nameof(IsTuneC1A1TaskSupported), () => tuneFirstOrderAberrations.Task().IsSupported());
	}
}
