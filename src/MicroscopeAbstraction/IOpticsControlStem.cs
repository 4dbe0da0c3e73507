using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction;
using System.Collections.Generic;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction
{
    /// <summary>
    /// STEM optics readings; focus control intensity and objective focus can also be written.
    /// </summary>
    public interface IOpticsControlStem
    {
        /// <summary>
        /// Returns spotsize values that are currently available with the used probe mode.
        /// </summary>
        IEnumerable<uint> CurrentAvailableSpotSizes { get; }

        /// <summary>
        /// Returns the currently set spot size.
        /// </summary>
        uint CurrentSpotSize { get; }


        /// <summary>
        /// Returns the currently set camera length.
        /// </summary>
        double CurrentCameraLength { get; }

        /// <summary>
        /// Returns the currently set beam convergence angle.
        /// </summary>
        Angle CurrentBeamConvergenceAngle { get; }

        /// <summary>
        /// Returns the currently set beam convergence angle range.
        /// </summary>
        BeamConvergenceAngleRange CurrentBeamConvergenceAngleRange { get; }

        /// <summary>
        /// Reads the currently set intensity / power for focus control lens
        /// </summary>
        /// <returns>readonly  current intensity value for focus control lens</returns>
        double CurrentIntensityFocus { get; set; }

        /// <summary>
        /// Reads the currently set intensity / power for condenser lens 1
        /// </summary>
        /// <returns>readonly  current intensity value for ondenser lens 1</returns>
        double CurrentIntensityLens { get; }
        /// <summary>
        /// The objective focus can be read and written.
        /// </summary>
        double CurrentObjectiveFocus { get; set; }
        double CurrentObjectiveExcitation { get; }

        /// <summary>
        /// Returns the currently set aperture diameter.
        /// Please note that the C2 aperture might change in C2 Aperture beam path as the icondensor lens system is ajusted.
        /// </summary>
        double? CurrentC2ApertureDiameter { get; }
    }
}
