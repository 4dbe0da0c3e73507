/*
 * Converts between a requested scan resolution and integer camera binning relative to the camera's
 * full area. ToBinning validates the request first and then divides per axis, while
 * ToScanResolution goes the other way with one binning for both axes.
 */
using System;
using System.Drawing;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Plugin.TEM.Manager.Properties;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction
{
    internal static class CameraUtils
    {
        // Exposed for unit testing.
        public static (int BinningHorizontal, int BinningVertical) ToBinning(ScanResolution scanResolution, Rectangle cameraMaxArea)
        {
            ThrowIfResolutionExceedsCameraCapabilities(scanResolution, cameraMaxArea);
            ThrowIfUncommonResolution(scanResolution, cameraMaxArea);
            // Example: a 4096 x 4096 area and a 1024 x 512 request give binning (4, 8), while a
            // 1000-wide request fails validation because 4096 % 1000 is 96.
            var binningHorizontal = cameraMaxArea.Width / scanResolution.Width;
            var binningVertical = cameraMaxArea.Height / scanResolution.Height;
            return (binningHorizontal, binningVertical);
        }

        // Exposed for unit testing.
        public static ScanResolution ToScanResolution(int binning, Rectangle cameraMaxArea)
        {
            // Integer division truncates: binning 3 on a 4096-wide area gives width 1365, and
            // binning 0 throws DivideByZeroException.
            var width = cameraMaxArea.Width / binning;
            var height = cameraMaxArea.Height / binning;
            return new ScanResolution(width, height);
        }

        private static void ThrowIfResolutionExceedsCameraCapabilities(ScanResolution scanResolution, Rectangle cameraMaxArea)
        {
            // Oversized requests are rejected here, before any divisibility check, so they get
            // their own message.
            if (scanResolution.Width > cameraMaxArea.Width || scanResolution.Height > cameraMaxArea.Height)
            {
                throw new NotSupportedException(string.Format(Resources.CameraUtils_ThrowIfResolutionExceedsCameraCapabilities_RequestedResolutionExceedingCameraLimits,
                                                              scanResolution.Width, scanResolution.Height, cameraMaxArea.Width, cameraMaxArea.Height));
            }
        }

        private static void ThrowIfUncommonResolution(ScanResolution scanResolution, Rectangle cameraMaxArea)
        {
            // Checked before the modulo below, so a zero dimension gets this message instead of a
            // DivideByZeroException.
            if (scanResolution.Width == 0 || scanResolution.Height == 0)
            {
                throw new InvalidOperationException(Resources.CameraUtils_ThrowIfResolutionIsZero_ResolutionCannotBeZero);
            }
            // Each axis must divide evenly so that ToBinning's division loses nothing.
            if (cameraMaxArea.Width % scanResolution.Width != 0 || cameraMaxArea.Height % scanResolution.Height != 0)
            {
                throw new NotSupportedException(string.Format(Resources.CameraUtils_ThrowIfUncommonResolution_RequestedResolutionCannotBeObtainedWithIntegerBinning,
                                                              scanResolution.Width, scanResolution.Height, cameraMaxArea.Width, cameraMaxArea.Height));
            }
        }
    }
}
