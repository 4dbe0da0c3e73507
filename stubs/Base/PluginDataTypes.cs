// Stand-in for the host's plug-in value types (Maps.Plugins.DataTypes) and their conversions to and from the base value types (Maps.Common.Extensions).
using System.Globalization;
using System.Runtime.Serialization;
using Rendario.Applications.Perseus.Base.Types;

namespace Maps.Plugins.DataTypes
{
    /// <summary>A length in meters, as the host's plug-in interface carries it.</summary>
    [DataContract]
    public struct LengthValue
    {
        public LengthValue(double meters)
        {
            this.Meters = meters;
        }

        [DataMember]
        public double Meters { get; private set; }

        public override string ToString() => this.Meters.ToString("G6", CultureInfo.CurrentCulture) + " m";
    }

    /// <summary>An angle in radians, as the host's plug-in interface carries it.</summary>
    [DataContract]
    public struct AngleValue
    {
        public AngleValue(double radians)
        {
            this.Radians = radians;
        }

        [DataMember]
        public double Radians { get; private set; }

        public double Degrees => this.Radians * 180.0 / System.Math.PI;

        public override string ToString() => this.Degrees.ToString("0.###", CultureInfo.CurrentCulture) + "°";
    }

    /// <summary>A stage position as the host's plug-in interface carries it; every axis may be unspecified.</summary>
    [DataContract]
    public class PositionValue
    {
        [DataMember]
        public LengthValue? X { get; set; }

        [DataMember]
        public LengthValue? Y { get; set; }

        [DataMember]
        public LengthValue? Z { get; set; }

        [DataMember]
        public AngleValue? R { get; set; }

        [DataMember]
        public AngleValue? AT { get; set; }

        [DataMember]
        public AngleValue? BT { get; set; }

        public override string ToString() => $"X={this.X}, Y={this.Y}, Z={this.Z}, R={this.R}, AT={this.AT}, BT={this.BT}";
    }
}

namespace Maps.Common.Extensions
{
    using Maps.Plugins.DataTypes;

    /// <summary>Conversions between the base value types and the host's plug-in value types.</summary>
    public static class PluginTypeConversions
    {
        public static LengthValue ToPluginType(this Length length) => new LengthValue(length.Meters);

        public static Length ToBaseType(this LengthValue length) => Length.FromMeters(length.Meters);

        public static AngleValue ToPluginType(this Angle angle) => new AngleValue(angle.Radians);

        public static Angle ToBaseType(this AngleValue angle) => Angle.FromRadians(angle.Radians);

        public static PositionValue ToPluginType(this Position position)
        {
            if (position == null) return null;
            return new PositionValue
            {
                X = position.X?.ToPluginType(),
                Y = position.Y?.ToPluginType(),
                Z = position.Z?.ToPluginType(),
                R = position.R?.ToPluginType(),
                AT = position.AT?.ToPluginType(),
                BT = position.BT?.ToPluginType()
            };
        }

        public static Position ToBaseType(this PositionValue position)
        {
            if (position == null) return null;
            return new Position(
                position.X?.ToBaseType(),
                position.Y?.ToBaseType(),
                position.Z?.ToBaseType(),
                position.R?.ToBaseType(),
                position.AT?.ToBaseType(),
                position.BT?.ToBaseType());
        }
    }
}
