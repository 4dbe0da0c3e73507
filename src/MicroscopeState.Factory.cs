/*
 * Takes a snapshot of the instrument's high-level state from logging wrappers over the instrument,
 * illumination, projection, acquisition and column. Get first reads the instrument mode, condenser
 * mode, optical mode and magnification series, then converts them with OmpConvert. It then
 * dispatches to GetTem for TEM or EFTEM, or to GetStem for STEM. Each of those methods reads
 * further values and builds a MicroscopeStateTem or MicroscopeStateStem. Logging on each wrapper
 * is suspended only around its reads.
 */
using Rendario.Applications.Common.Omp.Interface;
using Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction;
using Rendario.Applications.Perseus.Plugin.TEM.Manager.Properties;
using Rendario.SharedObjects;
using Maps.LoggingService;
using System;
using System.Drawing;
using InstrumentMode = Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction.InstrumentMode;
using CondenserMode = Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction.CondenserMode;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    /// <summary>
    /// Reads the high-level state of the instrument.
    /// </summary>
    internal class MicroscopeStateFactory
    {
        /// <summary>
        /// The wrappers are supplied by the caller and kept only for reading; the factory holds no
        /// other state.
        /// </summary>
        private readonly LoggingInstrument instrument;
        private readonly LoggingIllumination illumination;
        private readonly LoggingProjection projection;
        private readonly LoggingAcquisition acquisition;
        private readonly LoggingColumn column;

        public MicroscopeStateFactory(LoggingInstrument instrument,
            LoggingIllumination illumination,
            LoggingProjection projection,
            LoggingAcquisition acquisition,
            LoggingColumn column)
        {
            this.instrument = instrument;
            this.illumination = illumination;
            this.projection = projection;
            this.acquisition = acquisition;
            this.column = column;
        }

        public MicroscopeState Get()
        {
            Common.Omp.Interface.InstrumentMode ompInstrumentMode;
            // Each read sits in a using block, so the object returned by SuspendLogging is
            // disposed when the block ends, even if a read throws.
            using (instrument.SuspendLogging())
            {
                ompInstrumentMode = instrument.Mode;
            }

            Common.Omp.Interface.CondenserMode condenserMode;
            using (illumination.SuspendLogging())
            {
                condenserMode = illumination.CondenserMode;
            }

            Common.Omp.Interface.OpticalMode opticalMode;
            Common.Omp.Interface.MagnificationSeries magnificationSeries;
            using (projection.SuspendLogging())
            {
                opticalMode = projection.OpticalMode;
                // The magnification series is read here because the conversion below derives the
                // instrument mode from it together with the OMP instrument mode.
                magnificationSeries = projection.MagnificationSeries;
            }

            var instrumentMode = OmpConvert.FromOmpToMapsInstrumentMode(ompInstrumentMode, magnificationSeries);
            var mapsCondenserMode = OmpConvert.FromOmpToMapsCondenserMode(condenserMode);
            // An unexpected instrument mode throws InvalidOperationException with the mode in the
            // message. By contrast, failures inside GetTem and GetStem are swallowed and come back
            // as null.
            switch (instrumentMode)
            {
                case InstrumentMode.Tem:
                case InstrumentMode.Eftem:
                    return GetTem(instrumentMode, mapsCondenserMode, opticalMode);
                case InstrumentMode.Stem:
                    return GetStem(instrumentMode, mapsCondenserMode, opticalMode);
                default:
                    throw new InvalidOperationException(string.Format(Resources.MicroscopeStateFactory_Get_InvalidInstrumentMode, instrumentMode));
            }
        }

        /// <summary>
        /// Reads the projection shifts, sub-mode, magnification and index, plus the current camera,
        /// and combines the optical mode with the sub-mode into a MagnificationModeTem.
        /// </summary>
        private MicroscopeState GetTem(InstrumentMode instrumentMode, CondenserMode condenserMode, Common.Omp.Interface.OpticalMode opticalMode)
        {
            try
            {
                SizeF imageBeamShift;
                SizeF imageShift;
                Common.Omp.Interface.OpticalSubMode opticalSubMode;
                double magnification;
                uint magnificationIndex;
                using (projection.SuspendLogging())
                {
                    imageBeamShift = projection.ImageBeamShift;
                    imageShift = projection.ImageShift;
                    opticalSubMode = projection.OpticalSubMode;
                    magnification = projection.Magnification;
                    magnificationIndex = projection.MagnificationIndex;
                }

                Common.Omp.Interface.ICameraDetector camera;
                using (acquisition.SuspendLogging())
                {
                    camera = acquisition.CurrentCamera;
                }

                return new MicroscopeStateTem(instrumentMode, condenserMode, imageBeamShift,
                    imageShift, camera.Name, OmpConvert.ToMagnificationModeTem(opticalMode, opticalSubMode),
                    magnification, (int)magnificationIndex);
            }
            catch (Exception ex)
            {
                // Any exception, including one raised by a null current camera when its Name is
                // read, is logged as a warning and becomes a null result. Callers of Get must
                // therefore handle null.
                Log.Warning(this, Resources.MicroscopeStateFactory_SwitchingTemStemModeToolNotReadyYet, ex);
                return null;
            }
        }

        /// <summary>
        /// Reads the beam shift and probe mode from illumination and the scan field of view and
        /// rotation from the column. The probe mode together with the optical mode gives the
        /// MagnificationModeStem.
        /// </summary>
        private MicroscopeState GetStem(InstrumentMode instrumentMode, CondenserMode condenserMode, Common.Omp.Interface.OpticalMode opticalMode)
        {
            try
            {
                SizeF beamShift;
                Common.Types.Vector fullScanFieldOfView;
                ProbeMode probeMode;
                using (illumination.SuspendLogging())
                {
                    beamShift = illumination.BeamShift;
                    probeMode = illumination.ProbeMode;
                }

                double scanRotation;
                using (column.SuspendLogging())
                {
                    fullScanFieldOfView = column.FullScanFieldOfViewAsVector;
                    scanRotation = column.ScanRotation;
                }

                return new MicroscopeStateStem(instrumentMode, condenserMode, beamShift,
                    fullScanFieldOfView, OmpConvert.ToMagnificationModeStem(opticalMode, probeMode), scanRotation);
            }
            catch (Exception ex)
            {
                // As in GetTem, any failure is logged as a warning and null is returned instead of
                // throwing.
                Log.Warning(this, Resources.MicroscopeStateFactory_SwitchingTemStemModeToolNotReadyYet, ex);
                return null;
            }
        }
    }
}
