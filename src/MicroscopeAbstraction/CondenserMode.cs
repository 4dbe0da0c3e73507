/*
 * Condenser modes whose members mirror CondenserLensSystem in name and order.
 */
namespace Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction
{
    public enum CondenserMode
    {
        ThreeLenses,
        TwoLenses
    }
}
