/*
 * Condenser lens system kinds, with the same members as CondenserMode.
 */
namespace Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction
{
    public enum CondenserLensSystem
    {
        ThreeLenses,
        TwoLenses
    }
}
