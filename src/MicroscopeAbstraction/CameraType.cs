/*
 * Camera kinds, with Generic as the default value, zero.
 */
namespace Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction
{
    public enum CameraType
    {
        Generic,
        Ceta16M,
        FalconEc,
        BioQuantum
    }
}
