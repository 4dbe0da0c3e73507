using Rendario.Applications.Common.Omp.Interface;
using Rendario.Applications.Common.Types;
using Maps.LoggingService;
using Rendario.Applications.Perseus.Plugin.TEM.Manager.Properties;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction
{
    /// <summary>
    /// Represents an aperture of a <see cref="IApertureMechanism"/> in a <see cref="IColumn"/>.
    /// </summary>
    /// <remarks>An aperture might or might not be a valid position on the mechanism.</remarks>
    internal class Aperture : AbstractionBase, IAperture
    {
        /// <summary>
        /// Wraps the logging aperture and never copies its values, so Name and Diameter always
        /// reflect the current logging aperture state.
        /// </summary>
        private readonly LoggingAperture loggingAperture;

        public string Name => loggingAperture.Name;

        /// <summary>
        /// Gets the diameter of the aperture.
        /// </summary>
        /// <value>
        /// "no aperture" position returns 0
        /// </value>
        public double Diameter => loggingAperture.Diameter;

        /// <summary>
        /// Initializes a new instance of the <see cref="Aperture" /> class.
        /// </summary>
        /// <param name="aperture">The aperture to use.</param>
        public Aperture(LoggingAperture aperture)
        {
            // Not checked for null here; reading Name or Diameter later would then throw.
            loggingAperture = aperture;
        }
    }
}
