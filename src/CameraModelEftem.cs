using System;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    /// <summary>
    /// Represents a camera capable of imaging in EFTEM mode. Despite the name, this class is not specific to a particular
    /// camera, but is generic for any camera model name.
    /// </summary>
    public abstract class CameraModelEftem : ICameraModel
    {
        private readonly string cameraName;

        /// <summary>
        /// Gets the AcquisitionParameters
        /// </summary>
        protected AcquisitionParametersEftem AcquisitionParameters { get; }

        /// <summary>
        /// Several models may share one parameters object; each one reads and writes its camera
        /// name there.
        /// </summary>
        protected CameraModelEftem(string cameraName, AcquisitionParametersEftem acquisitionParameters)
        {
            this.cameraName = cameraName;
            this.AcquisitionParameters = acquisitionParameters;
        }

        /// <summary>
        /// Triggered when the camera name has been set.
        /// </summary>
        public event EventHandler CameraChanged;

        /// <summary>
        /// Raises the CameraChanged event
        /// </summary>
        protected void OnCameraChanged()
        {
            CameraChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <inheritdoc />
        public string CameraName
        {
            get { return cameraName; }
        }

        /// <inheritdoc />
        public bool IsSelected
        {
            // Selection is not stored on this model; a camera counts as selected when the shared
            // acquisition parameters name it, so selecting another model deselects this one.
            get { return AcquisitionParameters.CameraName == cameraName; }
            set
            {
                // Only true is accepted, because clearing the shared camera name would leave no
                // camera selected at all.
                if (!value)
                {
                    throw new InvalidOperationException("To deselect this CameraModel, assign true to another CameraModel.");
                }

                AcquisitionParameters.CameraName = cameraName;
                // Raised on every assignment of true, even when this camera was already the
                // selected one.
                OnCameraChanged();
            }
        }

        public override string ToString()
        {
            return $"{{CameraName={CameraName},IsSelected={IsSelected}}}";
        }
    }
}
