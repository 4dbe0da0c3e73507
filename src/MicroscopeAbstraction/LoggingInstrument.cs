/*
 * Wraps an IInstrument. The mode is read and written, and the running flag is read, through the
 * inherited CallFunc and CallAction, each given the member name and a lambda on the wrapped
 * instrument.
 */
using Rendario.Applications.Common.Omp.Interface;
using Rendario.Applications.Common.Services;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction
{
	internal class LoggingInstrument : AbstractionBase
	{
		private readonly IInstrument next;

		public LoggingInstrument(IInstrument next)
		{
			this.next = next;
		}

		public Common.Omp.Interface.InstrumentMode Mode
		{
			get => CallFunc(nameof(Mode), () => next.Mode);
			set => CallAction(nameof(Mode), v => next.Mode = v, value);
		}

		public bool IsRunning => CallFunc(nameof(IsRunning), () => next.IsRunning);
	}
}
