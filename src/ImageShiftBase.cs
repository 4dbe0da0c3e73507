/*
 * Converts a raw deflector shift, supplied by a subclass, into a stage-reference point using an
 * imaging context the subclass builds from the field-of-view context. Position reads the raw value
 * first and then asks for the context. When no context can be built, it logs a warning and returns
 * (0, 0) instead of throwing. Otherwise ConvertVector maps the shift from Deflector to
 * StageReference coordinates with an empty PointF origin. The result's Width and Height become X
 * and Y.
 */
using System.Drawing;
using System.Windows;
using Rendario.Applications.Common.CalibrationsAccess;
using Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction;
using Maps.LoggingService;
using Point = System.Windows.Point;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    internal abstract class ImageShiftBase<T> : IPosition<T> where T : FovContext
    {
        private readonly ICalibrations calibrations;

        protected ImageShiftBase(ICalibrations calibrations)
        {
            this.calibrations = calibrations;
        }

        public Point Position(T fovContext)
        {
            var rawPosition = RawValue();

            var microscopeImagingContext = GetMicroscopeImagingContext(fovContext, calibrations);
            if (microscopeImagingContext == null)
            {
                Log.Warning(this, Properties.Resources.ImageShiftBase_Position_UnableToDetermineShiftOfDeflector);

                return new Point();
            }
            var position = calibrations.ConvertVector(microscopeImagingContext,
                new PointF(),
                CoordinateSystem.Deflector,
                CoordinateSystem.StageReference,
                rawPosition);

            return new Point(position.Width, position.Height);
        }

        protected abstract SizeF RawValue();

        protected abstract MicroscopeImagingContext GetMicroscopeImagingContext(T fovContext, ICalibrations calibrations);
    }
}
