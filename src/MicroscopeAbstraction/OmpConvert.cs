/*
 * Converts between OMP interface enums and mode types and the application's own magnification,
 * condenser, probe and column modes, and formats instrument objects as text for logging. Most
 * conversions are switch statements that throw on values without a counterpart; a few return
 * Unknown instead, so the failure rule differs from method to method. ToColumnMode builds a STEM
 * ColumnMode from condenser and magnification settings and fills in the objective lens and probe
 * mode through the private ToOptics helper. The generic ToString<T> dispatches on runtime type to
 * the typed overloads and otherwise falls back to the object's own ToString.
 */
using System;
using System.Drawing;

using Rendario.Applications.Common.CalibrationsAccess;
using Rendario.Applications.Common.Omp.Interface;
using Rendario.Applications.Perseus.Plugin.TEM.Manager.Properties;
using Rendario.Imaging;
using Rendario.Types;

using IlluminationMode = Rendario.SharedObjects.IlluminationMode;
using IlluminationProbeSubMode = Rendario.SharedObjects.IlluminationProbeSubMode;
using MagnificationSeries = Rendario.Applications.Common.Omp.Interface.MagnificationSeries;
using OpticalMode = Rendario.Applications.Common.Omp.Interface.OpticalMode;
using OpticalSubMode = Rendario.Applications.Common.Omp.Interface.OpticalSubMode;


namespace Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction
{
    public static class OmpConvert
    {
        /// <summary>
        /// TEM splits on the magnification series: Diffraction maps to Eftem and any other series
        /// maps to Tem. Unrecognized instrument modes return Unknown rather than throwing.
        /// </summary>
        public static InstrumentMode FromOmpToMapsInstrumentMode(
            Common.Omp.Interface.InstrumentMode ompInstrumentMode,
            Common.Omp.Interface.MagnificationSeries ompMagnificationSeries)
        {
            switch (ompInstrumentMode)
            {
                case Common.Omp.Interface.InstrumentMode.InstrumentModeTem:
                    // EFTEM mode is not modelled in OMP: EFTEM mode in Maps is determined by Instrument mode TEM and magnificiation series Diffraction.
                    return ompMagnificationSeries == Common.Omp.Interface.MagnificationSeries.Diffraction ? InstrumentMode.Eftem : InstrumentMode.Tem;
                case Common.Omp.Interface.InstrumentMode.InstrumentModeStem:
                    return InstrumentMode.Stem;
                default:
                    return InstrumentMode.Unknown;
            }
        }

        /// <summary>
        /// Only the two-lens and three-lens values map; anything else throws ArgumentException
        /// naming the parameter.
        /// </summary>
        public static CondenserMode FromOmpToMapsCondenserMode(Common.Omp.Interface.CondenserMode ompCondenserMode)
        {
            switch (ompCondenserMode)
            {
                case Common.Omp.Interface.CondenserMode.ThreeLenses:
                    return CondenserMode.ThreeLenses;
                case Common.Omp.Interface.CondenserMode.TwoLenses:
                    return CondenserMode.TwoLenses;
                default:
                    throw new ArgumentException(string.Format(Resources.OmpConvert_FromOmpToMapsCondenserMode_ValueIsNotValidCondenserMode, ompCondenserMode), nameof(ompCondenserMode));
            }
        }

        /// <summary>
        /// Same shape as the condenser mode conversion, applied to the lens system enum; unmapped
        /// values throw ArgumentException.
        /// </summary>
        public static CondenserLensSystem FromOmpToMapsCondenserLensSystem(Common.Omp.Interface.CondenserLensSystem ompCondenserLensSystem)
        {
            switch (ompCondenserLensSystem)
            {
                case Common.Omp.Interface.CondenserLensSystem.ThreeLenses:
                    return CondenserLensSystem.ThreeLenses;
                case Common.Omp.Interface.CondenserLensSystem.TwoLenses:
                    return CondenserLensSystem.TwoLenses;
                default:
                    throw new ArgumentException(string.Format(Resources.OmpConvert_FromOmpToMapsCondenserLensSystem_ValueIsNotValidCondenserLensSystem, ompCondenserLensSystem), nameof(ompCondenserLensSystem));
            }
        }

