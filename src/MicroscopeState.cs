/*
 * Holds the instrument and condenser modes shared by every snapshot. It is also the base that TEM
 * and STEM snapshots extend, by overriding the virtual Equals(MicroscopeState) and ToString. It
 * supplies a component-wise SizeF tolerance helper for subclasses.
 */
using Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction;
using Rendario.Applications.Perseus.Plugin.TEM.Manager.Properties;
using Maps.Common.Types;
using System.Drawing;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    /// <summary>
    /// State of instrument at a high-level.
    /// </summary>
    public class MicroscopeState : System.IEquatable<MicroscopeState>
    {
        public InstrumentMode InstrumentMode { get; }
        public CondenserMode CondenserMode { get; }

        protected MicroscopeState(InstrumentMode instrumentMode, CondenserMode condenserMode)
        {
            InstrumentMode = instrumentMode;
            CondenserMode = condenserMode;
        }

        public override bool Equals(object obj)
        {
            // An argument that is not a MicroscopeState becomes null and compares unequal.
            return Equals(obj as MicroscopeState);
        }

        public virtual bool Equals(MicroscopeState other)
        {
            return other != null &&
                   InstrumentMode == other.InstrumentMode &&
                   CondenserMode == other.CondenserMode;
        }

        public static bool operator ==(MicroscopeState left, MicroscopeState right)
        {
            // Two nulls are equal. When only the right side is null, Equals receives null and
            // returns false.
            if (left is null)
                return right is null;
            return left.Equals(right);
        }

        public static bool operator !=(MicroscopeState left, MicroscopeState right)
        {
            return !(left == right);
        }

        public override int GetHashCode()
        {
            // Hashing always throws, so these objects cannot serve as keys in hash-based
            // collections.
            throw new System.NotImplementedException(Resources.MicroscopeState_GetHashCode_HashCodeNotSupported);
        }

        public override string ToString()
        {
            return string.Format("InstrumentMode {0}\r\nCondenserMode {1}", InstrumentMode, CondenserMode);
        }

        protected static bool SizeFEquals(SizeF left, SizeF right, float epsilon)
        {
            // Width and height are checked separately against the same epsilon, and both must
            // pass.
            return Decimal.FloatEqualsWithDelta(left.Width, right.Width, epsilon) &&
                Decimal.FloatEqualsWithDelta(left.Height, right.Height, epsilon);
        }
    }
}
