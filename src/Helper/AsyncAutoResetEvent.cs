/*
 * An awaitable auto-reset event: Set completes the oldest queued waiter or, if none is queued,
 * stores one signal that the next WaitAsync takes at once. The list and the signaled flag are both
 * guarded by a lock on the list. A wait returns true when set, returns false when its timeout
 * fires first, or is cancelled by its token; both of the latter remove it from the queue.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;


namespace Rendario.Applications.Perseus.Plugin.TEM.Manager.Helper
{
	/// <summary>
	/// Async version of an auto reset event.
	/// </summary>
	internal sealed class AsyncAutoResetEvent
	{
		private readonly LinkedList<TaskCompletionSource<bool>> waiters = new LinkedList<TaskCompletionSource<bool>>();
		private bool signaled;

		public AsyncAutoResetEvent(bool initialState)
		{
			signaled = initialState;
		}

		/// <summary>
		/// Sets the event.
		/// </summary>
		public void Set()
		{
			TaskCompletionSource<bool> waiter = null;

			lock (waiters)
			{
				if (waiters.Count > 0)
				{
					waiter = waiters.First.Value;
					waiters.RemoveFirst();
				}
				else
				{
					signaled = true;
				}
			}

			// The waiter is completed after the lock is released, so any continuation it runs
			// inline does not run under the lock.
			waiter?.TrySetResult(true);
		}

		/// <summary>
		/// Returns the task controlling the event state.
		/// </summary>
		public async Task<bool> WaitAsync(System.TimeSpan timeout, CancellationToken token)
		{
			TaskCompletionSource<bool> tcs;
			lock (waiters)
			{
				if (signaled)
				{
					signaled = false;
					return true;
				}

				tcs = new TaskCompletionSource<bool>();
				waiters.AddLast(tcs);
			}

			using (new Timer(_ => TimeoutWaiter(tcs), null, timeout, Timeout.InfiniteTimeSpan))
			using (token.Register(() => CancelWaiter(tcs)))
			{
				return await tcs.Task;
			}
		}

		private void TimeoutWaiter(TaskCompletionSource<bool> tcs)
		{
			RemoveWaiter(tcs);
			// TrySet calls are used because Set, the timer and the token can race; whichever
			// completes the task first wins, and later attempts do nothing.
			tcs.TrySetResult(false);
		}

		private void CancelWaiter(TaskCompletionSource<bool> tcs)
		{
			RemoveWaiter(tcs);
			tcs.TrySetCanceled();
		}

		private void RemoveWaiter(TaskCompletionSource<bool> tcs)
		{
			lock (waiters)
			{
				waiters.Remove(tcs);
			}
		}
	}
}
