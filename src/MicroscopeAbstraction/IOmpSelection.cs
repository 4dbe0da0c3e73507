/*
 * Reports an Omp selection: its online state, the assembly name to load, and a message.
 */
namespace Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction
{
    public interface IOmpSelection
    {
        bool Online { get; }

        string OmpAssemblyName { get; }

        string Message { get; }
    }
}
