using Rendario.Types;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction
{
    /// <summary>
    /// Condenser illumination readings; only the stigmator can be written.
    /// </summary>
    public interface IIllumination
    {
        /// <summary>
        /// Reads the currently set intensity / power for focus control lens
        /// </summary>
        /// <returns>readonly current intensity value for focus control lens</returns>
        public double IntensityFocus { get; }

        /// <summary>
        /// Reads the currently set intensity / power for condenser lens 1
        /// </summary>
        /// <returns>readonly current intensity value for ondenser lens 1</returns>
        public double IntensityLens { get; }

        /// <summary>
        /// Reads or sets the condenser stigmator.
        /// </summary>
        public PointD CondenserStigmator { get; set; }
    }
}
