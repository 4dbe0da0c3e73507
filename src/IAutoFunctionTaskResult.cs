/*
 * Holds the outcome of an auto-function task: a notification message, a task state and a result
 * quality, all settable.
 */
using Maps.Plugins.Interfaces.Services;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    public interface IAutoFunctionTaskResult
    {
        string NotificationMessage { get; set; }

        TaskState State { get; set; }

        AutoFunctionResultQuality ResultQuality { get; set; }
    }
}
