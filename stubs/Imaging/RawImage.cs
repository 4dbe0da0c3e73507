// Stand-in for the maker's imaging library: RawImage, an in-memory grey-level image with typed pixel accessors.
using System;
using System.Drawing;

namespace Rendario.Imaging
{
    /// <summary>
    /// A width x height grey-level image held in a typed array, row after row. Integer and Raw are
    /// unsigned (8 bits: byte, 16: ushort, 32: uint); Real is floating point (32: float, 64: double).
    /// </summary>
    public sealed class RawImage : IDisposable
    {
        public enum Encoding
        {
            Raw,
            Integer,
            Real
        }

        public enum Access
        {
            Read,
            ReadWrite
        }

        private readonly Access access;
        private Array pixels;

        public RawImage(int width, int height, Encoding encoding, int bits, Access access)
        {
            if (width <= 0 || height <= 0)
                throw new ArgumentOutOfRangeException(nameof(width), $"Image size {width}x{height} must be positive.");
            Descriptor = new ImageDescriptor(width, height, encoding, bits);
            this.access = access;
            pixels = Array.CreateInstance(ElementType(encoding, bits), width * height);
        }

        public RawImage(Size size, Encoding encoding, int bits, Access access)
            : this(size.Width, size.Height, encoding, bits, access)
        {
        }

        public ImageDescriptor Descriptor { get; }

        public Size Size => new Size(Descriptor.Width, Descriptor.Height);

        public ReadAccessor<T> GetReadAccess<T>() where T : struct => new ReadAccessor<T>(this, Pixels<T>());

        public WriteAccessor<T> GetWriteAccess<T>() where T : struct
        {
            if (access != Access.ReadWrite)
                throw new InvalidOperationException("The image was created read-only.");
            return new WriteAccessor<T>(this, Pixels<T>());
        }

        public void Dispose() => pixels = null;

        /// <summary>The element type that stores pixels of the given encoding and depth.</summary>
        internal static Type ElementType(Encoding encoding, int bits)
        {
            switch (encoding)
            {
                case Encoding.Raw:
                case Encoding.Integer:
                    switch (bits)
                    {
                        case 8: return typeof(byte);
                        case 16: return typeof(ushort);
                        case 32: return typeof(uint);
                    }
                    break;
                case Encoding.Real:
                    switch (bits)
                    {
                        case 32: return typeof(float);
                        case 64: return typeof(double);
                    }
                    break;
            }
            throw new NotSupportedException($"Unsupported pixel format: {bits}-bit {encoding}.");
        }

        /// <summary>Largest value of the pixel type (1 for Real: the full scale that Recode maps).</summary>
        internal static double FullScaleOf(Encoding encoding, int bits) => encoding == Encoding.Real ? 1.0 : System.Math.Pow(2, bits) - 1;

        internal Array RawPixels => pixels ?? throw new ObjectDisposedException(nameof(RawImage));

        private T[] Pixels<T>()
        {
            if (!(RawPixels is T[] typed))
                throw new InvalidOperationException(
                    $"A {Descriptor.Bits}-bit {Descriptor.Encoding} image holds {pixels.GetType().GetElementType().Name} pixels, not {typeof(T).Name}.");
            return typed;
        }

        /// <summary>All pixels as doubles, row after row.</summary>
        internal double[] ToDoubles()
        {
            var src = RawPixels;
            var values = new double[src.Length];
            switch (src)
            {
                case byte[] a: for (int i = 0; i < a.Length; i++) values[i] = a[i]; break;
                case ushort[] a: for (int i = 0; i < a.Length; i++) values[i] = a[i]; break;
                case uint[] a: for (int i = 0; i < a.Length; i++) values[i] = a[i]; break;
                case float[] a: for (int i = 0; i < a.Length; i++) values[i] = a[i]; break;
                case double[] a: Array.Copy(a, values, a.Length); break;
            }
            return values;
        }

        /// <summary>Stores doubles into the pixels: integers are rounded and clamped to their range.</summary>
        internal void FromDoubles(double[] values)
        {
            var dst = RawPixels;
            if (values.Length != dst.Length)
                throw new ArgumentException("Pixel count differs from the image size.");
            switch (dst)
            {
                case byte[] a: for (int i = 0; i < a.Length; i++) a[i] = (byte)Clamp(values[i], byte.MaxValue); break;
                case ushort[] a: for (int i = 0; i < a.Length; i++) a[i] = (ushort)Clamp(values[i], ushort.MaxValue); break;
                case uint[] a: for (int i = 0; i < a.Length; i++) a[i] = (uint)Clamp(values[i], uint.MaxValue); break;
                case float[] a: for (int i = 0; i < a.Length; i++) a[i] = (float)values[i]; break;
                case double[] a: Array.Copy(values, a, a.Length); break;
            }
        }

        private static double Clamp(double value, double max)
        {
            if (double.IsNaN(value) || value <= 0) return 0;
            return value >= max ? max : System.Math.Round(value, MidpointRounding.AwayFromZero);
        }

        /// <summary>Reads pixels by [row, column].</summary>
        public class ReadAccessor<T> where T : struct
        {
            protected readonly T[] Pixels;
            private readonly int width;
            private readonly int height;

            internal ReadAccessor(RawImage image, T[] pixels)
            {
                Pixels = pixels;
                width = image.Descriptor.Width;
                height = image.Descriptor.Height;
            }

            public T this[int row, int column] => Pixels[Index(row, column)];

            protected int Index(int row, int column)
            {
                if ((uint)row >= (uint)height || (uint)column >= (uint)width)
                    throw new IndexOutOfRangeException($"Pixel [{row}, {column}] is outside the {width}x{height} image.");
                return row * width + column;
            }
        }

        /// <summary>Reads and writes pixels by [row, column].</summary>
        public sealed class WriteAccessor<T> : ReadAccessor<T> where T : struct
        {
            internal WriteAccessor(RawImage image, T[] pixels) : base(image, pixels)
            {
            }

            public new T this[int row, int column]
            {
                get => Pixels[Index(row, column)];
                set => Pixels[Index(row, column)] = value;
            }
        }
    }

    /// <summary>Size and pixel format of a RawImage.</summary>
    public sealed class ImageDescriptor
    {
        public ImageDescriptor(int width, int height, RawImage.Encoding encoding, int bits)
        {
            Width = width;
            Height = height;
            Encoding = encoding;
            Bits = bits;
        }

        public int Width { get; }

        public int Height { get; }

        public RawImage.Encoding Encoding { get; }

        public int Bits { get; }
    }
}
