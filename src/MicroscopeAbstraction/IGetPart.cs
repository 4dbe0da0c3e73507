/*
 * Fetches a part by type, limited to AbstractionBase subclasses.
 */
namespace Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction
{
    public interface IGetPart
    {
        T GetPart<T>() where T : AbstractionBase;
    }
}
