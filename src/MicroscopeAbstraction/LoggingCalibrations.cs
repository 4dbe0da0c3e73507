using Rendario.Applications.Common.CalibrationsAccess;
using Rendario.Applications.Common.CalibrationsAccess.Offline;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction
{
    /// <summary>
    /// Calibration access routed through the logging calls; the current context comes from a static
    /// lookup, not the service.
    /// </summary>
    public class LoggingCalibrations : AbstractionBase, ICalibrations
    {
        private readonly ICalibrationService calibrationService;

        public LoggingCalibrations(ICalibrationService calibrationService) =>
            this.calibrationService = calibrationService;

        public virtual MicroscopeImagingContext GetCurrentContext(bool skipCameraName) => CallFunc<bool, MicroscopeImagingContext>(nameof(GetCurrentContext), MicroscopeImagingContext.GetCurrentContext, skipCameraName);

        public double StagePivotRadius => CallFunc(nameof(StagePivotRadius), (() => this.calibrationService.BasicCalibration.StagePivotRadius));
    }
}
