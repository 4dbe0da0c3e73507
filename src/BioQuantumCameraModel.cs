/*
 * Exposes the electron-counting flag of EFTEM acquisition parameters as a camera-model property,
 * layered on the generic camera model.
 */
namespace Rendario.Applications.Perseus.Plugin.TEM.Manager;
public class BioQuantumCameraModel : GenericCameraModel, IBioQuantumCameraModel
{
  private readonly AcquisitionParametersEftem acquisitionParametersEftem;

  public BioQuantumCameraModel(string cameraName,
     IAcquisitionParametersTemEftem acquisitionParameters) : base(cameraName, acquisitionParameters)
  {
    this.acquisitionParametersEftem = acquisitionParameters as AcquisitionParametersEftem;
  }

  public bool ElectronCounting
  {
    get { return this.acquisitionParametersEftem.CameraElectronCounting; }
    set
    {
      // Assigning the current value does nothing, so OnCameraChanged fires only on a real change.
      if( this.acquisitionParametersEftem.CameraElectronCounting == value )
        return;

      this.acquisitionParametersEftem.CameraElectronCounting = value;

      this.OnCameraChanged();
    }
  }
}
