using System.Drawing;
using Rendario.Applications.Common.Omp.Interface;
using Rendario.Applications.Common.Services;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction
{
	/// <summary>
	/// Wraps IScan so that frame time queries are logged.
	/// </summary>
	internal class LoggingScan : AbstractionBase
	{
		private readonly IScan next;

		public LoggingScan(IScan next)
		{
			this.next = next;
		}

		public double GetFrameTime(double dwellTime, Size size)
		{
			return CallFunc(nameof(GetFrameTime), () => next.GetFrameTime(dwellTime, size));
		}
	}
}
