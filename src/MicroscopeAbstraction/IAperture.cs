/*
 * A single aperture, described by its name and diameter.
 */
namespace Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction
{
    public interface IAperture
    {
        string Name { get; }
        double Diameter { get; }
    }
}
