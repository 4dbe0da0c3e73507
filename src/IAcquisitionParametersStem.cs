/*
 * Defines STEM acquisition parameters by combining the general TEM parameters, the auto-function
 * lists, the grid mask, STEM autofocus and eucentric contracts. It adds scan, optics, detector and
 * focus settings, most of them nullable, so that an unset value differs from zero or false.
 */
using System.Collections.Generic;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Plugin.TEM.Manager.AutoFunctions;
using Maps.Plugins.Interfaces;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    public interface IAcquisitionParametersStem : ITemAcquisitionParameters, IAutoFunctionsCommonLists, IGridMaskParameters, IAutoFocusParametersStem, IAutoEucentricParameters
    {
        MagnificationModeStem? StemMagnificationMode { get; set; }

        double? ScanFieldOfView { get; set; }

        Angle? ScanRotation { get; set; }

        string DefaultStemDetectorName { get; set; }

        /// <summary>
        /// Only the getter is declared, so callers change the entries of the returned dictionary
        /// rather than replacing it.
        /// </summary>
        IDictionary<string, IStemDetectorParameters> StemDetectorParameters { get; }

        IList<string> SelectedStemDetectors { get; }

        double? CameraLength { get; set; }

        Angle? BeamConvergenceAngle { get; set; }

        MicroscopeAbstraction.BeamConvergenceAngleRange? BeamConvergenceAngleRange { get; set; }

        double? DwellTime { get; set; }

        double? DefaultDetectorContrast { get; set; }

        double? DefaultDetectorBrightness { get; set; }

        double? IntensityFocus { get; set; }

        double? IntensityLens { get; set; }

        double? ObjectiveFocus { get; set; }

        double? ObjectiveExcitation { get; set; }

        List<FocusPoint> FocusPoints { get; set; }

        bool? EdsAcquisitionEnabled { get; set; }

        bool? IsDpcModeEnabled { get; set; }

        /// <summary>
        /// Returns the STEM interface type rather than the base one, so callers get the STEM
        /// settings without a cast.
        /// </summary>
        IAcquisitionParametersStem Clone();

        bool IsMultiSegmentDetectorSelected();
    }
}
