/*
 * Holds a camera name, magnification mode and magnification as the context in which an EFTEM field
 * of view was valid. FromAcquisitionParameters builds one from EFTEM acquisition parameters and
 * requires all three values to be set. Two contexts are equal when all three fields match, whether
 * compared through IsContentEqualTo, Equals or ==. GetHashCode mixes the same fields, so equal
 * contexts hash alike.
 */
using System;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    /// <summary>
    /// Represents the context the field of view was valid for. This class should be immutable.
    /// </summary>
    public class FovContextEftem : FovContext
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
        /// Creates a new instance of the <see cref="FovContextEftem"/> class with the specified values.
        /// </summary>
        /// <param name="cameraName"></param>
        /// <param name="magnificationMode"></param>
        /// <param name="magnification"></param>
        public FovContextEftem(string cameraName, MagnificationModeTem magnificationMode, double magnification)
        {
            CameraName = cameraName;
            MagnificationMode = magnificationMode;
            Magnification = magnification;
        }

        /// <inheritdoc />
        public override bool IsContentEqualTo(FovContext other)
        {
            FovContextEftem otherTem = other as FovContextEftem;
            // This calls the overloaded == below against null. It is true only when the cast
            // failed, for example when other is null or a FovContextTem.
            if (otherTem == default(FovContextEftem))
                return false;

            // Overload resolution picks the protected Equals(FovContextEftem), which skips the
            // exact-type check. A derived instance with the same values therefore counts as equal
            // here.
            return this.Equals(otherTem);
        }

        protected bool Equals(FovContextEftem other)
        {
            // Magnification is compared exactly with double.Equals, so 1000.0 and 1000.0000001
            // differ. Two null camera names are equal.
            return string.Equals(CameraName, other.CameraName) && MagnificationMode == other.MagnificationMode && Magnification.Equals(other.Magnification);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            // The runtime types must match exactly, so a derived type never equals a base instance
            // through this path.
            if (obj.GetType() != this.GetType()) return false;
            return Equals((FovContextEftem)obj);
        }

        public override int GetHashCode()
        {
            // A null camera name hashes as the empty string. Null and "" names share a hash code
            // but still compare unequal.
            return MagnificationMode.GetHashCode() ^ Magnification.GetHashCode() ^ (CameraName != null ? CameraName.GetHashCode() : string.Empty.GetHashCode());
        }

        public static bool operator == (FovContextEftem lhs, FovContextEftem rhs)
        {
            if (ReferenceEquals(lhs, rhs)) return true;
            // Two nulls were already caught by the reference check above, so exactly one null
            // reaches this line and gives false.
            if (ReferenceEquals(lhs, null) || ReferenceEquals(rhs, null)) return false;
            return lhs.Equals(rhs);
        }
        public static bool operator != (FovContextEftem lhs, FovContextEftem rhs)
        {
            return !(lhs == rhs);
        }

        public static FovContextEftem FromAcquisitionParameters(AcquisitionParametersEftem ap)
        {
            // All three values must be present, because the nullable mode and magnification are
            // unwrapped with .Value below. A null ap throws a NullReferenceException on the first
            // property access.
            if (ap.CameraName == null || ap.MagnificationMode == null || ap.Magnification == null)
            {
                throw new ArgumentException("The camera and magnification need to be fully specified in order to create the FOV context.");
            }
            return new FovContextEftem(ap.CameraName, ap.MagnificationMode.Value, ap.Magnification.Value);
        }
    }
}
