/*
 * Adapts the illumination's beam shift to the image-shift base class for STEM field-of-view
 * contexts. The raw value is read straight from the illumination. The imaging context is the
 * current calibration context converted to STEM, with its optical mode, sub-mode and probe mode
 * replaced by those derived from the field of view's magnification mode.
 */
using System.Drawing;
using Rendario.Applications.Common.CalibrationsAccess;
using Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction;
using Rendario.SharedObjects;
using Interface = Rendario.Applications.Common.Omp.Interface;
using ICalibrations = Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction.ICalibrations;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager;
internal class BeamShift : ImageShiftBase<FovContextStem>
{
  private readonly LoggingIllumination illumination;

  public BeamShift(LoggingIllumination illumination, ICalibrations calibrations) : base(calibrations)
  {
    this.illumination = illumination;
  }

  protected override SizeF RawValue()
  {
    return this.illumination.BeamShift;
  }

  protected override MicroscopeImagingContext GetMicroscopeImagingContext(FovContextStem fovContext,
    ICalibrations calibrations)
  {
    // Only the three mode fields are overridden; every other field comes from the current
    // calibration context.
    var context = calibrations.GetCurrentContext(false).ToStemContext();

    OmpConvert.ToOmpOpticalMode(fovContext.MagnificationMode, out Interface.OpticalMode opticalMode,
      out Interface.OpticalSubMode opticalSubMode);
    ProbeMode probeMode = OmpConvert.ToProbeMode(fovContext.MagnificationMode);
    context.OpticalMode = opticalMode;
    context.OpticalSubMode = opticalSubMode;
    context.ProbeMode = probeMode;

    return context;
  }
}
