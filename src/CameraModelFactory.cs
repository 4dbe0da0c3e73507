/*
 * Builds camera models from camera keys, choosing the model class by camera type and passing every
 * model the same acquisition parameters object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager;

public class CameraModelFactory
{
  private readonly IEnumerable<CameraKey> availableCameras;

  public CameraModelFactory(IEnumerable<CameraKey> availableCameras)
  {
    this.availableCameras = availableCameras;
  }

  /// <summary>
  /// Produces one model per available camera, in the order the enumerable yields them; the
  /// enumerable is walked again on each call.
  /// </summary>
  public ICameraModel[] Create(IAcquisitionParametersTemEftem acquisitionParameters)
  {
    return this.availableCameras.Select(cameraName => this.Create(cameraName, acquisitionParameters)).ToArray();
  }

  public ICameraModel Create(CameraKey cameraKey, IAcquisitionParametersTemEftem acquisitionParameters)
  {
    switch( cameraKey.CameraType )
    {
      case CameraType.Ceta16M:
        return new CetaCameraModel(cameraKey.CameraName, acquisitionParameters);
      case CameraType.FalconEc:
        return new FalconEcCameraModel(cameraKey.CameraName, acquisitionParameters);
      case CameraType.BioQuantum:
        return new BioQuantumCameraModel(cameraKey.CameraName, acquisitionParameters);
      case CameraType.Generic:
        return new GenericCameraModel(cameraKey.CameraName, acquisitionParameters);
    }
    // Reached for any camera type that has no case above.
    throw new ArgumentOutOfRangeException();
  }
}
