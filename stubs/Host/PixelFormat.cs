// Stand-in for PresentationCore's System.Windows.Media.PixelFormat and PixelFormats (not in Mono): the gray formats and their bits per pixel.
using System;

namespace System.Windows.Media
{
    /// <summary>A pixel format: a name and the bits per pixel.</summary>
    public struct PixelFormat : IEquatable<PixelFormat>
    {
        private readonly string name;

        internal PixelFormat(string name, int bitsPerPixel)
        {
            this.name = name;
            BitsPerPixel = bitsPerPixel;
        }

        public int BitsPerPixel { get; }

        public bool Equals(PixelFormat other) => BitsPerPixel == other.BitsPerPixel && string.Equals(name, other.name, StringComparison.Ordinal);

        public override bool Equals(object obj) => obj is PixelFormat other && Equals(other);

        public override int GetHashCode() => (name ?? string.Empty).GetHashCode() ^ BitsPerPixel;

        public override string ToString() => name ?? "Default";
    }

    /// <summary>The pixel formats the plug-in uses.</summary>
    public static class PixelFormats
    {
        public static PixelFormat Gray16 => new PixelFormat("Gray16", 16);
    }
}
