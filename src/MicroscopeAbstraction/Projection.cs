/*
 * Wraps a logging projection and passes its focus values through. Objective focus is reported as 0
 * when it is unavailable or when the optical mode is STEM low-mag.
 */
using Rendario.Applications.Common.Omp.Interface;


namespace Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction
{
    public class Projection : IProjection
    {
        private readonly LoggingProjection projection;

        public Projection(LoggingProjection projection)
        {
            this.projection = projection;
        }

        public double Focus => projection.Focus;

        public double ObjectiveExcitation => projection.ObjectiveExcitation;

        public double ObjectiveFocus
        {
            get
            {
                // Example: in OpticalModeStemLm this returns 0 without reading ObjectiveFocus.
                if (!projection.IsObjectiveFocusAvailable || IsOpticalModeLmStem())
                {
                    return 0;
                }

                return projection.ObjectiveFocus;
            }
        }

        private bool IsOpticalModeLmStem()
        {
            return projection.OpticalMode == OpticalMode.OpticalModeStemLm;
        }
    }
}
