/*
 * A stage with no correction. Maps and raw stage positions are converted with the plain XYZ
 * helpers of TemStageBase, and the field-of-view correction is zero radians wherever it is asked
 * for, so pos is ignored.
 */
using Rendario.Applications.Perseus.Base.Types;
using Rendario.SharedObjects;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager.Microscope {
    internal class TemSimpleStage : TemStageBase {
        public TemSimpleStage() : base(typeof(TemSimpleStage).Name){
        }

        protected override Position CalculateMapsPosition(StagePosition rawStagePosition) {
            return ToMapsPositionXYZ(rawStagePosition);
        }

        protected override StagePosition CalculateRawStagePosition(Position mapsPosition) {
            return ToOmpPositionXYZ(mapsPosition);
        }

        public override Angle GetFovCorrection() {
            return Angle.FromRadians(0.0);
        }

        public override Angle GetFovCorrectionAt(Position pos) {
            return Angle.FromRadians(0.0);
        }
    }
}
