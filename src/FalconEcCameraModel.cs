/*
 * Exposes Falcon EC camera options over a shared acquisition-parameter object, reading and writing
 * its TEM or EFTEM camera fields by testing the object's runtime type. Electron counting exists on
 * both parameter types. Integrated-image alignment exists only on the TEM type, which the
 * constructor records once as IsAlignIntegratedImageSupported. Setters raise OnCameraChanged after
 * storing a new value.
 */
namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    public class FalconEcCameraModel : GenericCameraModel, IFalconEcCameraModel
    {
        private readonly IAcquisitionParametersTemEftem acquisitionParameters;

        public FalconEcCameraModel(string cameraName, IAcquisitionParametersTemEftem acquisitionParameters)
            : base(cameraName, acquisitionParameters)
        {
            this.acquisitionParameters = acquisitionParameters;
            // Fixed at construction; AlignIntegratedImage's getter and setter use the same type
            // test, so they act only when this is true.
            IsAlignIntegratedImageSupported = acquisitionParameters is AcquisitionParametersTem;
        }

        public bool ElectronCounting
        {
            get
            {
                // Any other parameter type reads as false.
                switch (acquisitionParameters)
                {
                    case AcquisitionParametersTem ap:
                        return ap.CameraElectronCounting;
                    case AcquisitionParametersEftem ap:
                        return ap.CameraElectronCounting;
                }

                return false;
            }

            set
            {
                switch (acquisitionParameters)
                {
                    case AcquisitionParametersTem ap:
                        if (ap.CameraElectronCounting == value)
                        {
                            // An unchanged value returns before OnCameraChanged, so listeners hear
                            // only of real changes.
                            return;
                        }

                        ap.CameraElectronCounting = value;
                        break;

                    case AcquisitionParametersEftem ap:
                        if (ap.CameraElectronCounting == value)
                        {
                            return;
                        }

                        ap.CameraElectronCounting = value;
                        break;
                }

                // Reached after a store, and also when the parameter object matches neither case.
                OnCameraChanged();
            }
        }

        public bool AlignIntegratedImage
        {
            get
            {
                return acquisitionParameters is AcquisitionParametersTem Ap && Ap.CameraAlignIntegratedImage;
            }

            set
            {
                if (acquisitionParameters is AcquisitionParametersTem Ap)
                {
                    if (Ap.CameraAlignIntegratedImage != value)
                    {
                        Ap.CameraAlignIntegratedImage = value;
                        OnCameraChanged();
                    }
                }
            }
        }

        public bool IsAlignIntegratedImageSupported
        {
            get;
        }
    }
}
