/*
 * Read-only wrapper that sends each Diameter and Name read through CallFunc;
 * LoggingApertureMechanism wraps both device apertures and its zero-diameter "None" entry in it.
 */
using Rendario.Applications.Common.Omp.Interface;
using Rendario.Applications.Common.Types;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction
{
    internal class LoggingAperture : AbstractionBase
    {
        private readonly Common.Omp.Interface.IAperture aperture;

        public LoggingAperture(Common.Omp.Interface.IAperture aperture) => this.aperture = aperture;

        public double Diameter => CallFunc(nameof(Diameter), (() => this.aperture.Diameter));

        public string Name => CallFunc(nameof(Name), (() => this.aperture.Name));
    }
}
