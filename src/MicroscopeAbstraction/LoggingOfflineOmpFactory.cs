using Rendario.Applications.Common.Omp.Interface;
using Rendario.Applications.Common.Omp.Offline;
using Rendario.Applications.Common.Services;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction
{
	/// <summary>
	/// Offline counterpart of the instrument factory; it reads, sets and disposes through
	/// OmpFactory but builds a new offline instrument directly.
	/// </summary>
	internal class LoggingOfflineOmpFactory : AbstractionBase
	{
		public IInstrument Instrument => CallFunc(nameof(Instrument), () => OmpFactory.Instrument);

		public IInstrument CreateInstrument()
		{
			// It appears that making this call without preceding it with a DisposeOneOmp causes problems. Reverting to the original 
			// behavior for the offline case.
			return CallFunc(nameof(CreateInstrument), () => OfflineInstrumentFactory.CreateOfflineInstrument(null));
		}

		public void DisposeInstrument()
		{
			CallAction(nameof(DisposeInstrument), OmpFactory.DisposeInstrument);
		}

		public void SetInstrument(IInstrument instrument)
		{
			CallAction(nameof(SetInstrument), OmpFactory.SetInstrument, instrument);
		}
	}
}
