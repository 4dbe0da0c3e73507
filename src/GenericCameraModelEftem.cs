namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    /// <summary>
    /// Represents any camera that has no predefined characteristics.
    /// </summary>
    public class GenericCameraModelEftem : CameraModelEftem
    {
        /// <summary>
        /// No characteristics beyond the base class; selection works through the shared parameters
        /// only.
        /// </summary>
        public GenericCameraModelEftem(string cameraName, AcquisitionParametersEftem acquisitionParameters)
            : base(cameraName, acquisitionParameters)
        {
        }
    }
}
