using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Plugin.TEM.Manager.AutoFunctions;
using Rendario.Applications.AutoFunctions.Datamodel;
using Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction;
using Maps.Plugins.Interfaces;
using System;
using System.Collections.Generic;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    /// <summary>
    /// Model shared by TEM and EFTEM. Magnification is read-only here and is changed only as a mode
    /// and value pair through SetMagnification.
    /// </summary>
    public interface ITileSetModelTemEftem : ITemTileSetModel, IGridMaskParameters
    {
        /// <summary>
        /// Change events, one for each group of properties, so listeners can refresh only what
        /// changed.
        /// </summary>
        event EventHandler CameraChanged;
        event EventHandler OpticsParametersChanged;
        event EventHandler FocusingParametersChanged;
        event EventHandler MagnificationChanged;
        event EventHandler ResolutionChanged;
        event EventHandler ExposureTimeChanged;

        /// <summary>
        /// Camera must be one of the entries in AvailableCameras.
        /// </summary>
        ICameraModel Camera { get; set; }
        IEnumerable<ICameraModel> AvailableCameras { get; }
        
        /// <summary>
        /// Optics values that are null until the microscope has reported them.
        /// </summary>
        double? Intensity { get; }
        double? IlluminatedArea { get; }
        IEnumerable<ProbeModeTem> AvailableProbeModes { get; }
        ProbeModeTem? ProbeMode { get; set; }
        double? Focus { get; set; }

        /// <summary>
        /// Read-only and reported by the microscope.
        /// </summary>
        double? ObjectiveExcitation {
            get;
        }
            
        /// <summary>
        /// Gets or sets the current defocus
        /// </summary>
        double? Defocus { get; set; }

        /// <summary>
        /// Gets or sets the stageZ
        /// </summary>
        double? StageZ { get; set; }

        /// <summary>
        /// Gets or sets the stage settling time in seconds
        /// </summary>
        int? StageSettlingTime { get; set; }
        
        /// <summary>
        /// Set these together through SetMagnification; AvailableMagnifications lists the valid
        /// pairs.
        /// </summary>
        MagnificationModeTem? MagnificationMode { get; }
        double? Magnification { get; }
        IEnumerable<MagnificationTem> AvailableMagnifications { get; }

        /// <summary>
        /// Gets or sets the scanning resolution of the camera
        /// </summary>
        ScanResolution? Resolution { get; set; }

        /// <summary>
        /// Gets or sets the exposure time
        /// </summary>
        double? ExposureTime { get; set; }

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
        /// Sets the magnification combination
        /// </summary>
        /// <param name="magnificationMode"></param>
        /// <param name="magnification"></param>
        void SetMagnification(MagnificationModeTem? magnificationMode, double? magnification);

        /// <summary>
        /// Auto function settings that apply to this tile set.
        /// </summary>
        IAutoFunctionsContainer AutoFunctionsContainer { get; }

        /// <summary>
        /// Gets or sets the final stage tilt angle
        /// </summary>
        double? FinalStageAngle { get; set; }

        /// <summary>
        /// Gets or sets the maximum deviation height of the sample in [nm]
        /// </summary>
        double? MaximumZHeightDeviation { get; set; }

        /// <summary>
        /// Gets or sets the maximum desired defocus value
        /// </summary>
        double? DesiredDefocus { get; set; }

        /// <summary>
        /// Gets or sets the defocus value, which should be iterated too
        /// </summary>
        double? IterateToDefocus { get; set; }

        /// <summary>
        /// Gets or sets the focus method
        /// </summary>
        FocusAdjustmentMethod? AutoFocusFocusMethod { get; set; }
        
        /// <summary>
        /// Gets the available auto focus focus method
        /// </summary>
        IEnumerable<FocusAdjustmentMethod> AvailableAutoFocusFocusMethods { get; }

        /// <summary>
        /// Gets or sets a value indicating whether to use an auto stigmate or not
        /// </summary>
        bool? UseAutoStigmate { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to use the three image method for focus on eucentric height of the sample
        /// </summary>
        bool? UseThreeImageMethod { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to use image filtering for focus
        /// </summary>
        bool UseImageFilteringForFocus { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to use image filtering for eucentric
        /// </summary>
        bool UseImageFilteringForEucentric { get; set; }

        /// <summary>
        /// Gets or sets the current available C2 Apertures provided by the microscope
        /// </summary>
        IList<IAperture> AvailableC2Values { get; }

        /// <summary>
        /// Gets or sets the selected C2 diameter
        /// </summary>
        double? SelectedC2Diameter { get; set; }

    }
}
