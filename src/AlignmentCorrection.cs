/*
 * Holds an immutable alignment correction made of an X shift, a Y shift and a rotation, serialized
 * through its private fields. Equality uses tolerances instead of exact double comparison:
 * ShiftAccuracy for both shifts and RotationalAccuracy for the rotation.
 */
using System.Runtime.Serialization;
using Maps.Common.Types;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    [DataContract(Name = "AlignmentCorrection")]
    public struct AlignmentCorrection
    {
        /// <summary>
        /// The DataMember attributes sit on the readonly fields, so data contract serialization
        /// reads and writes these fields directly; the properties only expose them.
        /// </summary>
        [DataMember] private readonly double shiftX;

        [DataMember] private readonly double shiftY;

        [DataMember] private readonly double rotation;

        public double ShiftX { get { return shiftX; } }

        public double ShiftY { get { return shiftY; } }

        public double Rotation { get { return rotation; } }

        public bool IsEmpty
        {
            get
            {
                // Each component is compared to zero with a null delta, so the tolerance used here
                // is whatever DoubleEqualsWithDelta applies when no delta is given, not the
                // precisions used by ==.
                return Decimal.DoubleEqualsWithDelta(shiftX, 0d, null)
                       && Decimal.DoubleEqualsWithDelta(shiftY, 0d, null)
                       && Decimal.DoubleEqualsWithDelta(rotation, 0d, null);
            }
        }

        public AlignmentCorrection(double shiftX, double shiftY, double rotation)
        {
            this.shiftX = shiftX;
            this.shiftY = shiftY;
            this.rotation = rotation;
        }

        public override string ToString()
        {
            return string.Format("({0}, {1}, {2})", shiftX, shiftY, rotation);
        }


        #region Overrides for EqualityComparer

        public override bool Equals(object obj)
        {
            // Equals uses the tolerant == operator, so two values within the precisions count as
            // equal.
            return obj is AlignmentCorrection && this == (AlignmentCorrection) obj;
        }

        public override int GetHashCode()
        {
            return shiftX.GetHashCode() ^ shiftX.GetHashCode() ^ rotation.GetHashCode();
        }

        #endregion

        public static bool operator ==(AlignmentCorrection a, AlignmentCorrection b)
        {
            // Shifts are compared within ShiftAccuracy and the rotation within RotationalAccuracy;
            // because of these tolerances, a == b and b == c do not guarantee a == c.
            return Decimal.DoubleEqualsWithDelta(a.shiftX, b.shiftX, Precisions.ShiftAccuracy)
                   && Decimal.DoubleEqualsWithDelta(a.shiftY, b.shiftY, Precisions.ShiftAccuracy)
                   && Decimal.DoubleEqualsWithDelta(a.rotation, b.rotation, Precisions.RotationalAccuracy);
        }

        public static bool operator !=(AlignmentCorrection a, AlignmentCorrection b)
        {
            return !(a == b);
        }

        /// <summary>
        /// All three components are zero, so IsEmpty is true; lookups use this value when no table
        /// applies.
        /// </summary>
        public static readonly AlignmentCorrection Empty = new AlignmentCorrection(0d, 0d, 0d);
    }
}
