/*
 * Wraps an IStage. Position, axis limits, field of view, keep-away distance and state are read
 * through the inherited CallFunc with the member name. The PositionChanged event is wired straight
 * to the wrapped stage.
 */
using System;
using Rendario.Applications.Common.Omp.Interface;
using Rendario.Applications.Common.Services;
using Rendario.Applications.Common.Types;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.SharedObjects;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction
{
	internal class LoggingStage : AbstractionBase
	{
		private readonly Common.Omp.Interface.IStage next;

		public LoggingStage(Common.Omp.Interface.IStage next)
		{
			this.next = next;
		}

		public double KeepAwayDistance => CallFunc(nameof(KeepAwayDistance), () => next.KeepAwayDistance);

		public StagePosition Position => CallFunc(nameof(Position), () => next.Position);

		/// <summary>
		/// Subscribing here adds the handler to the wrapped stage's event and bypasses CallFunc and
		/// CallAction, so notifications arrive with whatever sender the wrapped stage supplies.
		/// </summary>
		public event EventHandler<EventArgs<StagePosition>> PositionChanged
		{
			add => next.PositionChanged += value;
			remove => next.PositionChanged -= value;
		}

		public Rendario.Applications.Common.Types.RangeData<double> GetAxesLimits(StageAxisMask axisMask) => CallFunc(nameof(GetAxesLimits), () => next.GetAxesLimits(axisMask));

		public double StageFOV => CallFunc(nameof(StageFOV), () => next.StageFOV);

		public StageState State => CallFunc(nameof(State), () => next.State);
	}
}
