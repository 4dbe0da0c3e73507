// Stand-in for the host application's plug-in API: the interfaces a plug-in implements (descriptor, microscope, tile layer and template managers, limits).
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;
using Maps.Plugins.Interfaces.Services;
using Rendario.Applications.Perseus.Base.Types;

namespace Maps.Plugins.Interfaces
{
    /// <summary>Identifies the plug-in an object belongs to.</summary>
    public interface IPluginDescriptor
    {
        Guid PluginGuid { get; }
    }

    /// <summary>Marks an object the host hands to other plug-ins.</summary>
    public interface IPluginInteroperability
    {
    }

    /// <summary>The microscope as the host sees it.</summary>
    public interface IMicroscopeManager
    {
        event EventHandler ConnectionStateChanged;

        event EventHandler IsConnectedChanged;

        event EventHandler<HfwChangedEventArgs> HfwChanged;

        event EventHandler IsStageMovingChanged;

        event EventHandler<StagePositionChangedEventArgs> CurrentStagePositionChanged;

        event EventHandler<EventArgs<bool>> CanRotateStageChanged;

        event EventHandler CurrentModeChanged;

        event EventHandler SparseTileSetsSupportChanged;

        string MicroscopeModel { get; }

        Version MicroscopeVersion { get; }

        MicroscopeConnectionState ConnectionState { get; }

        bool IsConnected { get; }

        ObservableCollection<MicroscopeMessage> StatusList { get; }

        /// <summary>The modes the connected microscope supports.</summary>
        IList<string> GetAvailableModes();

        /// <summary>Every mode the plug-in knows.</summary>
        IList<string> GetAllModes();

        string CurrentMode { get; }

        bool IsStageRotationSupported { get; }

        bool CanRotateStage { get; }

        bool SubTileSupported { get; }

        bool SparseTileSetsSupported { get; }

        string GrabSnapshot();

        void ApplyAcquisitionParameters(object key, IAcquisitionParameters acquisitionParameters);

        void ApplyMicroscopeSettings(ITileLayer tileLayer);

        void ApplyTileSetDefinition(object key, ITileLayer tileLayer);

        bool CanApplyTileSetDefinition(ITileLayer tileLayer);

        void MoveTo(object key, Position position);

        void MoveToAsync(object key, Position position);

        string GrabImage(object key, Position position, IAcquisitionParameters acquisitionParameters);

        string GrabImage(object key, IAcquisitionParameters acquisitionParameters);

        void Disconnect();
    }

    /// <summary>The stage and the field of view.</summary>
    public interface IStageGeometry
    {
        event EventHandler StageGeometryChanged;

        bool IsStageMoving { get; }

        IFovRectangle CurrentFov { get; }

        Length Hfw { get; }

        Position CurrentStagePosition { get; }
    }

    /// <summary>How far the stage can travel.</summary>
    public interface IStageLimitsGeometry
    {
        Limits<Position>? StageLimits { get; }
    }

    /// <summary>The bounds of a tile layer's settings.</summary>
    public interface ITileLayerLimits
    {
        event EventHandler TileHfwLimitsChanged;

        event EventHandler ColumnsLimitsChanged;

        event EventHandler RowsLimitsChanged;

        event EventHandler OriginLimitsChanged;

        event EventHandler OriginRLimitsChanged;

        event EventHandler OriginTiltLimitsChanged;

        event EventHandler OriginZLimitsChanged;

        uint TilesMax { get; }

        uint ColumnsMax { get; }

        uint ColumnsMin { get; }

        uint RowsMax { get; }

        uint RowsMin { get; }

        /// <summary>Largest overlap of neighbouring tiles (fraction of a tile).</summary>
        double OverlapMax { get; }

        /// <summary>Smallest overlap of neighbouring tiles (fraction of a tile; negative leaves gaps).</summary>
        double OverlapMin { get; }

        Length TileHfwMax { get; }

        Length TileHfwMin { get; }

        Length OriginMax { get; }

        Length OriginMin { get; }

        Angle OriginRMax { get; }

        Angle OriginRMin { get; }

        Angle OriginTiltMax { get; }

        Angle OriginTiltMin { get; }

        Length OriginZMax { get; }

        Length OriginZMin { get; }
    }

    /// <summary>The plug-in's handling of tile layers.</summary>
    public interface ITileLayerManager
    {
        string DisplayName { get; }

        string TileLayerDefaultName { get; }

        bool IsStageRotationSupported { get; }

        bool IsUserCreatable { get; }

        bool CanCreateTileset { get; }

        bool IsScanRotationSupported { get; }

        event EventHandler<OutlineEventArgs> OutlineColorChanged;

        event EventHandler<bool> CanCreateTilesetChanged;

        bool CanServe(ITileLayer layer);

        bool CanAlign(AlignmentType alignmentType, ITileLayer layer);

        bool CanBeAcquired(ITileLayer layer, out string reasonWhyNot);

        bool CanBeSparse(ITileLayer layer);

        bool CanReacquireTiles(ITileLayer layer);

        bool CanBeExported(ITileLayer layer);

        bool CanBeSplit(ITileLayer layer);

        bool IsStitchingSupported(ITileLayer layer);

        bool IsRegistrationSupported(ITileLayer tileLayer);

        bool ClearOnDisplayPlaneChange(ITileLayer layer);

        bool ValidateTileLayerLimits(ITileLayer tileLayer, ITileLayerLimits tileLayerLimits, out string error);

        ITileLayerLimits GetLimits(ITileLayer layer);

        System.Drawing.Color GetOutlineColor(ITileLayer layer);

        Task<DataSize> EstimateDataSizeAsync(ITileLayer layer, CancellationToken cancellationToken);

        Task EstimateTimeNeededAsync(ITileLayer layer);

        void ApplyMicroscopeSettings(ITileLayer tileLayer);

        bool OnCreateNewTileLayer(ITileLayer layer, ITileSetTemplate template);

        bool OnImportGrid(ITileLayer layer, ITileSetTemplate template);

        bool OnCopyGrid(ITileLayer srcLayer, ITileLayer destLayer);

        void OnExportLayer(ITileLayer sourceLayer, ITileLayer targetLayer, IConfigurationProvider targetProjectConfigurationProvider);

        void OnSplitChannels(ITileLayer source, ITileLayer[] targets);

        PreviewTileLayerCreationParameters GetValidTileLayerCreationParameters(PreviewTileLayerCreationParameters parameters);

        void HandleTilesDeQueuedByUser(List<(int row, int col)> tileRowCols, ITileLayer tileLayer);
    }

    /// <summary>The plug-in's handling of tile-set templates.</summary>
    public interface ITileSetTemplateManager
    {
        bool CanServe(ITileSetTemplate template);

        bool CanApplyTemplateOn(ITileLayer tileLayer, ITileSetTemplate template);

        bool OnLoadTemplate(ITileSetTemplate template);

        bool OnSaveTemplate(ITileSetTemplate template);

        bool OnCreateTemplate(ITileLayer tileLayer, ITileSetTemplate template);

        bool OnUpdateTemplate(ITileSetTemplate targetTemplate, ITileSetTemplate sourceTemplate);

        List<ITileSetTemplate> CreateFactoryTemplates(string mode, Func<Guid, ITileSetTemplate> factoryTemplateCreation);

        bool OnCreateTileLayer(ITileLayer tileLayer, ITileSetTemplate template);

        bool OnApplyTileLayer(ITileLayer tileLayer, ITileSetTemplate template);

        string GetModeForTileLayer(ITileLayer layer);

        SizeLength? CalculateTileLayerTemplateSize(ITileSetTemplate template);
    }
}
