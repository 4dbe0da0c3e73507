/*
 * Splits optics setup into settings that need a normalization and settings to apply after one.
 */
namespace Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction
{
    public interface ISetOpticsInternal<T> where T : ITemAcquisitionParameters
    {
        void SetOpticsThatRequireNormalization(T acquisitionParameters);

        void SetOpticsThatShouldBeSetAfterNormalization(T acquisitionParameters);
    }
}
