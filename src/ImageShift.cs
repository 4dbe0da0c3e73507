/*
 * Supplies the projection's image-shift reading as the raw deflector value that ImageShiftBaseTem
 * converts into a stage-reference position.
 */
using System.Drawing;
using Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    internal class ImageShift : ImageShiftBaseTem
    {
        private readonly LoggingProjection projection;

        public ImageShift(LoggingProjection projection, ICalibrations calibrations) : base(calibrations)
        {
            this.projection = projection;
        }

        protected override SizeF RawValue()
        {
            return projection.ImageShift;
        }
    }
}
