// Stand-in for the host application's analytics (EDS) service: one provider whose acquisition licence is refused unless a test grants it, and one data set per tile layer.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using BitMiracle.LibTiff.Classic;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services.AnalyticsService.AnalyticsProvider;
using Maps.Plugins.Interfaces.Services.AnalyticsService.AnalyticsProvider.Dataset;
using Rendario.Imaging;
using Rendario.Imaging.IO;

namespace Stubs.HostServices
{
    /// <summary>
    /// The analytics service. IsAvailable is given to the constructor (default true: a provider is
    /// installed). Each tile layer gets its own data set on first request; its acquisition is
    /// disabled until the layer's parameters enable it, and it cannot acquire until a test says so.
    /// Images a data set acquires are written under TemporaryFolder, one sub-folder per acquisition.
    /// </summary>
    public sealed class AnalyticsService : IAnalyticsService
    {
        private readonly Dictionary<Guid, AnalyticsDataset> datasets = new Dictionary<Guid, AnalyticsDataset>();
        private readonly AnalyticsProvider provider;

        public AnalyticsService(bool isAvailable = true, string temporaryFolder = null)
        {
            IsAvailable = isAvailable;
            TemporaryFolder = Path.GetFullPath(temporaryFolder ?? Path.Combine(Path.GetTempPath(), "StubsAnalytics"));
            provider = new AnalyticsProvider();
        }

        public bool IsAvailable { get; }

        public string TemporaryFolder { get; }

        public IAnalyticsProvider Current => IsAvailable ? provider : null;

        /// <summary>The provider, for tests (its licence setter).</summary>
        public AnalyticsProvider Provider => provider;

        public IAnalyticsDataset GetDataset(ITileLayer tileLayer)
        {
            if (!IsAvailable || tileLayer == null) return null;
            lock (datasets)
            {
                if (!datasets.TryGetValue(tileLayer.Guid, out var dataset))
                    datasets[tileLayer.Guid] = dataset = new AnalyticsDataset(tileLayer, TemporaryFolder);
                return dataset;
            }
        }

        /// <summary>The data set of a layer, for tests (its CanAcquire setter); null when none was made yet.</summary>
        public AnalyticsDataset FindDataset(Guid tileLayerGuid)
        {
            lock (datasets) return datasets.TryGetValue(tileLayerGuid, out var d) ? d : null;
        }
    }

    /// <summary>
    /// The analytics provider. Its acquisition licence is refused; only a test may grant it
    /// (SetAcquisitionLicensedForTest). Analytics TIFF tags are the ImageDescription tag its data
    /// sets write, starting with "Analytics;".
    /// </summary>
    public sealed class AnalyticsProvider : IAnalyticsProvider
    {
        public const string TagPrefix = "Analytics;";

        public bool IsAcquisitionLicensed { get; private set; }

        /// <summary>For tests only: grants or refuses the acquisition licence.</summary>
        public void SetAcquisitionLicensedForTest(bool licensed) => IsAcquisitionLicensed = licensed;

        public bool AreTiffTagsAvailable(string imagePath) => ReadAnalyticsTag(imagePath) != null;

        public bool CopyImageTiffTags(string sourceImagePath, string targetImagePath)
        {
            string tag = ReadAnalyticsTag(sourceImagePath);
            if (tag == null || !File.Exists(targetImagePath)) return false;

            // Opening through the imaging stand-in's reader registers its private tag, so that tag is kept.
            using (new TiffFileReader(targetImagePath)) { }
            using (Tiff tiff = Tiff.Open(targetImagePath, "r+"))
            {
                if (tiff == null) return false;
                if (!tiff.SetField(TiffTag.IMAGEDESCRIPTION, tag)) return false;
                return tiff.RewriteDirectory();
            }
        }

        /// <summary>The analytics ImageDescription of a TIFF file, null when it has none or is no TIFF.</summary>
        public static string ReadAnalyticsTag(string imagePath)
        {
            if (string.IsNullOrEmpty(imagePath) || !File.Exists(imagePath)) return null;
            try
            {
                using (new TiffFileReader(imagePath)) { }
                using (Tiff tiff = Tiff.Open(imagePath, "r"))
                {
                    FieldValue[] description = tiff?.GetField(TiffTag.IMAGEDESCRIPTION);
                    string text = description?[0].ToString();
                    return text != null && text.StartsWith(TagPrefix, StringComparison.Ordinal) ? text : null;
                }
            }
            catch (IOException)
            {
                return null;
            }
        }
    }

    public sealed class AnalyticsChannelMetadata : IAnalyticsChannelMetadata
    {
        public AnalyticsChannelMetadata(string name, Color color, bool isAdditive)
        {
            Name = name; Color = color; IsAdditive = isAdditive;
        }

        public string Name { get; }
        public Color Color { get; }
        public bool IsAdditive { get; }
    }

    public sealed class AnalyticsChannel : IAnalyticsChannel
    {
        public AnalyticsChannel(Guid id, IAnalyticsChannelMetadata metadata)
        {
            Id = id; ChannelMetadata = metadata;
        }

        public Guid Id { get; }
        public IAnalyticsChannelMetadata ChannelMetadata { get; }
    }

    /// <summary>
    /// The analytics data set of one tile layer: a HAADF reference channel and two element maps.
    /// CanAcquire is false (hint: no licence) until a test sets it. An acquisition writes one
    /// 16-bit TIFF per channel and one spectrum text file, computed from the tile position, into
    /// its own folder.
    /// </summary>
    public sealed class AnalyticsDataset : IAnalyticsDataset
    {
        private readonly ITileLayer tileLayer;
        private readonly string temporaryFolder;
        private bool canAcquire;
        private string canAcquireHint = "Analytics acquisition is not licensed.";
        private bool isAcquisitionEnabled;
        private volatile bool stopRequested;

