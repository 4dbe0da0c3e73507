using Rendario.Applications.Common.Omp.Interface;
using Rendario.Applications.Common.Services;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction
{
	/// <summary>
	/// Holds the scan interface but has no logged members yet.
	/// </summary>
	internal class LoggingScan : AbstractionBase
	{
		private readonly IScan next;

		public LoggingScan(IScan next)
		{
			this.next = next;
		}
	}
}