        /// <summary>
        /// LM has no sub mode, so opticalSubMode is set to null. Mi, SA and Mh all map to the Mag
        /// optical mode with the matching sub mode. Unknown and any other value throw
        /// NotSupportedException, so the caller receives no out values to use.
        /// </summary>
        public static void ToOmpOpticalMode(
            this MagnificationModeTem temMagMode,
            out OpticalMode opticalMode,
            out OpticalSubMode? opticalSubMode)
        {
            switch (temMagMode)
            {
                case MagnificationModeTem.LM:
                    opticalMode = OpticalMode.OpticalModeLm;
                    opticalSubMode = null;
                    break;
                case MagnificationModeTem.Mi:
                    opticalMode = OpticalMode.OpticalModeMag;
                    opticalSubMode = OpticalSubMode.OpticalSubModeMi;
                    break;
                case MagnificationModeTem.SA:
                    opticalMode = OpticalMode.OpticalModeMag;
                    opticalSubMode = OpticalSubMode.OpticalSubModeSa;
                    break;
                case MagnificationModeTem.Mh:
                    opticalMode = OpticalMode.OpticalModeMag;
                    opticalSubMode = OpticalSubMode.OpticalSubModeMh;
                    break;
                case MagnificationModeTem.Unknown:
                default:
                    throw new NotSupportedException(Resources.OmpConvert_ToOmpOpticalMode_UnsupportedOpticalModeOrSubmode);
            }
        }

        /// <summary>
        /// Reverses the TEM ToOmpOpticalMode but never throws. A missing mode, a mode other than LM
        /// or Mag, a missing sub mode or an unmapped sub mode all yield Unknown. Example:
        /// OpticalModeMag with OpticalSubModeSa gives SA, while OpticalModeMag with a null sub mode
        /// gives Unknown.
        /// </summary>
        public static MagnificationModeTem ToMagnificationModeTem(
            this OpticalMode? opticalMode,
            OpticalSubMode? opticalSubmode)
        {
            if (!opticalMode.HasValue)
            {
                return MagnificationModeTem.Unknown;
            }

            // LM is checked before the sub mode, so any sub mode passed together with LM is
            // ignored.
            if (opticalMode.Value == OpticalMode.OpticalModeLm)
            {
                return MagnificationModeTem.LM;
            }

            if (opticalMode.Value != OpticalMode.OpticalModeMag || !opticalSubmode.HasValue)
            {
                return MagnificationModeTem.Unknown;
            }

            switch (opticalSubmode.Value)
            {
                case OpticalSubMode.OpticalSubModeMh:
                    return MagnificationModeTem.Mh;
                case OpticalSubMode.OpticalSubModeMi:
                    return MagnificationModeTem.Mi;
                case OpticalSubMode.OpticalSubModeSa:
                    return MagnificationModeTem.SA;
                default:
                    return MagnificationModeTem.Unknown;
            }
        }

        /// <summary>
        /// Only LM selects the STEM low-mag optical mode; Microprobe, Nanoprobe and any other value
        /// select STEM Mag. The sub mode is OpticalSubModeStemLm whatever the input.
        /// </summary>
        public static void ToOmpOpticalMode(MagnificationModeStem magnificationModeStem, out OpticalMode opticalMode, out OpticalSubMode opticalSubMode)
        {
            opticalMode = magnificationModeStem == MagnificationModeStem.LM
                              ? OpticalMode.OpticalModeStemLm
                              : OpticalMode.OpticalModeStemMag;
            opticalSubMode = OpticalSubMode.OpticalSubModeStemLm;
        }

