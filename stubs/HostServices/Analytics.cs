// Stand-in for the host application's analytics (EDS) service interfaces and its tile-layer extensions.
using System;
using System.Collections.Generic;
using System.Drawing;
using Maps.Common.Services;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services.AnalyticsService.AnalyticsProvider;
using Maps.Plugins.Interfaces.Services.AnalyticsService.AnalyticsProvider.Dataset;

namespace Maps.Plugins.Interfaces
{
    /// <summary>
    /// The host's analytics (EDS) service. It sits in Maps.Plugins.Interfaces because that is the
    /// one namespace every file of the plug-in that names it imports (TemTileLayerManager imports
    /// neither Maps.Plugins.Interfaces.Services.AnalyticsService nor, with TemTileSetAcquisitionJob,
    /// both of the other candidates).
    /// </summary>
    public interface IAnalyticsService
    {
        /// <summary>True when an analytics provider is installed and connected.</summary>
        bool IsAvailable { get; }
        /// <summary>The active provider, null when none.</summary>
        IAnalyticsProvider Current { get; }
        /// <summary>The dataset that belongs to a tile layer (created on first request), null when analytics is unavailable.</summary>
        IAnalyticsDataset GetDataset(ITileLayer tileLayer);
    }
}

namespace Maps.Plugins.Interfaces.Services.AnalyticsService.AnalyticsProvider
{
    /// <summary>An analytics provider (for example an EDS acquisition program).</summary>
    public interface IAnalyticsProvider
    {
        bool IsAcquisitionLicensed { get; }
        bool AreTiffTagsAvailable(string imagePath);
        bool CopyImageTiffTags(string sourceImagePath, string targetImagePath);
    }
}

namespace Maps.Plugins.Interfaces.Services.AnalyticsService.AnalyticsProvider.Dataset
{
    /// <summary>Where on the tile grid an analytics acquisition is made.</summary>
    public class AcquisitionParameters
    {
        public int X { get; set; }
        public int Y { get; set; }
    }

    /// <summary>Display description of an analytics channel.</summary>
    public interface IAnalyticsChannelMetadata
    {
        string Name { get; }
        Color Color { get; }
        bool IsAdditive { get; }
    }

    public interface IAnalyticsChannel
    {
        Guid Id { get; }
        IAnalyticsChannelMetadata ChannelMetadata { get; }
    }

    /// <summary>The analytics data set of one tile layer.</summary>
    public interface IAnalyticsDataset
    {
        bool CanAcquire { get; }
        string CanAcquireHint { get; }
        event EventHandler CanAcquireChanged;
        bool IsAcquisitionEnabled { get; set; }
        event EventHandler IsAcquisitionEnabledChanged;
        TimeSpan EstimatedTime { get; }
        IEnumerable<IAnalyticsChannel> Channels { get; }
        /// <summary>Acquires one tile; returns null on failure.</summary>
        List<IImageResult> Acquire(AcquisitionParameters parameters);
        void Stop();
    }
}

namespace Maps.Plugins.Services.AnalyticsService
{
    /// <summary>Analytics helpers on tile layers; they ask the IAnalyticsService registered in MapsServices.</summary>
    public static class AnalyticsTileLayerExtensions
    {
        public static bool IsAnalyticsAvailable(this ITileLayer tileLayer)
        {
            var service = MapsServices.GetService<IAnalyticsService>();
            return tileLayer != null && service != null && service.IsAvailable;
        }

        public static IAnalyticsDataset GetAnalyticsDataset(this ITileLayer tileLayer)
        {
            var service = MapsServices.GetService<IAnalyticsService>();
            return tileLayer == null || service == null ? null : service.GetDataset(tileLayer);
        }
    }
}
