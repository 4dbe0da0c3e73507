// Stand-in for the maker's shared application types: Rendario.Applications.Common.Types (Vector, RangeData), Rendario.Applications.Common.TilingMath (Plane) and Rendario.Applications.Common (NotifyPropertyChanged).
using System;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;

namespace Rendario.Applications.Common.Types
{
    /// <summary>A two-component vector.</summary>
    public class Vector
    {
        public Vector(double x, double y)
        {
            this.X = x;
            this.Y = y;
        }

        public double X { get; }

        public double Y { get; }

        public override string ToString() => string.Format(CultureInfo.CurrentCulture, "({0}, {1})", this.X, this.Y);
    }

    /// <summary>A closed range from <see cref="Minimum"/> to <see cref="Maximum"/>.</summary>
    public class RangeData<T>
    {
        public RangeData(T minimum, T maximum)
        {
            this.Minimum = minimum;
            this.Maximum = maximum;
        }

        public T Minimum { get; }

        public T Maximum { get; }

        /// <summary>True when <paramref name="value"/> lies within the range, ends included.</summary>
        public bool ContainsValue(T value)
        {
            var comparer = System.Collections.Generic.Comparer<T>.Default;
            return comparer.Compare(value, this.Minimum) >= 0 && comparer.Compare(value, this.Maximum) <= 0;
        }

        public override string ToString() => $"[{this.Minimum} .. {this.Maximum}]";
    }
}

namespace Rendario.Applications.Common.TilingMath
{
    using Rendario.Types;

    /// <summary>The plane z = f(x, y) through three points given as (x, y) and z.</summary>
    public class Plane
    {
        // z = z0 + gx * (x - x0) + gy * (y - y0), all in meters.
        private readonly double x0, y0, z0, gx, gy;

        public Plane(PointLength p1, Length z1, PointLength p2, Length z2, PointLength p3, Length z3)
        {
            if (p1 == null || p2 == null || p3 == null) throw new ArgumentNullException(p1 == null ? nameof(p1) : p2 == null ? nameof(p2) : nameof(p3));
            if (z1 == null || z2 == null || z3 == null) throw new ArgumentNullException(z1 == null ? nameof(z1) : z2 == null ? nameof(z2) : nameof(z3));

            this.x0 = p1.X.Meters;
            this.y0 = p1.Y.Meters;
            this.z0 = z1.Meters;
            double ax = p2.X.Meters - this.x0, ay = p2.Y.Meters - this.y0, az = z2.Meters - this.z0;
            double bx = p3.X.Meters - this.x0, by = p3.Y.Meters - this.y0, bz = z3.Meters - this.z0;

            // Normal n = a x b; the plane is n . (p - p1) = 0.
            double nx = ay * bz - az * by;
            double ny = az * bx - ax * bz;
            double nz = ax * by - ay * bx;
            double scale = Math.Sqrt(ax * ax + ay * ay) * Math.Sqrt(bx * bx + by * by);
            if (scale == 0.0 || Math.Abs(nz) <= 1e-9 * scale)
            {
                throw new ArgumentException("The three points lie on one line in x/y, so they define no plane z = f(x, y).");
            }

            this.gx = -nx / nz;
            this.gy = -ny / nz;
        }

        /// <summary>The plane's z at the point's x and y (extrapolated outside the triangle), in meters.</summary>
        public Length GetZ(PointLength point)
        {
            if (point == null) throw new ArgumentNullException(nameof(point));
            double z = this.z0 + this.gx * (point.X.Meters - this.x0) + this.gy * (point.Y.Meters - this.y0);
            return new Length(z, LinearUnit.Meters);
        }
    }
}

namespace Rendario.Applications.Common
{
    /// <summary>Base class for objects that report property changes.</summary>
    public abstract class NotifyPropertyChanged : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
