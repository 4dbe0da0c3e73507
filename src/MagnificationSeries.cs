/*
 * Two magnification series: the regular zoom range and the EFTEM one.
 */
namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    public enum MagnificationSeries
    {
        RegularZoom,
        Eftem
    }
}
