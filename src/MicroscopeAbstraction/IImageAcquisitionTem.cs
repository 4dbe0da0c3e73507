/*
 * Declares TEM image acquisition with the same shape as the Eftem contract, but Acquire takes
 * AcquisitionParametersTem. Callers list cameras and their resolutions, then acquire a RawImage
 * under a cancellation token or abort.
 */
namespace Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction
{
    using System.Collections.Generic;
    using System.Threading;

    using Rendario.Applications.Perseus.Base.Types;
    using Rendario.Imaging;

    public interface IImageAcquisitionTem
    {
        IEnumerable<CameraKey> CurrentAvailableCameras { get; }

        string CurrentCamera { get; }

        string CurrentCameraWithFallback { get; }

        IEnumerable<ScanResolution> GetSupportedResolutions(string cameraName);

        RawImage Acquire(AcquisitionParametersTem acquisitionParams, CancellationToken cancelToken);

        void AbortAcquisition();
    }
}
