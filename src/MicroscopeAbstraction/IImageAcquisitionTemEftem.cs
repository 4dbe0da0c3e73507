using Rendario.Applications.Perseus.Base.Types;
using System.Collections.Generic;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction
{
    /// <summary>
    /// TEM/EFTEM camera acquisition.
    /// </summary>
    public interface IImageAcquisitionTemEftem : IAcquisition<IAcquisitionParametersTemEftem>
    {
        /// <summary>
        /// Returns the name of the cameras available for the microscopes current mode.
        /// </summary>
        IEnumerable<CameraKey> CurrentAvailableCameras { get; }

        /// <summary>
        /// Returns the name of the current camera;
        /// NOTE this takes into acount whether or not the intensity scalling device is installed and returns an appropriate value.
        /// </summary>
        string CurrentCamera { get; }
        /// <summary>
        /// A camera name that falls back to another one when no current camera is available.
        /// </summary>
        string CurrentCameraWithFallback { get; }

        /// <summary>
        /// The scan resolutions supported by the named camera.
        /// </summary>
        IEnumerable<ScanResolution> GetSupportedResolutions(string cameraName);
    }
}
