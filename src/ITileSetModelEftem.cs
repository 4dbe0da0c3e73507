using Maps.Plugins.Interfaces;
using System;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    /// <summary>
    /// EFTEM extension of the TEM/EFTEM model that adds the energy filter slit. Keep
    /// EnergyFilterSlitWidth within EnergyFilterSlitWidthRange; EnergyFilterParametersChanged
    /// reports edits to the slit settings.
    /// </summary>
    public interface ITileSetModelEftem : ITileSetModelTemEftem, ITemTileSetModel, IGridMaskParameters
    {
        //eftem magnification related properties
        event EventHandler EnergyFilterParametersChanged;

        /// <summary>
        /// Gets or sets a value indicating whether to use an energy filter slit or not
        /// </summary>
        bool UseEnergyFilterSlit { get; set; }

        /// <summary>
        /// Gets or sets the width of the energy filter slit
        /// </summary>
        double EnergyFilterSlitWidth { get; set; }

        /// <summary>
        /// Gets the min and max values allowed for the <see cref="EnergyFilterSlitWidth"/>
        /// </summary>
        (double min, double max) EnergyFilterSlitWidthRange { get; }
    }
}
