using Rendario.Applications.Perseus.Base.Types;

using static Maps.Common.Types.Decimal;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    /// <summary>
    /// Field-of-view width and height, compared with a tolerance instead of exact equality.
    /// </summary>
    public struct FieldSize
    {
        /// <summary>
        /// What is the empty field size
        /// </summary>
        public static readonly FieldSize Empty = new FieldSize(Length.Empty, Length.Empty);

        public Length Width
        {
            get;
        }

        public Length Height
        {
            get;
        }

        /// <summary>
        /// Whether the height and width of this FieldSize are both empty.
        /// </summary>
        public bool IsEmpty => Empty == this;

        public FieldSize(Length width, Length height)
        {
            Width = width;
            Height = height;
        }

        /// <summary>
        /// Initializes the field size with width and height in meters
        /// </summary>
        /// <param name="widthInMeters">Width of field in meters</param>
        /// <param name="heightInMeters">Height of field in meters</param>
        public FieldSize(double widthInMeters, double heightInMeters)
        {
            Width = Length.FromMeters(widthInMeters);
            Height = Length.FromMeters(heightInMeters);
        }

        /// <summary>
        /// Used to initialize both width and height members to the same values.
        /// </summary>
        public FieldSize(double widthAndHeightInMeters)
        {
            Width = Length.FromMeters(widthAndHeightInMeters);
            Height = Length.FromMeters(widthAndHeightInMeters);
        }

        public static bool operator ==(FieldSize lhs, FieldSize rhs)
        {
            // Sizes within 1e-12 metres of each other count as equal, so sub-picometre rounding
            // noise does not break equality.
            return DoubleEqualsWithDelta(lhs.Width.Meters, rhs.Width.Meters, Precisions.FieldOfView) && DoubleEqualsWithDelta(lhs.Height.Meters, rhs.Height.Meters, Precisions.FieldOfView);
        }

        public static bool operator !=(FieldSize lhs, FieldSize rhs)
        {
            return !(lhs == rhs);
        }

        public bool Equals(FieldSize other)
        {
            return this == other;
        }

        public override bool Equals(object obj)
        {
            return obj is FieldSize && this == (FieldSize)obj;
        }

        /// <summary>
        /// Hashes the exact values, so two sizes that are equal within the tolerance may still hash
        /// differently; take care using this as a dictionary key.
        /// </summary>
        public override int GetHashCode()
        {
            return Width.GetHashCode() ^ Height.GetHashCode();
        }
    }
}
