/*
 * Exposes STEM availability, product family, product version and condenser lens system, reading
 * each one from the wrapped configuration through CallFunc with the property name on every access.
 */
using Rendario.Applications.Common.Omp.Interface;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction
{
    internal class LoggingConfiguration : AbstractionBase
    {
        private readonly IConfiguration next;

        public LoggingConfiguration(IConfiguration next) => this.next = next;

        public bool StemAvailable =>
            CallFunc(nameof(StemAvailable), (() => this.next.StemAvailable));

        public MicroscopeType ProductFamily => CallFunc(nameof(ProductFamily), (() => this.next.ProductFamily));

        public string ProductVersion =>
            CallFunc(nameof(ProductVersion), (() => this.next.ProductVersion));

        public Common.Omp.Interface.CondenserLensSystem CondenserLensSystem => CallFunc(nameof(CondenserLensSystem),
            (() => this.next.CondenserLensSystem));
    }
}
