/*
 * Wraps TEM acquisition parameters as a camera model whose noise reduction and frame-summing
 * settings exclude each other.
 */
namespace Rendario.Applications.Perseus.Plugin.TEM.Manager;
public class CetaCameraModel : GenericCameraModel, ICetaCameraModel
{
  readonly AcquisitionParametersTem acquisitionParametersTem;

  public CetaCameraModel( string cameraName, IAcquisitionParametersTemEftem acquisitionParameters ) : base( cameraName, acquisitionParameters )
  {
    this.acquisitionParametersTem = acquisitionParameters as AcquisitionParametersTem;
  }

  public bool NoiseReduction
  {
    get { return this.acquisitionParametersTem.CameraNoiseReduction; }
    set 
    {
      if( this.acquisitionParametersTem.CameraNoiseReduction == value )
        return;

      this.acquisitionParametersTem.CameraNoiseReduction = value;
      // Noise reduction forces single frames: turning it on while FramesSummed is 4 sets
      // FramesSummed to 1, and both changes share one OnCameraChanged.
      if( value == true)
      {
        this.acquisitionParametersTem.CameraFramesSummed = 1;
      }

      this.OnCameraChanged();
    }
  }

  public int FramesSummed
  {
    get { return this.acquisitionParametersTem.CameraFramesSummed; }
    set 
    { 
      if( this.acquisitionParametersTem.CameraFramesSummed == value )
        return;

      this.acquisitionParametersTem.CameraFramesSummed = value;
      // Summing more than one frame turns noise reduction off; setting 1 or less leaves noise
      // reduction as it was.
      if( value > 1 )
      {
        this.acquisitionParametersTem.CameraNoiseReduction = false;
      }

      this.OnCameraChanged(); 
    }
  }

}
