using System;
using Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction;
using Rendario.Applications.Perseus.Plugin.TEM.Manager.Properties;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    /// <summary>
    /// Represents a camera attached to the Eftem microscope which for some reason does not have a specific ViewModel.
    /// </summary>
    public class GenericCameraModel : ICameraModel
    {
        private readonly IAcquisitionParametersTemEftem acquisitionParameters;

        /// <summary>
        /// Raised when the currently selected camera has changed.
        /// </summary>
        public event EventHandler CameraChanged;

        /// <summary>
        /// Creates a new instance of the <see cref="GenericCameraModel"/> class.
        /// </summary>
        /// <param name="cameraName">The name of the camera.</param>
        /// <param name="acquisitionParameters">The acquisition parameters containing the currently selected camera.</param>
        public GenericCameraModel(string cameraName, IAcquisitionParametersTemEftem acquisitionParameters)
        {
            this.acquisitionParameters = acquisitionParameters;
            CameraName = cameraName;
        }

        /// <summary>
        /// Gets the name of the camera.
        /// </summary>
        public string CameraName
        {
            get;
        }

        /// <summary>
        /// Gets or sets if this camera is selected.
        /// </summary>
        public bool IsSelected
        {
            // Selection is not stored here; it is derived by comparing names with the shared
            // acquisition parameters, so selecting another model deselects this one.
            get { return acquisitionParameters.CameraName == CameraName; }
            set
            {
                // Deselecting directly is refused; the only way to deselect is to select a
                // different camera model.
                if (!value)
                {
                    throw new InvalidOperationException(
                        Resources.GenericCameraModel_IsSelected_AssignTrueToAnotherCameraModelToDeselect);
                }

                // Setting true again on an already selected camera still raises CameraChanged.
                acquisitionParameters.CameraName = CameraName;
                OnCameraChanged();
            }
        }

        /// <summary>
        /// Returns a nicely formatted string for the current instance.
        /// </summary>
        public override string ToString()
        {
            // Doubled braces are literal braces in the format string, e.g.
            // {CameraName=X,IsSelected=True}.
            return string.Format("{{CameraName={0},IsSelected={1}}}", CameraName, IsSelected);
        }

        /// <summary>
        /// Raises the <see cref="CameraChanged"/> event.
        /// </summary>
        protected void OnCameraChanged()
        {
            CameraChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
