/*
 * Converts between a requested square scan resolution and the integer binning factor of a camera
 * whose full sensor area is given as a rectangle. ToBinning runs three checks in a fixed order,
 * each throwing NotSupportedException, before dividing. ToScanResolution is the reverse step and
 * runs no checks.
 */
using System.Drawing;
using System;
using Rendario.Applications.Perseus.Base.Types;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager.Microscope
{
  internal static class CameraBinning
  {
    public static int ToBinning(ScanResolution scanResolution, Rectangle cameraMaxArea)
    {
      ThrowIfNonSquareCamera(scanResolution);
      ThrowIfResolutionExceedsCameraCapabilities(scanResolution, cameraMaxArea);
      ThrowIfUncommonResolution(scanResolution, cameraMaxArea);

      // Width alone is enough here because the checks above force a square request that divides
      // the area exactly; e.g. a 4096-wide area with 1024 requested gives binning 4.
      int binning = cameraMaxArea.Width / scanResolution.Width;
      return binning;
    }

    public static ScanResolution ToScanResolution(int binning, Rectangle cameraMaxArea)
    {
      // Integer division drops any remainder, e.g. 4096 / 3 gives 1365, and a binning of zero
      // throws DivideByZeroException.
      int w = cameraMaxArea.Width / binning;
      int h = cameraMaxArea.Height / binning;

      return new ScanResolution(w, h);
    }

    private static void ThrowIfNonSquareCamera(ScanResolution scanResolution)
    {
      // Only the requested resolution is compared here, not the camera rectangle.
      if (scanResolution.Width != scanResolution.Height)
        throw new NotSupportedException(string.Format("Only square-shaped cameras are supported (requested: {0} X {1})", scanResolution.Width, scanResolution.Height));
    }

    private static void ThrowIfResolutionExceedsCameraCapabilities(ScanResolution scanResolution, Rectangle cameraMaxArea)
    {
      if (scanResolution.Width > cameraMaxArea.Width || scanResolution.Height > cameraMaxArea.Height)
        throw new NotSupportedException(string.Format("Requested resolution exceeding camera limits (requested : {0} X {1}; max: {2} x {3})",
          scanResolution.Width, scanResolution.Height, cameraMaxArea.Width, cameraMaxArea.Height));
    }

    private static void ThrowIfUncommonResolution(ScanResolution scanResolution, Rectangle cameraMaxArea)
    {
      // Any nonzero remainder rejects the request, e.g. 4096 % 1000 = 96.
      if (cameraMaxArea.Width % scanResolution.Width != 0 || cameraMaxArea.Height % scanResolution.Height != 0)
        throw new NotSupportedException(string.Format("Requested resolution cannot be obtained with integer binning (requested : {0} X {1}; max: {2} x {3})",
          scanResolution.Width, scanResolution.Height, cameraMaxArea.Width, cameraMaxArea.Height));
    }
  }
}
