using Rendario.Applications.Perseus.Base.Types;
using Rendario.SharedObjects;
using System.Collections.Generic;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction
{
    /// <summary>
    /// STEM field of view, scan rotation and magnification modes.
    /// </summary>
    public interface IOpticsFovStem
    {
        /// <summary>
        /// Returns the size of the view area when the scan rotation angle (not the stage rotation) is 0.
        /// </summary>
        FieldSize GetViewSize(FovContextStem fovContext);

        /// <summary>
        /// Returns value of CurrentFullScanFieldOfView.
        /// </summary>
        FieldSize CurrentFullScanFieldOfView { get; }

        /// <summary>
        /// Returns value of CurrentScanRotation.
        /// </summary>
        Angle CurrentScanRotation { get; }

        /// <summary>
        /// Indicates if the physical values of field of view are calibrated for the given magnification mode
        /// </summary>
        bool IsScanFieldOfViewCalibrated(FovContextStem fovContext);

        /// <summary>
        /// Indicates if the physical values of field of view are calibrated for the given magnification mode
        /// </summary>
        bool IsMagnificationCalibrated(MagnificationModeStem magnificationMode);

        /// <summary>
        /// Returns the maximum field of view value of the Signal.
        /// </summary>
        double GetMaximumFullScanFieldOfView(MagnificationModeStem magnificationModeStem);

        /// <summary>
        /// Returns the minimum field of view value of the Signal.
        /// </summary>
        double GetMinimumFullScanFieldOfView(MagnificationModeStem magnificationModeStem);


        #region TEM
        /// <summary>
        /// Returns the orientations for the given magnification mode.
        /// </summary>
        Angle GetViewOrientation(FovContextStem fovContext);


        /// <summary>
        /// Returns information about the current magnification setting and camera.
        /// </summary>
        FovContextStem GetCurrentFovContext();
        #endregion //TEM

        #region UI Accessors
        /// <summary>
        /// Converts the given magnification mode and view orientation to scan rotation angle.
        /// </summary>
        Angle ToScanRotation(MagnificationModeStem magnificationModeStem, Angle viewOrientation);


        /// <summary>
        /// Returns the list of MagnificationModeStem.
        /// </summary>
        IEnumerable<MagnificationModeStem> AvailableMagnificationModeStems { get; }

        /// <summary>
        /// Returns value of currentMagnificationModeStem.
        /// </summary>
        MagnificationModeStem CurrentMagnificationModeStem { get; }

        /// <summary>
        /// Converts the given IlluminationProbeSubMode to BeamConvergenceAngleRange.
        /// </summary>
        BeamConvergenceAngleRange? ToBeamConvergenceAngleRange(IlluminationProbeSubMode? mode);
        #endregion //UI Accessors
    }
}
