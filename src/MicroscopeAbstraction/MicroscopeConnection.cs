/*
 * Owns a connection to the instrument and a registry of wrapper parts keyed by their concrete
 * type. The constructor registers only the Omp factory wrapper. Connect then sets the Omp assembly
 * name, reads the instrument and wraps each of its subsystems, after which callers fetch the
 * wrappers with GetPart. Dispose clears the registry and releases the instrument through the
 * factory.
 */
namespace Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction
{
    using System;
    using System.Collections.Generic;

    using Rendario.Applications.Common.Omp.Interface;

    public sealed class MicroscopeConnection : IGetPart, IDisposable
    {
        private readonly LoggingOmpFactory ompFactory = new LoggingOmpFactory();
        /// <summary>
        /// Keys are each part's runtime type, so GetPart must ask for that exact type; a base type
        /// finds nothing.
        /// </summary>
        private readonly IDictionary<Type, AbstractionBase> parts = new Dictionary<Type, AbstractionBase>();

        public MicroscopeConnection()
        {
            this.CreatePart(this.ompFactory);
        }

        public void Connect(string ompAssemblyName)
        {
            // Assigned before Instrument is read, so that read sees the new assembly name.
            this.ompFactory.OmpAssemblyName = ompAssemblyName;
            var instrument = this.ompFactory.Instrument;

            this.CreateParts(instrument);
        }

        public void Dispose()
        {
            // This also removes the factory entry. After Dispose every GetPart, IsRunning
            // included, throws; a later Connect re-registers the instrument parts but not
            // LoggingOmpFactory.
            this.parts.Clear();
            this.ompFactory.DisposeInstrument();
            this.ompFactory.SetInstrument(null);
            this.ompFactory.OmpAssemblyName = null;
        }

        public T GetPart<T>() where T : AbstractionBase
        {
            AbstractionBase part;
            if (this.parts.TryGetValue(typeof(T), out part))
            {
                return (T)part;
            }

            throw new KeyNotFoundException( $"There is no part of type {typeof(T)} available.");
        }

        private void CreateParts(IInstrument instrument)
        {
            this.CreatePart(new LoggingInstrument(instrument));
            this.CreatePart(new LoggingAcquisition(instrument.Acquisition));
            this.CreatePart(new LoggingColumn(instrument.Column));
            this.CreatePart(new LoggingOptics(instrument.Column.Optics));
            this.CreatePart(new LoggingIllumination(instrument.Column.Optics.Illumination));
            this.CreatePart(new LoggingProjection(instrument.Column.Optics.Projection));
            this.CreatePart(new LoggingSource(instrument.Column.Source));
            this.CreatePart(new LoggingStage(instrument.Column.Stage));
            this.CreatePart(new LoggingConfiguration(instrument.Configuration));
            this.CreatePart(new LoggingDetectors(instrument.Detectors));
            this.CreatePart(new LoggingOmpConfiguration(instrument.OmpConfiguration));
            this.CreatePart(new LoggingScan(instrument.Scan));
            this.CreatePart(new LoggingScreen(instrument.Screen));
            this.CreatePart(new LoggingVacuum(instrument.Vacuum));
            this.CreatePart(new LoggingConversions());
            this.CreatePart(new LoggingCalibrations());
        }

        private void CreatePart(AbstractionBase part)
        {
            // The indexer overwrites any existing entry, so a repeated Connect replaces each
            // instrument part instead of throwing on duplicates.
            this.parts[part.GetType()] = part;
        }

        /// <summary>
        /// Throws KeyNotFoundException before Connect, since only CreateParts registers
        /// LoggingInstrument.
        /// </summary>
        public bool IsRunning => this.GetPart<LoggingInstrument>().IsRunning;
    }
}
