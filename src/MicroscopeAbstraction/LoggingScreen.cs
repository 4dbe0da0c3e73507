using Rendario.Applications.Common.Omp.Interface;
using Rendario.Applications.Common.Services;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction
{
	/// <summary>
	/// Holds the screen interface but has no logged members yet.
	/// </summary>
	public class LoggingScreen : AbstractionBase
	{
		private readonly IScreen next;

		public LoggingScreen(IScreen next)
		{
			this.next = next;
		}
	}
}
