// Stand-in for the maker's base value types library: Rendario.Applications.Perseus.Base.Types (lengths, angles, stage positions, scan resolutions, limits, field-of-view rectangle, generic event data, data sizes).
using System;
using System.Globalization;
using System.Runtime.Serialization;

namespace Rendario.Applications.Perseus.Base.Types
{
    /// <summary>A length, compared and combined in meters.</summary>
    [DataContract]
    public struct Length
    {
        /// <summary>Units a length can be given in.</summary>
        public enum LengthUnit
        {
            Meter
        }

        [DataMember(Name = "Meters")]
        private double meters;

        public Length(double value, LengthUnit unit)
        {
            switch (unit)
            {
                case LengthUnit.Meter:
                    this.meters = value;
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(unit), unit, null);
            }
        }

        /// <summary>Zero length.</summary>
        public static Length Empty => new Length(0.0, LengthUnit.Meter);

        public double Meters => this.meters;

        public double Micrometers => this.meters * 1e6;

        public static Length FromMeters(double meters) => new Length(meters, LengthUnit.Meter);

        public static Length operator +(Length a, Length b) => FromMeters(a.meters + b.meters);
        public static Length operator -(Length a, Length b) => FromMeters(a.meters - b.meters);
        public static Length operator *(Length a, double factor) => FromMeters(a.meters * factor);
        public static Length operator *(double factor, Length a) => FromMeters(factor * a.meters);
        public static bool operator ==(Length a, Length b) => a.meters.Equals(b.meters);
        public static bool operator !=(Length a, Length b) => !(a == b);
        public static bool operator <(Length a, Length b) => a.meters < b.meters;
        public static bool operator >(Length a, Length b) => a.meters > b.meters;
        public static bool operator <=(Length a, Length b) => a.meters <= b.meters;
        public static bool operator >=(Length a, Length b) => a.meters >= b.meters;

        public override bool Equals(object obj) => obj is Length other && this == other;

        public override int GetHashCode() => this.meters.GetHashCode();

        /// <summary>The length in the unit (m, mm, µm, nm) that suits its size, e.g. "12.5 µm".</summary>
        public override string ToString()
        {
            double abs = Math.Abs(this.meters);
            if (abs == 0.0 || abs >= 1.0) return Fmt(this.meters, "m");
            if (abs >= 1e-3) return Fmt(this.meters * 1e3, "mm");
            return abs >= 1e-6 ? Fmt(this.meters * 1e6, "µm") : Fmt(this.meters * 1e9, "nm");
        }