        internal AnalyticsDataset(ITileLayer tileLayer, string temporaryFolder)
        {
            this.tileLayer = tileLayer;
            this.temporaryFolder = temporaryFolder;
            Channels = new List<IAnalyticsChannel>
            {
                new AnalyticsChannel(Guid.NewGuid(), new AnalyticsChannelMetadata("HAADF", Color.White, false)),
                new AnalyticsChannel(Guid.NewGuid(), new AnalyticsChannelMetadata("Fe K", Color.Red, true)),
                new AnalyticsChannel(Guid.NewGuid(), new AnalyticsChannelMetadata("O K", Color.Lime, true)),
            };
        }

        public bool CanAcquire => canAcquire;
        public string CanAcquireHint => canAcquire ? string.Empty : canAcquireHint;
        public event EventHandler CanAcquireChanged;

        /// <summary>For tests only: lets the data set acquire (or not), with the hint shown when it cannot.</summary>
        public void SetCanAcquireForTest(bool value, string hint = null)
        {
            if (hint != null) canAcquireHint = hint;
            if (canAcquire == value) return;
            canAcquire = value;
            CanAcquireChanged?.Invoke(this, EventArgs.Empty);
        }

        public bool IsAcquisitionEnabled
        {
            get => isAcquisitionEnabled;
            set
            {
                if (isAcquisitionEnabled == value) return;
                isAcquisitionEnabled = value;
                IsAcquisitionEnabledChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public event EventHandler IsAcquisitionEnabledChanged;

        /// <summary>Dwell of 10 µs per pixel and one 2 s spectrum read-out per tile.</summary>
        public TimeSpan EstimatedTime =>
            TimeSpan.FromSeconds(2 + 10e-6 * Math.Max(1, tileLayer.TilePixelWidth) * Math.Max(1, tileLayer.TilePixelHeight));

        public IEnumerable<IAnalyticsChannel> Channels { get; }

        public int AcquisitionCount { get; private set; }

        public List<IImageResult> Acquire(AcquisitionParameters parameters)
        {
            if (parameters == null) throw new ArgumentNullException(nameof(parameters));
            if (!canAcquire) return null;
            stopRequested = false;

            int width = Math.Max(8, Math.Min(tileLayer.TilePixelWidth, 512));
            int height = Math.Max(8, Math.Min(tileLayer.TilePixelHeight, 512));
            string folder = Path.Combine(temporaryFolder, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);

            var counts = new Dictionary<string, double>();
            var images = new List<(IAnalyticsChannel Channel, string Path)>();
            int index = 0;
            foreach (var channel in Channels)
            {
                if (stopRequested) return null;
                string path = Path.Combine(folder, $"{channel.ChannelMetadata.Name.Replace(' ', '_')}_X{parameters.X}-Y{parameters.Y}.tif");
                counts[channel.ChannelMetadata.Name] = WriteChannelImage(path, channel, index++, parameters, width, height);
                images.Add((channel, path));
            }

            string spectrum = Path.Combine(folder, $"Spectrum_X{parameters.X}-Y{parameters.Y}.txt");
            File.WriteAllLines(spectrum, counts.Select(c => string.Format(CultureInfo.InvariantCulture, "{0}\t{1:0}", c.Key, c.Value)));

            AcquisitionCount++;
            return images.Select(i => (IImageResult)new Maps.Plugins.Data.ImageResult(i.Channel.Id, i.Path, new[] { i.Path, spectrum },
                new Dictionary<string, string>
                {
                    ["Analytics.Channel"] = i.Channel.ChannelMetadata.Name,
                    ["Analytics.TileX"] = parameters.X.ToString(CultureInfo.InvariantCulture),
                    ["Analytics.TileY"] = parameters.Y.ToString(CultureInfo.InvariantCulture),
                })).ToList();
        }

        public void Stop() => stopRequested = true;

        /// <summary>
        /// Writes the channel's map: a pattern over the whole grid (so neighbouring tiles continue
        /// each other), different per channel. Returns the sum of its counts.
        /// </summary>
        private static double WriteChannelImage(string path, IAnalyticsChannel channel, int channelIndex, AcquisitionParameters p, int width, int height)
        {
            var image = new RawImage(width, height, RawImage.Encoding.Integer, 16, RawImage.Access.ReadWrite);
            var pixels = image.GetWriteAccess<ushort>();
            double sum = 0;
            double phase = 0.7 * channelIndex;
            for (int row = 0; row < height; row++)
            {
                for (int column = 0; column < width; column++)
                {
                    double gx = p.X * width + column, gy = p.Y * height + row;
                    double value = 0.5 + 0.25 * Math.Sin(gx / 23.0 + phase) + 0.25 * Math.Cos(gy / 31.0 - phase);
                    ushort v = (ushort)Math.Round(value * (channelIndex == 0 ? 60000 : 4000));
                    pixels[row, column] = v;
                    sum += v;
                }
            }

            using (var writer = new TiffFileWriter(path))
            {
                writer.Write(image);
                writer.Close();
            }
            image.Dispose();

            string tag = string.Format(CultureInfo.InvariantCulture, "{0}channel={1};id={2};x={3};y={4}",
                AnalyticsProvider.TagPrefix, channel.ChannelMetadata.Name, channel.Id, p.X, p.Y);
            using (new TiffFileReader(path)) { }
            using (Tiff tiff = Tiff.Open(path, "r+"))
            {
                tiff.SetField(TiffTag.IMAGEDESCRIPTION, tag);
                tiff.RewriteDirectory();
            }
            return sum;
        }
    }
}
