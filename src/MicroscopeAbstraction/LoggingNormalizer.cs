/*
 * Implements INormalizer by forwarding to the Common.Tasks normalizer passed in. Normalize gives
 * CallFunc the lenses and returns its double result, and RestoreSettings goes through CallAction
 * with no arguments.
 */
using Rendario.Applications.AutoFunctions.Datamodel;
using Rendario.Applications.Common.Tasks;
using Rendario.SharedObjects;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction
{
	internal class LoggingNormalizer : AbstractionBase, INormalizer
	{
		private readonly Common.Tasks.INormalizer next;

		internal LoggingNormalizer(Common.Tasks.INormalizer next)
		{
			this.next = next;
		}

		public double Normalize(Common.Omp.Interface.Lenses lenses)
		{
			return CallFunc(nameof(Normalize), next.Normalize, lenses);
		}

		public void RestoreSettings()
		{
			CallAction(nameof(RestoreSettings), next.RestoreSettings);
		}
	}
}
