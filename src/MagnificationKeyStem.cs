/*
 * Builds an ordered, serializable key for STEM from a MagnificationModeStem and a magnification
 * rounded to an integer. Equals, GetHashCode and CompareTo all rest on just these two fields, so
 * keys built from nearly equal readings coincide. MagnificationKeyStemComparer defines the order,
 * mode first and value second, for both generic and non-generic comparison.
 */
using Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction;
using Rendario.SharedObjects;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.Serialization;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    [DataContract(Name = "MagnificationKeyStem")]
    public struct MagnificationKeyStem : IAlignmentCorrectionKey, IEquatable<MagnificationKeyStem>, IComparable<MagnificationKeyStem>
    {
        [DataMember]
        private readonly MagnificationModeStem magnificationMode;
        [DataMember]
        private readonly int magnificationValue;
        public MagnificationModeStem MagnificationMode => magnificationMode;
        public int MagnificationValue => magnificationValue;

        /// <summary>
        /// For a MagnificationModeStem and a double magnification,
        /// creates a MagnificationKeyStem that uses integer
        /// representation of magnification (ie, rounds to an integer).
        /// </summary>
        /// <param name="magnificationMode"></param>
        /// <param name="magnification"></param>
        public MagnificationKeyStem(MagnificationModeStem magnificationMode, double magnification)
        {
            this.magnificationMode = magnificationMode;
            // Rounding is away from zero at midpoints: 12.5 gives 13, -12.5 gives -13, and 12.49
            // gives 12.
            this.magnificationValue = (int)Math.Round(magnification, MidpointRounding.AwayFromZero);
        }

        public override string ToString()
                    => string.Format("({0}, {1})", magnificationMode, magnificationValue.ToString(CultureInfo.InvariantCulture));
        public bool Equals(MagnificationKeyStem other) => magnificationMode == other.magnificationMode && magnificationValue == other.magnificationValue;
        public override bool Equals(object obj)
        {
            // A null argument or one of another type is never equal.
            if (obj is MagnificationKeyStem)
            {
                MagnificationKeyStem other = (MagnificationKeyStem)obj;
                return this.Equals(other);
            }

            return false;
        }
        public override int GetHashCode()
        {
            // Only the mode and value feed the hash, which keeps it consistent with Equals. For
            // example, a mode whose underlying value is 2 with a value of 100 hashes to 2 + 400 =
            // 402.
            return ((Int32)magnificationMode) + magnificationValue * 4;
        }
        public static bool operator ==(MagnificationKeyStem a, MagnificationKeyStem b) => a.Equals(b);
        public static bool operator !=(MagnificationKeyStem a, MagnificationKeyStem b) => !a.Equals(b);

        public int CompareTo(MagnificationKeyStem other)
        {
            // A fresh stateless comparer is used per call, so CompareTo and the comparer class can
            // never disagree.
            var comparer = new MagnificationKeyStemComparer();
            return comparer.Compare(this, other);
        }
    }

    public class MagnificationKeyStemComparer : IComparer<MagnificationKeyStem>, IComparer
    {
        public int Compare(object x, object y)
        {
            if (x is MagnificationKeyStem && y is MagnificationKeyStem)
            {
                var x1 = (MagnificationKeyStem)x;
                var y1 = (MagnificationKeyStem)y;
                return Compare(x1, y1);
            }
            // When either argument is not a boxed MagnificationKeyStem, including null, the result
            // is -1.
            return -1;
        }

        public int Compare(MagnificationKeyStem x, MagnificationKeyStem y)
        {
            // The ordering is lexicographic: for example, (mode A, 50) precedes (mode A, 80), and
            // any key of a lower mode precedes all keys of a higher mode.
            int modeCompare = x.MagnificationMode.CompareTo(y.MagnificationMode);
            if (modeCompare != 0)
                return modeCompare;
            return x.MagnificationValue.CompareTo(y.MagnificationValue);
        }
    }
}
