/*
 * Declares a check that reports whether a dongle is currently present.
 */
namespace Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction
{
    public interface IDongle
    {
        bool IsDonglePresent { get; }
    }
}
