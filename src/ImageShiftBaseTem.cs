/*
 * Builds the TEM imaging context that ImageShiftBase uses to convert a deflector shift. The camera
 * comes from the field-of-view context, and high tension, lens series and Lorentz mode come from
 * the calibrations' current context. The magnification index is taken from the calibrated
 * magnification that matches the requested one. When none matches, a warning is logged and null is
 * returned.
 */
using System.Linq;
using Rendario.Applications.Common.CalibrationsAccess;
using Rendario.Applications.Common.Omp.Interface;
using Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction;
using Maps.Common.Types;
using Maps.LoggingService;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    internal abstract class ImageShiftBaseTem : ImageShiftBase<FovContextTemEftem>
    {
        protected ImageShiftBaseTem(ICalibrations calibrations) : base(calibrations)
        {
        }

        protected override MicroscopeImagingContext GetMicroscopeImagingContext(FovContextTemEftem fovContext, ICalibrations calibrations)
        {
            var referenceContext = calibrations.GetCurrentContext(false);
            var microscopeImagingContext = new MicroscopeImagingContext
            {
                CameraName = fovContext.CameraName,
                InstrumentMode = Common.Omp.Interface.InstrumentMode.Tem,
                HighTension = referenceContext.HighTension,
                LensSeries = referenceContext.LensSeries,
                LorentzMode = referenceContext.LorentzMode,
                OpticalMode = Common.Omp.Interface.OpticalMode.Conventional // will be updated below
            };

            // An entry matches when its nominal value equals the requested magnification within
            // Precisions.NominalMagnification and its optical mode and sub-mode convert to the
            // same magnification mode. SingleOrDefault throws if more than one entry matches. The
            // lookup runs while OpticalMode is still Conventional.
            var calibratedMagnification = calibrations.GetCalibratedMagnifications(microscopeImagingContext)
                .SingleOrDefault(m => m.NominalValue.DoubleEqualsWithPrecision(fovContext.Magnification, Precisions.NominalMagnification) &&
                                      fovContext.MagnificationMode == OmpConvert.ToMagnificationModeTem(m.OpticalMode, m.OpticalSubMode));
            if (calibratedMagnification == null)
            {
                Log.Warning(this,
                    string.Format(Properties.Resources.ImageShiftBaseTem_GetMicroscopeImagingContext_MagnificationNotCalibrated,
                        fovContext.CameraName, fovContext.MagnificationMode, fovContext.Magnification));

                return null;
            }

            microscopeImagingContext.MagnificationIndex = calibratedMagnification.Index;

            // The optical mode is set from the requested magnification mode only after the lookup;
            // the sub-mode keeps its default when the conversion gives none.
            OmpConvert.ToOmpOpticalMode(fovContext.MagnificationMode, out var opticalMode, out var opticalSubMode);
            microscopeImagingContext.OpticalMode = opticalMode;
            if (opticalSubMode.HasValue)
            {
                microscopeImagingContext.OpticalSubMode = opticalSubMode.Value;
            }

            return microscopeImagingContext;
        }
    }
}
