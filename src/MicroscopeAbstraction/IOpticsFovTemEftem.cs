using Rendario.Applications.Perseus.Base.Types;
using System.Collections.Generic;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction
{
    /// <summary>
    /// TEM/EFTEM magnification and field of view.
    /// </summary>
    public interface IOpticsFovTemEftem
    {
        /// <summary>
        /// Returns the size of the view area when the scan rotation angle clockwise (not the stage rotation) is 0.
        /// </summary>
        FieldSize GetViewSize(FovContextTemEftem fovContext);

        /// <summary>
        /// The magnification currently set.
        /// </summary>
        MagnificationTem CurrentMagnification { get; }

        /// <summary>
        /// Indicates if the physical values of field of view are calibrated.
        /// </summary>
        bool IsScanFieldOfViewCalibrated(FovContextTemEftem fovContext);

        /// <summary>
        /// Returns the orientations for the given magnification mode.
        /// </summary>
        Angle GetViewOrientation(FovContextTemEftem fovContext);

        /// <summary>
        /// Returns information about the current magnification setting and camera.
        /// </summary>
        FovContextTemEftem GetCurrentFovContext();

        /// <summary>
        /// The magnifications available for the named camera.
        /// </summary>
        IEnumerable<MagnificationTem> GetMagnificationsForCamera(string cameraName);

        /// <summary>
        /// The magnification whose field is closest to requiredFieldSize for that camera.
        /// </summary>
        MagnificationTem GetClosestMagnification(string cameraName, double requiredFieldSize);
    }
}
