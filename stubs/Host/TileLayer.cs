// Stand-in for the host application's plug-in API: the in-memory layers (tile layer with tiles and channels, image and annotation layers), templates and image results.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Media;
using Maps.Plugins.DataTypes;
using Maps.Plugins.Interfaces;

namespace Maps.Plugins.Data
{
    /// <summary>Identity, name, permissions and selection of a layer, with change notification.</summary>
    public abstract class Layer : ILayer
    {
        private string displayName;
        private LayerPermission permissions = LayerPermission.All;
        private bool isSelected;

        protected Layer(Guid guid, string displayName)
        {
            Guid = guid == Guid.Empty ? Guid.NewGuid() : guid;
            this.displayName = displayName;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public Guid Guid { get; }

        public string DisplayName
        {
            get => displayName;
            set => SetField(ref displayName, value);
        }

        public LayerPermission Permissions
        {
            get => permissions;
            set => SetField(ref permissions, value);
        }

        public bool IsSelected
        {
            get => isSelected;
            set => SetField(ref isSelected, value);
        }

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        protected bool SetField<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
            {
                return false;
            }

            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        public override string ToString() => $"{GetType().Name} '{DisplayName}' {Guid}";
    }

    /// <summary>A layer holding one imported image file.</summary>
    public class ImageLayer : Layer, IImageLayer
    {
        public ImageLayer(string displayName, string originalFilename, Guid guid = default)
            : base(guid, displayName)
        {
            OriginalFilename = originalFilename;
        }

        public string OriginalFilename { get; }
    }

    /// <summary>An area of interest (with a size) or a site of interest (zero size).</summary>
    public class AnnotationLayer : Layer, IAnnotationLayer
    {
        public AnnotationLayer(string displayName, LengthValue width, LengthValue height, Guid pluginGuid = default, Guid guid = default)
            : base(guid, displayName)
        {
            Width = width;
            Height = height;
            PluginGuid = pluginGuid;
        }

        public Guid PluginGuid { get; }

        public LengthValue Width { get; }

        public LengthValue Height { get; }
    }

    /// <summary>One tile: its place in the grid, whether it is to be acquired, and its image file per channel, plane and time.</summary>
    public class TileData : ITile
    {
        private readonly Dictionary<(int channel, int plane, int time), string> imageFilenames = new Dictionary<(int, int, int), string>();
        private bool queued = true;

        public TileData(int row, int column)
        {
            Row = row;
            Column = column;
        }

        /// <summary>Raised when Queued or Acquired changes.</summary>
        public event EventHandler StateChanged;

        public int Row { get; }

        public int Column { get; }

