/*
 * Camera model that adds a settable electron-counting switch to the base camera contract.
 */
namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    public interface IBioQuantumCameraModel : ICameraModel
    {
        bool ElectronCounting { get; set; }
    }
}
