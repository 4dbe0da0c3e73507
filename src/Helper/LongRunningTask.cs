/*
 * Runs an async delegate in a loop on a long-running task until Dispose cancels the token. Start
 * must be called before Dispose, because Dispose reads the task it stores. Exceptions other than
 * cancellation are logged and then either restart the loop or end it, depending on
 * restartOnException.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Rendario.Applications.Perseus.Plugin.TEM.Manager.Properties;
using Maps.LoggingService;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager.Helper
{
	internal sealed class LongRunningTask : IDisposable
	{
		private readonly CancellationTokenSource cts = new CancellationTokenSource();
		private Task<Task> task;

		public void Start(Func<CancellationToken, Task> restartable, bool restartOnException)
		{
			task = Task.Factory.StartNew(() => Run(restartable, cts.Token, restartOnException), TaskCreationOptions.LongRunning);
		}

		public void Dispose()
		{
			cts.Cancel();
			// StartNew with an async delegate yields Task<Task>. The outer task ends as soon as
			// Run reaches its first pending await, so Result returns the inner task without
			// waiting for it, and the logged status may not be final.
			Task t = task.Result;
			Log.Info(this, string.Format(Resources.LongRunningTask_Dispose_LongRunningTaskEndedWith, t.Status, t.Exception));
			cts.Dispose();
		}

		private async Task Run(Func<CancellationToken, Task> restartable, CancellationToken cancellationToken, bool restartOnException)
		{
			// Restarts also after a normal return, until the token is cancelled.
			while (true)
			{
				cancellationToken.ThrowIfCancellationRequested();
				try
				{
					await restartable(cancellationToken);
				}
				catch (OperationCanceledException)
				{
					// Rethrowing keeps an ending caused by the token from being logged or
					// restarted as a failure.
					throw;
				}
				catch (Exception ex)
				{
					if (MustThrow(restartOnException, ex))
					{
						throw;
					}
				}
			}
		}

		private static bool MustThrow(bool restartOnException, Exception ex)
		{
			string message = Resources.LongRunningTask_MustThrow_ExceptionOccurred + (restartOnException ? Resources.LongRunningTask_MustThrow_Restarting : string.Empty);
			Log.Error(typeof(LongRunningTask), message, ex);
			return !restartOnException;
		}
	}
}
