/*
 * Offline microscope connection that wraps an offline instrument in logging parts and hands those
 * parts out by type. The factory is registered as a part when the object is constructed. Connect
 * creates and installs an instrument, switches the calibration service to offline calibrations and
 * registers one wrapper per instrument subsystem. Because GetPart looks parts up by their exact
 * runtime type, Connect must run before any part other than the factory can be requested.
 */
using System;
using System.Collections.Generic;

using Rendario.Applications.Common.CalibrationsAccess;
using Rendario.Applications.Common.CalibrationsAccess.Offline;
using Rendario.Applications.Perseus.Plugin.TEM.Manager.Properties;


namespace Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction
{

    public sealed class OfflineMicroscopeConnection : IMicroscopeConnection, IGetPart, IDisposable
    {
        private readonly LoggingOfflineOmpFactory offlineOmpFactory = new LoggingOfflineOmpFactory();

        /// <summary>
        /// Keyed by each part's runtime type; registering a second part of the same type replaces
        /// the first.
        /// </summary>
        private readonly IDictionary<Type, AbstractionBase> parts = new Dictionary<Type, AbstractionBase>();

        public OfflineMicroscopeConnection()
        {
            CreatePart(offlineOmpFactory);
        }

        public void Connect()
        {
            var instrument = offlineOmpFactory.CreateInstrument();
            offlineOmpFactory.SetInstrument(instrument);
            // Installed through a static setter before CreateParts builds the calibration wrapper
            // at its end.
            CalibrationService.SetCalibrationService(new OfflineCalibrations());
            CreateParts(instrument);
        }

        public void Dispose()
        {
            // Removes every part, the factory included, before disposing the instrument, so any
            // GetPart call afterwards throws.
            parts.Clear();
            offlineOmpFactory.DisposeInstrument();
        }

        public T GetPart<T>() where T : AbstractionBase
        {
            AbstractionBase part;
            // The lookup uses typeof(T) exactly, so requesting a base class or interface of a
            // registered part fails.
            if (parts.TryGetValue(typeof(T), out part))
            {
                return (T)part;
            }

            throw new KeyNotFoundException(string.Format(Resources.OneOmpMicroscopeConnection_GetPart_NoPartOfTypeAvailable, typeof(T)));
        }

        private void CreateParts(Common.Omp.Interface.IInstrument instrument)
        {
            CreatePart(new LoggingInstrument(instrument));
            CreatePart(new LoggingAcquisition(instrument.Acquisition));
            CreatePart(new LoggingColumn(instrument.Column));
            CreatePart(new LoggingOptics(instrument.Column.Optics));
            CreatePart(new LoggingIllumination(instrument.Column.Optics.Illumination));
            CreatePart(new LoggingProjection(instrument.Column.Optics.Projection));
            CreatePart(new LoggingSource(instrument.Column.Source));
            CreatePart(new LoggingStage(instrument.Column.Stage));
            CreatePart(new LoggingConfiguration(instrument.Configuration));
            CreatePart(new LoggingDetectors(instrument.Detectors));
            CreatePart(new LoggingOmpConfiguration(instrument.OmpConfiguration));
            // The scan wrapper exists only when the configuration reports STEM, so otherwise
            // GetPart<LoggingScan> throws KeyNotFoundException.
            if (instrument.Configuration.StemAvailable)
            {
                CreatePart(new LoggingScan(instrument.Scan));
            }

            CreatePart(new LoggingScreen(instrument.Screen));
            CreatePart(new LoggingVacuum(instrument.Vacuum));
            CreatePart(new LoggingConversions());
            CreatePart(new LoggingCalibrations(new CalibrationService()));
        }

        private void CreatePart(AbstractionBase part)
        {
            parts[part.GetType()] = part;
        }

        /// <summary>
        /// Throws KeyNotFoundException before Connect, because the instrument wrapper is registered
        /// only there.
        /// </summary>
        public bool IsRunning => GetPart<LoggingInstrument>().IsRunning;
    }
}
