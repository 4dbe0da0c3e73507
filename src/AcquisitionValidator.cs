/*
 * Runs pre-acquisition checks against both the acquisition parameters and the live microscope
 * state, collecting failures as error messages through AddError from the base class instead of
 * throwing. Every public check returns the validator itself, so callers can chain several checks
 * and read the collected errors once at the end. The two parameter-based checks test the runtime
 * type of the parameters and hand TEM/EFTEM and STEM sets to private overloads, while any other
 * parameter type passes without error. Microscope readings are taken at the moment each check
 * runs, so results describe the instrument state at call time.
 */
using Rendario.Applications.Perseus.Plugin.TEM.Manager.Helper;
using Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction;
using Maps.Plugins.Interfaces;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    /// <summary>
    ///     Class for validity checks of acquisition parameters.
    /// </summary>
    public class AcquisitionValidator : ValidatorBase, IAcquisitionValidator, IValidator
    {
        /// <summary>
        /// Source of live column, mode and condenser state; it is read on every check rather than
        /// cached.
        /// </summary>
        private readonly IMicroscope microscope;
        /// <summary>
        /// Used only for interpolated focus, where its ValidateFocusPoints signals invalid points
        /// by throwing.
        /// </summary>
        private readonly IFocusCalculator interpolatedFocusCalculator;

        public AcquisitionValidator(IMicroscope microscope, IFocusCalculator interpolatedFocusCalculator)
        {
            this.microscope = microscope;
            this.interpolatedFocusCalculator = interpolatedFocusCalculator;
        }

        /// <summary>
        ///     Checks if a tile set is ready for snapshot acquisition.
        ///     This is the case when (digital) correction has been enabled for the tile set and the tile set has been properly prepared.
        /// </summary>
        /// <param name="tileLayer"></param>
        /// <param name="acqParams"></param>
        public IAcquisitionValidator CheckDigitalCorrectionPrepared(ITileLayer tileLayer, ITemAcquisitionParameters acqParams)
        {
            // DigitalCorrectionEnabled is nullable, and an unset value is reported as a missing
            // required setting.
            if (!acqParams.DigitalCorrectionEnabled.HasValue)
            {
                AddError(Properties.Resources.TemAcquisitionJobEngine_DigitalCorrectionEnabledRequired);
            }

            // When digital correction is enabled, the tile layer must already be corrected, as
            // judged by a DigitalCorrectionModel built from the layer and the parameters; when it
            // is disabled, no preparation is required.
            if (acqParams.DigitalCorrectionEnabled.Value && !new DigitalCorrectionModel(tileLayer, acqParams).IsTileSetAlreadyCorrected())
            {
                AddError(Properties.Resources.TemAcquisitionJobEngine_ThrowIfDigitalCorrectionNotPrepared_TileSetNotPreparedAccordingly);
            }

            return this;
        }

        /// <summary>
        ///     Checks if column valves are open. Snapshot cannot proceed with the column valves closed.
        /// </summary>
        public IAcquisitionValidator CheckColumnValvesOpen()
        {
            // Reads the column valve state at call time, so the check must run again if the valves
            // can change between validation and acquisition.
            if (microscope.Column.ColumnValvesAreClosed)
            {
                AddError(Properties.Resources.TemAcquisitionJobEngine_ThrowIfColumnValvesAreClosed_ColumnValvesAreClosed);
            }
            return this;
        }

        /// <summary>
        ///     Checks if wanted instrument mode is available.
        ///     Use this at beginning of the job and also before switching to correct mode to be safe.
        /// </summary>
        public IAcquisitionValidator CheckInstrumentModeAvailable(InstrumentMode instrumentMode)
        {
            // Only tests whether the microscope supports the mode at all, unlike
            // CheckCorrectInstrumentMode, which requires that mode to be active now.
            if (!microscope.IsModeSupported(instrumentMode))
            {
                AddError(string.Format(Properties.Resources.TileAcquisitionJobEngineSteps_ThrowIfInstrumentModeNotAvailable_CannotAcquireBecauseModeIsNotAvailableOnMicroscope,
                    instrumentMode.GetEnumDescription()));
            }
            return this;
        }

        public IAcquisitionValidator CheckCorrectInstrumentMode(InstrumentMode instrumentMode)
        {
            // Compares against the mode the microscope is in right now; a supported but inactive
            // mode still fails here.
            if (microscope.InstrumentMode != instrumentMode)
            {
                AddError(string.Format(Properties.Resources.TileAcquisitionJobEngineSteps_ThrowIfInWrongInstrumentMode_MicroscopeIsNotInInstrumentMode, instrumentMode.GetEnumDescription()));
            }
            return this;
        }

        public IAcquisitionValidator CheckCorrectCondenserMode(ITemAcquisitionParameters acquisitionParameters)
        {
            // The TEM/EFTEM interface is tested first, so a parameter object implementing both
            // interfaces gets only the TEM/EFTEM condenser rules.
            var acquisitionParametersTemEftem = acquisitionParameters as IAcquisitionParametersTemEftem;
            if (acquisitionParametersTemEftem != null)
            {
                CheckCorrectCondenserMode(acquisitionParametersTemEftem);
                return this;
            }

            var acquisitionParametersStem = acquisitionParameters as IAcquisitionParametersStem;
            if (acquisitionParametersStem != null)
            {
                CheckCorrectCondenserMode(acquisitionParametersStem);
                return this;
            }
            // Parameter sets of any other type add no error and pass this check.
            return this;
        }

        /// <summary>Checks that selected focus points are valid</summary>
        /// <param name="acquisitionParameters">Parameters for acquisition</param>
        public IAcquisitionValidator CheckCorrectFocusPoints(ITemAcquisitionParameters acquisitionParameters)
        {
            var acquisitionParametersTemEftem = acquisitionParameters as IAcquisitionParametersTemEftem;
            if (acquisitionParametersTemEftem != null)
            {
                CheckCorrectFocusPoints(acquisitionParametersTemEftem);
                return this;
            }

            var acquisitionParametersStem = acquisitionParameters as IAcquisitionParametersStem;
            if (acquisitionParametersStem != null)
            {
                CheckCorrectFocusPoints(acquisitionParametersStem);
                return this;
            }
            return this;
        }

        private void CheckCorrectCondenserMode(IAcquisitionParametersTemEftem acquisitionParameters)
        {
            // An illuminated area requires three-lens mode and an intensity requires two-lens
            // mode, so if both values are set at least one error is always added, whichever mode
            // the microscope is in.
            if (acquisitionParameters.IlluminatedArea.HasValue && microscope.CondenserMode != CondenserMode.ThreeLenses)
            {
                AddError(Properties.Resources.TileAcquisitionJobEngineSteps_ThrowIfInWrongCondenserMode_Enable3CondenserLensesToAcquireTileSet);
            }
            if (acquisitionParameters.Intensity.HasValue && microscope.CondenserMode != CondenserMode.TwoLenses)
            {
                AddError(Properties.Resources.TileAcquisitionJobEngineStepsTemEftem_ThrowIfInWrongCondenserMode_Enable2CondenserLenses);
            }
        }
        private void CheckCorrectCondenserMode(IAcquisitionParametersStem acquisitionParameters)
        {
            // On three-lens hardware, STEM always requires three-lens mode, whatever the
            // parameters hold; the message joins the STEM mode description, a not-supported note
            // and the enable hint with a newline.
            if (microscope.CondenserLensSystem == CondenserLensSystem.ThreeLenses && microscope.CondenserMode != CondenserMode.ThreeLenses)
            {
                AddError(InstrumentMode.Stem.GetEnumDescription() + " " +
                         Properties.Resources.ThrowIfInWrongCondenserMode_TwoLensAcquisitionOnThreeLensSystemNotSupported + "\n" +
                         Properties.Resources.TileAcquisitionJobEngineSteps_ThrowIfInWrongCondenserMode_Enable3CondenserLensesToAcquireTileSet);
            }
            // A convergence angle or range also needs three-lens mode; for example, a three-lens
            // system in two-lens mode with BeamConvergenceAngle set gets two separate errors, one
            // from each rule.
            if (acquisitionParameters.BeamConvergenceAngle.HasValue || acquisitionParameters.BeamConvergenceAngleRange.HasValue)
            {
                if (microscope.CondenserMode != CondenserMode.ThreeLenses)
                {
                    AddError(Properties.Resources.TileAcquisitionJobEngineSteps_ThrowIfInWrongCondenserMode_Enable3CondenserLensesToAcquireTileSet);
                }
            }
        }

        private void CheckCorrectFocusPoints(IAcquisitionParametersTemEftem acquisitionParameters)
        {
            // Focus points are only checked for the interpolated focus method; any other method
            // passes without consulting the calculator.
            if (acquisitionParameters.FocusMethod != FocusMethod.Interpolated)
            {
                return;
            }

            // Any exception from the calculator becomes an error message, so a bad set of focus
            // points does not break the chain of checks.
            try
            {
                interpolatedFocusCalculator.ValidateFocusPoints(acquisitionParameters.FocusPoints);
            }
            catch (System.Exception ex)
            {
                AddError(ex.Message);
            }
        }

        private void CheckCorrectFocusPoints(IAcquisitionParametersStem acquisitionParameters)
        {
            // Same rule as the TEM/EFTEM overload: only interpolated focus is checked.
            if (acquisitionParameters.FocusMethod != FocusMethod.Interpolated)
            {
                return;
            }

            try
            {
                interpolatedFocusCalculator.ValidateFocusPoints(acquisitionParameters.FocusPoints);
            }
            catch (System.Exception ex)
            {
                // The exception message becomes the validation error text shown to the user.
                AddError(ex.Message);
            }
        }
    }
}
