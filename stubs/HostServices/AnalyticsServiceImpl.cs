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
using Rendario.Applications.Common.Omp.Interface;
using Rendario.Applications.Common.Omp.Interface.HelperClasses;
using Rendario.Applications.Common.Omp.Simulation;
using Rendario.Imaging.IO;

namespace Stubs.HostServices
{
    /// <summary>
    /// The analytics service. IsAvailable is given to the constructor (default true: a provider is
    /// installed). Each tile layer gets its own data set on first request; its acquisition is
    /// disabled until the layer's parameters enable it, and it can acquire while the provider is licensed.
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
                    datasets[tileLayer.Guid] = dataset = new AnalyticsDataset(tileLayer, TemporaryFolder, provider);
                return dataset;
            }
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

        internal event EventHandler LicenceChanged;

        /// <summary>For tests only: grants or refuses the acquisition licence.</summary>
        public void SetAcquisitionLicensedForTest(bool licensed)
        {
            IsAcquisitionLicensed = licensed;
            LicenceChanged?.Invoke(this, EventArgs.Empty);
        }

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
    /// The analytics data set of one tile layer: a HAADF reference channel and the X-ray maps of
    /// carbon and copper. It can acquire while the provider's licence is granted. An acquisition
    /// scans the simulated instrument where it stands (SimulatedInstrument.ImageFormation.ScanEds)
    /// and writes one 16-bit TIFF per channel into its own folder.
    /// </summary>
    public sealed class AnalyticsDataset : IAnalyticsDataset
    {
        private readonly ITileLayer tileLayer;
        private readonly string temporaryFolder;
        private readonly AnalyticsProvider provider;
        private bool isAcquisitionEnabled;
        private volatile bool stopRequested;

        internal AnalyticsDataset(ITileLayer tileLayer, string temporaryFolder, AnalyticsProvider provider)
        {
            this.tileLayer = tileLayer;
            this.temporaryFolder = temporaryFolder;
            this.provider = provider;
            provider.LicenceChanged += (sender, e) => CanAcquireChanged?.Invoke(this, EventArgs.Empty);
            Channels = new List<IAnalyticsChannel>
            {
                new AnalyticsChannel(Guid.NewGuid(), new AnalyticsChannelMetadata("HAADF", Color.White, false)),
                new AnalyticsChannel(Guid.NewGuid(), new AnalyticsChannelMetadata("C K", Color.Red, true)),
                new AnalyticsChannel(Guid.NewGuid(), new AnalyticsChannelMetadata("Cu K", Color.Lime, true)),
            };
        }

        public bool CanAcquire => provider.IsAcquisitionLicensed;
        public string CanAcquireHint => CanAcquire ? string.Empty : "Analytics acquisition is not licensed.";
        public event EventHandler CanAcquireChanged;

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

        /// <summary>Scans the tile (10 µs dwell, about the layer's tile width in pixels); null when it cannot acquire or is stopped.</summary>
        public List<IImageResult> Acquire(AcquisitionParameters parameters)
        {
            if (parameters == null) throw new ArgumentNullException(nameof(parameters));
            var instrument = SimulatedInstrument.Current;
            if (!CanAcquire || instrument == null) return null;
            stopRequested = false;

            int binning = Math.Max(1, Conversions.FullScanPixels / Math.Max(1, tileLayer.TilePixelWidth));
            var haadf = instrument.StemDetectors.First(d => d.Kind == ScanningDetectorType.HAADF);
            var maps = instrument.ImageFormation.ScanEds(haadf, new RasterScanParams(10e-6, binning, RasterScanImageSize.Full));
            string folder = Path.Combine(temporaryFolder, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);

            var results = new List<IImageResult>();
            foreach (var channel in Channels)
            {
                if (stopRequested) return null;
                string name = channel.ChannelMetadata.Name;
                string path = Path.Combine(folder, $"{name.Replace(' ', '_')}_X{parameters.X}-Y{parameters.Y}.tif");
                using (var image = maps[name])
                using (var writer = new TiffFileWriter(path))
                {
                    writer.Write(image);
                    writer.Close();
                }

                WriteTag(path, string.Format(CultureInfo.InvariantCulture, "{0}channel={1};id={2};x={3};y={4}",
                    AnalyticsProvider.TagPrefix, name, channel.Id, parameters.X, parameters.Y));
                results.Add(new Maps.Plugins.Data.ImageResult(channel.Id, path, new[] { path },
                    new Dictionary<string, string>
                    {
                        ["Analytics.Channel"] = name,
                        ["Analytics.TileX"] = parameters.X.ToString(CultureInfo.InvariantCulture),
                        ["Analytics.TileY"] = parameters.Y.ToString(CultureInfo.InvariantCulture),
                    }));
            }

            return results;
        }

        public void Stop() => stopRequested = true;

        private static void WriteTag(string path, string tag)
        {
            using (new TiffFileReader(path)) { }
            using (Tiff tiff = Tiff.Open(path, "r+"))
            {
                tiff.SetField(TiffTag.IMAGEDESCRIPTION, tag);
                tiff.RewriteDirectory();
            }
        }
    }
}
