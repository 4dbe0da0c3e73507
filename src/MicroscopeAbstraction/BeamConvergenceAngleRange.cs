/*
 * Two beam convergence angle ranges; Normal is the default value, zero.
 */
namespace Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction
{
    public enum BeamConvergenceAngleRange
    {
        Normal,
        Large
    }
}
