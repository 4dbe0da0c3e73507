// Stand-in for the maker's imaging library: RIPL, the image processing operations (arithmetic, conversions, rotation, statistics).
using System;
using System.Drawing;
using System.Linq;

namespace Rendario.Imaging
{
    /// <summary>
    /// Pixel operations on RawImage. Results are computed in double precision and stored back with
    /// the target's pixel type: integer targets are rounded and clamped (saturating arithmetic).
    /// </summary>
    public sealed class RIPL : IDisposable
    {
        public BasicOperations Basic { get; } = new BasicOperations();

        public ConversionOperations Conversions { get; } = new ConversionOperations();

        public GeometricOperations Geometric { get; } = new GeometricOperations();

        public StatisticsOperations Statistics { get; } = new StatisticsOperations();

        public void Dispose()
        {
        }

        private static RawImage Create(int width, int height, RawImage.Encoding encoding, int bits, double[] values)
        {
            var image = new RawImage(width, height, encoding, bits, RawImage.Access.ReadWrite);
            image.FromDoubles(values);
            return image;
        }

        private static RawImage CreateLike(RawImage model, double[] values) =>
            Create(model.Descriptor.Width, model.Descriptor.Height, model.Descriptor.Encoding, model.Descriptor.Bits, values);

        private static void CheckSameSize(RawImage a, RawImage b)
        {
            if (a.Size != b.Size)
                throw new ArgumentException($"Image sizes differ: {a.Size} and {b.Size}.");
        }

        public sealed class BasicOperations
        {
            /// <summary>a + b, in a new image with a's pixel format.</summary>
            public RawImage Add(RawImage a, RawImage b) => Combine(a, b, (x, y) => x + y);

            /// <summary>a - b, in a new image with a's pixel format (negative results clamp to 0 for integer images).</summary>
            public RawImage Subtract(RawImage a, RawImage b) => Combine(a, b, (x, y) => x - y);

            /// <summary>destination = source - value; destination may be source.</summary>
            public void Subtract(RawImage source, double value, RawImage destination) => Map(source, destination, x => x - value);

            /// <summary>destination = source / value; destination may be source.</summary>
            public void Divide(RawImage source, double value, RawImage destination)
            {
                if (value == 0)
                    throw new DivideByZeroException("Division of an image by zero.");
                Map(source, destination, x => x / value);
            }

            /// <summary>
            /// destination = background, except where foreground (placed with its top-left corner at
            /// location) overlaps it: there backgroundWeight * background + foregroundWeight * foreground.
            /// </summary>
            public void Blend(RawImage background, RawImage foreground, Point location, double backgroundWeight,
                double foregroundWeight, RawImage destination)
            {
                CheckSameSize(background, destination);
                int width = background.Descriptor.Width, height = background.Descriptor.Height;
                int fgWidth = foreground.Descriptor.Width, fgHeight = foreground.Descriptor.Height;
                double[] bg = background.ToDoubles();
                double[] fg = foreground.ToDoubles();
                for (int y = System.Math.Max(0, location.Y); y < System.Math.Min(height, location.Y + fgHeight); y++)
                {
                    for (int x = System.Math.Max(0, location.X); x < System.Math.Min(width, location.X + fgWidth); x++)
                    {
                        int i = y * width + x;
                        bg[i] = backgroundWeight * bg[i] + foregroundWeight * fg[(y - location.Y) * fgWidth + (x - location.X)];
                    }
                }
                destination.FromDoubles(bg);
            }

            /// <summary>
            /// Stretches the values between the minPercentile and maxPercentile quantiles (0..1) of the
            /// image to [0, 1], clamping the tails, into a new 32-bit Real image.
            /// </summary>
            public RawImage Normalize(RawImage image, double minPercentile, double maxPercentile)
            {
                if (minPercentile < 0 || maxPercentile > 1 || minPercentile > maxPercentile)
                    throw new ArgumentOutOfRangeException(nameof(minPercentile), $"Percentiles {minPercentile}..{maxPercentile} must satisfy 0 <= min <= max <= 1.");
                double[] values = image.ToDoubles();
                double[] sorted = (double[])values.Clone();
                Array.Sort(sorted);
                double low = Quantile(sorted, minPercentile);
                double high = Quantile(sorted, maxPercentile);
                double range = high - low;
                for (int i = 0; i < values.Length; i++)
                {
                    double v = range > 0 ? (values[i] - low) / range : 0;
                    values[i] = v < 0 ? 0 : v > 1 ? 1 : v;
                }
                return Create(image.Descriptor.Width, image.Descriptor.Height, RawImage.Encoding.Real, 32, values);
            }

            private static double Quantile(double[] sorted, double p) =>
                sorted[(int)System.Math.Min(sorted.Length - 1, System.Math.Max(0, System.Math.Round(p * (sorted.Length - 1))))];

