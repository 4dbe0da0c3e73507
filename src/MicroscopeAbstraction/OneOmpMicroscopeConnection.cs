/*
 * Connects to an instrument through a logging factory and exposes logging wrappers of its
 * subsystems, looked up by exact type. The factory itself is registered when the object is
 * constructed. Connect asks the factory to create the instrument, reads it back from the factory
 * and registers one wrapper per subsystem. Unlike the offline connection, Connect does not replace
 * the calibration service.
 */
using System;
using System.Collections.Generic;

using Rendario.Applications.Common.CalibrationsAccess;
using Rendario.Applications.Perseus.Plugin.TEM.Manager.Properties;


namespace Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction
{

    public sealed class OneOmpMicroscopeConnection : IMicroscopeConnection, IGetPart, IDisposable
    {
        private readonly LoggingOneOmpFactory oneOmpFactory = new LoggingOneOmpFactory();

        /// <summary>
        /// Maps each exact runtime type to its part; a later registration of the same type
        /// overwrites the earlier one.
        /// </summary>
        private readonly IDictionary<Type, AbstractionBase> parts = new Dictionary<Type, AbstractionBase>();

        public OneOmpMicroscopeConnection()
        {
            CreatePart(oneOmpFactory);
        }

        public void Connect()
        {
            oneOmpFactory.CreateInstrument();
            // The instrument is read from the factory property after creation, not taken from a
            // return value.
            var instrument = oneOmpFactory.Instrument;
            CreateParts(instrument);
        }

        public void Dispose()
        {
            // Drops every part, the factory included, before disposing the instrument, so later
            // GetPart calls throw.
            parts.Clear();
            oneOmpFactory.DisposeInstrument();
        }

        public T GetPart<T>() where T : AbstractionBase
        {
            AbstractionBase part;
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
            // Scan is registered only for STEM-capable configurations; otherwise requesting
            // LoggingScan throws KeyNotFoundException.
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
        /// Valid only after Connect; before it the instrument wrapper is missing and this throws.
        /// </summary>
        public bool IsRunning => GetPart<LoggingInstrument>().IsRunning;
    }
}
