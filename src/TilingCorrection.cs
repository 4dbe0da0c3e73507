/*
 * Holds one stored tiling correction, identified by its key and given either as a matrix or as
 * scale, angle and registration quality, and serialized by data contract. Equality and hashing use
 * key, matrix, scale and angle but not quality.
 */
namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    using Base.Types;
    using Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction;
    using Maps.Common.Utils;
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Runtime.Serialization;
    using System.Windows.Media;

    /// <summary>
    /// KnownType lets the data contract serializer handle Quality, declared as an interface, when
    /// it holds a RegistrationQuality.
    /// </summary>
    [DataContract]
    [KnownType(typeof(RegistrationQuality))]
    public class TilingCorrection
    {
        [DataMember(Name = "correctionKey")]
        public TilingCorrectionKey CorrectionKey { get; set; }

        [DataMember(Name = "matrix")]
        public Matrix? Matrix { get; set; }

        [DataMember(Name = "scale")]
        public double? Scale { get; set; }

        [DataMember(Name = "angle")]
        public Angle? Angle { get; set; }

        [DataMember(Name = "quality")]
        public IRegistrationQuality? Quality { get; set; }

        /// <summary>
        /// The matrix form leaves scale, angle and quality null; the position calculator takes its
        /// matrix path whenever Matrix has a value.
        /// </summary>
        public TilingCorrection(TilingCorrectionKey correctionKey, Matrix matrix)
        {
            this.CorrectionKey = correctionKey;
            this.Matrix = matrix;
        }

        /// <summary>
        /// The scale-and-angle form leaves Matrix null, which sends the position calculator to its
        /// scale-and-angle path.
        /// </summary>
        public TilingCorrection(TilingCorrectionKey correctionKey, double scale, Angle angle, IRegistrationQuality quality)
        {
            this.CorrectionKey = correctionKey;
            this.Scale = scale;
            this.Angle = angle;
            this.Quality = quality;
        }

        /// <summary>
        /// Assumes other is not null; the public override only calls it after the type test has
        /// rejected null.
        /// </summary>
        protected bool Equals([SuppressMessage("Usage", "CA1801:Review unused parameters", Justification = "Ignore for this use")] TilingCorrection other)
        {
            return object.Equals(this.CorrectionKey, other.CorrectionKey) &&
                this.Matrix.Equals(other.Matrix) &&
                this.Scale.Equals(other.Scale) &&
                this.Angle.Equals(other.Angle);
        }

        public override bool Equals(object? obj)
        {
            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            if (obj is not TilingCorrection correction)
            {
                return false;
            }

            return this.Equals(correction);
        }

        /// <summary>
        /// Combines the same four members that equality compares, so equal corrections give equal
        /// hash codes.
        /// </summary>
        public override int GetHashCode()
        {
            HashCode hashCode = default;

            hashCode.Add(this.CorrectionKey.GetHashCode());
            hashCode.Add(this.Matrix);
            hashCode.Add(this.Scale);
            hashCode.Add(this.Angle);

            return hashCode.ToHashCode();
        }
    }
}
