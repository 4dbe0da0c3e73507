using Maps.Plugins.Interfaces;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    /// <summary>
    /// Queues IDPC processing on a background task and returns at once, so results appear later.
    /// Call CanProcessIdpc first, because starting can throw TemJobExecutionUnableToStartException.
    /// </summary>
    public interface IIdpcProcessingService
    {
        /// <summary>
        /// Calls OmpEngine.ProcessIdpcResults() in a Background Task. 
        /// This means that you need to wait for a bit until the actual results are available.
        /// </summary>
        /// <param name="tileLayer">A tilelayer (no matter from which mode, need not to be selected)</param>
        /// <exception cref="TemJobExecutionUnableToStartException"></exception>
        void QueueIdpcProcessing(ITileLayer tileLayer);

        /// <summary>
        /// Determines whether IDPC processing is currently possible.
        /// </summary>
        /// <param name="currentTileLayer"></param>
        /// <returns></returns>
        bool CanProcessIdpc(ITileLayer currentTileLayer);
    }
}
