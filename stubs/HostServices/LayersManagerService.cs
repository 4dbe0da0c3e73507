// Stand-in for the host application's layers manager: keeps the project's layers in memory and raises the layer events.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Maps.Plugins.Data;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Rendario.Applications.Perseus.Base.Types;

namespace Stubs.HostServices
{
    /// <summary>
    /// The layers of the current project, in the order they were added, and the current layer.
    /// Data sizes are estimated from the tile grid: rows × columns × tile pixels × bytes per pixel ×
    /// channels for the tiles, and for the pyramid the mosaic (tiles minus their overlap) halved
    /// level by level down to one pyramid tile.
    /// </summary>
    public sealed class LayersManagerService : ILayersManagerService
    {
        /// <summary>Edge of a pyramid tile in pixels: the pyramid stops at the level that fits in one.</summary>
        public const int PyramidTileSize = 256;

        private readonly object sync = new object();
        private readonly List<ILayer> layers = new List<ILayer>();
        private ILayer currentLayer;

        public event EventHandler<LayerEventArgs> LayerAdded;
        public event EventHandler CurrentLayerChanged;
        public event EventHandler<TileLayerEventArgs> TileLayerReset;
        public event EventHandler<TileLayerResizedEventArgs> TileLayerResized;
        public event EventHandler<TileLayerEventArgs> TilesQueuedStateInvalidated;

        public ILayer FindLayer(Guid layerGuid)
        {
            lock (sync) return layers.FirstOrDefault(l => l.Guid == layerGuid);
        }

        public IEnumerable<ILayer> GetAllLayers()
        {
            lock (sync) return layers.ToList();
        }

        /// <summary>Adds a layer and raises LayerAdded; the first layer added becomes the current one.</summary>
        public void AddLayer(ILayer layer)
        {
            if (layer == null) throw new ArgumentNullException(nameof(layer));
            bool first;
            lock (sync)
            {
                if (layers.Any(l => l.Guid == layer.Guid))
                    throw new InvalidOperationException($"A layer with guid {layer.Guid} is already in the project.");
                layers.Add(layer);
                first = layers.Count == 1;
            }
            if (layer is TileLayer tileLayer)
                tileLayer.Resized += TileLayer_Resized;
            LayerAdded?.Invoke(this, new LayerEventArgs(layer));
            if (first) CurrentLayer = layer;
        }

        /// <summary>Removes a layer; when it was the current one, no layer is current afterwards.</summary>
        public bool RemoveLayer(Guid layerGuid)
        {
            ILayer layer;
            lock (sync)
            {
                layer = layers.FirstOrDefault(l => l.Guid == layerGuid);
                if (layer == null) return false;
                layers.Remove(layer);
            }
            if (layer is TileLayer tileLayer)
                tileLayer.Resized -= TileLayer_Resized;
            if (ReferenceEquals(CurrentLayer, layer)) CurrentLayer = null;
            return true;
        }

