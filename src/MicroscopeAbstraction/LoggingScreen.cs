/*
 * Wraps an IScreen and exposes only SetScreenPosition, which hands CallAction its name, the
 * wrapped method group and the requested position.
 */
using Rendario.Applications.Common.Omp.Interface;
using Rendario.Applications.Common.Services;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction
{
	/// <summary>
	/// Wraps IScreen so that screen moves are logged.
	/// </summary>
	public class LoggingScreen : AbstractionBase
	{
		private readonly IScreen next;

		public LoggingScreen(IScreen next)
		{
			this.next = next;
		}

		public void SetScreenPosition(ScreenPosition position)
		{
			CallAction(nameof(SetScreenPosition), next.SetScreenPosition, position);
		}
	}
}
