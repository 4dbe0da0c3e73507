/*
 * Implements ICalibrations by forwarding to the calibration service's CameraCalibration and
 * BasicCalibration, and to the static MicroscopeImagingContext.GetCurrentContext, each through
 * CallFunc with the member name. The sub-services are looked up on the service at every call.
 */
using System.Collections.Generic;
using System.Drawing;
using Rendario.Applications.Common.CalibrationsAccess;
using Rendario.Applications.Common.CalibrationsAccess.Offline;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction
{
    public class LoggingCalibrations : AbstractionBase, ICalibrations
    {
        private readonly ICalibrationService calibrationService;

        public LoggingCalibrations(ICalibrationService calibrationService) =>
            this.calibrationService = calibrationService;

        /// <summary>
        /// Virtual, so derived classes can override it. The default ignores calibrationService and
        /// asks MicroscopeImagingContext directly, with the generic arguments spelled out because a
        /// method group is passed.
        /// </summary>
        public virtual MicroscopeImagingContext GetCurrentContext(bool skipCameraName) => CallFunc<bool, MicroscopeImagingContext>(nameof(GetCurrentContext), MicroscopeImagingContext.GetCurrentContext, skipCameraName);

        /// <summary>
        /// The context goes to CallFunc as an argument next to the camera calibration's method
        /// group.
        /// </summary>
        public SizeF GetPhysicalPixelSize(MicroscopeImagingContext microscopeImagingContext) =>
            CallFunc(nameof(GetPhysicalPixelSize), this.calibrationService.CameraCalibration.GetPhysicalPixelSize, microscopeImagingContext);

        public List<CalibratedMagnification> GetCalibratedMagnifications(MicroscopeImagingContext temImagingContext) =>
            CallFunc(nameof(GetCalibratedMagnifications), this.calibrationService.CameraCalibration.GetCalibratedMagnifications, temImagingContext);

        public bool IsCalibrated(MicroscopeImagingContext temImagingContext) =>
            CallFunc(nameof(IsCalibrated), this.calibrationService.BasicCalibration.IsCalibrated, temImagingContext);

        public PhysicalTransformation GetReferenceMatrix(MicroscopeImagingContext microscopeImagingContext) =>
            CallFunc(nameof(GetReferenceMatrix), this.calibrationService.BasicCalibration.GetReferenceMatrix, microscopeImagingContext);

        /// <summary>
        /// The lambdas capture the arguments, so the log entry holds the call name only.
        /// </summary>
        public SizeF ConvertVector(MicroscopeImagingContext microscopeImagingContext, PointF? stagePosition, CoordinateSystem from, CoordinateSystem to, SizeF vector) =>
            CallFunc(nameof(ConvertVector), () => this.calibrationService.BasicCalibration.ConvertVector(microscopeImagingContext, stagePosition, from, to, vector));

        /// <summary>
        /// Logs under the same name as the other overload, so log entries do not show whether an
        /// explicit transformation was given.
        /// </summary>
        public SizeF ConvertVector(MicroscopeImagingContext microscopeImagingContext, PhysicalTransformation transformation, PointF? stagePosition, CoordinateSystem from, CoordinateSystem to, SizeF vector) =>
            CallFunc(nameof(ConvertVector), () => this.calibrationService.BasicCalibration.ConvertVector(microscopeImagingContext, transformation, stagePosition, from, to, vector));

        /// <summary>
        /// When the angle is omitted, 0.0 is converted between the two systems.
        /// </summary>
        public double ConvertAngle(MicroscopeImagingContext microscopeImagingContext, PointF? stagePosition, CoordinateSystem from, CoordinateSystem to, double angle = 0.0) =>
            CallFunc(nameof(ConvertAngle), () => this.calibrationService.BasicCalibration.ConvertAngle(microscopeImagingContext, stagePosition, from, to, angle));

        /// <summary>
        /// Read from BasicCalibration on every access, not cached.
        /// </summary>
        public double StagePivotRadius => CallFunc(nameof(StagePivotRadius), (() => this.calibrationService.BasicCalibration.StagePivotRadius));
    }
}
