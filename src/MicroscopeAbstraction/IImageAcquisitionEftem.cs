/*
 * Declares Eftem image acquisition. Callers list the cameras and each camera's supported
 * resolutions, then Acquire a RawImage from Eftem parameters under a cancellation token, or call
 * AbortAcquisition.
 */
namespace Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction
{
    using System.Collections.Generic;
    using System.Threading;

    using Rendario.Applications.Perseus.Base.Types;
    using Rendario.Imaging;

    public interface IImageAcquisitionEftem
    {
        IEnumerable<CameraKey> CurrentAvailableCameras { get; }

        string CurrentCamera { get; }

        string CurrentCameraWithFallback { get; }

        IEnumerable<ScanResolution> GetSupportedResolutions(string cameraName);

        RawImage Acquire(AcquisitionParametersEftem acquisitionParams, CancellationToken cancelToken);

        void AbortAcquisition();
    }
}