        /// <summary>The layer selected in the host; setting it raises CurrentLayerChanged when it changes.</summary>
        public ILayer CurrentLayer
        {
            get { lock (sync) return currentLayer; }
            set
            {
                lock (sync)
                {
                    if (ReferenceEquals(currentLayer, value)) return;
                    if (value != null && !layers.Contains(value))
                        throw new InvalidOperationException("The current layer must be a layer of the project.");
                    currentLayer = value;
                }
                CurrentLayerChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// The user reset a tile layer's acquisition: the host's tile layer forgets its tile images and
        /// queues every tile again, then TileLayerReset is raised.
        /// </summary>
        public void ResetTileLayer(ITileLayer tileLayer)
        {
            if (tileLayer == null) throw new ArgumentNullException(nameof(tileLayer));
            (tileLayer as TileLayer)?.ResetTiles();
            TileLayerReset?.Invoke(this, new TileLayerEventArgs(tileLayer));
        }

        /// <summary>
        /// The user resized a tile layer's grid. A host tile layer of this project reports its own
        /// resize (TileLayerResized is raised from it, also when the plug-in resizes it); for any
        /// other layer the event is raised here.
        /// </summary>
        public void ResizeTileLayer(ITileLayer tileLayer, uint rows, uint columns)
        {
            if (tileLayer == null) throw new ArgumentNullException(nameof(tileLayer));
            if (tileLayer is TileLayer hostLayer && FindLayer(hostLayer.Guid) == hostLayer)
            {
                hostLayer.Resize(rows, columns);
                return;
            }

            uint oldRows = tileLayer.Rows, oldColumns = tileLayer.Columns;
            tileLayer.Rows = rows;
            tileLayer.Columns = columns;
            if (oldRows != rows || oldColumns != columns)
                TileLayerResized?.Invoke(this, new TileLayerResizedEventArgs(tileLayer, oldRows, oldColumns));
        }

        private void TileLayer_Resized(object sender, TileLayerResizedEventArgs e) => TileLayerResized?.Invoke(this, e);

        /// <summary>The queued state of a tile layer's tiles changed in a batch (for example after a user selection).</summary>
        public void InvalidateTilesQueuedState(ITileLayer tileLayer)
        {
            if (tileLayer == null) throw new ArgumentNullException(nameof(tileLayer));
            TilesQueuedStateInvalidated?.Invoke(this, new TileLayerEventArgs(tileLayer));
        }

        public Task<DataSize> EstimateLayerCoreDataSize(ITileLayer layer, CancellationToken cancellationToken) =>
            Task.Run(() => CoreDataSize(layer), cancellationToken);

        public Task<DataSize> EstimatePyramidDataSize(ITileLayer layer, CancellationToken cancellationToken) =>
            Task.Run(() =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                return PyramidDataSize(layer, cancellationToken);
            }, cancellationToken);

        /// <summary>Bytes per pixel of one channel image of the layer.</summary>
        public static int BytesPerPixel(ITileLayer layer) => Math.Max(1, (layer.PixelFormat.BitsPerPixel + 7) / 8);

        public static int ChannelCount(ITileLayer layer) => Math.Max(1, layer.ChannelDefinitions?.Count ?? 0);

        /// <summary>The tile images: one file per tile and channel, in the layer's data folder.</summary>
        public static DataSize CoreDataSize(ITileLayer layer)
        {
            if (layer == null) throw new ArgumentNullException(nameof(layer));
            long tiles = (long)layer.Rows * layer.Columns;
            long files = tiles * ChannelCount(layer);
            long bytes = files * layer.TilePixelWidth * (long)layer.TilePixelHeight * BytesPerPixel(layer);
            return new DataSize(bytes, files, files > 0 ? 1 : 0);
        }

        /// <summary>The levels above the tiles of the stitched mosaic, each half the previous one, down to one pyramid tile; one folder per level.</summary>
        public static DataSize PyramidDataSize(ITileLayer layer, CancellationToken cancellationToken = default)
        {
            if (layer == null) throw new ArgumentNullException(nameof(layer));
            if (layer.Rows == 0 || layer.Columns == 0) return new DataSize(0, 0, 0);

            double width = layer.TilePixelWidth * (layer.Columns - (layer.Columns - 1) * layer.HorizontalOverlap);
            double height = layer.TilePixelHeight * (layer.Rows - (layer.Rows - 1) * layer.VerticalOverlap);
            long w = (long)Math.Ceiling(width), h = (long)Math.Ceiling(height);
            long bytesPerPixel = BytesPerPixel(layer) * (long)ChannelCount(layer);
            long bytes = 0, files = 0, levels = 0;
            while (w > PyramidTileSize || h > PyramidTileSize)
            {
                cancellationToken.ThrowIfCancellationRequested();
                w = (w + 1) / 2;
                h = (h + 1) / 2;
                levels++;
                bytes += w * h * bytesPerPixel;
                files += ((w + PyramidTileSize - 1) / PyramidTileSize) * ((h + PyramidTileSize - 1) / PyramidTileSize);
            }
            return new DataSize(bytes, files, levels);
        }
    }
}
