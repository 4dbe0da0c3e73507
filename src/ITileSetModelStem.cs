using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Plugin.TEM.Manager.AutoFunctions;
using Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction;
using Maps.Plugins.Interfaces;
using System;
using System.Collections.Generic;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    /// <summary>
    /// STEM tile set model. Most properties are nullable and each group has its own change event,
    /// so views refresh only the part that changed. Focus points are addressed by index, and
    /// GetFocusPoint returns null for an index that has no stored point. Call UnregisterEvents when
    /// the model is discarded so its handlers do not stay attached.
    /// </summary>
    public interface ITileSetModelStem : ITemTileSetModel, IGridMaskParameters
    {
        /// <summary>
        /// Gets or sets the scan rotation
        /// </summary>
        Angle? ScanRotation { get; set; }
        
        /// <summary>
        /// Raised when ScanRotation changes.
        /// </summary>
        event EventHandler ScanRotationChanged;

        /// <summary>
        /// Gets or sets the default STEM detector name
        /// </summary>
        string DefaultStemDetectorName { get; set; }

        /// <summary>
        /// Raised when DefaultStemDetectorName changes.
        /// </summary>
        event EventHandler DefaultStemDetectorChanged;

        /// <summary>
        /// Gets the list of available detectors
        /// </summary>
        IDictionary<string, IStemDetectorParameters> StemDetectorParameters { get; }

        /// <summary>
        /// Gets or sets the dwell time
        /// </summary>
        double? DwellTime { get; set; }
        
        /// <summary>
        /// Raised when DwellTime changes. Keep DwellTime within the range returned by
        /// GetDwellTimeMinMax.
        /// </summary>
        event EventHandler DwellTimeChanged;

        /// <summary>
        /// Gets the frame time
        /// </summary>
        TimeSpan FrameTime { get; }

        /// <summary>
        /// Gets or sets the camera length
        /// </summary>
        double? CameraLength { get; set; }

        /// <summary>
        /// Switches DPC mode on or off. Only meaningful when IsDpcModeAvailable is true.
        /// </summary>
        bool IsDpcModeEnabled { get; set; }
        
        /// <summary>
        /// Gets a value indicating whether DPC mode is available for the microscope or not.
        /// </summary>
        bool IsDpcModeAvailable { get; }

        /// <summary>
        /// Gets the current beam convergence angle
        /// </summary>
        Angle? BeamConvergenceAngle { get; }

        /// <summary>
        /// Gets the beam convergence angle range
        /// </summary>
        BeamConvergenceAngleRange? BeamConvergenceAngleRange { get; }

        /// <summary>
        /// Raised when optics values such as intensity or the convergence angle change.
        /// </summary>
        event EventHandler OpticsParametersChanged;

        /// <summary>
        /// Raised when the detector settings in StemDetectorParameters change.
        /// </summary>
        event EventHandler DetectorParametersChanged;

        /// <summary>
        /// Gets the intensity focus
        /// </summary>
        double? IntensityFocus { get; }

        /// <summary>
        /// Gets the intensity lens
        /// </summary>
        double? IntensityLens { get; }

        /// <summary>
        /// Gets the objective focus
        /// </summary>
        double? ObjectiveFocus { get; }

        /// <summary>
        /// Gets the objective excitation
        /// </summary>
        double? ObjectiveExcitation { get; }

        /// <summary>
        /// Gets the stageZ
        /// </summary>
        double? StageZ { get; set; }

        /// <summary>
        /// Gets or sets the stage settling time in seconds
        /// </summary>
        int? StageSettlingTime { get; set; }

        /// <summary>
        /// Gets a value indicating whether only a fine search on focus is performed
        /// </summary>
        bool? AutoFocusFineSearchOnly { get; set; }

        /// <summary>
        /// Gets or sets the coarse step of the focus search
        /// </summary>
        double? AutoFocusCoarseStep { get; set; }

        /// <summary>
        /// Gets or sets the fine step of the focus search
        /// </summary>
        double? AutoFocusFineStep { get; set; }

        /// <summary>
        /// Gets or sets the number of steps of the focus search
        /// </summary>
        int? AutoFocusNumberOfSteps { get; set; }

        /// <summary>
        /// Gets or sets the dwellTime of the focus search
        /// </summary>
        double? AutoFocusDwellTime { get; set; }

        /// <summary>
        /// Provides a point-based focus parameter
        /// </summary>
        /// <param name="focusPointIndex"></param>
        /// <returns></returns>
        FocusPoint? GetFocusPoint(int focusPointIndex);

        /// <summary>
        /// Updates the given point of focus
        /// </summary>
        /// <param name="focusPointIndex"></param>
        void StoreFocusPointAtCurrentStagePosition(int focusPointIndex);

        /// <summary>
        /// Removes the given point of focus
        /// </summary>
        /// <param name="focusPointIndex"></param>
        void RemoveFocusPoint(int focusPointIndex);

        /// <summary>
        /// Raised when a focus point or an auto focus setting changes.
        /// </summary>
        event EventHandler FocussingParametersChanged;

        /// <summary>
        /// Gets or sets the stem magnification mode
        /// </summary>
        MagnificationModeStem? StemMagnificationMode { get; set; }

        /// <summary>
        /// The full scan field of view limits depend on this mode, so re-check ScanFieldOfView
        /// after the mode changes.
        /// </summary>
        event EventHandler StemMagnificationModeChanged;

        /// <summary>
        /// Gets or sets the scan field of view
        /// </summary>
        double? ScanFieldOfView { get; set; }

        /// <summary>
        /// Raised when ScanFieldOfView changes.
        /// </summary>
        event EventHandler ScanFieldOfViewChanged;

        /// <summary>
        /// Gets the stem magnification
        /// </summary>
        double? StemMagnification { get; }

        /// <summary>
        /// Raised when StemMagnification changes.
        /// </summary>
        event EventHandler StemMagnificationChanged;

        /// <summary>
        /// Gets or sets the scanning resolution of the microscope
        /// </summary>
        ScanResolution? ScanResolution { get; set; }

        /// <summary>
        /// Raised when ScanResolution changes.
        /// </summary>
        event EventHandler ScanResolutionChanged;

        /// <summary>
        /// Gets or sets the final stage tilt angle
        /// </summary>
        double? FinalStageAngle { get; set; }

        /// <summary>
        /// Gets or sets the maximum deviation height of the sample in [nm]
        /// </summary>
        double? MaximumZHeightDeviation { get; set; }

        /// <summary>
        /// Gets the current list of available detector names provided by the microscope
        /// </summary>
        IEnumerable<string> CurrentAvailableStemDetectorNames { get; }

        /// <summary>
        /// Gets the dwell time range
        /// </summary>
        /// <param name="min"></param>
        /// <param name="max"></param>
        void GetDwellTimeMinMax(out double min, out double max);

        /// <summary>
        /// Gets the maximum allowed field of view of a full stem scan
        /// </summary>
        /// <param name="magnificationModeStem"></param>
        double GetMaximumFullScanFieldOfView(MagnificationModeStem magnificationModeStem);

        /// <summary>
        /// Gets the minimum allowed field of view of a full stem scan
        /// </summary>
        /// <param name="magnificationModeStem"></param>
        double GetMinimumFullScanFieldOfView(MagnificationModeStem magnificationModeStem);

        /// <summary>
        /// Gets the available magnification mode stems
        /// </summary>
        IEnumerable<MagnificationModeStem> AvailableMagnificationModeStems { get; }

        /// <summary>
        /// Auto function settings that apply to this tile set.
        /// </summary>
        IAutoFunctionsContainer AutoFunctionsContainer { get; }
        
        /// <summary>
        /// Gets the eds acquisition enabled property
        /// </summary>
        bool? EdsAcquisitionEnabled { get; }

        /// <summary>
        /// Updates all acquisition parameters with model properties
        /// </summary>
        /// <param name="acqParams">the acquisition parameters</param>
        void UpdateAcquisitionParameters(IAcquisitionParameters acqParams);

        /// <summary>
        /// Remove event handlers.
        /// </summary>
        void UnregisterEvents();
    }
}
