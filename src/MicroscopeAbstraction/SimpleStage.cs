/*
 * Maps raw stage positions one-to-one onto map coordinates: X, Y and Z carry over in meters in
 * both directions, stage tilt is not corrected, and both field-of-view corrections are zero.
 */
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Plugin.TEM.HealthMonitoring;
using Rendario.SharedObjects;
using Maps.Plugins.Interfaces;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction
{
    internal class SimpleStage : StageBase
    {
        public SimpleStage(LoggingStage stage, ITacFactory tacFactory, IHealthMonitoringStageReporter stageReporter) : base(stage, tacFactory, stageReporter)
        {
            Initialize();
        }

        protected override Position CalculateMapsPosition(StagePosition rawStagePosition)
        {
            return ToMapsPositionXYZ(rawStagePosition);
        }

        protected override StagePosition CalculateRawStagePosition(Position mapsPosition)
        {
            // Throws ArgumentException when X or Y is missing; a missing Z becomes 0, and only X,
            // Y and Z are passed to the instrument.
            return ToOmpPositionXYZ(mapsPosition);
        }
        public override Angle GetFovCorrection()
        {
            return Angle.FromRadians(0);
        }

        public override Angle GetFovCorrectionAt(Position pos)
        {
            return Angle.FromRadians(0);
        }
    }
}
