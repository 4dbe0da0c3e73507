/*
 * Camera model with switches for electron counting and integrated-image alignment, plus a
 * read-only flag for whether that alignment is supported.
 */
namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    public interface IFalconEcCameraModel : ICameraModel
    {
        bool ElectronCounting { get; set; }

        bool AlignIntegratedImage { get; set; }

        bool IsAlignIntegratedImageSupported { get; }
    }
}
