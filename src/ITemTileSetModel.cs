using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Plugin.TEM.Manager.AutoFunctions;
using Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction;
using System;
using System.Collections.Generic;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    /// <summary>
    /// Model shared by the mode-specific tile set editors. Nullable members are null when the
    /// microscope has not reported a value. ReadFromMicroscopeState and WriteToMicroscopeState move
    /// all values between the model and the microscope in one call.
    /// </summary>
    public interface ITemTileSetModel
    {
        /// <summary>
        /// Gets like instrument mode
        /// </summary>
        InstrumentMode InstrumentMode { get; }

        /// <summary>
        /// Initializes the layer
        /// </summary>
        void InitLayer();

        /// <summary>
        /// Gets the total stage travel in meters
        /// </summary>
        Length TotalVfw { get; }

        /// <summary>
        /// Gets the pixel size in meters
        /// </summary>
        double PixelSize { get; }

        /// <summary>
        /// Gets the current condenser mode
        /// </summary>
        CondenserMode? CondenserMode { get; }

        /// <summary>
        /// Gets or sets the spot size
        /// </summary>
        uint? SpotSize { get; set; }

        /// <summary>
        /// Gets the available spot sizes
        /// </summary>
        IEnumerable<uint> AvailableSpotSizes { get; }

        /// <summary>
        /// Gets or sets the focus method
        /// </summary>
        FocusMethod FocusMethod { get; set; }

        /// <summary>
        /// Gets the available focus methods
        /// </summary>
        IEnumerable<FocusMethod> AvailableFocusMethods { get; }

        /// <summary>
        /// Gets or sets a value indicating whether digital correction is enabled or not
        /// </summary>
        bool? DigitalCorrectionEnabled { get; set; }
        
        /// <summary>
        /// Raised when DigitalCorrectionEnabled changes.
        /// </summary>
        event EventHandler DigitalCorrectionEnabledChanged;

        /// <summary>
        /// Gets or sets a value indicating whether digital tiling correction should be performed
        /// </summary>
        bool? TilingCorrectionEnabled { get; set; }
        
        /// <summary>
        /// Gets the available resolutions
        /// </summary>
        IEnumerable<ScanResolution> AvailableResolutions { get; }

        /// <summary>
        /// Reads all values from the microscope state
        /// </summary>
        void ReadFromMicroscopeState();

        /// <summary>
        /// Writes all values to the microscope state
        /// </summary>
        void WriteToMicroscopeState();

        /// <summary>
        /// Gets the most recent stage zHeight and in case it differs from the current one,
        /// interpolated focus parameters will be adjusted accordingly
        /// </summary>
        void UpdateZHeight();

    }
}
