// Stand-in for the maker's imaging library: image file writers and the TIFF reader (real files, TIFF through BitMiracle.LibTiff.NET).
using System;
using System.Collections.Generic;
using System.IO;
using BitMiracle.LibTiff.Classic;

namespace Rendario.Imaging.IO
{
    /// <summary>
    /// Base of the image file writers: Write takes the image, Close (or Dispose) writes the file.
    /// </summary>
    public abstract class ImageFileWriter : IDisposable
    {
        private bool closed;

        protected ImageFileWriter(string fileName)
        {
            if (string.IsNullOrEmpty(fileName))
                throw new ArgumentException("A file name is required.", nameof(fileName));
            FileName = fileName;
        }

        public string FileName { get; }

        public abstract void Write(RawImage image);

        public void Close()
        {
            if (closed)
                return;
            closed = true;
            Flush();
        }

        public void Dispose() => Close();

        protected abstract void Flush();

        /// <summary>Writes one image to a file whose type the extension gives (.tif/.tiff or .raw).</summary>
        public static void Save(string fileName, RawImage image)
        {
            string extension = Path.GetExtension(fileName).ToLowerInvariant();
            using (ImageFileWriter writer = extension == ".raw" ? new RawFileWriter(fileName)
                   : extension == ".tif" || extension == ".tiff" ? new TiffFileWriter(fileName)
                   : throw new NotSupportedException($"No image writer for '{extension}' files."))
            {
                writer.Write(image);
                writer.Close();
            }
        }

        /// <summary>The image's pixels as bytes in machine order, row after row.</summary>
        internal static byte[] PixelBytes(RawImage image)
        {
            Array pixels = image.RawPixels;
            var bytes = new byte[Buffer.ByteLength(pixels)];
            Buffer.BlockCopy(pixels, 0, bytes, 0, bytes.Length);
            return bytes;
        }
    }

    /// <summary>
    /// Writes grey-level TIFF files, one page per Write, uncompressed. RendarioXmlPrivateData (UTF-8
    /// XML) is stored in a private tag of the first page; it may be set before or after Write.
    /// </summary>
    public class TiffFileWriter : ImageFileWriter
    {
        private readonly List<(ImageDescriptor Descriptor, byte[] Pixels)> pages = new List<(ImageDescriptor, byte[])>();

        public TiffFileWriter(string fileName) : base(fileName)
        {
        }

        public string RendarioXmlPrivateData { get; set; }

        public override void Write(RawImage image)
        {
            if (image == null)
                throw new ArgumentNullException(nameof(image));
            pages.Add((image.Descriptor, PixelBytes(image)));
        }

        protected override void Flush()
        {
            if (pages.Count == 0)
                return;
            TiffTags.Register();
            using (Tiff tiff = Tiff.Open(FileName, "w") ?? throw new IOException($"Cannot create the TIFF file '{FileName}'."))
            {
                for (int page = 0; page < pages.Count; page++)
                {
                    var (d, pixels) = pages[page];
                    tiff.SetField(TiffTag.IMAGEWIDTH, d.Width);
                    tiff.SetField(TiffTag.IMAGELENGTH, d.Height);
                    tiff.SetField(TiffTag.SAMPLESPERPIXEL, 1);
                    tiff.SetField(TiffTag.BITSPERSAMPLE, d.Bits);
                    tiff.SetField(TiffTag.SAMPLEFORMAT, d.Encoding == RawImage.Encoding.Real ? SampleFormat.IEEEFP : SampleFormat.UINT);
                    tiff.SetField(TiffTag.PHOTOMETRIC, Photometric.MINISBLACK);
                    tiff.SetField(TiffTag.PLANARCONFIG, PlanarConfig.CONTIG);
                    tiff.SetField(TiffTag.COMPRESSION, Compression.NONE);
                    tiff.SetField(TiffTag.ROWSPERSTRIP, d.Height);
                    if (page == 0 && !string.IsNullOrEmpty(RendarioXmlPrivateData))
                    {
                        byte[] xml = System.Text.Encoding.UTF8.GetBytes(RendarioXmlPrivateData);
                        tiff.SetField(TiffTags.RendarioXml, xml.Length, xml);
                    }

                    int rowBytes = pixels.Length / d.Height;
                    var row = new byte[rowBytes];
                    for (int y = 0; y < d.Height; y++)
                    {
                        Buffer.BlockCopy(pixels, y * rowBytes, row, 0, rowBytes);
                        if (!tiff.WriteScanline(row, y))
                            throw new IOException($"Cannot write row {y} of '{FileName}'.");
                    }
                    tiff.WriteDirectory();
                }
            }
        }
    }

