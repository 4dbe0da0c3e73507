/*
 * Drives the static OneOmpFactory, with each call routed through the inherited CallFunc or
 * CallAction. Instrument reads the factory's current instrument, CreateInstrument builds one and
 * DisposeInstrument destroys it.
 */
using TemApp.OneOmp;
using Rendario.Applications.Common.Omp.Base;
using Rendario.Applications.Common.Omp.Interface;
using Rendario.Applications.Common.Services;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction
{
	internal class LoggingOneOmpFactory : AbstractionBase
	{
		public IInstrument Instrument => CallFunc(nameof(Instrument), () => OneOmpFactory.Instrument);

		/// <summary>
		/// The configuration is loaded anew on each call, and the value CreateOneOMP returns is
		/// discarded.
		/// </summary>
		public void CreateInstrument()
		{
			// Bypass the remote proxy
			CallFunc(nameof(CreateInstrument), () => OneOmpFactory.CreateOneOMP(OmpConfigurationBase.Load(), loadCalibrations: true));
		}

		public void DisposeInstrument()
		{
			CallAction(nameof(DisposeInstrument), OneOmpFactory.DestroyOneOMP);
		}
	}
}
