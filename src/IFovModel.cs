using Rendario.Applications.Perseus.Base.Types;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    /// <summary>
    /// Provides with all the current and target field of view properties.
    /// It keeps track of the current field of view and manages the smart stage.
    /// Consumers are notified about changes on the current field of view through an event-based API.
    /// </summary>
    public interface IFovModel
    {
        /// <summary>
        /// Fires when the field of view size has changed
        /// </summary>
        event System.EventHandler<FieldSizeEventArgs> SizeChanged;

        /// <summary>
        /// Fires when the field of view orientation has changed
        /// </summary>
        event System.EventHandler<OrientationEventArgs> OrientationChanged;

        /// <summary>
        /// Fires when the field of view position has changed
        /// </summary>
        event System.EventHandler<PositionEventArgs> PositionChanged;

        /// <summary>
        /// Fires after a stage move when the settling time is updated
        /// </summary>
        event System.EventHandler<int> SettlingTimeUpdateNotification;

        /// <summary>
        /// Gets the correction-removed position of the microscope from where the cursor is located.
        /// Used for ui display purposes only.
        /// </summary>
        Position CurrentPosition { get; }

        /// <summary>
        /// Gets the current field of view
        /// </summary>
        FovRectangle CurrentFov { get; }

        /// <summary>
        /// Used to move the microscope to target position with current field of view settings
        /// </summary>
        /// <param name="targetPosition"></param>
        void MoveTo(Position targetPosition);

        /// <summary>
        /// Used to move the microscope to target position with a given field of view
        /// </summary>
        /// <param name="targetPosition"></param>
        /// <param name="fovContext"></param>
        /// <param name="settlingTime"></param>
        void MoveTo(Position targetPosition, FovContext fovContext, int settlingTime = 0);

        /// <summary>
        /// Used to calculate a corrected position of the microscope to where the camera will be positioned with a given field of view
        /// </summary>
        /// <param name="targetPosition"></param>
        /// <param name="fovContext"></param>
        /// <param name="useMagToMagAlignment"></param>
        /// <returns></returns>
        Position CalculateCorrectedStagePosition(Position targetPosition, FovContext fovContext, bool useMagToMagAlignment = true);

        /// <summary>
        /// Converts an uncorrected stage position to the tiling corrected position.
        /// Uses the magnification and optics mode of the microscopes current state.
        /// </summary>
        /// <param name="stagePosition"></param>
        /// <returns></returns>
        Position ConvertUncorrectedPositionToTilingCorrected(Position stagePosition);

        /// <summary>
        /// Converts an uncorrected stage position to the tiling corrected position.
        /// Uses optics mode and magnification which is provided by the fovContext.
        /// </summary>
        /// <param name="stagePosition"></param>
        /// <param name="fovContext"></param>
        /// <returns></returns>
        Position ConvertUncorrectedPositionToTilingCorrected(Position stagePosition, IFovContextTemEftem fovContext);

        /// <summary>
        /// Reads the current optics shift from the microscope for a given fov context point [mrad]
        /// </summary>
        /// <param name="fovContext"></param>
        /// <returns></returns>
        System.Windows.Point ReadOpticsShiftFromMicroscope(FovContext fovContext);

        /// <summary>
        /// Reads a fov context from the microscope
        /// </summary>
        /// <returns></returns>
        FovContext ReadCurrentFovContextFromMicroscope();

        /// <summary>
        /// Gets the alignment correction which will be used for stage position calculation
        /// </summary>
        AlignmentCorrection CurrentAlignmentCorrection { get; }

        /// <summary>
        /// Gets the alignment correction for the given parameters.
        /// </summary>
        /// <param name="acquisitionSettings"></param>
        AlignmentCorrection GetAlignmentCorrectionFor(ITemAcquisitionParameters acquisitionSettings);

        /// <summary>
        /// Gets the alignment correction for the given fov context.
        /// </summary>
        /// <param name="fovContext"></param>
        AlignmentCorrection GetAlignmentCorrectionFor(FovContext fovContext);
    }
}
