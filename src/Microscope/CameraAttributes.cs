using System.Collections.Generic;
using System.Linq;
using System.Drawing;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager.Microscope
{
  /// <summary>
  /// Maps known camera names to the colour of their field-of-view rectangle.
  /// </summary>
  class CameraAttributes
  {
    // Keep in sync with IFrameGrabberConfiguration (omp-interface)
    public const string CAMERA_NAME_OFFLINE = "BM Camera";
    public const string CAMERA_NAME_FALCON = "Falcon";
    public const string CAMERA_NAME_CETA = "Ceta";
    public const string CAMERA_NAME_ORIUS = "Orius";

    /// <summary>
    /// Color is a struct, so these values are copied into each instance's dictionary at
    /// construction. Later changes only affect instances created afterwards.
    /// </summary>
    public static Color ColorOffline = Color.LightCyan;
    public static Color ColorFalcon = Color.Aqua;
    public static Color ColorCeta = Color.LightSkyBlue;
    public static Color ColorOrius = Color.Orange;
    
    private Dictionary<string, Color> MapCameraToColorFov;

    public CameraAttributes()
    {
      MapCameraToColorFov = new Dictionary<string, Color>();
      MapCameraToColorFov[CAMERA_NAME_OFFLINE] = ColorOffline;
      MapCameraToColorFov[CAMERA_NAME_FALCON] = ColorFalcon;
      MapCameraToColorFov[CAMERA_NAME_CETA] = ColorCeta;
      MapCameraToColorFov[CAMERA_NAME_ORIUS] = ColorOrius;
    }

    /// <summary>
    /// Checks if there is a colour assigned to a camera.  The lookup is string contains.  If a camera cannot be found
    /// the colour is returned based on the offline camera name.
    /// </summary>
    /// <param name="cameraName"></param>
    /// <returns>Colour for UFOV rectangle correlating to a camera</returns>
    public Color GetRelatedFovRectColor(string cameraName)
    {
      // An exact match wins first; otherwise the first key contained in the name is used
      // (case-sensitive). cameraName must not be null.
      var camKey = MapCameraToColorFov.Keys.Where(k => cameraName.Equals(k)).FirstOrDefault();
      if (camKey == null)
        camKey = MapCameraToColorFov.Keys.Where(k => cameraName.IndexOf(k) >= 0).FirstOrDefault();
      if (camKey != null)
        return MapCameraToColorFov[camKey];
      
      // Names that match nothing get the offline camera colour.
      return MapCameraToColorFov[CAMERA_NAME_OFFLINE];
    }
  }
}