        /// <summary>
        /// Accepts both the TEM and the STEM low-mag optical modes as LM. For any other optical
        /// mode the probe mode decides, and a probe mode that is neither micro nor nano throws
        /// InvalidOperationException.
        /// </summary>
        public static MagnificationModeStem ToMagnificationModeStem(OpticalMode opticalMode, Rendario.SharedObjects.ProbeMode probeMode)
        {
            if (opticalMode == OpticalMode.OpticalModeLm || opticalMode == OpticalMode.OpticalModeStemLm)
            {
                return MagnificationModeStem.LM;
            }

            if (probeMode == Rendario.SharedObjects.ProbeMode.tsm_ProbeMode_micro)
            {
                return MagnificationModeStem.Microprobe;
            }
            if (probeMode == Rendario.SharedObjects.ProbeMode.tsm_ProbeMode_nano)
            {
                return MagnificationModeStem.Nanoprobe;
            }

            throw new InvalidOperationException(string.Format(Resources.OmpConvert_ToMagnificationModeStem_UnkownOpticalOrProbeModeForSTEM, opticalMode, probeMode));
        }

        /// <summary>
        /// Normal crossover maps to Normal and expanded crossover maps to Large; Unknown and any
        /// other value throw ArgumentException.
        /// </summary>
        public static BeamConvergenceAngleRange ToBeamConvergenceAngleRange(C2CrossoverMode c2CrossoverMode)
        {
            switch (c2CrossoverMode)
            {
                case C2CrossoverMode.C2CrossoverNormal:
                    return BeamConvergenceAngleRange.Normal;
                case C2CrossoverMode.C2CrossoverExpanded:
                    return BeamConvergenceAngleRange.Large;
                case C2CrossoverMode.C2CrossoverUnknown:
                default:
                    throw new ArgumentException(string.Format(Resources.OmpConvert_ToBeamConvergenceAngleRange_IlluminationC2CrossoverIsUnknown, c2CrossoverMode));
            }
        }

        /// <summary>
        /// Only Nanoprobe maps to nano; LM and Microprobe both map to micro.
        /// </summary>
        public static Rendario.SharedObjects.ProbeMode ToProbeMode(MagnificationModeStem source)
        {
            return source == MagnificationModeStem.Nanoprobe ? Rendario.SharedObjects.ProbeMode.tsm_ProbeMode_nano : Rendario.SharedObjects.ProbeMode.tsm_ProbeMode_micro;
        }

        /// <summary>
        /// The result is always marked calibrated. Its mode comes from the non-throwing TEM
        /// conversion, so an unmapped optical mode produces a MagnificationTem with Unknown mode
        /// rather than an exception.
        /// </summary>
        public static MagnificationTem CopyFrom(CalibratedMagnification calibrationsMagnification)
        {
            return new MagnificationTem(
                calibrationsMagnification.Index,
                calibrationsMagnification.NominalValue,
                ToMagnificationModeTem(calibrationsMagnification.OpticalMode, calibrationsMagnification.OpticalSubMode))
            {
                IsCalibrated = true
            };
        }

