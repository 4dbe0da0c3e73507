using Rendario.Applications.Common.CalibrationsAccess;
using Rendario.SharedObjects;
using System.Collections.Generic;
using System.Drawing;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction
{
    /// <summary>
    /// Calibrations used by Perseus to convert between microscope units.
    /// </summary>
    public interface ICalibrations
    {
        /// <summary>
        /// skipCameraName leaves the camera out of the context that is returned.
        /// </summary>
        MicroscopeImagingContext GetCurrentContext(bool skipCameraName);
        SizeF GetPhysicalPixelSize(MicroscopeImagingContext microscopeImagingContext);

        /// <summary>
        /// Returns a list of calibrated magnifications for the current TEM/EFTEM imaging context
        /// </summary>
        /// <param name="temImagingContext"></param>
        /// <returns></returns>
        List<CalibratedMagnification> GetCalibratedMagnifications(MicroscopeImagingContext temImagingContext);

        /// <summary>
        /// Returns a value indicating whether the Reference Transformation Matrix is calibrated for the imaging context.
        /// </summary>
        /// <param name="temImagingContext"></param>
        /// <returns></returns>
        bool IsCalibrated(MicroscopeImagingContext temImagingContext);
        PhysicalTransformation GetReferenceMatrix(MicroscopeImagingContext microscopeImagingContext);
        /// <summary>
        /// Converts a vector between coordinate systems. stagePosition is optional; the overload
        /// below uses a given transformation instead of the stored reference matrix.
        /// </summary>
        SizeF ConvertVector(MicroscopeImagingContext microscopeImagingContext, PointF? stagePosition, CoordinateSystem from, CoordinateSystem to, SizeF vector);
        SizeF ConvertVector(MicroscopeImagingContext microscopeImagingContext, PhysicalTransformation transformation, PointF? stagePosition, CoordinateSystem from, CoordinateSystem to, SizeF vector);
        /// <summary>
        /// Converts an angle in the same way as ConvertVector.
        /// </summary>
        double ConvertAngle(MicroscopeImagingContext microscopeImagingContext, PointF? stagePosition, CoordinateSystem from, CoordinateSystem to, double angle = 0.0);

        /// <summary>
        /// The function returns the stage pivot radius in meters.
        /// </summary>
        /// <returns>Stage pivot radius in millimeters</returns>
        double StagePivotRadius { get; }
    }
}
