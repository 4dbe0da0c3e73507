/*
 * Adapts an IFegFlashingTask to ITask. Execute passes its own name and the wrapped task's Execute
 * to the inherited CallAction, so running this task runs the wrapped one.
 */
using Rendario.Applications.Common.Omp.Interface;
using Rendario.Applications.Common.Services;
using Rendario.Applications.Common.Tasks;
using Rendario.Applications.Common.Types;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction
{
	internal class LoggingFegFlashingTask : AbstractionBase, ITask
	{
		private readonly IFegFlashingTask fegFlashingTask;

		public LoggingFegFlashingTask(IFegFlashingTask fegFlashingTask)
		{
			this.fegFlashingTask = fegFlashingTask;
		}

		public void Execute()
		{
			CallAction(nameof(Execute), fegFlashingTask.Execute);
		}
	}
}