        /// <summary>
        /// Starts from a STEM column mode in imaging projection with no illumination mode or probe
        /// sub mode and EFTEM off, then sets the illumination from the condenser sub mode.
        /// </summary>
        public static Common.Omp.Interface.ColumnMode ToColumnMode(CondenserSubMode condenserMode, MagnificationModeStem magnificationModeStem, BeamConvergenceAngleRange? beamConvergenceAngleRange = null)
        {
            var mode = new Common.Omp.Interface.ColumnMode
                           {
                               ColumnOperatingMode = Rendario.SharedObjects.ColumnOperatingMode.tsm_ColumnOperatingMode_stem,
                               IlluminationMode = null,
                               IlluminationProbeSubMode = null,
                               ProjectorMode = Rendario.SharedObjects.ProjectorMode.tsm_ProjectorMode_im,
                               Eftem = false
                           };

            // A condenser sub mode not listed here leaves IlluminationMode null and does not
            // throw.
            switch (condenserMode)
            {
                // Only the convergent probe case uses the angle range; when none is given, the
                // probe sub mode stays null.
                case CondenserSubMode.ConvergentProbe:
                    mode.IlluminationMode = IlluminationMode.tsm_IlluminationMode_probe;
                    if (beamConvergenceAngleRange != null)
                    {
                        mode.IlluminationProbeSubMode = ToIlluminationProbeSubMode((BeamConvergenceAngleRange)beamConvergenceAngleRange);
                    }

                    break;
                case CondenserSubMode.HollowCone:
                    mode.IlluminationMode = IlluminationMode.tsm_IlluminationMode_parallel;
                    break;
                case CondenserSubMode.SpotScanning:
                    mode.IlluminationMode = IlluminationMode.tsm_IlluminationMode_spotScanPlus;
                    break;
            }

            // Sets the objective lens and probe mode on the same object, and throws for an unknown
            // STEM mode, so a half-built mode is never returned. Example: Nanoprobe with
            // SpotScanning yields the stem objective lens mode, nano probe and spotScanPlus
            // illumination.
            ToOptics(magnificationModeStem, mode);

            return mode;
        }

        /// <summary>
        /// Copies the six shared fields; the Eftem flag has no counterpart in the legacy Optics and
        /// is dropped.
        /// </summary>
        public static Rendario.SharedObjects.Optics ConvertColumnModeToLegacyOptics(Common.Omp.Interface.ColumnMode columnMode)
        {
            return new Rendario.SharedObjects.Optics
                       {
                           ColumnOperatingMode = columnMode.ColumnOperatingMode,
                           ObjectiveLensMode = columnMode.ObjectiveLensMode,
                           ProjectorMode = columnMode.ProjectorMode,
                           ProbeMode = columnMode.ProbeMode,
                           IlluminationMode = columnMode.IlluminationMode,
                           IlluminationProbeSubMode = columnMode.IlluminationProbeSubMode
                       };
        }

        /// <summary>
        /// Normal maps to normal and Large maps to expand; any other value throws
        /// ArgumentException.
        /// </summary>
        private static IlluminationProbeSubMode ToIlluminationProbeSubMode(BeamConvergenceAngleRange beamConvergenceAngleRange)
        {
            switch (beamConvergenceAngleRange)
            {
                case BeamConvergenceAngleRange.Normal:
                    return IlluminationProbeSubMode.tsm_IlluminationProbeSubMode_normal;
                case BeamConvergenceAngleRange.Large:
                    return IlluminationProbeSubMode.tsm_IlluminationProbeSubMode_expand;
                default:
                    throw new ArgumentException(string.Format(Resources.OmpConvert_ToIlluminationProbeSubMode_UnknownBeamConvergenceAngle, beamConvergenceAngleRange));
            }
        }

        /// <summary>
        /// LM uses the low-mag objective lens mode and clears the probe mode. Microprobe and
        /// Nanoprobe both use the STEM objective lens mode with the matching probe mode.
        /// </summary>
        private static void ToOptics(MagnificationModeStem magnificationModeStem, Common.Omp.Interface.ColumnMode mode)
        {
            switch (magnificationModeStem)
            {
                case MagnificationModeStem.LM:
                    mode.ObjectiveLensMode = Rendario.SharedObjects.ObjectiveLensMode.tsm_ObjectiveLensMode_lowmag;
                    mode.ProbeMode = null;
                    return;
                case MagnificationModeStem.Microprobe:
                    mode.ObjectiveLensMode = Rendario.SharedObjects.ObjectiveLensMode.tsm_ObjectiveLensMode_stem;
                    mode.ProbeMode = Rendario.SharedObjects.ProbeMode.tsm_ProbeMode_micro;
                    return;
                case MagnificationModeStem.Nanoprobe:
                    mode.ObjectiveLensMode = Rendario.SharedObjects.ObjectiveLensMode.tsm_ObjectiveLensMode_stem;
                    mode.ProbeMode = Rendario.SharedObjects.ProbeMode.tsm_ProbeMode_nano;
                    return;
                default:
                    throw new InvalidOperationException(string.Format(Resources.OmpConvert_ToOptics_UnknownStemMode, magnificationModeStem));
            }
        }

