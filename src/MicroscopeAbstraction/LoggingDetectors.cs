/*
 * Wraps an IDetectors given at construction and reads its STEM detector list through the inherited
 * CallFunc on each access.
 */
using System.Collections.Generic;
using Rendario.Applications.Common.Services;
using Rendario.Applications.Common.Omp.Interface;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction
{
	internal class LoggingDetectors : AbstractionBase
	{
		private readonly IDetectors next;

		public LoggingDetectors(IDetectors next)
		{
			this.next = next;
		}

		public IList<IStemDetector> StemDetectors => CallFunc("StemDetectors", () => next.StemDetectors);
	}
}