        private static string Fmt(double v, string unit) => v.ToString("0.###", CultureInfo.CurrentCulture) + " " + unit;
    }

    /// <summary>An angle, kept and compared in radians.</summary>
    [DataContract]
    public struct Angle
    {
        /// <summary>Units an angle can be given in.</summary>
        public enum AngleUnit
        {
            Radians
        }

        [DataMember(Name = "Radians")]
        private double radians;

        public Angle(double value, AngleUnit unit)
        {
            switch (unit)
            {
                case AngleUnit.Radians:
                    this.radians = value;
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(unit), unit, null);
            }
        }

        /// <summary>Zero angle.</summary>
        public static Angle Empty => new Angle(0.0, AngleUnit.Radians);

        public double Radians => this.radians;

        public double Degrees => this.radians * 180.0 / Math.PI;

        public static Angle FromRadians(double radians) => new Angle(radians, AngleUnit.Radians);

        public static Angle FromDegrees(double degrees) => new Angle(degrees * Math.PI / 180.0, AngleUnit.Radians);

        public static Angle operator +(Angle a, Angle b) => FromRadians(a.radians + b.radians);
        public static Angle operator -(Angle a, Angle b) => FromRadians(a.radians - b.radians);
        public static bool operator ==(Angle a, Angle b) => a.radians.Equals(b.radians);
        public static bool operator !=(Angle a, Angle b) => !(a == b);

        public bool Equals(Angle other) => this == other;

        public override bool Equals(object obj) => obj is Angle other && this == other;

        public override int GetHashCode() => this.radians.GetHashCode();

        /// <summary>In degrees, e.g. "12.5°".</summary>
        public override string ToString() => this.Degrees.ToString("0.###", CultureInfo.CurrentCulture) + "°";
    }

    /// <summary>A stage position; every axis may be unspecified (null).</summary>
    [DataContract]
    public class Position
    {
        public Position()
        {
        }

        public Position(Length? x, Length? y, Length? z = null, Angle? r = null, Angle? at = null, Angle? bt = null)
        {
            this.X = x;
            this.Y = y;
            this.Z = z;
            this.R = r;
            this.AT = at;
            this.BT = bt;
        }

        /// <summary>Axes in meters (X, Y, Z) and radians (R, AT, BT).</summary>
        public Position(double? x, double? y, double? z = null, double? r = null, double? at = null, double? bt = null)
            : this(
                x.HasValue ? Length.FromMeters(x.Value) : (Length?)null,
                y.HasValue ? Length.FromMeters(y.Value) : (Length?)null,
                z.HasValue ? Length.FromMeters(z.Value) : (Length?)null,
                r.HasValue ? Angle.FromRadians(r.Value) : (Angle?)null,
                at.HasValue ? Angle.FromRadians(at.Value) : (Angle?)null,
                bt.HasValue ? Angle.FromRadians(bt.Value) : (Angle?)null)
        {
        }

        [DataMember]
        public Length? X { get; set; }

        [DataMember]
        public Length? Y { get; set; }

        [DataMember]
        public Length? Z { get; set; }

        /// <summary>Rotation.</summary>
        [DataMember]
        public Angle? R { get; set; }

        /// <summary>Alpha tilt.</summary>
        [DataMember]
        public Angle? AT { get; set; }

        /// <summary>Beta tilt.</summary>
        [DataMember]
        public Angle? BT { get; set; }

        /// <summary>A copy with delta's X and Y added; an axis stays as it is where either side has no value.</summary>
        public Position AddXY(Position delta)
        {
            return new Position(
                this.X.HasValue && delta.X.HasValue ? this.X.Value + delta.X.Value : this.X,
                this.Y.HasValue && delta.Y.HasValue ? this.Y.Value + delta.Y.Value : this.Y,
                this.Z,
                this.R,
                this.AT,
                this.BT);
        }

        /// <summary>Equal when every axis is equal (both unspecified counts as equal).</summary>
        public override bool Equals(object obj)
        {
            return obj is Position other
                   && this.X == other.X && this.Y == other.Y && this.Z == other.Z
                   && this.R == other.R && this.AT == other.AT && this.BT == other.BT;
        }

        public override int GetHashCode()
        {
            unchecked
            {
                int h = 17;
                h = h * 31 + this.X.GetHashCode();
                h = h * 31 + this.Y.GetHashCode();
                h = h * 31 + this.Z.GetHashCode();
                h = h * 31 + this.R.GetHashCode();
                h = h * 31 + this.AT.GetHashCode();
                h = h * 31 + this.BT.GetHashCode();
                return h;
            }
        }

        public override string ToString()
        {
            return $"X={Show(this.X)}, Y={Show(this.Y)}, Z={Show(this.Z)}, R={Show(this.R)}, AT={Show(this.AT)}, BT={Show(this.BT)}";
        }

        private static string Show<T>(T? value) where T : struct => value.HasValue ? value.Value.ToString() : "-";
    }

    /// <summary>Width and height of a scan or camera image, in pixels.</summary>
    [DataContract]
    public struct ScanResolution
    {
        public ScanResolution(int width, int height)
        {
            this.Width = width;
            this.Height = height;
        }

        [DataMember]
        public int Width { get; private set; }

        [DataMember]
        public int Height { get; private set; }

        public static bool operator ==(ScanResolution a, ScanResolution b) => a.Width == b.Width && a.Height == b.Height;

        public static bool operator !=(ScanResolution a, ScanResolution b) => !(a == b);

        public override bool Equals(object obj) => obj is ScanResolution other && this == other;

        public override int GetHashCode() => unchecked(this.Width * 397 ^ this.Height);

        public override string ToString() => $"{this.Width} x {this.Height}";
    }

    /// <summary>A minimum and a maximum.</summary>
    [DataContract]
    public struct Limits<T>
    {
        [DataMember]
        public T Min { get; set; }

        [DataMember]
        public T Max { get; set; }

        public override string ToString() => $"[{this.Min} .. {this.Max}]";
    }

    /// <summary>The field of view on the stage: centre, size and rotation, in the host's plug-in value types.</summary>
    public class FovRectangle : Maps.Plugins.Interfaces.IFovRectangle
    {
        public FovRectangle()
        {
        }

        public FovRectangle(FovRectangle other)
        {
            if (other == null) throw new ArgumentNullException(nameof(other));
            this.X = other.X;
            this.Y = other.Y;
            this.Width = other.Width;
            this.Height = other.Height;
            this.RotationAngle = other.RotationAngle;
        }

        /// <summary>Stage X of the centre.</summary>
        public Maps.Plugins.DataTypes.LengthValue X { get; set; }

        /// <summary>Stage Y of the centre.</summary>
        public Maps.Plugins.DataTypes.LengthValue Y { get; set; }

        public Maps.Plugins.DataTypes.LengthValue Width { get; set; }

        public Maps.Plugins.DataTypes.LengthValue Height { get; set; }

        public Maps.Plugins.DataTypes.AngleValue RotationAngle { get; set; }

        public override string ToString() => $"centre ({this.X}, {this.Y}), {this.Width} x {this.Height}, rotation {this.RotationAngle}";
    }

    /// <summary>A width and a height (the plug-in only ever answers "no size", so it has no members here).</summary>
    public struct SizeLength
    {
    }

    /// <summary>Event data carrying one value.</summary>
    public class EventArgs<T> : EventArgs
    {
        public EventArgs(T data)
        {
            this.Data = data;
        }

        public T Data { get; }

        public override string ToString() => this.Data?.ToString() ?? string.Empty;
    }

    /// <summary>Disk space a piece of data takes: bytes, files and folders.</summary>
    public struct DataSize
    {
        private readonly long bytes;
        private readonly long files;
        private readonly long folders;

        public DataSize(long bytes, long files, long folders)
        {
            this.bytes = bytes;
            this.files = files;
            this.folders = folders;
        }

        public static DataSize operator +(DataSize a, DataSize b) => new DataSize(a.bytes + b.bytes, a.files + b.files, a.folders + b.folders);

        public override string ToString() => $"{this.bytes} bytes in {this.files} files, {this.folders} folders";
    }
}