            private static RawImage Combine(RawImage a, RawImage b, Func<double, double, double> op)
            {
                CheckSameSize(a, b);
                double[] x = a.ToDoubles();
                double[] y = b.ToDoubles();
                for (int i = 0; i < x.Length; i++)
                    x[i] = op(x[i], y[i]);
                return CreateLike(a, x);
            }

            private static void Map(RawImage source, RawImage destination, Func<double, double> op)
            {
                CheckSameSize(source, destination);
                double[] values = source.ToDoubles();
                for (int i = 0; i < values.Length; i++)
                    values[i] = op(values[i]);
                destination.FromDoubles(values);
            }
        }

        public sealed class ConversionOperations
        {
            /// <summary>Converts to another pixel format keeping the values (integers clamp to their range).</summary>
            public RawImage Cast(RawImage image, int bits, RawImage.Encoding encoding) =>
                Create(image.Descriptor.Width, image.Descriptor.Height, encoding, bits, image.ToDoubles());

            /// <summary>
            /// Converts to another pixel format scaling full scale to full scale: integers span
            /// 0..2^bits-1, reals 0..1 (e.g. Real 0.5 becomes 128 in 8 bits, 16-bit 65535 becomes 255).
            /// </summary>
            public RawImage Recode(RawImage image, int bits, RawImage.Encoding encoding)
            {
                double factor = RawImage.FullScaleOf(encoding, bits) / RawImage.FullScaleOf(image.Descriptor.Encoding, image.Descriptor.Bits);
                double[] values = image.ToDoubles();
                for (int i = 0; i < values.Length; i++)
                    values[i] *= factor;
                return Create(image.Descriptor.Width, image.Descriptor.Height, encoding, bits, values);
            }

            /// <summary>Copies the rectangle, which must lie inside the image, into a new image.</summary>
            public RawImage Copy(RawImage image, Rectangle rectangle)
            {
                if (rectangle.Width <= 0 || rectangle.Height <= 0 || !new Rectangle(Point.Empty, image.Size).Contains(rectangle))
                    throw new ArgumentOutOfRangeException(nameof(rectangle), $"Rectangle {rectangle} is not inside the {image.Size} image.");
                int width = image.Descriptor.Width;
                double[] src = image.ToDoubles();
                var values = new double[rectangle.Width * rectangle.Height];
                for (int y = 0; y < rectangle.Height; y++)
                    Array.Copy(src, (rectangle.Y + y) * width + rectangle.X, values, y * rectangle.Width, rectangle.Width);
                return Create(rectangle.Width, rectangle.Height, image.Descriptor.Encoding, image.Descriptor.Bits, values);
            }
        }

        public sealed class GeometricOperations
        {
            /// <summary>
            /// Rotates about the image centre by the angle (positive: counter-clockwise as displayed,
            /// rows going down) into a new image of the same size and format; bilinear interpolation,
            /// areas rotated in from outside are 0.
            /// </summary>
            public RawImage Rotate(RawImage image, double rotationInRads)
            {
                int width = image.Descriptor.Width, height = image.Descriptor.Height;
                double[] src = image.ToDoubles();
                var values = new double[src.Length];
                double cos = System.Math.Cos(rotationInRads), sin = System.Math.Sin(rotationInRads);
                double cx = (width - 1) / 2.0, cy = (height - 1) / 2.0;
                for (int y = 0; y < height; y++)
                {
                    for (int x = 0; x < width; x++)
                    {
                        // Inverse mapping: the source point that lands on (x, y). With rows going
                        // down, a counter-clockwise turn by a maps (u, v) to (u cos a + v sin a, -u sin a + v cos a).
                        double dx = x - cx, dy = y - cy;
                        double sx = cx + dx * cos - dy * sin;
                        double sy = cy + dx * sin + dy * cos;
                        values[y * width + x] = Sample(src, width, height, sx, sy);
                    }
                }
                return CreateLike(image, values);
            }

            private static double Sample(double[] src, int width, int height, double x, double y)
            {
                const double eps = 1e-9;
                if (x < -eps || y < -eps || x > width - 1 + eps || y > height - 1 + eps)
                    return 0;
                x = System.Math.Min(System.Math.Max(x, 0), width - 1);
                y = System.Math.Min(System.Math.Max(y, 0), height - 1);
                int x0 = (int)System.Math.Floor(x), y0 = (int)System.Math.Floor(y);
                int x1 = System.Math.Min(x0 + 1, width - 1), y1 = System.Math.Min(y0 + 1, height - 1);
                double fx = x - x0, fy = y - y0;
                double top = src[y0 * width + x0] * (1 - fx) + src[y0 * width + x1] * fx;
                double bottom = src[y1 * width + x0] * (1 - fx) + src[y1 * width + x1] * fx;
                return top * (1 - fy) + bottom * fy;
            }
        }

        public sealed class StatisticsOperations
        {
            public double Mean(RawImage image) => image.ToDoubles().Average();

            public double Minimum(RawImage image) => image.ToDoubles().Min();

            public double Maximum(RawImage image) => image.ToDoubles().Max();
        }
    }
}
