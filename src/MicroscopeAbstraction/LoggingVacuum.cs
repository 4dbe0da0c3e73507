using Rendario.Applications.Common.Omp.Interface;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction
{
    /// <summary>
    /// Wraps an IVacuum so reads of the column valves state and valve commands go through the
    /// logging helper.
    /// </summary>
    internal class LoggingVacuum : AbstractionBase
    {
        private readonly IVacuum next;

        public LoggingVacuum(IVacuum next)
        {
            this.next = next;
        }

        /// <summary>
        /// Handlers are attached to the wrapped vacuum itself, so they receive its sender and are
        /// not logged.
        /// </summary>
        public event ValveStateEventHandler ValveStateChanged
        {
            add { next.ValveStateChanged += value; }
            remove { next.ValveStateChanged -= value; }
        }
        public ValveState ColumnValvesState =>
            CallFunc(nameof(ColumnValvesState), () => next.ColumnValvesState);

        public void OpenColumnValves() => CallAction(nameof(OpenColumnValves), next.OpenColumnValves);

        public void CloseColumnValves() => CallAction(nameof(CloseColumnValves), next.CloseColumnValves);
    }
}
