/*
 * Declares a factory that builds TEM acquisition parameters for a given instrument mode.
 */
namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    using Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction;

    public interface ITemAcquisitionParameterFactory
    {
        ITemAcquisitionParameters Create(InstrumentMode mode);

    }
}