        public bool Queued
        {
            get => queued;
            set
            {
                if (queued != value)
                {
                    queued = value;
                    StateChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        /// <summary>True once an image of the tile is stored (any channel).</summary>
        public bool Acquired => imageFilenames.Count > 0;

        /// <summary>True once the tile was removed from its layer (the layer was resized without it).</summary>
        public bool IsDestroyed { get; internal set; }

        /// <summary>The image file (relative to the layer's data folder) of a channel, or null when none is stored.</summary>
        public string GetImageFilename(int channelIndex, int planeIndex, int timeIndex)
        {
            return imageFilenames.TryGetValue((channelIndex, planeIndex, timeIndex), out var name) ? name : null;
        }

        /// <summary>Records the image file (relative to the layer's data folder) of a channel.</summary>
        public void SetImageFilename(int channelIndex, int planeIndex, int timeIndex, string filename)
        {
            if (string.IsNullOrEmpty(filename))
            {
                throw new ArgumentException("A file name is needed.", nameof(filename));
            }

            imageFilenames[(channelIndex, planeIndex, timeIndex)] = filename;
            StateChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>Forgets the images of the tile (it counts as not acquired again).</summary>
        public void ClearImages()
        {
            if (imageFilenames.Count > 0)
            {
                imageFilenames.Clear();
                StateChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public override string ToString() => $"Tile (row {Row}, column {Column}){(Queued ? " queued" : string.Empty)}{(Acquired ? " acquired" : string.Empty)}";
    }

    /// <summary>The tiles of a layer, indexed [column, row] and enumerated row by row.</summary>
    public class TileGrid : IEnumerable<TileData>
    {
        private readonly TileData[,] tiles;

        public TileGrid(int columns, int rows)
        {
            tiles = new TileData[columns, rows];
        }

        public int Columns => tiles.GetLength(0);

        public int Rows => tiles.GetLength(1);

        public TileData this[int column, int row]
        {
            get => tiles[column, row];
            internal set => tiles[column, row] = value;
        }

        public IEnumerator<TileData> GetEnumerator()
        {
            for (var row = 0; row < Rows; row++)
            {
                for (var column = 0; column < Columns; column++)
                {
                    yield return tiles[column, row];
                }
            }
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        /// <summary>The same tiles seen through the plug-in interface.</summary>
        internal ITileCollection AsTileCollection() => new TileCollectionView(this);

        private sealed class TileCollectionView : ITileCollection
        {
            private readonly TileGrid grid;

            public TileCollectionView(TileGrid grid)
            {
                this.grid = grid;
            }

            public ITile this[int column, int row] => grid[column, row];

            public ITile this[uint column, uint row] => grid[checked((int)column), checked((int)row)];

            public IEnumerator<ITile> GetEnumerator() => grid.GetEnumerator();

            IEnumerator IEnumerable.GetEnumerator() => grid.GetEnumerator();
        }
    }

    /// <summary>One image channel of a tile layer.</summary>
    public class ChannelDefinition : IChannelDefinition
    {
        private readonly Dictionary<string, string> metadata = new Dictionary<string, string>();

        public ChannelDefinition(ushort minPixelIntensity, ushort maxPixelIntensity, string displayName = null)
        {
            if (maxPixelIntensity < minPixelIntensity)
            {
                throw new ArgumentException("The maximum intensity is below the minimum.", nameof(maxPixelIntensity));
            }

            Guid = Guid.NewGuid();
            UserMinPixelIntensity = minPixelIntensity;
            UserMaxPixelIntensity = maxPixelIntensity;
            DisplayName = displayName ?? string.Empty;
            IntensityColor = System.Drawing.Color.White;
        }

        public Guid Guid { get; set; }

        public string DisplayName { get; set; }

        public int DisplayOrder { get; set; }

        public System.Drawing.Color IntensityColor { get; set; }

        public bool IsAdditive { get; set; }

        public bool ZeroIsTransparent { get; set; }

        public ushort UserMinPixelIntensity { get; set; }

        public ushort UserMaxPixelIntensity { get; set; }

        public IDictionary<string, string> Metadata => metadata;

        public void SetMetadata(string key, string value)
        {
            metadata[key] = value;
        }

        public override string ToString() => $"Channel '{DisplayName}' [{UserMinPixelIntensity}..{UserMaxPixelIntensity}]";
    }

    /// <summary>
    /// A tile layer kept in memory: a grid of tiles (Rows × Columns, each queued or not and acquired or not), the
    /// tile geometry (origin, field width, overlap, rotation, pixels), the channels and the display settings.
    /// Setting Rows or Columns rebuilds the grid, keeping the tiles that still fit.
    /// </summary>
    public class TileLayer : Layer, ITileLayer
    {
        private readonly ObservableCollection<IChannelDefinition> channels = new ObservableCollection<IChannelDefinition>();
        private TileGrid tiles;
        private uint rows;
        private uint columns;
        private double horizontalOverlap;
        private double verticalOverlap;
        private PositionValue origin;
        private LengthValue tileHfw;
        private AngleValue scanRotation;
        private int tilePixelWidth = 1024;
        private int tilePixelHeight = 1024;
        private PixelFormat pixelFormat = PixelFormats.Gray16;
        private bool autoHistogramEqualization;
        private int referenceChannelIndex;
        private int displayPlaneIndex;
        private bool suspendTileUpdates;
        private Matrix aggregatedTransform = Matrix.Identity;
        private bool isGeneratedLayer;
        private Guid pluginGuid;

        public TileLayer()
            : this(Guid.Empty, "Tile layer")
        {
        }

        public TileLayer(Guid pluginGuid, string displayName, uint rows = 1, uint columns = 1, Guid guid = default)
            : base(guid, displayName)
        {
            this.pluginGuid = pluginGuid;
            this.rows = Math.Max(1, rows);
            this.columns = Math.Max(1, columns);
            tileHfw = new LengthValue(0);
            scanRotation = new AngleValue(0);
            origin = new PositionValue();
            channels.CollectionChanged += (s, e) => OnDataSizeParameterChanged(nameof(ChannelDefinitions));
            RebuildTiles();
        }

        public event EventHandler<string> DataSizeParameterChanged;

        /// <summary>Raised after Rows or Columns changed and the grid was rebuilt.</summary>
        public event EventHandler<TileLayerResizedEventArgs> Resized;

        public Guid PluginGuid
        {
            get => pluginGuid;
            set => SetField(ref pluginGuid, value);
        }

        public uint Rows
        {
            get => rows;
            set => Resize(value, columns);
        }

        public uint Columns
        {
            get => columns;
            set => Resize(rows, value);
        }

        /// <summary>Sets both sizes at once (one rebuild, one Resized event).</summary>
        public void Resize(uint newRows, uint newColumns)
        {
            if (newRows == 0 || newColumns == 0)
            {
                throw new ArgumentOutOfRangeException(newRows == 0 ? nameof(newRows) : nameof(newColumns), "A tile layer has at least one row and one column.");
            }

            if (newRows == rows && newColumns == columns)
            {
                return;
            }

            var oldRows = rows;
            var oldColumns = columns;
            rows = newRows;
            columns = newColumns;
            RebuildTiles();
            if (oldRows != rows)
            {
                OnPropertyChanged(nameof(Rows));
                OnDataSizeParameterChanged(nameof(Rows));
            }

            if (oldColumns != columns)
            {
                OnPropertyChanged(nameof(Columns));
                OnDataSizeParameterChanged(nameof(Columns));
            }

            Resized?.Invoke(this, new TileLayerResizedEventArgs(this, oldRows, oldColumns));
        }

        public double HorizontalOverlap
        {
            get => horizontalOverlap;
            set => SetField(ref horizontalOverlap, value);
        }

        public double VerticalOverlap
        {
            get => verticalOverlap;
            set => SetField(ref verticalOverlap, value);
        }

        public PositionValue Origin
        {
            get => origin;
            set => SetField(ref origin, value);
        }

        public LengthValue TileHfw
        {
            get => tileHfw;
            set
            {
                if (SetField(ref tileHfw, value))
                {
                    OnPropertyChanged(nameof(TileVfw));
                }
            }
        }

        /// <summary>TileHfw scaled by the pixel aspect (height / width).</summary>
        public LengthValue TileVfw => new LengthValue(tileHfw.Meters * tilePixelHeight / tilePixelWidth);

        public AngleValue ScanRotation
        {
            get => scanRotation;
            set => SetField(ref scanRotation, value);
        }

        public int TilePixelWidth => tilePixelWidth;

        public int TilePixelHeight => tilePixelHeight;

        public void SetScanResolution(int width, int height)
        {
            if (width <= 0 || height <= 0)
            {
                throw new ArgumentOutOfRangeException(width <= 0 ? nameof(width) : nameof(height), "A scan resolution is positive.");
            }

            var changed = false;
            if (SetField(ref tilePixelWidth, width, nameof(TilePixelWidth)))
            {
                changed = true;
            }

            if (SetField(ref tilePixelHeight, height, nameof(TilePixelHeight)))
            {
                changed = true;
            }

            if (changed)
            {
                OnPropertyChanged(nameof(TileVfw));
                OnDataSizeParameterChanged("ScanResolution");
            }
        }

        public PixelFormat PixelFormat
        {
            get => pixelFormat;
            set
            {
                if (SetField(ref pixelFormat, value))
                {
                    OnDataSizeParameterChanged(nameof(PixelFormat));
                }
            }
        }

        public bool AutoHistogramEqualization
        {
            get => autoHistogramEqualization;
            set => SetField(ref autoHistogramEqualization, value);
        }

        public IList<IChannelDefinition> ChannelDefinitions => channels;

        /// <summary>A channel spanning the full range of the layer's pixel format (0..255 for 8 bits, 0..65535 for 16).</summary>
        public IChannelDefinition CreateChannel()
        {
            var bits = pixelFormat.BitsPerPixel;
            var max = bits >= 16 ? ushort.MaxValue : (ushort)((1 << bits) - 1);
            return CreateChannel(0, max);
        }

        public IChannelDefinition CreateChannel(ushort minPixelIntensity, ushort maxPixelIntensity)
        {
            return new ChannelDefinition(minPixelIntensity, maxPixelIntensity, "Channel " + channels.Count);
        }

        public void AddChannel(IChannelDefinition channelDefinition)
        {
            if (channelDefinition == null)
            {
                throw new ArgumentNullException(nameof(channelDefinition));
            }

            if (channels.Contains(channelDefinition))
            {
                throw new InvalidOperationException("The channel is already part of the layer.");
            }

            channels.Add(channelDefinition);
        }

        public void ClearChannels()
        {
            channels.Clear();
            ReferenceChannelIndex = 0;
        }

        public int ReferenceChannelIndex
        {
            get => referenceChannelIndex;
            set => SetField(ref referenceChannelIndex, value);
        }

        public int DisplayPlaneIndex
        {
            get => displayPlaneIndex;
            set => SetField(ref displayPlaneIndex, value);
        }

        public TileGrid Tiles => tiles;

        ITileCollection ITileLayer.Tiles => tiles.AsTileCollection();

        public bool HasAcquiredTiles => tiles.Any(t => t.Acquired);

        /// <summary>True when there are queued tiles and every one of them is acquired.</summary>
        public bool AllTilesAreAcquired
        {
            get
            {
                var queued = tiles.Where(t => t.Queued).ToList();
                return queued.Count > 0 && queued.All(t => t.Acquired);
            }
        }

        /// <summary>The tiles that are part of the set (queued).</summary>
        public int CountTiles() => tiles.Count(t => t.Queued);

        public int CountAcquiredTiles() => tiles.Count(t => t.Acquired);

        public bool SuspendTileUpdates
        {
            get => suspendTileUpdates;
            set => SetField(ref suspendTileUpdates, value);
        }

        public void UpdateQueuedState()
        {
            PublishTileChanges();
            OnDataSizeParameterChanged(nameof(Tiles));
        }

        public Matrix AggregatedTransform
        {
            get => aggregatedTransform;
            set => SetField(ref aggregatedTransform, value);
        }

        public bool IsGeneratedLayer
        {
            get => isGeneratedLayer;
            set => SetField(ref isGeneratedLayer, value);
        }

        /// <summary>The layer's data folder relative to the project folder (Layers/&lt;guid&gt;/Data).</summary>
        public string RelativeDataFolder => Path.Combine("Layers", Guid.ToString("D"), "Data");

        /// <summary>
        /// The full path of a tile image: a rooted name is returned as it is, a relative one is taken inside the
        /// layer's data folder of the project.
        /// </summary>
        public string GetFullTileName(string projectFolder, string filename)
        {
            if (string.IsNullOrEmpty(filename))
            {
                throw new ArgumentException("A file name is needed.", nameof(filename));
            }

            return Path.IsPathRooted(filename) ? filename : Path.Combine(projectFolder ?? string.Empty, RelativeDataFolder, filename);
        }

        /// <summary>Forgets every tile image (all tiles count as not acquired) and queues all tiles.</summary>
        public void ResetTiles()
        {
            foreach (var tile in tiles)
            {
                tile.ClearImages();
                tile.Queued = true;
            }

            PublishTileChanges();
        }

        private void RebuildTiles()
        {
            var old = tiles;
            var grid = new TileGrid((int)columns, (int)rows);
            for (var row = 0; row < (int)rows; row++)
            {
                for (var column = 0; column < (int)columns; column++)
                {
                    var tile = old != null && column < old.Columns && row < old.Rows ? old[column, row] : new TileData(row, column);
                    if (old == null || !(column < old.Columns && row < old.Rows))
                    {
                        tile.StateChanged += Tile_StateChanged;
                    }

                    grid[column, row] = tile;
                }
            }

            if (old != null)
            {
                foreach (var tile in old.Where(t => t.Column >= (int)columns || t.Row >= (int)rows))
                {
                    tile.StateChanged -= Tile_StateChanged;
                    tile.IsDestroyed = true;
                }
            }

            tiles = grid;
            OnPropertyChanged(nameof(Tiles));
        }

        private void Tile_StateChanged(object sender, EventArgs e)
        {
            if (!suspendTileUpdates)
            {
                PublishTileChanges();
            }
        }

        private void PublishTileChanges()
        {
        }

        protected void OnDataSizeParameterChanged(string propertyName)
        {
            DataSizeParameterChanged?.Invoke(this, propertyName);
        }
    }

    /// <summary>A template: a name, a mode, a tile layer holding the grid settings and the plug-in's parameters.</summary>
    public class TileSetTemplate : ITileSetTemplate, INotifyPropertyChanged
    {
        private string displayName;
        private string mode;
        private IAcquisitionParameters pluginParametersObject;
        private string serializedPluginParameters;

        public TileSetTemplate(Guid pluginGuid, string displayName, bool isFactory = false, Guid guid = default)
        {
            Guid = guid == Guid.Empty ? Guid.NewGuid() : guid;
            this.displayName = displayName;
            IsFactory = isFactory;
            TileLayer = new TileLayer(pluginGuid, displayName);
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public Guid Guid { get; }

        public bool IsFactory { get; }

        public ITileLayer TileLayer { get; }

        public string DisplayName
        {
            get => displayName;
            set => Set(ref displayName, value);
        }

        public string Mode
        {
            get => mode;
            set => Set(ref mode, value);
        }

        public IAcquisitionParameters PluginParametersObject
        {
            get => pluginParametersObject;
            set => Set(ref pluginParametersObject, value);
        }

        public string SerializedPluginParameters
        {
            get => serializedPluginParameters;
            set => Set(ref serializedPluginParameters, value);
        }

        private void Set<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (!EqualityComparer<T>.Default.Equals(field, value))
            {
                field = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public override string ToString() => $"Template '{DisplayName}' ({Mode}){(IsFactory ? " factory" : string.Empty)}";
    }

    /// <summary>An image an acquisition produced for one channel, with its side files and metadata.</summary>
    public class ImageResult : IImageResult
    {
        public ImageResult(Guid channelId, string path, IEnumerable<string> resultFiles = null, IDictionary<string, string> metadata = null)
        {
            ChannelId = channelId;
            Path = path;
            ResultFiles = (resultFiles ?? Enumerable.Empty<string>()).Select(f => new ImageResultFile(f)).ToList();
            Metadata = metadata ?? new Dictionary<string, string>();
        }

        public Guid ChannelId { get; }

        public string Path { get; }

        public IList<ImageResultFile> ResultFiles { get; }

        public IDictionary<string, string> Metadata { get; }
    }

    /// <summary>From the tile-layer interface the plug-in sees to the host's data object behind it.</summary>
    public static class TileLayerAdapterExtensions
    {
        public static TileLayer GetTileLayerForAdapter(this ITileLayer adapter)
        {
            return adapter as TileLayer
                   ?? throw new InvalidOperationException("The tile layer '" + adapter?.DisplayName + "' is not a layer of this host.");
        }
    }
}
