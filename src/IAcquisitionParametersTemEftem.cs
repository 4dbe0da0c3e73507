/*
 * Defines TEM and EFTEM acquisition parameters by combining the shared contracts with camera,
 * focus, magnification, exposure, illumination, probe mode and aperture settings. Most values are
 * nullable, except for the camera electron-counting flag, which is a plain bool.
 */
using System.Collections.Generic;
using Rendario.Applications.Perseus.Plugin.TEM.Manager.AutoFunctions;
using Maps.Plugins.Interfaces;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    public interface IAcquisitionParametersTemEftem : ITemAcquisitionParameters, IAutoFunctionsCommonLists, IGridMaskParameters, IAutoEucentricParameters, IAutoFocusParametersTem
    {
        string CameraName { get; set; }

        double? Focus { get; set; }

        double? ObjectiveExcitation { get; set; }

        double? Defocus { get; set; }

        List<FocusPoint> FocusPoints { get; set; }

        MagnificationModeTem? MagnificationMode { get; set; }

        double? Magnification { get; set; }

        double? ExposureTime { get; set; }

        double? IlluminatedArea { get; set; }

        double? Intensity { get; set; }

        ProbeModeTem? ProbeMode { get; set; }

        double? SelectedC2ApertureDiameter { get; set; }

        bool CameraElectronCounting { get; set; }

        /// <summary>
        /// Returns the TEM/EFTEM interface type, so callers need no cast.
        /// </summary>
        IAcquisitionParametersTemEftem Clone();
    }
}
