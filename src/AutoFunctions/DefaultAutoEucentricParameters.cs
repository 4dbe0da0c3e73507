/*
 * Presets the eucentric parameters: a final stage angle of 15 degrees stored in radians (15·π/180
 * ≈ 0.2618), a 250 nm Z deviation limit, and no image filtering.
 */
namespace Rendario.Applications.Perseus.Plugin.TEM.Manager.AutoFunctions
{
    public class DefaultAutoEucentricParameters : AutoEucentricParameters
    {
        private const double finalStageAngle = 15d; // [15°]

        public DefaultAutoEucentricParameters()
        {
            FinalStageAngle = finalStageAngle * System.Math.PI / 180.0;
            MaximumZMoveDeviationFromExpectation = 2.5e-7d; // 250nm by definition
            UseImageFilteringForEucentric = false;
        }
    }
}