        /// <summary>
        /// Type checks run in a fixed order and the first match wins, so an object implementing
        /// several of these types is formatted by the earliest one listed. A null argument returns
        /// a fixed marker text instead of throwing.
        /// </summary>
        public static string ToString<T>(T obj)
        {
            if (obj == null)
            {
                return "<null>";
            }

            var detector = obj as ICameraDetector;
            if (detector != null)
            {
                return ToString(detector);
            }

            var cameraSetting = obj as ICameraSetting;
            if (cameraSetting != null)
            {
                return ToString(cameraSetting);
            }

            var cameraAcqParams = obj as ICameraAcqParams;
            if (cameraAcqParams != null)
            {
                return ToString(cameraAcqParams);
            }

            var scanningDetector = obj as IScanningDetector;
            if (scanningDetector != null)
            {
                return ToString(scanningDetector);
            }

            var rawImageResult = obj as RawImageResult;
            if (rawImageResult != null)
            {
                return ToString(rawImageResult);
            }

            var rawImage = obj as RawImage;
            if (rawImage != null)
            {
                return ToString(rawImage);
            }

            var optics = obj as Rendario.SharedObjects.Optics;
            if (optics != null)
            {
                return ToString(optics);
            }

            var cm = obj as Common.Omp.Interface.ColumnMode;
            if (cm != null)
            {
                return ToString(cm);
            }

            var mic = obj as MicroscopeImagingContext;
            if (mic != null)
            {
                return ToString(mic);
            }

            var mag = obj as CalibratedMagnification;
            if (mag != null)
            {
                return ToString(mag);
            }

            // Reached for any type without a dedicated formatter.
            return obj.ToString();
        }

        public static string ToString(ICameraDetector cameraDetector)
        {
            // Doubled braces in the format string produce literal braces around the four fields.
            return string.Format("{{{0}, {1}, {2}, {3}}}",
                                 cameraDetector.Name,
                                 cameraDetector.Id,
                                 cameraDetector.Type,
                                 cameraDetector.Location);
        }

        public static string ToString(ICameraSetting cameraSetting)
        {
            return "{" + ToString(cameraSetting.Detector) + ", " + ToString(cameraSetting.AcqParams) + "}";
        }

        public static string ToString(ICameraAcqParams cameraAcqParams)
        {
            // The readout and exposure members are formatted through the ToString overloads; the
            // braces are added below, together with any Ceta or counting extras.
            string s = string.Format("{0}, {1}, {2}, {3}, {4}",
                                     ToString(cameraAcqParams.Readout.Binning),
                                     ToString(cameraAcqParams.Readout.Area),
                                     ToString(cameraAcqParams.Readout.MaxArea),
                                     ToString(cameraAcqParams.Exposure.ExposureMode),
                                     ToString(cameraAcqParams.Exposure.ExposureTime));

            // Ceta parameters are checked before counting parameters, so an object that is both
            // gets only the Ceta fields appended.
            var cetaAcqParams = cameraAcqParams as ICetaAcqParams;
            if (cetaAcqParams != null)
            {
                return string.Format("{{{0}, {1}, {2}, {3}, {4}}}",
                                     s,
                                     cetaAcqParams.FramesSummed,
                                     cetaAcqParams.MaxFramesSummed,
                                     cetaAcqParams.MinFramesSummed,
                                     cetaAcqParams.NoiseReduction);
            }

            var countingParams = cameraAcqParams as ICountingParams;
            if (countingParams != null)
            {
                // Appends the alignment and electron-counting flags after the common fields.
                return string.Format("{{{0}, {1}, {2}}}", s, countingParams.AlignIntegratedImage, countingParams.ElectronCounting);
            }

            return "{" + s + "}";
        }

