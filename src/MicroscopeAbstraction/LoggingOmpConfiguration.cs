/*
 * Wraps an IOmpConfiguration and exposes only its beam blanker unblank setting time. The value is
 * read through the inherited CallFunc and written through CallAction, with the new value as a
 * separate argument.
 */
using Rendario.Applications.Common.Omp.Interface;
using Rendario.Applications.Common.Services;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction
{
	public class LoggingOmpConfiguration : AbstractionBase
	{
		private readonly IOmpConfiguration next;

		public LoggingOmpConfiguration(IOmpConfiguration next)
		{
			this.next = next;
		}

		public double BeamBlankerUnblankSettingTime
		{
			get => CallFunc(nameof(BeamBlankerUnblankSettingTime), () => next.BeamBlankerUnblankSettingTime);
			set => CallAction(nameof(BeamBlankerUnblankSettingTime), v => next.BeamBlankerUnblankSettingTime = v, value);
		}
	}
}
