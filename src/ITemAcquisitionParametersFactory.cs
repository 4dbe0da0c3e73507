using Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    /// <summary>
    /// Provides methods to instantiate instruments mode specific tem acquisition parameters.
    /// </summary>
    public interface ITemAcquisitionParametersFactory
    {
        /// <summary>
        /// Instantiates an instruments mode specific tem.
        /// </summary>
        /// <param name="mode"></param>
        ITemAcquisitionParameters Create(InstrumentMode mode);
    }
}
