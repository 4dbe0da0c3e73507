/*
 * Identifies aperture mechanisms; Unknown is the default value, zero.
 */
namespace Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction
{
    public enum ApertureMechanismId
    {
        Unknown,
        C1,
        C2,
        C3,
        Obj,
        Sa,
    }
}
