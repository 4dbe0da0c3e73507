/*
 * Wraps an ITask so that its Execute call is routed through the AbstractionBase CallAction helper
 * under the name Execute.
 */
using Rendario.Applications.Common.Tasks;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction
{
    internal class LoggingTask : AbstractionBase, ITask
    {
        private readonly ITask next;

        public LoggingTask(ITask next)
        {
            this.next = next;
        }

        public void Execute()
        {
            CallAction(nameof(Execute), next.Execute);
        }
    }
}
