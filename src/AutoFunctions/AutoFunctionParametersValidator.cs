/*
 * Checks auto-eucentric and auto-focus parameter objects before an auto function runs, and returns
 * a success flag with an error text taken from the resources. Each method tests its fields one
 * after another but keeps a single message: a later failing check overwrites an earlier one, so
 * the caller sees the last problem found. A null parameter object returns at once without logging,
 * while any other failure is logged through Log.Error before returning. The STEM auto-focus check
 * also reads the dwell time limits from the microscope passed to the constructor.
 */
using System;
using Rendario.Applications.Common.Types;
using Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction;
using Rendario.Types;
using Maps.LoggingService;
using Perseus.Utilities;
using Resources = Rendario.Applications.Perseus.Plugin.TEM.Manager.Properties.Resources;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager.AutoFunctions
{
  public class AutoFunctionParametersValidator
  {
    /// <summary>
    /// Supplies the allowed dwell time range through its STEM acquisition; it is queried on every
    /// STEM auto-focus validation and the limits are not cached.
    /// </summary>
    private readonly IMicroscope microscope;

    public AutoFunctionParametersValidator(IMicroscope microscope)
    {
      this.microscope = microscope;
    }

    /// <summary>
    /// On success the returned message is null, not the empty string the local starts as.
    /// </summary>
    public (bool Success, string ErrorMessage) ValidateAutoEucentricParameters(IAutoEucentricParameters autoEucentricParameters)
    {
      var errorMessage = string.Empty;

      if (autoEucentricParameters == null)
      {
        errorMessage = Resources.AutoFunctionParametersValidator_ValidateAutoEucentricParameters_MissingAutoEucentricParameters;
        return (false, errorMessage);
      }

      // The angle is rounded to one decimal degree before the range test, so 0.96° becomes 1.0 and
      // passes while 0.94° becomes 0.9 and fails; the bounds 1 and 90 are inclusive.
      var finalStageAngle = Math.Round(autoEucentricParameters.FinalStageAngle.Value.ToDegrees(), 1);
      if (finalStageAngle < 1d || finalStageAngle > 90d)
      {
        errorMessage = Resources.AutoFunctionParametersValidator_ValidateAutoEucentricParameters_FinalStageAngleIsNotValid;
      }

      // Accepts 1 to 100 inclusive.
      if (autoEucentricParameters.MaximumIterations < 1 ||
          autoEucentricParameters.MaximumIterations > 100)
      {
        errorMessage = Resources.AutoFunctionParametersValidator_ValidateAutoEucentricParameters_MaximumIterationsIsNotValid;
      }

      // Accepts 0.01 to 1 inclusive.
      if (autoEucentricParameters.MinimumCrossCorrelationQuality < 0.01 ||
          autoEucentricParameters.MinimumCrossCorrelationQuality > 1)
      {
        errorMessage = Resources.AutoFunctionParametersValidator_ValidateAutoEucentricParameters_MinimumCrossCorrelationQualityIsNotValid;
      }

      // Only the message of the last failing check survives; for example, an invalid angle
      // together with 0 iterations gives the iterations message.
      if (!string.IsNullOrEmpty(errorMessage))
      {
        Log.Error(this, errorMessage);
        return (false, errorMessage);
      }

      return (true, null);
    }

    public (bool Success, string ErrorMessage) ValidateAutoFocusParameters(IAutoFocusParametersTem autoFocusParametersTem)
    {
      var errorMessage = string.Empty;

      if (autoFocusParametersTem == null)
      {
        errorMessage = Resources.AutoFunctionParametersValidator_ValidateAutoFocusParameters_MissingAutoFocusParameters;
        return (false, errorMessage);
      }

      // These five settings are only tested for null; their values are not range checked.
      if (autoFocusParametersTem.DesiredDefocus == null)
      {
        errorMessage = Resources.AutoFunctionParametersValidator_ValidateAutoFocusParameters_UnspecifiedAutoFocusDesiredDefocus;
      }

      if (autoFocusParametersTem.IterateToDefocus == null)
      {
        errorMessage = Resources.AutoFunctionParametersValidator_ValidateAutoFocusParameters_UnspecifiedAutoFocusIterateTo;
      }

      if (autoFocusParametersTem.AutoFocusFocusMethod == null)
      {
        errorMessage = Resources.AutoFunctionParametersValidator_ValidateAutoFocusParameters_UnspecifiedAutoFocusFocusMethod;
      }

      if (autoFocusParametersTem.UseAutoStigmate == null)
      {
        errorMessage = Resources.AutoFunctionParametersValidator_ValidateAutoFocusParameters_UnspecifiedAutoFocusUseAutoStigmate;
      }

      if (autoFocusParametersTem.UseThreeImageMethod == null)
      {
        errorMessage = Resources.AutoFunctionParametersValidator_ValidateAutoFocusParameters_UnspecifiedAutoFocusUseThreeImageMethod;
      }

      if (!string.IsNullOrEmpty(errorMessage))
      {
        Log.Error(this, errorMessage);
        return (false, errorMessage);
      }

      return (true, null);
    }

    /// <summary>
    /// Has the same contract as the TEM overload and is chosen by the static type of the argument.
    /// </summary>
    public (bool Success, string ErrorMessage) ValidateAutoFocusParameters(IAutoFocusParametersStem autoFocusParametersStem)
    {
      var errorMessage = string.Empty;

      if (autoFocusParametersStem == null)
      {
        errorMessage = Resources.AutoFunctionParametersValidator_ValidateAutoFocusParameters_MissingAutoFocusParameters;
        return (false, errorMessage);
      }

      // The explicit null test is needed because a lifted comparison of null with 0 is false, so
      // null would otherwise pass the <= 0 check.
      if (autoFocusParametersStem.AutoFocusCoarseStep == null || autoFocusParametersStem.AutoFocusCoarseStep <= 0)
      {
        errorMessage = Resources.AutoFunctionParametersValidator_ValidateAutoFocusParameters_IncorrectAutoFocusCoarseStepValue;
      }

      if (autoFocusParametersStem.AutoFocusFineStep == null || autoFocusParametersStem.AutoFocusFineStep <= 0)
      {
        errorMessage = Resources.AutoFunctionParametersValidator_ValidateAutoFocusParameters_IncorrectAutoFocusFineStepValue;
      }

      if (autoFocusParametersStem.AutoFocusNumberOfSteps == null || autoFocusParametersStem.AutoFocusNumberOfSteps <= 0)
      {
        errorMessage = Resources.AutoFunctionParametersValidator_ValidateAutoFocusParameters_IncorrectAutoFocusNumberOfStepsValue;
      }

      if (autoFocusParametersStem.AutoFocusDwellTime == null)
      {
        errorMessage = Resources.AutoFunctionParametersValidator_ValidateAutoFocusParameters_UnspecifiedAutoFocusDwellTime;
      }

      // Runs even when the dwell time is null; in that case both lifted comparisons below are
      // false, so the unspecified message stays.
      microscope.AcquisitionStem.GetDwellTimeMinMax(out var min, out var max);

      // The bounds are inclusive, and because this check comes last, an out-of-range dwell time
      // replaces any earlier message such as a bad coarse step.
      if (autoFocusParametersStem.AutoFocusDwellTime < min || autoFocusParametersStem.AutoFocusDwellTime > max)
      {
        // The limits are wrapped as Dwell values in seconds only so they can be formatted with the
        // '0.####' pattern into the message.
        var minDwellTime = new Dwell(min, TimeUnit.Seconds);
        var maxDwellTime = new Dwell(max, TimeUnit.Seconds);
        errorMessage = string.Format(
          Resources.AutoFunctionParametersValidator_ValidateAutoFocusParameters_AutoFocusDwellTimeValueNotInValidRange,
          minDwellTime.ToString("0.####"),
          maxDwellTime.ToString("0.####"));
      }

      if (!string.IsNullOrEmpty(errorMessage))
      {

        Log.Error(this, errorMessage);
        return (false, errorMessage);
      }

      return (true, null);
    }
  }
}
