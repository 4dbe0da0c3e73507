/*
 * Maps an instrument mode to a freshly constructed acquisition-parameters object of the matching
 * type.
 */
using Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    public class TemAcquisitionParameterFactory : ITemAcquisitionParameterFactory
    {
        /// <summary>
        /// Creates an appropriate instance of the <see cref="ITemAcquisitionParameters"/> interface for the given mode.
        /// </summary>
        public ITemAcquisitionParameters Create(InstrumentMode mode)
        {
            // Any mode other than Tem, Stem or Eftem leaves this null and returns it, so callers
            // must expect null.
            ITemAcquisitionParameters acquisitionParams = null;
            switch (mode)
            {
                case InstrumentMode.Tem:
                    // Each call constructs a new instance, so results are never shared between
                    // callers.
                    acquisitionParams = new AcquisitionParametersTem();
                    break;
                case InstrumentMode.Stem:
                    acquisitionParams = new AcquisitionParametersStem();
                    break;
                case InstrumentMode.Eftem:
                    acquisitionParams = new AcquisitionParametersEftem();
                    break;
            }
            return acquisitionParams;
        }
    }
}
