/*
 * Wraps an IOptics. The blank state, beam blanking and unblanking, and the energy filter are each
 * reached through the inherited CallFunc or CallAction with the member's name.
 */
using Rendario.Applications.Common.Omp.Interface;
using Rendario.Applications.Common.Services;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction
{
	/// <summary>
	/// Wraps IOptics for blanking and energy filter access.
	/// </summary>
	public class LoggingOptics : AbstractionBase
	{
		private readonly IOptics next;

		public LoggingOptics(IOptics next)
		{
			this.next = next;
		}

		public bool IsBeamBlanked()
		{
			return CallFunc(nameof(IsBeamBlanked), () => next.IsBeamBlanked());
		}

		/// <summary>
		/// Exposed as a method, though it reads the wrapped object's Energyfilter property, and
		/// each call reads that property again.
		/// </summary>
		public Common.Omp.Interface.IEnergyFilter EnergyFilter()
		{
			return CallFunc(nameof(EnergyFilter), () => next.Energyfilter);
		}

		public void BlankBeam()
		{
			CallAction(nameof(BlankBeam), next.BlankBeam);
		}

		public void UnblankBeam()
		{
			CallAction(nameof(UnblankBeam), next.UnblankBeam);
		}
	}
}
