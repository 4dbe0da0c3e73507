using System.Collections.Generic;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction
{
    /// <summary>
    /// Provide the ability to control the optics.
    /// </summary>
    public interface IOpticsControlTemEftem
    {
        /// <summary>
        /// Current TEM intensity and illuminated area.
        /// </summary>
        double CurrentIntensity { get; }

        double CurrentIlluminatedArea { get; }



        /// <summary>
        /// Returns spotsize values that are currently available with the used probe mode.
        /// </summary>
        IEnumerable<uint> CurrentAvailableSpotSizes { get; }

        /// <summary>
        /// Returns the currently set spot size.
        /// </summary>
        uint CurrentSpotSize { get; }



        /// <summary>
        /// The focus can be read and written.
        /// </summary>
        double CurrentFocus {get; set ;}


        double CurrentObjectiveExcitation { get; }

        /// <summary>
        /// Returns the currently set aperture diameter.
        /// Please note that the C2 aperture might change in C2 Aperture beam path as the icondensor lens system is ajusted.
        /// </summary>
        double? CurrentC2ApertureDiameter { get; }

        /// <summary>
        /// ApplyDefocus and RestoreDefocus work as a pair; call Restore after Apply.
        /// </summary>
        void ApplyDefocus(double defocusInMeters);

        void RestoreDefocus();

        /// <summary>
        /// The probe mode currently in use.
        /// </summary>
        ProbeModeTem CurrentProbeMode { get; }

        /// <summary>
        /// Make sure the beam is blanked or unblanked.
        /// </summary>
        void AssureBeamBlanked();
        void AssureBeamUnblanked();
    }
}
