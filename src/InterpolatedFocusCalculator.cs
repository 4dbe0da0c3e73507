/*
 * Interpolates focus at a position from exactly three focus points by fitting a plane through them
 * and reading the plane's height there. Each point may carry a second focus value. A second plane
 * is fitted only when all three points have one; otherwise the second item of the result is 0.0.
 * Positions and focus values are wrapped as lengths in meters before the planes are built.
 */
using System;
using System.Collections.Generic;
using Rendario.Applications.Common.TilingMath;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Types;
using Plane = Rendario.Applications.Common.TilingMath.Plane;
using Length = Rendario.Types.Length;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    public class InterpolatedFocusCalculator : IFocusCalculator
    {
        public Tuple<double, double> CalculateFocusForPosition(IReadOnlyList<FocusPoint> focusPoints, Position position)
        {
            ValidateFocusPoints(focusPoints);

            var (plane1, plane2) = DefinePlane(focusPoints);

            var focus = CalculateThreePointInterpolatedFocus(plane1, position);
            var focus2 = 0.0;

            if(plane2!=null)
            {
                focus2 = CalculateThreePointInterpolatedFocus(plane2, position);
            }

            return new Tuple<double, double>(focus, focus2);
        }

        /// <summary>
        /// Exactly three points pass; fewer or more throw ArgumentException, and this runs before
        /// DefinePlane indexes into the list.
        /// </summary>
        public void ValidateFocusPoints(IReadOnlyList<FocusPoint> focusPoints)
        {
            if (focusPoints.Count < 3)
            {
                throw new ArgumentException(Properties.Resources.InterpolatedFocusCalculator_ValidateFocusPoints_NotEnoughFocusPointsToInterpolate);
            }

            if (focusPoints.Count > 3)
            {
                throw new ArgumentException(Properties.Resources.InterpolatedFocusCalculator_ValidateFocusPoints_TooManyFocusPoints);
            }
        }
        /// <summary>
        /// Reads points 0, 1 and 2 by index, taking X and Y from each position in meters and
        /// treating both focus values as meters.
        /// </summary>
        private static Tuple<Plane, Plane> DefinePlane(IReadOnlyList<FocusPoint> focusPoints)
        {
            var p1 = new PointLength(new Length(focusPoints[0].Position.X.Value.Meters, LinearUnit.Meters), 
                new Length(focusPoints[0].Position.Y.Value.Meters, LinearUnit.Meters));

            var z1 = new Length(focusPoints[0].Focus, LinearUnit.Meters);
            Length z1_2 = null;

            if (focusPoints[0].Focus2.HasValue)
            {
                z1_2 = new Length(focusPoints[0].Focus2.Value, LinearUnit.Meters);
            }


            var p2 = new PointLength(new Length(focusPoints[1].Position.X.Value.Meters, LinearUnit.Meters),
                new Length(focusPoints[1].Position.Y.Value.Meters, LinearUnit.Meters));


            var z2 = new Length(focusPoints[1].Focus, LinearUnit.Meters);
            Length z2_2 = null;

            if (focusPoints[1].Focus2.HasValue)
            {
                z2_2 = new Length(focusPoints[1].Focus2.Value, LinearUnit.Meters);
            }


            var p3 = new PointLength(new Length(focusPoints[2].Position.X.Value.Meters, LinearUnit.Meters), 
                new Length(focusPoints[2].Position.Y.Value.Meters, LinearUnit.Meters));

            var z3 = new Length(focusPoints[2].Focus, LinearUnit.Meters);
            Length z3_2 = null;

            if (focusPoints[2].Focus2.HasValue)
            {
                z3_2 = new Length(focusPoints[2].Focus2.Value, LinearUnit.Meters);
            }


            var plane1 = new Plane(p1,z1,p2,z2,p3,z3);
            Plane plane2 = null;
            // If any of the three points lacks Focus2, plane2 stays null and the other points'
            // second values are not used.
            if(z1_2!=null && z2_2!=null && z3_2!=null)
            {
                plane2 = new Plane(p1, z1_2, p2, z2_2, p3, z3_2);
            }


            return new Tuple<Plane, Plane>(plane1, plane2);
        }
        
        private static double CalculateThreePointInterpolatedFocus(Plane plane, Position position)
        {
            var pl = new PointLength(new Length(position.X.Value.Meters, LinearUnit.Meters),
                new Length(position.Y.Value.Meters, LinearUnit.Meters));

            // Returns the plane's height at the position as a plain double. For a plane through
            // heights 1, 2 and 3 at (0,0), (1,0) and (0,1), the height at (1,1) is 4.
            return plane.GetZ(pl).RawValue;
        }
    }
}
