/*
 * Wraps the OMP IProjection and mirrors its camera length, focus, shift, magnification and optical
 * mode members. Getters pass the member name and a reading lambda to the inherited CallFunc.
 * Setters pass the name, an assigning lambda and the new value to CallAction. Camera length, the
 * camera length list, the objective focus flag, objective excitation and the optical modes are
 * read-only here.
 */
using System.Collections.Generic;
using System.Drawing;
using Rendario.Applications.Common.Omp.Interface;
using Rendario.Applications.Common.Services;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction
{
	public class LoggingProjection : AbstractionBase
	{
		private readonly Common.Omp.Interface.IProjection next;

		public LoggingProjection(Common.Omp.Interface.IProjection next)
		{
			this.next = next;
		}

		public double CameraLength => CallFunc(nameof(CameraLength), () => next.CameraLength);

		/// <summary>
		/// Setting the index writes only to the wrapped object. CameraLength and CameraLengths are
		/// not touched here and are read anew on each access.
		/// </summary>
		public int CameraLengthIndex
		{
			get => CallFunc(nameof(CameraLengthIndex), () => next.CameraLengthIndex);
			set => CallAction(nameof(CameraLengthIndex), v => next.CameraLengthIndex = v, value);
		}

		public IList<double> CameraLengths => CallFunc(nameof(CameraLengths), () => next.CameraLengths);

		public double Focus
		{
			get => CallFunc(nameof(Focus), () => next.Focus);
			set => CallAction(nameof(Focus), v => next.Focus = v, value);
		}

		public double Defocus
		{
			get => CallFunc(nameof(Defocus), () => next.Defocus);
			set => CallAction(nameof(Defocus), v => next.Defocus = v, value);
		}

		public bool IsObjectiveFocusAvailable => CallFunc(nameof(IsObjectiveFocusAvailable), () => next.IsObjectiveFocusAvailable);

		public double ObjectiveFocus
		{
			get => CallFunc(nameof(ObjectiveFocus), () => next.ObjectiveFocus);
			set => CallAction(nameof(ObjectiveFocus), v => next.ObjectiveFocus = v, value);
		}

		/// <summary>
		/// If a NotImplementedException leaves CallFunc, this getter returns 0.0 instead, so a
		/// caller cannot tell that case from a real excitation of zero. Every other exception still
		/// propagates.
		/// </summary>
		public double ObjectiveExcitation
		{
			get
			{
				try
				{
					return CallFunc(nameof(ObjectiveExcitation), () => next.ObjectiveExcitation);
				}
				catch (System.NotImplementedException)
				{
					return 0.0;
				}
			}
		}

		public SizeF ImageBeamShift
		{
			get => CallFunc(nameof(ImageBeamShift), () => next.ImageBeamShift);
			set => CallAction(nameof(ImageBeamShift), v => next.ImageBeamShift = v, value);
		}

		public SizeF ImageShift
		{
			get => CallFunc(nameof(ImageShift), () => next.ImageShift);
			set => CallAction(nameof(ImageShift), v => next.ImageShift = v, value);
		}

		public double Magnification
		{
			get => CallFunc(nameof(Magnification), () => next.Magnification);
			set => CallAction(nameof(Magnification), v => next.Magnification = v, value);
		}

		/// <summary>
		/// Magnification and MagnificationIndex are separate pass-throughs, and this wrapper keeps
		/// nothing that holds them consistent.
		/// </summary>
		public uint MagnificationIndex
		{
			get => CallFunc(nameof(MagnificationIndex), () => next.MagnificationIndex);
			set => CallAction(nameof(MagnificationIndex), v => next.MagnificationIndex = v, value);
		}

		public Common.Omp.Interface.MagnificationSeries MagnificationSeries
		{
			get => CallFunc(nameof(MagnificationSeries), () => next.MagnificationSeries);
			set => CallAction(nameof(MagnificationSeries), v => next.MagnificationSeries = v, value);
		}

		public OpticalMode OpticalMode => CallFunc(nameof(OpticalMode), () => next.OpticalMode);

		public OpticalSubMode OpticalSubMode => CallFunc(nameof(OpticalSubMode), () => next.OpticalSubMode);
	}
}
