/*
 * Names the three kinds of auto function that a definition can have.
 */
namespace Rendario.Applications.Perseus.Plugin.TEM.Manager.AutoFunctions
{
    public enum AutoFunctionType
    {
        AutoFocus,
        AutoEucentric,
        OptiStem
    }
}
