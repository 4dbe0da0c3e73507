/*
 * Wraps the OMP IIllumination passed in and mirrors its condenser, beam, spot size, intensity and
 * stigmator members. Each getter hands the inherited CallFunc its member name and a lambda that
 * reads the wrapped object. Each setter hands CallAction the name, a lambda that assigns and the
 * new value. Nothing is cached, so every read reaches the wrapped object.
 */
using System.Drawing;
using Rendario.Applications.Common.Omp.Interface;
using Rendario.SharedObjects;
using Rendario.Types;
using Rendario.Applications.Common.Services;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction
{
	public class LoggingIllumination : AbstractionBase
	{
		/// <summary>
		/// The full qualification selects the Common.Omp.Interface type over any same-named type
		/// from the other imported namespaces.
		/// </summary>
		private readonly Common.Omp.Interface.IIllumination next;

		public LoggingIllumination(Common.Omp.Interface.IIllumination next)
		{
			this.next = next;
		}

		public SizeF BeamShift
		{
			get => CallFunc(nameof(BeamShift), () => next.BeamShift);
			// The value goes to CallAction as its own argument rather than being captured in the
			// lambda, so CallAction receives the value being set along with the name. Every setter
			// below uses the same form.
			set => CallAction(nameof(BeamShift), v => next.BeamShift = v, value);
		}

		public Common.Omp.Interface.CondenserMode CondenserMode
		{
			get => CallFunc(nameof(CondenserMode), () => next.CondenserMode);
			set => CallAction(nameof(CondenserMode), v => next.CondenserMode = v, value);
		}

		public CondenserSubMode CondenserSubMode
		{
			get => CallFunc(nameof(CondenserSubMode), () => next.CondenserSubMode);
			set => CallAction(nameof(CondenserSubMode), v => next.CondenserSubMode = v, value);
		}

		public double IlluminatedAreaDiameter
		{
			get => CallFunc(nameof(IlluminatedAreaDiameter), () => next.IlluminatedAreaDiameter);
			set => CallAction(nameof(IlluminatedAreaDiameter), v => next.IlluminatedAreaDiameter = v, value);
		}

		public double Intensity
		{
			get => CallFunc(nameof(Intensity), () => next.Intensity);
			set => CallAction(nameof(Intensity), v => next.Intensity = v, value);
		}

		public ProbeMode ProbeMode
		{
			get => CallFunc(nameof(ProbeMode), () => next.ProbeMode);
			set => CallAction(nameof(ProbeMode), v => next.ProbeMode = v, value);
		}

		public uint SpotSizeIndex
		{
			get => CallFunc(nameof(SpotSizeIndex), () => next.SpotSizeIndex);
			set => CallAction(nameof(SpotSizeIndex), v => next.SpotSizeIndex = v, value);
		}

		public double BeamConvergence
		{
			get => CallFunc(nameof(BeamConvergence), () => next.BeamConvergence);
			set => CallAction(nameof(BeamConvergence), v => next.BeamConvergence = v, value);
		}

		public C2CrossoverMode C2Crossover
		{
			get => CallFunc(nameof(C2Crossover), () => next.C2Crossover);
			set => CallAction(nameof(C2Crossover), v => next.C2Crossover = v, value);
		}

		/// <summary>
		/// IntensityFocus below reads and writes without consulting this flag.
		/// </summary>
		public bool IsIntensityFocusAvailable => CallFunc(nameof(IsIntensityFocusAvailable), () => next.IsIntensityFocusAvailable);

		public double IntensityFocus
		{
			get => CallFunc(nameof(IntensityFocus), () => next.IntensityFocus);
			set => CallAction(nameof(IntensityFocus), v => next.IntensityFocus = v, value);
		}

		/// <summary>
		/// The C2 and C3 lens percentages have getters only, so they can be read through this
		/// wrapper but not set.
		/// </summary>
		public double C2LensPercentage => CallFunc(nameof(C2LensPercentage), () => next.C2LensPercentage);

		public double C3LensPercentage => CallFunc(nameof(C3LensPercentage), () => next.C3LensPercentage);

		public PointD CondenserStigmator
		{
			get => CallFunc(nameof(CondenserStigmator), () => next.CondenserStigmator);
			set => CallAction(nameof(CondenserStigmator), v => next.CondenserStigmator = v, value);
		}

		/// <summary>
		/// Passes the wrapped GetSpotSizeRange call to CallFunc and returns its result.
		/// </summary>
		public Rendario.Applications.Common.Types.RangeData<int> GetSpotSizeRange() => CallFunc(nameof(GetSpotSizeRange), () => next.GetSpotSizeRange());

		/// <summary>
		/// The next.SetStemFocus method group is bound when this line runs, and the focus value
		/// goes to CallAction as the argument, in the same form as the setters above.
		/// </summary>
		public void SetStemFocus(double focus) => CallAction(nameof(SetStemFocus), next.SetStemFocus, focus);
	}
}
