/*
 * Supplies the projection's image-beam-shift reading as the raw deflector value that
 * ImageShiftBaseTem converts into a stage-reference position.
 */
using System.Drawing;
using Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    internal class ImageBeamShift : ImageShiftBaseTem
    {
        private readonly LoggingProjection projection;

        public ImageBeamShift(LoggingProjection projection, ICalibrations calibrations) : base(calibrations)
        {
            this.projection = projection;
        }

        protected override SizeF RawValue()
        {
            return projection.ImageBeamShift;
        }
    }
}
