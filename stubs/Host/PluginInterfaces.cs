// Stand-in for the host application's plug-in API: layers, tile layers, tiles, channels, templates, acquisition parameters.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.Serialization;
using System.Windows.Media;
using Maps.Plugins.DataTypes;

namespace Maps.Plugins.Interfaces
{
    /// <summary>What the user may do with a layer.</summary>
    [Flags]
    public enum LayerPermission
    {
        None = 0,
        Move = 1,
        Rotate = 2,
        Resize = 4,
        Delete = 8,
        Rename = 16,
        All = Move | Rotate | Resize | Delete | Rename,
    }

    /// <summary>A layer of the project: tile layers, image layers, annotation layers.</summary>
    public interface ILayer : INotifyPropertyChanged
    {
        Guid Guid { get; }

        string DisplayName { get; set; }

        LayerPermission Permissions { get; set; }

        bool IsSelected { get; set; }
    }

    /// <summary>The plug-in a layer belongs to.</summary>
    public interface ILayerPluginInfo
    {
        Guid PluginGuid { get; }
    }

    /// <summary>A layer made of one imported image.</summary>
    public interface IImageLayer : ILayer
    {
        string OriginalFilename { get; }
    }

    /// <summary>An annotation (area or site of interest); a zero size means a site.</summary>
    public interface IAnnotationLayer : ILayer, ILayerPluginInfo
    {
        LengthValue Width { get; }

        LengthValue Height { get; }
    }

    /// <summary>One tile of a tile layer.</summary>
    public interface ITile
    {
        int Row { get; }

        int Column { get; }

        bool Queued { get; set; }

        bool Acquired { get; }

        bool IsDestroyed { get; }
    }

    /// <summary>The tiles of a tile layer, indexed [column, row], enumerated row by row.</summary>
    public interface ITileCollection : IEnumerable<ITile>
    {
        ITile this[int column, int row] { get; }

        ITile this[uint column, uint row] { get; }
    }

    /// <summary>One image channel of a tile layer.</summary>
    public interface IChannelDefinition
    {
        Guid Guid { get; set; }

        string DisplayName { get; set; }

        int DisplayOrder { get; set; }

        System.Drawing.Color IntensityColor { get; set; }

        /// <summary>The channel adds onto the others (an overlay) instead of replacing them.</summary>
        bool IsAdditive { get; set; }

        bool ZeroIsTransparent { get; set; }

        ushort UserMinPixelIntensity { get; set; }

        ushort UserMaxPixelIntensity { get; set; }

        IDictionary<string, string> Metadata { get; }

        void SetMetadata(string key, string value);
    }

    /// <summary>A grid of tiles acquired at one stage position each.</summary>
    public interface ITileLayer : ILayer, ILayerPluginInfo
    {
        uint Rows { get; set; }

        uint Columns { get; set; }

        double HorizontalOverlap { get; set; }

        double VerticalOverlap { get; set; }

        /// <summary>Stage position of the tile set's centre.</summary>
        PositionValue Origin { get; set; }

        /// <summary>Horizontal field width of one tile.</summary>
        LengthValue TileHfw { get; set; }

        /// <summary>Vertical field width of one tile (follows TileHfw and the pixel aspect).</summary>
        LengthValue TileVfw { get; }

        AngleValue ScanRotation { get; set; }

        int TilePixelWidth { get; }

        int TilePixelHeight { get; }

        void SetScanResolution(int width, int height);

        PixelFormat PixelFormat { get; set; }

        bool AutoHistogramEqualization { get; set; }

        IList<IChannelDefinition> ChannelDefinitions { get; }

        /// <summary>A new channel (not added yet) spanning the layer's pixel format.</summary>
        IChannelDefinition CreateChannel();

        /// <summary>A new channel (not added yet) spanning the given intensities.</summary>
        IChannelDefinition CreateChannel(ushort minPixelIntensity, ushort maxPixelIntensity);

        void AddChannel(IChannelDefinition channelDefinition);

        void ClearChannels();

        int ReferenceChannelIndex { get; set; }

        int DisplayPlaneIndex { get; }

        ITileCollection Tiles { get; }

        bool HasAcquiredTiles { get; }

        bool AllTilesAreAcquired { get; }

        int CountTiles();

