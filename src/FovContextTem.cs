/*
 * Records the camera name, magnification mode and magnification that a TEM field of view was valid
 * for. FromAcquisitionParameters creates one from TEM acquisition parameters. Equality compares
 * all three fields by value through IsContentEqualTo, Equals and ==. The hash code is built from
 * those same fields, so equal contexts hash alike.
 */
using System;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    /// <summary>
    /// Represents the context the field of view was valid for. This class should be immutable.
    /// </summary>
    public class FovContextTem : FovContext
    {
        /// <summary>
        /// Gets the camera name.
        /// </summary>
        public string CameraName { get; }

        /// <summary>
        /// Gets the magnification mode.
        /// </summary>
        public MagnificationModeTem MagnificationMode { get; }

        /// <summary>
        /// Gets the magnification.
        /// </summary>
        public double Magnification { get; }

        /// <summary>
        /// Creates a new instance of the <see cref="FovContextTem"/> class with the specified values.
        /// </summary>
        /// <param name="cameraName"></param>
        /// <param name="magnificationMode"></param>
        /// <param name="magnification"></param>
        public FovContextTem(string cameraName, MagnificationModeTem magnificationMode, double magnification)
        {
            CameraName = cameraName;
            MagnificationMode = magnificationMode;
            Magnification = magnification;
        }

        /// <inheritdoc />
        public override bool IsContentEqualTo(FovContext other)
        {
            FovContextTem otherTem = other as FovContextTem;
            // This comparison uses the overloaded == against null. It is true only when other was
            // null or not a FovContextTem, for example a FovContextEftem.
            if (otherTem == default(FovContextTem))
                return false;

            // The protected Equals(FovContextTem) overload is chosen here, which bypasses the
            // exact-type check. A subclass with identical values is therefore content-equal.
            return this.Equals(otherTem);
        }

        protected bool Equals(FovContextTem other)
        {
            // The doubles must match exactly, so a magnification of 500.0 differs from 500.0001. A
            // null camera name equals only another null name.
            return string.Equals(CameraName, other.CameraName) && MagnificationMode == other.MagnificationMode && Magnification.Equals(other.Magnification);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            // Instances of different runtime types are never equal here, even with identical field
            // values.
            if (obj.GetType() != this.GetType()) return false;
            return Equals((FovContextTem)obj);
        }

        public override int GetHashCode()
        {
            // The three field hashes are XORed together. A null camera name is hashed like the
            // empty string, which is consistent because equal contexts still hash the same.
            return MagnificationMode.GetHashCode() ^ Magnification.GetHashCode() ^ (CameraName != null ? CameraName.GetHashCode() : string.Empty.GetHashCode());
        }

        public static bool operator == (FovContextTem lhs, FovContextTem rhs)
        {
            if (ReferenceEquals(lhs, rhs)) return true;
            // Reaching this line means the references differ, so a single null side makes the
            // result false.
            if (ReferenceEquals(lhs, null) || ReferenceEquals(rhs, null)) return false;
            return lhs.Equals(rhs);
        }
        public static bool operator != (FovContextTem lhs, FovContextTem rhs)
        {
            return !(lhs == rhs);
        }

        public static FovContextTem FromAcquisitionParameters(AcquisitionParametersTem ap)
        {
            // The camera name, mode and magnification must all be set before the nullable values
            // are unwrapped below. Otherwise an ArgumentException is thrown.
            if (ap.CameraName == null || ap.MagnificationMode == null || ap.Magnification == null)
            {
                throw new ArgumentException("The camera and magnification need to be fully specified in order to create the FOV context.");
            }
            return new FovContextTem(ap.CameraName, ap.MagnificationMode.Value, ap.Magnification.Value);
        }
    }
}
