/*
 * Exposes the static Conversions helpers for STEM binning and for scanning-detector brightness,
 * offset, contrast and gain as instance methods. Each method passes a fixed name string, the
 * method group and its arguments to the inherited CallFunc and returns that result. No state is
 * kept, so the calls can come in any order.
 */
using System.Drawing;
using Rendario.Applications.Common.Services;
using Rendario.Applications.Common.Omp.Interface;
using Rendario.Applications.Common.Omp.Interface.HelperClasses;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction
{
	internal class LoggingConversions : AbstractionBase
	{
		public Size GetSTEMBinning(Size resolution)
		{
			return CallFunc("GetSTEMBinning", Conversions.GetSTEMBinning, resolution);
		}

		public double ToBrightness(IScanningDetector detector)
		{
			return CallFunc("ToBrightness", Conversions.ToBrightness, detector);
		}

		/// <summary>
		/// Both ToBrightness overloads pass the same name string, so the name alone does not tell
		/// the one-argument form from the two-argument form. The ToContrast pair below does the
		/// same.
		/// </summary>
		public double ToBrightness(IScanningDetector detector, double offset)
		{
			return CallFunc("ToBrightness", Conversions.ToBrightness, detector, offset);
		}

		public double ToOffset(IScanningDetector detector, double brightness)
		{
			return CallFunc("ToOffset", Conversions.ToOffset, detector, brightness);
		}

		public double ToContrast(IScanningDetector detector)
		{
			return CallFunc("ToContrast", Conversions.ToContrast, detector);
		}

		public double ToContrast(IScanningDetector detector, double gain)
		{
			return CallFunc("ToContrast", Conversions.ToContrast, detector, gain);
		}

		public double ToGain(IScanningDetector detector, double contrast)
		{
			return CallFunc("ToGain", Conversions.ToGain, detector, contrast);
		}
	}
}
