/*
 * Defines two magnification range values, LM and HM, with no members beyond these.
 */
namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    public enum MagnificationRange
    {
        LM,
        HM
    }
}
