/*
 * Presents the label, color and calibration state of the field of view for the microscope's
 * current instrument mode. Every property reads the mode live from the microscope and checks
 * whether that mode is supported. It then asks the matching acquisition object (EFTEM, TEM or
 * STEM) whether the current field-of-view context is calibrated. Label and LabelColor both depend
 * on State, and LabelColor also reuses Label to look up a per-camera color. An unknown mode makes
 * all three throw InvalidOperationException.
 */
using System;
using System.Drawing;
using Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction;
using Rendario.Applications.Perseus.Plugin.TEM.Manager.Properties;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Services;
using InstrumentMode = Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction.InstrumentMode;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    /// <summary>
    /// Defines the abstract detector that is currently selected.
    /// </summary>
    internal class FovViewModel
    {
        /// <summary>
        /// Set once in the constructor; the microscope is queried on every property read, so
        /// results follow its current mode.
        /// </summary>
        private IMicroscope Microscope { get; }
        private IAcquisitionTemEftem AcquisitionEftem { get; }
        private IAcquisitionStem AcquisitionStem { get; }
        /// <summary>
        /// TEM and EFTEM share one interface but are passed as separate instances, and each mode
        /// uses only its own.
        /// </summary>
        private IAcquisitionTemEftem AcquisitionTem { get; }

        public FovViewModel(IMicroscope microscope, IAcquisitionTemEftem acquisitionEftem, IAcquisitionStem acquisitionStem, IAcquisitionTemEftem acquisitionTem)
        {
            Microscope = microscope;
            AcquisitionEftem = acquisitionEftem;
            AcquisitionStem = acquisitionStem;
            AcquisitionTem = acquisitionTem;
        }

        public string Label
        {
            get
            {
                // The label stays empty when the current mode is not supported; no uncalibrated
                // suffix is added then.
                var label = string.Empty;

                InstrumentMode instrumentMode = Microscope.InstrumentMode;
                if (Microscope.IsModeSupported(instrumentMode))
                {
                    switch (instrumentMode)
                    {
                        case InstrumentMode.Eftem:
                            label = AcquisitionEftem.CurrentCamera;
                            break;
                        case InstrumentMode.Tem:
                            label = AcquisitionTem.CurrentCamera;
                            break;
                        case InstrumentMode.Stem:
                            // A STEM camera is a special case. The Instrument Mode is directly used
                            // in STEM mode.
                            label = InstrumentMode.Stem.ToString().ToUpper();
                            break;
                        default:
                            throw new InvalidOperationException(string.Format(
                                Resources.Fov_UnknownInstrumentMode, instrumentMode));
                    }

                    // State reads the instrument mode and the calibration again; only Uncalibrated
                    // adds the suffix, and Calibrated or NotUsed leave the label as is.
                    if (State == FovState.Uncalibrated)
                    {
                        label += Resources.FovViewModel_Label_Uncalibrated;
                    }
                }

                return label;
            }
        }

        public Color LabelColor
        {
            get
            {
                // The invalid color covers an unsupported mode as well as the Uncalibrated and
                // NotUsed states.
                if (!Microscope.IsModeSupported(Microscope.InstrumentMode) || State != FovState.Calibrated)
                {
                    return DetectorAttributes.ColorInvalid;
                }

                switch (Microscope.InstrumentMode)
                {
                    case MicroscopeAbstraction.InstrumentMode.Eftem:
                    case MicroscopeAbstraction.InstrumentMode.Tem:
                        var detector = new DetectorAttributes();
                        // State is Calibrated here, so Label has no uncalibrated suffix and the
                        // color lookup gets the plain camera name.
                        return detector.GetRelatedFovRectColor(Label);
                    case MicroscopeAbstraction.InstrumentMode.Stem:
                        return DetectorAttributes.ColorStemDetector;
                    default:
                        throw new InvalidOperationException(string.Format(
                            Resources.Fov_UnknownInstrumentMode, Microscope.InstrumentMode));
                }
            }
        }

        public FovState State
        {
            get
            {
                // Each known mode follows the same pattern: if supported, fetch that acquisition's
                // current field-of-view context and report whether it is calibrated; if not
                // supported, report NotUsed.
                switch (Microscope.InstrumentMode)
                {
                    case MicroscopeAbstraction.InstrumentMode.Eftem:
                        if (Microscope.IsModeSupported(MicroscopeAbstraction.InstrumentMode.Eftem))
                        {

                            var fovContextEftem = AcquisitionEftem.GetCurrentFovContext();
                            if (!AcquisitionEftem.IsScanFieldOfViewCalibrated(fovContextEftem))
                            {
                                return FovState.Uncalibrated;
                            }
                            return FovState.Calibrated;
                        }
                        else
                        {
                            // Label and LabelColor check support before reading State, so NotUsed
                            // only reaches callers that read State directly.
                            return FovState.NotUsed;
                        }

                    case MicroscopeAbstraction.InstrumentMode.Stem:
                        if (Microscope.IsModeSupported(MicroscopeAbstraction.InstrumentMode.Stem))
                        {
                            var fovContextStem = AcquisitionStem.GetCurrentFovContext();
                            if (!AcquisitionStem.IsScanFieldOfViewCalibrated(fovContextStem))
                            {
                                return FovState.Uncalibrated;
                            }
                            return FovState.Calibrated;
                        }
                        else
                        {
                            return FovState.NotUsed;
                        }

                    case MicroscopeAbstraction.InstrumentMode.Tem:
                        if (Microscope.IsModeSupported(MicroscopeAbstraction.InstrumentMode.Tem))
                        {
                            var fovContextTem = AcquisitionTem.GetCurrentFovContext();
                            if (!AcquisitionTem.IsScanFieldOfViewCalibrated(fovContextTem))
                            {
                                return FovState.Uncalibrated;
                            }
                            return FovState.Calibrated;
                        }
                        else
                        {
                            return FovState.NotUsed;
                        }

                    default:
                        throw new InvalidOperationException(string.Format(
                            Resources.Fov_UnknownInstrumentMode, Microscope.InstrumentMode));
                }
            }
        }
    }
}
