/*
 * Declares Eftem optics control. It reads intensity, illuminated area, spot sizes and probe mode,
 * gets or sets focus, and applies a defocus in meters paired with RestoreDefocus. It also applies
 * Eftem parameters, waiting for settling by default, and blanks or unblanks the beam.
 */
namespace Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction
{
    using System.Collections.Generic;

    public interface IOpticsControlEftem
    {
        double CurrentIntensity { get; }

        double CurrentIlluminatedArea { get; }

        IEnumerable<uint> CurrentAvailableSpotSizes { get; }

        uint CurrentSpotSize { get; }

        double CurrentFocus { get; set; }

        void ApplyDefocus(double defocusInMeters);

        void RestoreDefocus();

        ProbeModeTem CurrentProbeMode { get; }

        void SetOpticsAndNormalize(AcquisitionParametersEftem acquisitionParams, bool waitForSettling = true);

        void AssureBeamBlanked();

        void AssureBeamUnblanked();
    }
}
