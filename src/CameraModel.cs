/*
 * Ties one camera name to a TEM acquisition-parameters object and reports whether that camera is
 * the selected one. The model does not store the selection itself. IsSelected reads it back from
 * the parameters' CameraName. Assigning true writes the name there and raises CameraChanged.
 */
using System;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    public abstract class CameraModel : ICameraModel
    {
        private readonly string cameraName;

        /// <summary>
        /// Gets the AcquisitionParameters
        /// </summary>
        protected AcquisitionParametersTem AcquisitionParameters { get; }


        protected CameraModel(string cameraName, AcquisitionParametersTem acquisitionParameters)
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
            // This is ordinal string equality. If another model writes its name into the same
            // parameters object, this model then reads false.
            get { return AcquisitionParameters.CameraName == cameraName; }
            set
            {
                if (!value)
                {
                    // False has no camera name to write, so it is refused. Selection only moves by
                    // assigning true to another model.
                    throw new InvalidOperationException("To deselect this CameraModel, assign true to another CameraModel.");
                }

                AcquisitionParameters.CameraName = cameraName;
                // The event is raised after the name is stored, so handlers see the new selection.
                // It is raised even when this camera was already selected.
                OnCameraChanged();
            }
        }

        public override string ToString()
        {
            return $"{{CameraName={CameraName},IsSelected={IsSelected}}}";
        }
    }
}
