/*
 * Holds an immutable arrow made of a shaft from begin to end point, two head segments and a line
 * width. Equality is by value over all seven members, and Equals, GetHashCode and the operators
 * agree so that instances work as dictionary keys or in change checks.
 */
using Maps.Common.Utils;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    using System;
    using System.Windows;

    public class ArrowData : IEquatable<ArrowData>
    {
        public ArrowData(
            Point beginPosition,
            Point endPosition,
            Point arrowHead1Begin,
            Point arrowHead1End,
            Point arrowHead2Begin,
            Point arrowHead2End,
            double lineWidth)
        {
            this.BeginPosition = beginPosition;
            this.EndPosition = endPosition;
            this.ArrowHead1Begin = arrowHead1Begin;
            this.ArrowHead1End = arrowHead1End;
            this.ArrowHead2Begin = arrowHead2Begin;
            this.ArrowHead2End = arrowHead2End;
            this.LineWidth = lineWidth;
        }

        public Point BeginPosition { get; }

        public Point EndPosition { get; }

        public Point ArrowHead1Begin { get; }

        public Point ArrowHead1End { get; }

        public Point ArrowHead2Begin { get; }

        public Point ArrowHead2End { get; }

        public double LineWidth { get; }

        /// <summary>
        /// Null gives false and the same instance gives true before any field is compared.
        /// LineWidth uses exact double equality, so a NaN width makes two separate arrows unequal
        /// even with identical fields.
        /// </summary>
        public bool Equals(ArrowData? other)
        {
            if (other is null)
            {
                return false;
            }

            if (ReferenceEquals(this, other))
            {
                return true;
            }

            return other.BeginPosition == this.BeginPosition &&
                   other.EndPosition == this.EndPosition &&
                   other.ArrowHead1Begin == this.ArrowHead1Begin &&
                   other.ArrowHead1End == this.ArrowHead1End &&
                   other.ArrowHead2Begin == this.ArrowHead2Begin &&
                   other.ArrowHead2End == this.ArrowHead2End &&
                   other.LineWidth == this.LineWidth;
        }

        public override bool Equals(object? obj)
        {
            // A non-ArrowData argument becomes null through as and so compares false.
            return Equals(obj as ArrowData);
        }

        public override int GetHashCode()
        {
            // Hashes the same seven members that Equals compares, so equal arrows hash equally.
            return Maps.Common.Utils.HashCode.Of(this.BeginPosition)
                .And(this.EndPosition)
                .And(this.ArrowHead1Begin)
                .And(this.ArrowHead1End)
                .And(this.ArrowHead2Begin)
                .And(this.ArrowHead2End)
                .And(this.LineWidth);
        }

        public static bool operator ==(ArrowData? a, ArrowData? b)
        {
            // Two nulls are equal, and one null against an instance is not.
            if (a is null || b is null)
            {
                return ReferenceEquals(a, null) && ReferenceEquals(b, null);
            }

            return a.Equals(b);
        }

        public static bool operator !=(ArrowData? a, ArrowData? b)
        {
            return !(a == b);
        }
    }
}
