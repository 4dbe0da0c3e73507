using System;
using System.Collections.Generic;
using Rendario.Applications.Common.Omp.Interface;
using Rendario.Applications.Perseus.Base.Interfaces.Settings;
using Rendario.Applications.Perseus.Base.Types;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager.Microscope
{
    /// <summary>
    /// Interface to provide TEM data and instrument acquisition services
    /// </summary>
    public interface ITemAcquisition
    {
        /// <summary>
        /// Event raised when the current camera in the instrument has changed.
        /// </summary>
        event EventHandler CurrentCameraChanged;

        /// <summary>
        /// Returns the set of all camera names.
        /// </summary>
        IEnumerable<String> AvailableCameras { get; }

        /// <summary>
        /// Gets the instrument's current camera.  In the case of a STEM with Inline and Preamp detectors,
        /// the current camera is the one from which data is currently being acquired, which depends on the
        /// beam blanker state.  No specific STEM detector is to be returned, only if the other noted
        /// conditions are being observed, i.e. Inline powered on (not PowerState_Off), or Blanker Off.
        /// </summary>
        ICameraDetector CurrentCamera { get; }

        /// <summary>
        /// Returns a sequence of resolutions that are supported by the camera. 
        /// This sequence is the one defined for the respective mode in OMP.
        /// </summary>
        /// <param name="cameraName"></param>
        /// <returns></returns>
        IEnumerable<ScanResolution> GetSupportedResolutions(string cameraName);

        /// <summary>
        /// Acquires an image using the supplied acquisition parameters.
        /// </summary>
        /// <param name="acquisitionParams">The acquisition parameters</param>
        /// <exception cref="ArgumentNullException">If the acquisition parameters are null</exception>
        /// <exception cref="ArgumentException">If the the size calculator does not have a proper configuration</exception>
        Rendario.Imaging.RawImage Acquire(TemAcquisitionParameters acquisitionParams);

        /// <summary>
        /// Callback to retrieve the histogram settings
        /// </summary>
        Func<IHistogramSettings> HistogramSettingsCallback { get; set; }

        /// <summary>
        /// Retrieves the width/height of the view for the given camera based on current magnification settings.
        /// </summary>
        /// <param name="camera"></param>
        FieldSize GetViewSize(ICameraDetector camera);

        /// <summary>
        /// Overload that computes the view size for a given mode and magnification instead of the
        /// instrument's current setting.
        /// </summary>
        FieldSize GetViewSize(ICameraDetector camera, TemMagnificationMode magnificationMode,
                              double magnification);


        /// <summary>
        /// Orientation of the view for the camera at the current magnification settings.
        /// </summary>
        Angle GetViewOrientation(ICameraDetector camera);

        /// <summary>
        /// Overload that computes the orientation for a given mode and magnification instead of the
        /// current setting.
        /// </summary>
        Angle GetViewOrientation(ICameraDetector camera, TemMagnificationMode magnificationMode,
                                 double magnification);

        /// <summary>
        /// Event raised when the current magnification is changed.
        /// </summary>
        event EventHandler CurrentMagnificationChanged;

        /// <summary>
        /// Gets the magnification in the currently used optical mode.
        /// </summary>
        TemMagnification CurrentMagnification { get; }

        /// <summary>
        /// Setting counterpart of GetMagnification; takes the value and its mode together.
        /// </summary>
        void SetMagnification(double magnification, TemMagnificationMode magnificationMode);

        /// <summary>
        /// Gets the currently used magnification and its mode.
        /// </summary>
        /// <param name="magnification"></param>
        /// <param name="magnificationMode"></param>
        void GetMagnification(out double magnification, out TemMagnificationMode magnificationMode);

        /// <summary>
        /// Gets the list of magnifications available for the specified camera.
        /// </summary>
        /// <param name="cameraName"></param>
        /// <returns></returns>
        IEnumerable<TemMagnification> GetMagnificationsForCamera(string cameraName);

        /// <summary>
        /// Returns the available spot sizes
        /// </summary>
        IEnumerable<uint> AvailableSpotSizes { get; }

        /// <summary>
        /// Gets/Sets the defocus setting on specific microscopes using this function to alter the defocus directly.
        /// </summary>
        double Defocus { get; set; }

        /// <summary>
        /// Gets/Sets the focus setting on specific microscopes using this function to alter the focus directly.
        /// </summary>
        double Focus { get; set; }

        /// <summary>
        /// This call always turn off BF/DF/Defocus and other corrections.
        /// Ensures that next normalized values are correct. Sets the instrument mode and the magnification.
        /// </summary>
        /// <param name="acquisitionParams"></param>
        void SetOpticsAndNormalize(TemAcquisitionParameters acquisitionParams);
    }
}
