/*
 * Exposes condenser readings: the intensity focus, the lens percentage that matches the current
 * condenser setup, and the stigmator, which reads and writes straight through.
 */
using Rendario.Applications.Common.Omp.Interface;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction
{
    public class Illumination : IIllumination
    {
        private readonly LoggingIllumination illumination;

        public Illumination(LoggingIllumination illumination)
        {
            this.illumination = illumination;
        }

        /// <summary>
        /// Returns 0.0 instead of reading the focus when the illumination reports it unavailable.
        /// </summary>
        public double IntensityFocus => 
                (illumination.IsIntensityFocusAvailable) ? illumination.IntensityFocus : 0.0;

        /// <summary>
        /// Nano uses C2, Condenser1 and Condenser2 use C3, and Micro picks C2 only when the
        /// condenser mode is Nano. Any other sub-mode throws ArgumentOutOfRangeException.
        /// </summary>
        public double IntensityLens => 
                            illumination.CondenserSubMode == CondenserSubMode.Nano
                                ? illumination.C2LensPercentage
                                : illumination.CondenserSubMode == CondenserSubMode.Condenser1 || 
                                  illumination.CondenserSubMode == CondenserSubMode.Condenser2
                                    ? illumination.C3LensPercentage
                                    : illumination.CondenserSubMode == CondenserSubMode.Micro
                                        ? (illumination.CondenserMode == Common.Omp.Interface.CondenserMode.Nano 
                                                ? illumination.C2LensPercentage 
                                                : illumination.C3LensPercentage)
                                        : throw new System.ArgumentOutOfRangeException(nameof(illumination.CondenserSubMode));

        public Rendario.Types.PointD CondenserStigmator { get => illumination.CondenserStigmator; set => illumination.CondenserStigmator = value; }
    }
} 