    /// <summary>Writes the pixels of each image, headerless, in machine byte order, row after row.</summary>
    public class RawFileWriter : ImageFileWriter
    {
        private readonly List<byte[]> images = new List<byte[]>();

        public RawFileWriter(string fileName) : base(fileName)
        {
        }

        public override void Write(RawImage image) =>
            images.Add(PixelBytes(image ?? throw new ArgumentNullException(nameof(image))));

        protected override void Flush()
        {
            using (var stream = File.Create(FileName))
            {
                foreach (byte[] bytes in images)
                    stream.Write(bytes, 0, bytes.Length);
            }
        }
    }

    /// <summary>Reads the first page of a grey-level TIFF file and its private XML data.</summary>
    public class TiffFileReader : IDisposable
    {
        private Tiff tiff;

        public TiffFileReader(string fileName)
        {
            if (!File.Exists(fileName))
                throw new FileNotFoundException($"TIFF file '{fileName}' not found.", fileName);
            TiffTags.Register();
            FileName = fileName;
            tiff = Tiff.Open(fileName, "r") ?? throw new IOException($"'{fileName}' is not a readable TIFF file.");
            FieldValue[] xml = tiff.GetField(TiffTags.RendarioXml);
            if (xml != null && xml.Length >= 2 && xml[1].Value is byte[] bytes && bytes.Length > 0)
                RendarioXmlPrivateData = System.Text.Encoding.UTF8.GetString(bytes);
        }

        public string FileName { get; }

        /// <summary>The XML stored by TiffFileWriter, or null when the file has none.</summary>
        public string RendarioXmlPrivateData { get; }

        /// <summary>The pixels of the first page: unsigned 8/16/32-bit as Integer, 32/64-bit float as Real.</summary>
        internal RawImage ReadImage()
        {
            if (tiff == null)
                throw new ObjectDisposedException(nameof(TiffFileReader));
            tiff.SetDirectory(0);
            int width = tiff.GetField(TiffTag.IMAGEWIDTH)[0].ToInt();
            int height = tiff.GetField(TiffTag.IMAGELENGTH)[0].ToInt();
            int bits = tiff.GetFieldDefaulted(TiffTag.BITSPERSAMPLE)[0].ToInt();
            int samples = tiff.GetFieldDefaulted(TiffTag.SAMPLESPERPIXEL)[0].ToInt();
            var format = (SampleFormat)tiff.GetFieldDefaulted(TiffTag.SAMPLEFORMAT)[0].ToInt();
            if (samples != 1)
                throw new NotSupportedException($"'{FileName}' has {samples} samples per pixel; only grey-level images are read.");
            RawImage.Encoding encoding = format == SampleFormat.IEEEFP ? RawImage.Encoding.Real
                : format == SampleFormat.UINT ? RawImage.Encoding.Integer
                : throw new NotSupportedException($"'{FileName}' has sample format {format}.");

            var image = new RawImage(width, height, encoding, bits, RawImage.Access.ReadWrite);
            Array pixels = image.RawPixels;
            int rowBytes = Buffer.ByteLength(pixels) / height;
            var row = new byte[tiff.ScanlineSize()];
            for (int y = 0; y < height; y++)
            {
                if (!tiff.ReadScanline(row, y))
                    throw new IOException($"Cannot read row {y} of '{FileName}'.");
                Buffer.BlockCopy(row, 0, pixels, y * rowBytes, rowBytes);
            }
            return image;
        }

        public void Close()
        {
            tiff?.Dispose();
            tiff = null;
        }

        public void Dispose() => Close();
    }

    /// <summary>Registers the private tag that holds the XML data with LibTiff (once per process).</summary>
    internal static class TiffTags
    {
        /// <summary>A tag number from the TIFF private range chosen for this stand-in.</summary>
        public const TiffTag RendarioXml = (TiffTag)65100;

        private static readonly object Sync = new object();
        private static bool registered;
        private static Tiff.TiffExtendProc parent;

        public static void Register()
        {
            lock (Sync)
            {
                if (registered)
                    return;
                registered = true;
                parent = Tiff.SetTagExtender(Extend);
            }
        }

        private static void Extend(Tiff tiff)
        {
            var fields = new[]
            {
                new TiffFieldInfo(RendarioXml, TiffFieldInfo.Variable2, TiffFieldInfo.Variable2, TiffType.UNDEFINED,
                    FieldBit.Custom, true, true, "RendarioXmlPrivateData")
            };
            tiff.MergeFieldInfo(fields, fields.Length);
            parent?.Invoke(tiff);
        }
    }
}