        int CountAcquiredTiles();

        bool SuspendTileUpdates { get; set; }

        /// <summary>Publishes the queued state of the tiles after a batch change.</summary>
        void UpdateQueuedState();

        /// <summary>Transform applied to the layer after acquisition (identity while it maps onto the stage).</summary>
        Matrix AggregatedTransform { get; }

        bool IsGeneratedLayer { get; }

        /// <summary>Raised with the property name when a property that changes the data size changes.</summary>
        event EventHandler<string> DataSizeParameterChanged;
    }

    /// <summary>Parameters of the plug-in stored with a tile layer or a template.</summary>
    public interface IAcquisitionParameters
    {
        void CopyFrom(IAcquisitionParameters acquisitionParameters);

        void CopyFrom(IAcquisitionParameters acquisitionParameters, AcquisitionParameterCopyOptions options);
    }

    /// <summary>Options for IAcquisitionParameters.CopyFrom.</summary>
    public class AcquisitionParameterCopyOptions
    {
        public static AcquisitionParameterCopyOptions Default => new AcquisitionParameterCopyOptions();

        /// <summary>Leave the focus values of the target as they are.</summary>
        public bool IgnoreFocus { get; set; }
    }

    /// <summary>Parameters that mask tiles of a grid.</summary>
    public interface IGridMaskParameters
    {
        /// <summary>The grid mask chosen for the tile set, null when none.</summary>
        Guid? MaskSelected { get; set; }
    }

    /// <summary>A saved set of tile-layer settings and plug-in parameters.</summary>
    public interface ITileSetTemplate
    {
        Guid Guid { get; }

        string DisplayName { get; set; }

        bool IsFactory { get; }

        /// <summary>The instrument mode the template is for, as the plug-in names it.</summary>
        string Mode { get; set; }

        /// <summary>The tile layer holding the template's grid settings.</summary>
        ITileLayer TileLayer { get; }

        IAcquisitionParameters PluginParametersObject { get; set; }

        string SerializedPluginParameters { get; set; }
    }

    /// <summary>A row and column of a tile.</summary>
    [DataContract]
    public class TileCoord : IEquatable<TileCoord>
    {
        [DataMember]
        public int Row { get; set; }

        [DataMember]
        public int Column { get; set; }

        public bool Equals(TileCoord other) => other != null && other.Row == Row && other.Column == Column;

        public override bool Equals(object obj) => Equals(obj as TileCoord);

        public override int GetHashCode() => (Row * 397) ^ Column;

        public override string ToString() => $"({Row}, {Column})";
    }

    /// <summary>A named list of selected tiles.</summary>
    public interface ISelectedTileList : INotifyPropertyChanged
    {
        Guid Guid { get; }

        string Name { get; set; }

        IEnumerable<TileCoord> SelectedTiles { get; }

        void AddTile(ITile tile);

        void AddTiles(IEnumerable<ITile> tiles);

        void ClearTiles();

        void CopyFrom(ISelectedTileList other);
    }

    /// <summary>A field of view on the stage.</summary>
    public interface IFovRectangle
    {
    }

    /// <summary>Three stage positions with their working distances, for focus interpolation.</summary>
    public interface IWdInterpolationData
    {
        Rendario.Applications.Perseus.Base.Types.Length? Point1Distance { get; set; }

        Rendario.Applications.Perseus.Base.Types.Position? Point1Position { get; set; }

        Rendario.Applications.Perseus.Base.Types.Length? Point2Distance { get; set; }

        Rendario.Applications.Perseus.Base.Types.Position? Point2Position { get; set; }

        Rendario.Applications.Perseus.Base.Types.Length? Point3Distance { get; set; }

        Rendario.Applications.Perseus.Base.Types.Position? Point3Position { get; set; }
    }

    /// <summary>An image an acquisition produced (one channel), with its side files.</summary>
    public interface IImageResult
    {
        Guid ChannelId { get; }

        string Path { get; }

        IList<ImageResultFile> ResultFiles { get; }

        IDictionary<string, string> Metadata { get; }
    }

    /// <summary>A side file of an image result.</summary>
    public class ImageResultFile
    {
        public ImageResultFile(string file)
        {
            File = file;
        }

        public string File { get; }
    }
}
