// Stand-in for the maker's common utility libraries: Maps.Common.Types (Decimal comparisons), Maps.Common.Utils (data-contract serialisation, culture block, hash codes, temporary paths) and Perseus.Utilities (angle conversion).
using System;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Xml;

namespace Maps.Common.Types
{
    /// <summary>
    /// Tolerant comparisons of floating-point numbers, callable as extension methods, as static methods, and
    /// (the three-argument double form) through <c>using static</c>. A null delta means <see cref="DefaultDelta"/>.
    /// </summary>
    public static class Decimal
    {
        /// <summary>Delta used when the caller gives none.</summary>
        public const double DefaultDelta = 1e-10;

        public static bool DoubleEqualsWithDelta(double value, double other, double delta)
        {
            if (value.Equals(other)) return true; // also equal infinities, and NaN with NaN
            return Math.Abs(value - other) <= delta;
        }

        public static bool DoubleEqualsWithDelta(this double value, double other, double? delta = null) =>
            DoubleEqualsWithDelta(value, other, delta ?? DefaultDelta);

        /// <summary>Two nulls are equal; a null never equals a value.</summary>
        public static bool DoubleEqualsWithDelta(this double? value, double? other, double? delta = null)
        {
            if (!value.HasValue || !other.HasValue) return value.HasValue == other.HasValue;
            return DoubleEqualsWithDelta(value.Value, other.Value, delta ?? DefaultDelta);
        }

        /// <summary>Equal when they differ by less than one unit of the <paramref name="precision"/>-th decimal place.</summary>
        public static bool DoubleEqualsWithPrecision(this double value, double other, int precision)
        {
            if (value.Equals(other)) return true;
            return Math.Abs(value - other) < Math.Pow(10.0, -precision);
        }

        /// <summary>Two nulls are equal; a null never equals a value.</summary>
        public static bool DoubleEqualsWithPrecision(this double? value, double? other, int precision)
        {
            if (!value.HasValue || !other.HasValue) return value.HasValue == other.HasValue;
            return DoubleEqualsWithPrecision(value.Value, other.Value, precision);
        }

        public static bool FloatEqualsWithDelta(this float value, float other, float delta)
        {
            if (value.Equals(other)) return true;
            return Math.Abs(value - other) <= delta;
        }
    }
}

namespace Maps.Common.Utils
{
    /// <summary>Writes objects to streams and reads them back with the framework's data-contract serializer.</summary>
    public static class DataContractSerializer
    {
        /// <summary>Writes <paramref name="obj"/> as XML, its root named after the object's own type.</summary>
        public static void Serialize(Stream stream, object obj, bool indent = true)
        {
            if (stream == null) throw new ArgumentNullException(nameof(stream));
            if (obj == null) throw new ArgumentNullException(nameof(obj));
            var serializer = new System.Runtime.Serialization.DataContractSerializer(obj.GetType());
            var settings = new XmlWriterSettings { Indent = indent, CloseOutput = false };
            using (var writer = XmlWriter.Create(stream, settings))
            {
                serializer.WriteObject(writer, obj);
            }
        }

        /// <summary>
        /// Reads a <typeparamref name="T"/> from the stream. Returns default when the stream holds another type
        /// (its root element is not the one of <typeparamref name="T"/>); throws when the XML itself is broken.
        /// </summary>
        public static T Deserialize<T>(Stream stream)
        {
            if (stream == null) throw new ArgumentNullException(nameof(stream));
            var serializer = new System.Runtime.Serialization.DataContractSerializer(typeof(T));
            using (var reader = XmlDictionaryReader.CreateTextReader(stream, new XmlDictionaryReaderQuotas { MaxStringContentLength = int.MaxValue, MaxArrayLength = int.MaxValue, MaxDepth = 256 }))
            {
                if (!serializer.IsStartObject(reader))
                {
                    return default;
                }

                return (T)serializer.ReadObject(reader);
            }
        }
    }

    /// <summary>Switches the current thread's culture for the length of a using block.</summary>
    public static class CultureBlock
    {
        public static IDisposable UseInvariantCulture() => new Block(CultureInfo.InvariantCulture);

        private sealed class Block : IDisposable
        {
            private readonly CultureInfo oldCulture;
            private readonly CultureInfo oldUiCulture;
            private readonly Thread thread;
            private bool disposed;

            public Block(CultureInfo culture)
            {
                this.thread = Thread.CurrentThread;
                this.oldCulture = this.thread.CurrentCulture;
                this.oldUiCulture = this.thread.CurrentUICulture;
                this.thread.CurrentCulture = culture;
                this.thread.CurrentUICulture = culture;
            }

            public void Dispose()
            {
                if (this.disposed) return;
                this.disposed = true;
                this.thread.CurrentCulture = this.oldCulture;
                this.thread.CurrentUICulture = this.oldUiCulture;
            }
        }
    }

    /// <summary>Combines hash codes: HashCode.Of(a).And(b)..., converted to int.</summary>
    public struct HashCode
    {
        private readonly int value;

        private HashCode(int value)
        {
            this.value = value;
        }

        public static HashCode Of<T>(T item) => new HashCode(Combine(17, item));

        public HashCode And<T>(T item) => new HashCode(Combine(this.value, item));

        public static implicit operator int(HashCode hashCode) => hashCode.value;

        public override int GetHashCode() => this.value;

        public override string ToString() => this.value.ToString(CultureInfo.InvariantCulture);

        private static int Combine<T>(int seed, T item)
        {
            unchecked
            {
                return seed * 31 + (item == null ? 0 : item.GetHashCode());
            }
        }
    }

    /// <summary>Temporary file names.</summary>
    public static class PathHelper
    {
        /// <summary>Folder under the system's temporary folder that holds the files made here.</summary>
        public static readonly string TempRoot = Path.Combine(Path.GetTempPath(), "Maps.Common.Utils.Temp");

        /// <summary>
        /// Creates an empty file with the given extension and returns its full path. Each file gets a folder of
        /// its own, so whoever removes the folder of one file removes no other.
        /// </summary>
        public static string GetTempFileName(string extension)
        {
            if (string.IsNullOrEmpty(extension)) extension = ".tmp";
            if (!extension.StartsWith(".", StringComparison.Ordinal)) extension = "." + extension;
            string folder = Path.Combine(TempRoot, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, Guid.NewGuid().ToString("N") + extension);
            using (File.Create(path))
            {
            }

            return path;
        }
    }
}

namespace Perseus.Utilities
{
    /// <summary>Unit conversions on plain numbers.</summary>
    public static class MathExtensions
    {
        /// <summary>Radians to degrees.</summary>
        public static double ToDegrees(this double radians) => radians * 180.0 / Math.PI;
    }
}
