/*
 * Declares TEM optics control, mirroring the Eftem contract. It reads beam and spot state, adjusts
 * focus and defocus with a matching restore, and applies AcquisitionParametersTem, waiting for
 * settling unless told otherwise. It also blanks or unblanks the beam.
 */
namespace Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction
{
    using System.Collections.Generic;

    public interface IOpticsControlTem
    {
        double CurrentIntensity { get; }

        double CurrentIlluminatedArea { get; }

        IEnumerable<uint> CurrentAvailableSpotSizes { get; }

        uint CurrentSpotSize { get; }

        double CurrentFocus { get; set; }

        void ApplyDefocus(double defocusInMeters);

        void RestoreDefocus();

        ProbeModeTem CurrentProbeMode { get; }

        void SetOpticsAndNormalize(AcquisitionParametersTem acquisitionParams, bool waitForSettling = true);

        void AssureBeamBlanked();

        void AssureBeamUnblanked();
    }
}
