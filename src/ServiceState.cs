/*
 * Service status, ordered from not installed up to running.
 */
namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    public enum ServiceState
    {
        NotInstalled,
        NotRunning,
        Running
    }
}
