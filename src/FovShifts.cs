/*
 * Resolves field-of-view positions and shifts by the concrete context type. TEM/EFTEM contexts
 * combine the image-beam shift with the image shift, while STEM contexts use the beam shift alone.
 * Any other context type throws NotImplementedException carrying the type name.
 */
using System;
using System.Windows;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    internal class FovShifts : IPosition<FovContext>
    {
        private readonly ImageBeamShift imageBeamShift;
        private readonly ImageShift imageShift;
        private readonly BeamShift beamShift;

        public FovShifts(ImageBeamShift imageBeamShift, ImageShift imageShift, BeamShift beamShift)
        {
            this.imageBeamShift = imageBeamShift;
            this.beamShift = beamShift;
            this.imageShift = imageShift;
        }

        public Point Position(FovContext fovContext)
        {
            if (fovContext is FovContextTemEftem temEftemContext) {
                var imageBeamShiftPosition = imageBeamShift.Position(temEftemContext);
                var imageShiftPosition = imageShift.Position(temEftemContext);
                // Components add separately: (2, 3) plus (1, -1) gives (3, 2).
                return new Point(imageBeamShiftPosition.X + imageShiftPosition.X, imageBeamShiftPosition.Y + imageShiftPosition.Y);
            }
            if (fovContext is FovContextStem stemContext) {
                return beamShift.Position(stemContext);
            }
            throw new NotImplementedException(string.Format("{0}", fovContext.GetType()));
        }
        
        public Point GetImageShift(FovContext fovContext)
        {
            if (fovContext is FovContextTemEftem temEftemContext) {
                return imageShift.Position(temEftemContext);
            }
            if (fovContext is FovContextStem) {
                // A STEM context has no image shift component, so it reports the origin.
                return new Point(0,0);
            }
            throw new NotImplementedException(string.Format("{0}", fovContext.GetType()));
        }

        public Point GetBeamShift(FovContext fovContext)
        {
            if (fovContext is FovContextTemEftem temEftemContext)
            {
                // For TEM/EFTEM, the beam-shift part is the image-beam shift, the same term that
                // Position adds to the image shift.
                return imageBeamShift.Position(temEftemContext);
            }
            if (fovContext is FovContextStem stemContext)
            {
                return beamShift.Position(stemContext);
            }
            throw new NotImplementedException(string.Format("{0}", fovContext.GetType()));
        }
    }
}
