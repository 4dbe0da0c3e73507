// Stand-in for the host application's tile-set templates service and image data service: in-memory implementations.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Maps.Plugins.Data;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;

namespace Stubs.HostServices
{
    /// <summary>The tile-set templates: a list kept in memory; adding or removing raises TemplatesChanged.</summary>
    public sealed class TileSetTemplatesService : ITileSetTemplatesService
    {
        private readonly object sync = new object();
        private readonly List<ITileSetTemplate> templates = new List<ITileSetTemplate>();
        private ITileSetTemplate activeTemplate;

        public event EventHandler TemplatesChanged;

        public IEnumerable<ITileSetTemplate> Templates { get { lock (sync) return templates.ToList(); } }

        /// <summary>The template active in the host's tile-set panel: the first one added unless set.</summary>
        public ITileSetTemplate ActivateTemplate
        {
            get { lock (sync) return activeTemplate; }
            set
            {
                lock (sync)
                {
                    if (ReferenceEquals(activeTemplate, value)) return;
                    if (value != null && !templates.Contains(value))
                        throw new InvalidOperationException("Only a template of the service can be active.");
                    activeTemplate = value;
                }
            }
        }

        /// <summary>A new template of the plug-in, not yet added.</summary>
        public ITileSetTemplate CreateTemplate(Guid pluginGuid) => new TileSetTemplate(pluginGuid, "New template");

        public void AddTemplate(ITileSetTemplate template)
        {
            if (template == null) throw new ArgumentNullException(nameof(template));
            bool activate;
            lock (sync)
            {
                if (templates.Contains(template) || templates.Any(t => t.Guid == template.Guid))
                    throw new InvalidOperationException($"Template {template.Guid} is already in the service.");
                templates.Add(template);
                activate = activeTemplate == null;
            }
            TemplatesChanged?.Invoke(this, EventArgs.Empty);
            if (activate) ActivateTemplate = template;
        }

        public void RemoveTemplate(ITileSetTemplate template)
        {
            bool wasActive;
            lock (sync)
            {
                if (template == null || !templates.Remove(template)) return;
                wasActive = ReferenceEquals(activeTemplate, template);
            }
            if (wasActive) ActivateTemplate = Templates.FirstOrDefault();
            TemplatesChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Takes the tile images a job produces. TileStarted and TileFinished check that the tile
    /// exists; TileAcquired moves (or, with keepSourceFile, copies) the image file into the layer's
    /// data folder of the current project (the folder TileLayer.GetFullTileName resolves), under a
    /// name built from row, column, channel, plane and time, and records it on the tile, which makes
    /// the tile acquired.
    /// </summary>
    public sealed class ImageDataService : IImageDataService
    {
        public sealed class StoredTile
        {
            internal StoredTile(Guid layer, int row, int column, int channel, string file)
            {
                LayerGuid = layer; Row = row; Column = column; ChannelIndex = channel; FilePath = file;
            }

            public Guid LayerGuid { get; }
            public int Row { get; }
            public int Column { get; }
            public int ChannelIndex { get; }
            public string FilePath { get; }
        }

        private readonly object sync = new object();
        private readonly ILayersManagerService layersManagerService;
        private readonly ConfigurationProvider configurationProvider;
        private readonly List<StoredTile> stored = new List<StoredTile>();

        public ImageDataService(ILayersManagerService layersManagerService, ConfigurationProvider configurationProvider)
        {
            this.layersManagerService = layersManagerService ?? throw new ArgumentNullException(nameof(layersManagerService));
            this.configurationProvider = configurationProvider ?? throw new ArgumentNullException(nameof(configurationProvider));
        }

        /// <summary>Every image stored, in order.</summary>
        public IReadOnlyList<StoredTile> StoredTiles { get { lock (sync) return stored.ToList(); } }

        public void TileStarted(Guid tileLayerGuid, int row, int column)
        {
            FindTile(tileLayerGuid, row, column, out _);
        }

        public void TileAcquired(string imageFilePath, Guid tileLayerGuid, int row, int column, int planeIndex, int channelIndex,
            int timeIndex = 0, IDictionary<string, string> metadata = null, bool keepSourceFile = false, string thumbnailFilePath = null)
        {
            if (string.IsNullOrEmpty(imageFilePath)) throw new ArgumentException("An image file is needed.", nameof(imageFilePath));
            if (!File.Exists(imageFilePath)) throw new FileNotFoundException("The tile image does not exist.", imageFilePath);
            if (channelIndex < 0) throw new ArgumentOutOfRangeException(nameof(channelIndex), channelIndex, "The image belongs to no channel of the layer.");
            if (planeIndex < 0) throw new ArgumentOutOfRangeException(nameof(planeIndex), planeIndex, "A plane index is not negative.");

            TileData tile = FindTile(tileLayerGuid, row, column, out TileLayer layer);
            string extension = Path.GetExtension(imageFilePath);
            string fileName = $"Tile_R{row}_C{column}_Ch{channelIndex}_P{planeIndex}_T{timeIndex}{(string.IsNullOrEmpty(extension) ? ".tif" : extension)}";
            string target = layer.GetFullTileName(configurationProvider.ProjectFolder, fileName);
            Directory.CreateDirectory(Path.GetDirectoryName(target));

            if (!string.Equals(Path.GetFullPath(imageFilePath), Path.GetFullPath(target), StringComparison.OrdinalIgnoreCase))
            {
                File.Copy(imageFilePath, target, overwrite: true);
                if (!keepSourceFile) File.Delete(imageFilePath);
            }

            if (!string.IsNullOrEmpty(thumbnailFilePath) && File.Exists(thumbnailFilePath))
                File.Copy(thumbnailFilePath, Path.ChangeExtension(target, ".thumbnail" + Path.GetExtension(thumbnailFilePath)), overwrite: true);

            tile.SetImageFilename(channelIndex, planeIndex, timeIndex, fileName);
            lock (sync) stored.Add(new StoredTile(tileLayerGuid, row, column, channelIndex, target));
        }

        public void TileFinished(Guid tileLayerGuid, int row, int column)
        {
            FindTile(tileLayerGuid, row, column, out _);
        }

        private TileData FindTile(Guid tileLayerGuid, int row, int column, out TileLayer layer)
        {
            if (!(layersManagerService.FindLayer(tileLayerGuid) is ITileLayer tileLayer))
                throw new ArgumentException($"There is no tile layer {tileLayerGuid} in the project.", nameof(tileLayerGuid));
            layer = tileLayer.GetTileLayerForAdapter();
            if (row < 0 || row >= layer.Tiles.Rows || column < 0 || column >= layer.Tiles.Columns)
                throw new ArgumentOutOfRangeException(nameof(row), $"Tile (row {row}, column {column}) is outside the {layer.Rows} x {layer.Columns} grid.");
            return layer.Tiles[column, row];
        }
    }
}
