/*
 * States an aperture mechanism can report, listed alphabetically, so Aligning is zero.
 */
namespace Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction
{
    public enum ApertureMechanismState
    {
        Aligning,
        Arbitrary,
        Disabled,
        Error,
        Homing,
        Inserted,
        Moving,
        Retracted
    }
}
