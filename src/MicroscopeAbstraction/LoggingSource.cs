using Rendario.Applications.Common.Omp.Interface;
using Rendario.Applications.Common.Services;
using Maps.LoggingService;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction
{
	/// <summary>
	/// Wraps ISource so emission switching and the source queries are logged.
	/// </summary>
	internal class LoggingSource : AbstractionBase
	{
		private readonly ISource next;

		public LoggingSource(ISource next)
		{
			this.next = next;
		}

		public bool Emission
		{
			get => CallFunc(nameof(Emission), () => next.Emission);
			set => CallAction(nameof(Emission), v => next.Emission = v, value);
		}

		public SourceType Type => CallFunc(nameof(Type), () => next.Type);

		public bool IsRecoveringFromFlashover => CallFunc(nameof(IsRecoveringFromFlashover), () => next.IsRecoveringFromFlashover);

		public IFieldEmissionSource FieldEmissionSource => CallFunc(nameof(FieldEmissionSource), () => next.FieldEmissionSource);

		/// <summary>
		/// Returns true only for a field emission source whose tip reports Cold. If the tip query
		/// fails for any reason the result is false, and the method never throws.
		/// </summary>
		public bool IsColdFegFlashingSupported()
		{
			// Type is read first and separately, so a non-FEG source still yields false even if
			// the tip query fails.
			bool isFieldEmissionSource = Type == SourceType.FieldEmissionSource;
			bool isColdFegOrSchottkyFeg = false;
			try
			{
				isColdFegOrSchottkyFeg = FieldEmissionSource.TipType == FegType.Cold;
			}
			catch (System.Exception e)
			{
				// If we IsColdFegFlashingSupported method is called for a TEM (not a STEM), the FieldEmissionSource
				// method throws a "Not supported by IOM" exception. This is normal because the FEG is being queried
				// for a TEM. We can ignore this exception. Any other exceptions need to be reported. Throwing an
				// exception from this function would potentially crash the whole plugin. We don't want to do this in
				// attempt to be somewhat robust.
				if (!e.Message.Contains("Not supported by IOM"))
				{
					Log.Error(this, e.Message, e);
				}
			}

			return isFieldEmissionSource && isColdFegOrSchottkyFeg;
		}
	}
}
