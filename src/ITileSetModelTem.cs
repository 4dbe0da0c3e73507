using Maps.Plugins.Interfaces;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    /// <summary>
    /// TEM model of the TEM/EFTEM tile set; it adds nothing to the shared model.
    /// </summary>
    public interface ITileSetModelTem : ITileSetModelTemEftem, ITemTileSetModel, IGridMaskParameters
    {
    }
}
