/*
 * Describes the instrument context a field of view belongs to. The base interface gives the
 * instrument mode. The TEM/EFTEM variant adds the camera name and the magnification mode and
 * value. The STEM variant adds the magnification mode, the scan rotation and the full scan field
 * size. Unlike the acquisition parameters, all of these values are non-nullable.
 */
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    public interface IFovContext
    {
        InstrumentMode InstrumentMode { get; }
    }

    public interface IFovContextTemEftem : IFovContext
    {
        string CameraName { get; }
        MagnificationModeTem MagnificationMode { get; }
        double Magnification { get; }
    }

    public interface IFovContextStem : IFovContext
    {
        MagnificationModeStem MagnificationMode { get; }
        Angle ScanRotation { get; }
        FieldSize FullScanFieldOfView { get; }
    }
}
