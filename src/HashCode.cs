using System;

#if !NETCORE
namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    /// <summary>
    /// Combines multiple hash values into a single hash.
    /// </summary>
    public struct HashCode
    {
        private readonly int value;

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