        public static string ToString(IScanningDetector scanningDetector)
        {
            // A scanning detector is shown by name only, without braces.
            return scanningDetector.Name;
        }

        public static string ToString(RawImage rawImage)
        {
            // Shows the descriptor's bit depth and encoding followed by the image size.
            return string.Format("{{{0}, {1}, {2}}}", rawImage.Descriptor.Bits, rawImage.Descriptor.Encoding, rawImage.Size);
        }

        public static string ToString(RawImageResult rawImageResult)
        {
            // Formats only the contained raw image; no other member of the result is shown.
            return ToString(rawImageResult.RawImage);
        }

        public static string ToString(CalibratedMagnification mag)
        {
            // The index appears in square brackets, followed by optical mode, sub mode and nominal
            // value.
            return string.Format("{{[{0}], {1}, {2}, {3}}}", mag.Index, mag.OpticalMode, mag.OpticalSubMode, mag.NominalValue);
        }

        public static string ToString(Rendario.SharedObjects.Optics optics)
        {
            // Unset nullable modes print as empty text, and the result ends with a trailing comma
            // and space.
            return "ColumnOperatingMode: " + optics.ColumnOperatingMode + ", " +
                   "ObjectiveLensMode: " + optics.ObjectiveLensMode + ", " +
                   "ProbeMode: " + (optics.ProbeMode == null ? string.Empty : optics.ProbeMode.Value.ToString()) + ", " +
                   "IlluminationMode: " + (optics.IlluminationMode == null ? string.Empty : optics.IlluminationMode.Value.ToString()) + ", " +
                   "IlluminationProbeSubMode: " + (optics.IlluminationProbeSubMode == null ? string.Empty : optics.IlluminationProbeSubMode.Value.ToString()) + ", " +
                   "ProjectorMode: " + optics.ProjectorMode + ", ";
        }

        public static string ToString(Common.Omp.Interface.ColumnMode cm)
        {
            // Same layout as the legacy Optics form, with the Eftem flag added.
            return "ColumnOperatingMode: " + cm.ColumnOperatingMode + ", " +
                   "ObjectiveLensMode: " + cm.ObjectiveLensMode + ", " +
                   "ProbeMode: " + (cm.ProbeMode == null ? string.Empty : cm.ProbeMode.Value.ToString()) + ", " +
                   "IlluminationMode: " + (cm.IlluminationMode == null ? string.Empty : cm.IlluminationMode.Value.ToString()) + ", " +
                   "IlluminationProbeSubMode: " + (cm.IlluminationProbeSubMode == null ? string.Empty : cm.IlluminationProbeSubMode.Value.ToString()) + ", " +
                   "ProjectorMode: " + cm.ProjectorMode + ", " +
                   "Eftem: " + cm.Eftem + ", ";
        }

        public static string ToString(MicroscopeImagingContext context)
        {
            // Joins name-value pairs with commas; unlike the other formatters, the result has no
            // braces and no trailing separator.
            return string.Join(", ", new[]
                                         {
                                             $"InstrumentMode: {context.InstrumentMode}",
                                             $"LensSeries: {context.LensSeries}",
                                             $"Lorentzmode: {context.LorentzMode}",
                                             $"OpticalMode: {context.OpticalMode}",
                                             $"OpticalSubMode: {context.OpticalSubMode}",
                                             $"ProbeMode: {context.ProbeMode}",
                                             $"ProjectorMode: {context.ProjectorMode}",
                                             $"C2ApertureSize: {context.C2ApertureSize}",
                                             "CameraName: " + context.CameraName,
                                             $"CameraLengthIndex: {context.CameraLengthIndex}",
                                             $"GunLensIndex: {context.GunLensIndex}",
                                             $"HighTension: {context.HighTension}",
                                             $"MagnificationIndex: {context.MagnificationIndex}",
                                             $"SpotSizeIndex: {context.SpotSizeIndex}"
                                         });
        }
    }
}
