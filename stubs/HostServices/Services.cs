// Stand-in for the host application's plug-in service interfaces (Maps.Plugins.Interfaces.Services).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using Maps.Plugins.Interfaces;
using Rendario.Applications.Perseus.Base.Types;

namespace Maps.Plugins.Interfaces.Services
{
    /// <summary>State of a task or of an auto function run within a job.</summary>
    public enum TaskState
    {
        NotStarted,
        Skipped,
        Completed,
        Finished,
        NotCompletedCritically,
        Failed,
        Aborting,
        Aborted,
        Canceled,
    }

    /// <summary>State of the field-of-view outline the viewer draws.</summary>
    public enum FovState
    {
        NotUsed,
        Uncalibrated,
        Calibrated,
    }

    /// <summary>The layers of the current project and the events on them.</summary>
    public interface ILayersManagerService
    {
        event EventHandler<LayerEventArgs> LayerAdded;
        event EventHandler CurrentLayerChanged;
        event EventHandler<TileLayerEventArgs> TileLayerReset;
        event EventHandler<TileLayerResizedEventArgs> TileLayerResized;
        event EventHandler<TileLayerEventArgs> TilesQueuedStateInvalidated;

        ILayer FindLayer(Guid layerGuid);
        IEnumerable<ILayer> GetAllLayers();
        Task<DataSize> EstimateLayerCoreDataSize(ITileLayer layer, CancellationToken cancellationToken);
        Task<DataSize> EstimatePyramidDataSize(ITileLayer layer, CancellationToken cancellationToken);
    }

    /// <summary>The host's folders.</summary>
    public interface IConfigurationProvider
    {
        string CurrentVersionAppDataFullPath { get; }
        string GetImageLayerDataFolder(IImageLayer layer);
        string GetLayerMetaDataFolder(ILayer layer);
        string GetTileLayerDataFolder(ITileLayer layer);
    }

    /// <summary>The tile-set templates known to the host.</summary>
    public interface ITileSetTemplatesService
    {
        event EventHandler TemplatesChanged;
        IEnumerable<ITileSetTemplate> Templates { get; }
        /// <summary>The template currently active in the host's tile-set panel (null when none).</summary>
        ITileSetTemplate ActivateTemplate { get; }
        ITileSetTemplate CreateTemplate(Guid pluginGuid);
        void AddTemplate(ITileSetTemplate template);
        void RemoveTemplate(ITileSetTemplate template);
    }

    /// <summary>Image operations the host offers on image files.</summary>
    public interface IImageProcessingService
    {
        /// <summary>Rotates the image stored in the file, rewriting the file in place.</summary>
        void RotateImage(string imageFilePath, Angle angle);
    }

    /// <summary>Receives the images a job produces for the tiles of a layer.</summary>
    public interface IImageDataService
    {
        void TileStarted(Guid tileLayerGuid, int row, int column);
        void TileAcquired(string imageFilePath, Guid tileLayerGuid, int row, int column, int planeIndex, int channelIndex,
            int timeIndex = 0, IDictionary<string, string> metadata = null, bool keepSourceFile = false, string thumbnailFilePath = null);
        void TileFinished(Guid tileLayerGuid, int row, int column);
    }

    /// <summary>Host-wide locks, one per key object.</summary>
    public interface ISystemLockService
    {
        IDisposable Lock(object key);
    }

    /// <summary>A lock on one layer.</summary>
    public interface ILayerLock
    {
        /// <summary>Waits for the lock; throws TimeoutException when it cannot be had within the timeout.</summary>
        IDisposable WaitForLock(TimeSpan timeout);
    }

    /// <summary>Locks on layers, by layer guid.</summary>
    public interface ILayerLockService
    {
        ILayerLock this[Guid layerGuid] { get; }
    }

    /// <summary>Runs actions on the host's UI thread.</summary>
    public interface IDispatcherService
    {
        void Invoke(Action action);
    }

    /// <summary>An open project.</summary>
    public interface IProject
    {
        string FileSystemLocation { get; }
    }

    public interface IProjectService
    {
        IProject CurrentProject { get; }
    }

    /// <summary>The host's image viewer.</summary>
    public interface IViewerService
    {
        bool ViewerIsInitialized { get; }
        event EventHandler<EventArgs<bool>> ViewerIsInitializedChanged;
        void SetFovLabel(string label, Color textColor, Color outlineColor);
        void SetFovState(FovState state);
    }

    public interface IHistogramService
    {
        void SetMaxPixelIntensity(Guid channelGuid, int maxPixelIntensity);
    }

    public interface IApplicationService
    {
        event EventHandler CurrentProjectChanging;
    }
}
