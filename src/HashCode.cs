using System;
using System.Collections.Generic;

#if !NETCORE
namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    /// <summary>
    /// Combines multiple hash values into a single hash.
    /// </summary>
    public struct HashCode
    {
        private int value;

        private HashCode(int val)
        {
            value = val;
        }

        /// <summary>
        /// Uses the <see cref="HashCode"/>'s implicit conversion to cast it as <see cref="int"/>.
        /// </summary>
        public static implicit operator int(HashCode hashCode)
        {
            return hashCode.value;
        }

        /// <summary>
        /// Creates a <see cref="HashCode"/> from an object.
        /// </summary>
        public static HashCode Of<T>(T item)
        {
            return new HashCode(GetHashCode(item));
        }

        /// <summary>
        /// Combines the current hash with the hash value of the newly added object.
        /// </summary>
        public HashCode And<T>(T item)
        {
            return new HashCode(CombineHashCodes(value, GetHashCode(item)));
        }

        /// <summary>
        /// Adds the hash of an object to this hash, as System.HashCode does.
        /// </summary>
        public void Add<T>(T item)
        {
            value = CombineHashCodes(value, GetHashCode(item));
        }

        /// <summary>
        /// Adds the hash the comparer gives for an object; a null object adds 0.
        /// </summary>
        public void Add<T>(T item, IEqualityComparer<T> comparer)
        {
            value = CombineHashCodes(value, item != null ? comparer.GetHashCode(item) : 0);
        }

        public int ToHashCode()
        {
            return value;
        }

        private static int CombineHashCodes(int h1, int h2)
        {
            return ((h1 << 5) + h1) ^ h2;
        }

        private static int GetHashCode<T>(T item)
        {
            return item != null ? item.GetHashCode() : 0;
        }
    }
}
#endif
