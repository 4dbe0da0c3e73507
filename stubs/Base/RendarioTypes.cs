// Stand-in for the maker's general value types and drawing libraries: Rendario.Types (points, units, lengths, dwell times) and Rendario.Drawing (PointD).
using System;
using System.Globalization;

namespace Rendario.Types
{
    /// <summary>Units of a length.</summary>
    public enum LinearUnit
    {
        Meters
    }

    /// <summary>Units of a time.</summary>
    public enum TimeUnit
    {
        Seconds
    }

    /// <summary>A point with double coordinates.</summary>
    public class PointD
    {
        public PointD(double x, double y)
        {
            this.X = x;
            this.Y = y;
        }

        public double X { get; set; }

        public double Y { get; set; }

        public static PointD operator +(PointD a, PointD b) => new PointD(a.X + b.X, a.Y + b.Y);

        public static PointD operator -(PointD a, PointD b) => new PointD(a.X - b.X, a.Y - b.Y);

        public override string ToString() => string.Format(CultureInfo.CurrentCulture, "({0}, {1})", this.X, this.Y);
    }

    /// <summary>A length kept in the unit it was given in (a reference type: "no length" is null).</summary>
    public class Length
    {
        private readonly LinearUnit unit;

        public Length(double value, LinearUnit unit)
        {
            if (!Enum.IsDefined(typeof(LinearUnit), unit)) throw new ArgumentOutOfRangeException(nameof(unit), unit, null);
            this.RawValue = value;
            this.unit = unit;
        }

        /// <summary>The value in the unit it was given in.</summary>
        public double RawValue { get; }

        public double Meters => this.unit == LinearUnit.Meters ? this.RawValue : throw new InvalidOperationException("Unknown unit " + this.unit);

        public override string ToString() => Units.Format(this.Meters, "m", null);
    }

    /// <summary>A point whose coordinates are lengths.</summary>
    public class PointLength
    {
        public PointLength(Length x, Length y)
        {
            this.X = x ?? throw new ArgumentNullException(nameof(x));
            this.Y = y ?? throw new ArgumentNullException(nameof(y));
        }

        public Length X { get; }

        public Length Y { get; }

        public override string ToString() => $"({this.X}, {this.Y})";
    }

    /// <summary>A dwell time kept in the unit it was given in.</summary>
    public class Dwell
    {
        private readonly TimeUnit unit;

        public Dwell(double value, TimeUnit unit)
        {
            if (!Enum.IsDefined(typeof(TimeUnit), unit)) throw new ArgumentOutOfRangeException(nameof(unit), unit, null);
            this.RawValue = value;
            this.unit = unit;
        }

        /// <summary>The value in the unit it was given in.</summary>
        public double RawValue { get; }

        private double Seconds => this.unit == TimeUnit.Seconds ? this.RawValue : throw new InvalidOperationException("Unknown unit " + this.unit);

        /// <summary>Formats the number with <paramref name="format"/> in the unit (s, ms, µs, ns) that suits its size, e.g. "2 µs".</summary>
        public string ToString(string format) => Units.Format(this.Seconds, "s", format);

        public override string ToString() => this.ToString(null);
    }

    internal static class Units
    {
        /// <summary>Writes a value given in a base unit with the SI prefix (none, m, µ, n) that suits its size.</summary>
        public static string Format(double baseValue, string unit, string format)
        {
            double abs = Math.Abs(baseValue);
            double factor;
            string prefix;
            if (abs == 0.0 || abs >= 1.0) { factor = 1.0; prefix = string.Empty; }
            else if (abs >= 1e-3) { factor = 1e3; prefix = "m"; }
            else if (abs >= 1e-6) { factor = 1e6; prefix = "µ"; }
            else { factor = 1e9; prefix = "n"; }
            return (baseValue * factor).ToString(format ?? "0.###", CultureInfo.CurrentCulture) + " " + prefix + unit;
        }
    }
}

namespace Rendario.Drawing
{
    /// <summary>A point with double coordinates.</summary>
    public class PointD
    {
        public PointD(double x, double y)
        {
            this.X = x;
            this.Y = y;
        }

        public double X { get; set; }

        public double Y { get; set; }

        public override string ToString() => string.Format(CultureInfo.CurrentCulture, "({0}, {1})", this.X, this.Y);
    }
}
