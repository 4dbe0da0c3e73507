using Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction;
using System.Collections.Generic;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    /// <summary>
    /// Read-only view of the connected instrument: the available modes, the current mode, the
    /// condenser mode and the C2 apertures. When IsConnected is false these values do not describe
    /// a live microscope.
    /// </summary>
    public interface IInstrumentConfigurationModel
    {
        /// <summary>
        /// Gets the current condenser mode
        /// </summary>
        CondenserMode CondenserMode { get; }

        /// <summary>
        /// Gets a value indicating whether a connection to a microscope is established.
        /// </summary>
        bool IsConnected { get; }

        /// <summary>
        /// Gets a value indicating whether the Eftem mode is available.
        /// </summary>
        bool IsEftemModeAvailable { get; }

        /// <summary>
        /// Gets a value indicating whether the Stem mode is available.
        /// </summary>
        bool IsStemModeAvailable { get; }

        /// <summary>
        /// Gets a value indicating whether the Tem mode is available.
        /// </summary>
        bool IsTemModeAvailable { get; }

        /// <summary>
        /// Gets the current instrument mode.
        /// </summary>
        InstrumentMode InstrumentMode { get; }

        /// <summary>
        /// Gets a value indicating whether a given instrument mode is available.
        /// </summary>
        /// <param name="mode"></param>
        bool IsInstrumentModeAvailable(InstrumentMode mode);
        
        /// <summary>
        /// Provides the list of C2 apertures
        /// </summary>
        IList<IAperture> C2Apertures { get; }
    }
}
